/*
 * Asks whether to remove an installed app and its cfg and log data, runs the removal on a
 * background thread while showing progress, then reports the result. The constructor reads the
 * app's saved data from the install folder, builds the layout and wires the buttons. Avviafnz
 * either relaunches an elevated copy for all-user installs or starts a Disinstallatore. The
 * Disinstallatore's progress and process-closing callbacks are marshalled back to the UI thread,
 * and Finefnz shows the outcome there. The inelaborazione flag is set before the worker starts and
 * cleared in Finefnz, and blocks closing while the removal runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    // Finestra di disinstallazione: avvisi, decisione sui dati, barra e rapporto.
    public class FinestraDisinstallazione : Form
    {
        ISistema sistema;
        String cartella;
        String percorsodisinstalla;
        Dictionary<String, Object> dati;
        CheckBox cdati;
        Button bavvia;
        Button bchiudi;
        BarraAvanzamento barra;
        Label ltitolo;
        Label lstato;
        TextBox tesito;

        /// <summary>
        /// True only while the worker thread runs; both the close button and FormClosing check it
        /// to keep the window open.
        /// </summary>
        bool inelaborazione;
        /// <summary>
        /// Exit code read by the caller. It starts at 2, the same as cancelling. It becomes 0 on
        /// success or after a successful elevated relaunch, and on failure it takes the error's own
        /// code or 9.
        /// </summary>
        public int codiceuscita = 2;
        public bool rimuovidatiiniziale;

        /// <summary>
        /// Builds a fixed-height, non-autosized label; nota switches to the muted note colour.
        /// </summary>
        Label Testofnz(String t, int altezza, bool nota, float dim, bool bold)
        {
            Label l = new Label();
            l.Text = t;
            l.AutoSize = false;
            l.Height = altezza;
            l.ForeColor = nota ? Tema.glonota : Tema.glotestoetichette;
            l.BackColor = Tema.glosfondo;
            l.Font = Tema.Fontfnz(dim, bold);
            return l;
        }

        public FinestraDisinstallazione(ISistema sistema, String cartella, String percorsodisinstalla, bool avviodiretto, bool rimuovidati)
        {
            this.sistema = sistema;
            this.cartella = cartella;
            this.percorsodisinstalla = percorsodisinstalla;
            this.dati = Disinstallatore.Caricadatifnz(cartella);

            // Display name falls back from nomevisualizzato to nome to the literal "App".
            String nome = Json.Testofnz(dati, "nomevisualizzato", Json.Testofnz(dati, "nome", "App"));

            Tema.Applicaformfnz(this);
            Text = "Disinstalla " + nome;
            Rectangle lavoro = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Caps the window at 620x460 but leaves an 80 px margin on the screen under the
            // cursor. A working area 480 px high gives a height of 400, which MinimumSize then
            // raises to 420.
            ClientSize = new Size(Math.Min(620, lavoro.Width - 80), Math.Min(460, lavoro.Height - 80));
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;

            FlowLayoutPanel corpo = Impagina.Corpofnz();

            bavvia = Tema.Pulsanteruolofnz("Disinstalla", "distruttivo", 130);
            bchiudi = Tema.Pulsanteruolofnz("Annulla", "neutro", 110);
            FlowLayoutPanel piede = Impagina.Barrapulsantifnz("destra", new Button[] { bchiudi, bavvia });

            Image logo = null;
            String b64 = Json.Testofnz(dati, "logo", "");
            // The logo is stored as base64; an empty value means no logo, and any decode or
            // image-format failure leaves logo null.
            if (b64.Length > 0)
            {
                try { logo = Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(b64))); }
                catch { }
            }
            Panel intestazione = Intestazione.Creafnz(
                Percorsi.Nomeepuratofnz(nome, Json.Boolfnz(dati, "epuradorlafen", true)),
                logo,
                Json.Testofnz(dati, "sito", Globali.glosito),
                Aiutofnz, null);
            PiedeFirma firma = new PiedeFirma(this);

            Controls.Add(corpo);
            Controls.Add(piede);
            Controls.Add(firma);
            Controls.Add(intestazione);

            ltitolo = Testofnz("Vuoi rimuovere " + nome + " da questo computer?", 30, false, 12, true);
            Impagina.Aggiungifnz(corpo, ltitolo);
            Impagina.Aggiungifnz(corpo, Testofnz("Cartella: " + cartella, 40, true, 9.5f, false));
            // Starts checked when rimuovidati is passed, so an elevated relaunch with /rimuovidati
            // keeps the user's choice.
            cdati = Tema.Spuntafnz("Rimuovi anche le mie impostazioni e i miei dati (cartelle cfg e log)", 0, 0, 0, rimuovidati);
            Impagina.Aggiungifnz(corpo, cdati);

            barra = new BarraAvanzamento();
            barra.Height = 16;
            barra.Visible = false;
            Impagina.Aggiungifnz(corpo, barra);
            lstato = Testofnz("", 24, true, 9.5f, false);
            lstato.Visible = false;
            Impagina.Aggiungifnz(corpo, lstato);

            tesito = new TextBox();
            tesito.Multiline = true;
            tesito.ScrollBars = ScrollBars.Vertical;
            tesito.Height = 150;
            tesito.BackColor = Tema.glosfondoinput;
            tesito.ForeColor = Tema.glotestoinput;
            tesito.BorderStyle = BorderStyle.FixedSingle;
            tesito.ReadOnly = true;
            tesito.Visible = false;
            Impagina.Aggiungifnz(corpo, tesito);

            bavvia.Click += delegate(Object o, EventArgs e) { Avviafnz(); };
            bchiudi.Click += delegate(Object o, EventArgs e)
            {
                if (!inelaborazione)
                {
                    // The text is "Annulla" only before a run, because Finefnz renames it
                    // "Chiudi". Closing after a run therefore keeps the exit code Finefnz set.
                    if (bchiudi.Text == "Annulla")
                    {
                        codiceuscita = 2;
                    }
                    Close();
                }
            };
            FormClosing += delegate(Object o, FormClosingEventArgs e)
            {
                if (inelaborazione) { e.Cancel = true; }
            };

            // Used by the elevated relaunch, which passes /avviodiretto so the removal starts as
            // soon as the form is shown.
            if (avviodiretto)
            {
                Shown += delegate(Object o, EventArgs e) { Avviafnz(); };
            }
        }

        void Avviafnz()
        {
            Dictionary<String, Object> installazione = Json.Oggettofnz(dati, "installazione");
            // Install mode comes from installazione.modo, defaulting to "utente"; only "tutti"
            // needs administrator rights.
            bool tutti = Json.Testofnz(installazione, "modo", "utente") == "tutti";

            if (tutti && !sistema.Eamministratorefnz())
            {
                // Releases what Avvio holds so the elevated copy can take it. If the relaunch
                // fails, this window takes it back with Avvio.Occupafnz before warning the user.
                Avvio.Rilasciafnz();
                String param = "/avviodiretto" + (cdati.Checked ? " /rimuovidati" : "");
                if (sistema.Rilanciaamministratorefnz(param))
                {
                    // Exit code 0 here means the work was handed to the elevated copy, not that
                    // removal finished.
                    codiceuscita = 0;
                    Close();
                }
                else
                {
                    Avvio.Occupafnz(Avvio.glonomemutex);
                    Messaggio.Mostrafnz(this, "Permessi di amministratore",
                        "Per disinstallare un programma installato per tutti gli utenti servono i permessi di amministratore.",
                        "avviso", new String[] { "OK" });
                }
                return;
            }

            // The checkbox is read on the UI thread before the worker starts; the worker only uses
            // this captured value.
            bool rimuovi = cdati.Checked;
            cdati.Visible = false;
            ltitolo.Text = "Disinstallazione in corso...";
            barra.Visible = true;
            lstato.Visible = true;
            bavvia.Visible = false;
            bchiudi.Enabled = false;
            inelaborazione = true;

            // Aggiornafnz and Chiedifnz are callbacks the Disinstallatore invokes from the worker
            // thread.
            Disinstallatore d = new Disinstallatore(sistema, cartella, Aggiornafnz, Chiedifnz);

            // ErroreStrumento is caught apart from other exceptions so Finefnz can use its exit
            // code. A failed BeginInvoke, such as on a disposed form, is swallowed.
            new Thread(delegate()
            {
                RisultatoOperazione r = null;
                ErroreStrumento err = null;
                Exception imp = null;
                try { r = d.Disinstallafnz(rimuovi, percorsodisinstalla); }
                catch (ErroreStrumento e) { err = e; }
                catch (Exception e) { imp = e; }
                try
                {
                    BeginInvoke(new Action(delegate() { Finefnz(r, err, imp); }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void Aggiornafnz(int p, String m)
        {
            // Runs on the worker thread; updates are dropped once the form is gone. BeginInvoke
            // lets the worker continue without waiting for the UI.
            if (IsDisposed || !IsHandleCreated) { return; }
            try
            {
                BeginInvoke(new Action(delegate()
                {
                    barra.Valorebarrafnz = p;
                    lstato.Text = m;
                }));
            }
            catch { }
        }

        /// <summary>
        /// Called from the worker thread. Invoke blocks it until the user answers, and only the
        /// first button, "Chiudi i programmi", returns true.
        /// </summary>
        bool Chiedifnz(List<InfoProcesso> lista)
        {
            bool risposta = false;
            StringBuilder sb = new StringBuilder();
            sb.Append("Per continuare vanno chiusi questi programmi:\n\n");
            foreach (InfoProcesso p in lista)
            {
                sb.AppendLine(p.nome);
            }
            Invoke(new Action(delegate()
            {
                risposta = Messaggio.Mostrafnz(this, "Programmi in esecuzione", sb.ToString(),
                    "avviso", new String[] { "Chiudi i programmi", "Annulla" }) == 0;
            }));
            return risposta;
        }

        void Finefnz(RisultatoOperazione r, ErroreStrumento err, Exception imp)
        {
            inelaborazione = false;
            barra.Visible = false;
            lstato.Visible = false;
            tesito.Visible = true;
            bchiudi.Text = "Chiudi";
            bchiudi.Enabled = true;
            // With no exception, Disinstallafnz returned normally, so r is set and its warnings
            // list is shown.
            if (err == null && imp == null)
            {
                codiceuscita = 0;
                ltitolo.Text = "Disinstallazione completata";
                ltitolo.ForeColor = Tema.glook;
                tesito.Text = r.avvisi.Count == 0 ? "Il programma è stato rimosso." :
                    "Completata, con alcuni avvisi:\r\n\r\n" + String.Join("\r\n", r.avvisi.ToArray());
            }
            else
            {
                // Uses the ErroreStrumento code, or 9 for any other exception; the shown text is
                // also written to the log.
                codiceuscita = err != null ? err.codice : 9;
                ltitolo.Text = "Disinstallazione non riuscita";
                ltitolo.ForeColor = Tema.gloerrore;
                tesito.Text = err != null ? err.Message : "Errore imprevisto: " + imp.Message;
                Registro.Scrivifnz("Wizard", "disinstalla", "ERRORE", tesito.Text);
            }
        }

        /// <summary>
        /// Passed to the header as its help handler.
        /// </summary>
        void Aiutofnz(Object o, EventArgs e)
        {
            Messaggio.Mostrafnz(this, "Aiuto", "Premi Disinstalla per rimuovere il programma. " +
                "Se lasci la spunta vuota, le tue impostazioni e i tuoi dati restano nella cartella.",
                "info", new String[] { "OK" });
        }
    }
}
