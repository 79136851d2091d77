/*
 * Drives a step-by-step installer window whose pages are built once, stacked in one panel and
 * shown one at a time by index, with a parallel list of page names used to pick buttons, help and
 * navigation. Choices the user makes are copied into a shared Scelte object when leaving the
 * destination and options pages, and that same object is what Motore installs. The install runs on
 * a background thread, which reports progress and asks about running programs through callbacks
 * marshalled back to the UI thread, then hands its outcome to the final page. When installing for
 * all users without admin rights, the choices are saved to a temporary file and the program is
 * relaunched elevated instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    // Finestra guidata dell'installazione (scelta, benvenuto, licenza, destinazione,
    // opzioni, riepilogo, avanzamento, fine).
    public class FinestraInstallazione : Form
    {
        /// <summary>
        /// Shared collaborators and state: the manifest is read throughout for texts and options,
        /// and scelte is the single record of the user's choices that the pages fill in and Motore
        /// consumes.
        /// </summary>
        private ISistema sistema;
        private Dictionary<string, object> manifesto;
        private string percorsosetup;
        private DatiPacchetto dati;
        /// <summary>
        /// Detected existing installations; filled in the constructor before any page is built,
        /// because the choice, welcome and destination pages all read it.
        /// </summary>
        private List<Esistente> esistenti = new List<Esistente>();
        /// <summary>
        /// First entry of esistenti whose origine is "dorlafen"; when set, the "scelta" page is
        /// added and used for repair or uninstall.
        /// </summary>
        private Esistente esistentenostra;
        private Scelte scelte;
        private Motore motore;

        // pagine della procedura
        private List<string> nomipagine = new List<string>();
        /// <summary>
        /// Parallel to nomipagine: pagine[k] is the panel for the step named nomipagine[k], so name
        /// lookups with IndexOf give the panel index.
        /// </summary>
        private List<Panel> pagine = new List<Panel>();
        /// <summary>
        /// Index of the page currently shown; Indietro, Avanti and the help text all work from it.
        /// </summary>
        private int indice;
        private Panel contenuto;
        private Button bindietro, bavanti, bannulla;

        // controlli delle pagine
        private RadioButton rutente, rtutti, rripara, rdisinstalla;
        private TextBox tcartella, tlicenza, tavvisi, triepilogo;
        private Label lnota;
        private CheckBox cmigra, cavviadopo, caccetta;
        private List<CheckBox> cmenu = new List<CheckBox>();
        private List<CheckBox> cdesktop = new List<CheckBox>();
        private List<CheckBox> cavvio = new List<CheckBox>();
        private BarraAvanzamento barrap;
        private Label lstato, lfine;
        /// <summary>
        /// cartellamodificata becomes true once the user edits the folder, after which switching
        /// mode stops replacing it; aggiornando is raised while code sets the folder text so the
        /// TextChanged handler does not treat that as a user edit.
        /// </summary>
        private bool cartellamodificata, aggiornando;

        // installazione in corso
        private string nomevis;
        /// <summary>
        /// True while the worker thread is installing; the FormClosing handler cancels any close
        /// attempt while it is set.
        /// </summary>
        private bool inelaborazione = false;

        /// <summary>
        /// Process exit code: starts at 2 (the same value Annulla sets), becomes 0 on success, on
        /// uninstall handoff or on elevated relaunch, and the error's own code or 9 when
        /// installation fails.
        /// </summary>
        public int codiceuscita = 2;

        // costruisce la finestra; iniziali != null è la continuazione dopo l'elevazione
        public FinestraInstallazione(ISistema sistema, Dictionary<string, object> manifesto,
                                     string percorsosetup, DatiPacchetto dati,
                                     Scelte iniziali, bool avviodiretto)
        {
            this.sistema = sistema;
            this.manifesto = manifesto;
            this.percorsosetup = percorsosetup;
            this.dati = dati;
            // Display name falls back first to the manifest "nome" and then to "App".
            nomevis = Json.Testofnz(manifesto, "nomevisualizzato", Json.Testofnz(manifesto, "nome", "App"));
            // A non-null iniziali carries choices already made before elevation, so they are
            // reused instead of computing defaults.
            scelte = iniziali != null ? iniziali : Scelte.Predefinitefnz(sistema, manifesto);
            motore = new Motore(sistema, manifesto, Aggiornaprogressofnz, Chiedichiusurafnz);
            if (iniziali == null)
            {
                // Both adjustments run only on a fresh start; skipping them when resuming keeps
                // the choices that were saved before the elevated relaunch from being overwritten.
                // The flag is true when the manifest fixes the install mode to anything other than
                // "scelta".
                motore.Aggiornasulpostofnz(scelte, Json.Testofnz(manifesto, "modoinstallazione", "scelta") != "scelta");
            }
            if (iniziali == null) motore.Applicapreferenzeprecedentifnz(scelte);
            // Must precede Costruisciinterfacciafnz, since building the pages reads esistenti.
            esistenti = motore.Rilevaesistentifnz();
            Costruisciinterfacciafnz();
            FormClosing += (o, e) => { if (inelaborazione) e.Cancel = true; };
            if (avviodiretto)
            {
                // With avviodiretto the wizard skips straight to the progress page as soon as the
                // window first appears and starts installing without user input.
                Shown += (o, e) => { Mostrapaginafnz(nomipagine.IndexOf("avanzamento")); Avviainstallazionefnz(); };
            }
        }

        // label di testo di supporto
        private Label Testofnz(string t, int altezza, bool nota, float dim, bool bold)
        {
            // Fixed-height, non-autosizing label; nota switches to the theme's note colour instead
            // of the label colour.
            return new Label
            {
                Text = t,
                AutoSize = false,
                Height = altezza,
                ForeColor = nota ? Tema.glonota : Tema.glotestoetichette,
                BackColor = Tema.glosfondo,
                Font = Tema.Fontfnz(dim, bold)
            };
        }

        // area di testo di supporto (licenza, riepilogo, elenco avvisi)
        private TextBox Memofnz(FlowLayoutPanel p, int altezza, bool sololettura)
        {
            // Multiline box with a vertical scrollbar, added to p before being returned so the
            // caller only fills its text.
            TextBox m = new TextBox();
            m.Multiline = true;
            m.ScrollBars = ScrollBars.Vertical;
            m.Height = altezza;
            m.BackColor = Tema.glosfondoinput;
            m.ForeColor = Tema.glotestoinput;
            m.BorderStyle = BorderStyle.FixedSingle;
            m.ReadOnly = sololettura;
            Impagina.Aggiungifnz(p, m);
            return m;
        }

        private void Costruisciinterfacciafnz()
        {
            Tema.Applicaformfnz(this);
            Text = nomevis;
            // la finestra si dimensiona sullo schermo: ridotta su monitor piccoli
            Rectangle schermo = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Client area is 720×600 at most but shrinks to 80 pixels less than the screen's
            // working area; for example a 1024×600 working area gives 720×520.
            ClientSize = new Size(Math.Min(720, schermo.Width - 80), Math.Min(600, schermo.Height - 80));
            MinimumSize = new Size(640, 540);
            StartPosition = FormStartPosition.CenterScreen;

            contenuto = new Panel();
            contenuto.Dock = DockStyle.Fill;
            contenuto.BackColor = Tema.glosfondo;

            bindietro = Tema.Pulsanteruolofnz("Indietro", "neutro", 110);
            bavanti = Tema.Pulsanteruolofnz("Avanti", "primario", 110);
            bannulla = Tema.Pulsanteruolofnz("Annulla", "distruttivo", 110);
            FlowLayoutPanel barra = Impagina.Barrapulsantifnz("destra", new Button[] { bannulla, bavanti, bindietro });

            bindietro.Click += (o, e) => Mostrapaginafnz(indice - 1);
            bavanti.Click += (o, e) => Avantifnz();
            bannulla.Click += (o, e) => Annullafnz();
            // No CancelButton, so Escape does not trigger Annulla; cancelling always goes through
            // the confirmation in Annullafnz.
            CancelButton = null;

            Image logo = null;
            string b64 = Json.Testofnz(manifesto, "logo", "");
            if (b64.Length > 0)
            {
                // The manifest logo is base64 image data; bad base64 or unreadable image data just
                // leaves the header without a logo.
                try { logo = Image.FromStream(new MemoryStream(Convert.FromBase64String(b64))); }
                catch { logo = null; }
            }
            Panel intestazione = Intestazione.Creafnz(
                Percorsi.Nomeepuratofnz(nomevis, Json.Boolfnz(manifesto, "epuradorlafen", true)),
                logo, Json.Testofnz(manifesto, "sito", Globali.glosito), Aiutofnz, null);
            PiedeFirma piede = new PiedeFirma(this);

            Controls.Add(contenuto);
            Controls.Add(barra);
            Controls.Add(piede);
            Controls.Add(intestazione);

            // se il programma è già installato con questo installer si aggiunge la pagina di scelta
            esistentenostra = null;
            // Only an installation made by this installer ("dorlafen" origin) enables the
            // repair/uninstall page; the first one found wins.
            foreach (Esistente e in esistenti)
            {
                if (e.origine != "dorlafen") continue;
                esistentenostra = e;
                break;
            }
            // Page order matters: navigation moves by index, so "scelta" must come first and the
            // remaining steps follow in sequence.
            if (esistentenostra != null) { nomipagine.Add("scelta"); pagine.Add(Paginasceltafnz()); }

            nomipagine.Add("benvenuto"); pagine.Add(Paginabenvenutofnz());
            // The licence step exists only when the manifest has licence text; caccetta and
            // tlicenza stay null otherwise.
            if (Json.Testofnz(manifesto, "licenzatesto", "").Length > 0)
            {
                nomipagine.Add("licenza"); pagine.Add(Paginalicenzafnz());
            }
            nomipagine.Add("destinazione"); pagine.Add(Paginadestinazionefnz());
            nomipagine.Add("opzioni"); pagine.Add(Paginaopzionifnz());
            nomipagine.Add("riepilogo"); pagine.Add(Paginariepilogofnz());
            nomipagine.Add("avanzamento"); pagine.Add(Paginaavanzamentofnz());
            nomipagine.Add("fine"); pagine.Add(Paginafinefnz());

            // Every page fills the content area and starts hidden; Mostrapaginafnz makes exactly
            // one visible.
            foreach (Panel p in pagine) { p.Dock = DockStyle.Fill; p.Visible = false; contenuto.Controls.Add(p); }
            // Index 0 is "scelta" when an own installation was found, otherwise "benvenuto".
            Mostrapaginafnz(0);
        }

        // pagina che compare quando l'app è già nelle cartelle del programma: ripara o disinstalla
        private Panel Paginasceltafnz()
        {
            // Shows the installed folder and versions, adding each version line only when it is
            // not empty.
            FlowLayoutPanel p = Impagina.Corpofnz();
            Impagina.Aggiungifnz(p, Testofnz(nomevis + " è già installato su questo computer.", 30, false, 15f, true));
            string riepilogo = "Cartella: " + esistentenostra.cartella;
            if (esistentenostra.versione.Length > 0) riepilogo += "\nVersione installata: " + esistentenostra.versione;
            string versione = Json.Testofnz(manifesto, "versione", "");
            if (versione.Length > 0) riepilogo += "\nVersione da installare: " + versione;
            Impagina.Aggiungifnz(p, Testofnz(riepilogo, 56, true, 9.5f, false));
            Impagina.Aggiungifnz(p, Testofnz("Cosa vuoi fare?", 22, false, 9.5f, false));
            // Repair is the preselected option, so pressing Continua without changing anything
            // proceeds with reinstalling.
            rripara = Tema.Sceltafnz("Ripara / Reinstalla (rimette a posto i file; le tue impostazioni e i tuoi dati restano)", 0, 0, 0, true);
            rdisinstalla = Tema.Sceltafnz("Disinstalla (rimuovi il programma da questo computer)", 0, 0, 0, false);
            Impagina.Aggiungifnz(p, rripara);
            Impagina.Aggiungifnz(p, rdisinstalla);
            return p;
        }

        // lancia la disinstallazione scritta nella cartella di destinazione e chiude
        private void Avviadisinstallazioneesternafnz()
        {
            // Looks for the uninstall program inside the existing installation's folder.
            string est = Path.Combine(esistentenostra.cartella, Globali.glonomefiledisinstalla);
            if (!File.Exists(est))
            {
                // When the uninstaller is missing or cannot be started the wizard stays open on
                // the same page, so the user can choose repair instead.
                Messaggio.Mostrafnz(this, "Disinstallazione", "Non trovo il programma di disinstallazione nella cartella installata.", "avviso", "OK");
                return;
            }
            try { System.Diagnostics.Process.Start(est); }
            catch (Exception ex)
            {
                Messaggio.Mostrafnz(this, "Disinstallazione", "Impossibile avviare la disinstallazione: " + ex.Message, "errore", "OK");
                return;
            }
            // A successful launch counts as success for this process: exit code 0, then the window
            // closes.
            codiceuscita = 0;
            Close();
        }

        private Panel Paginabenvenutofnz()
        {
            // The publisher and description lines are appended only when the manifest provides
            // them.
            FlowLayoutPanel p = Impagina.Corpofnz();
            Impagina.Aggiungifnz(p, Testofnz("Installazione di " + nomevis, 34, false, 15f, true));
            string descr = "Questa procedura guidata installerà " + nomevis + " sul tuo computer.";
            string editore = Json.Testofnz(manifesto, "editore", "");
            if (editore.Length > 0) descr += "\nEditore: " + editore;
            string d = Json.Testofnz(manifesto, "descrizione", "");
            if (d.Length > 0) descr += "\n\n" + d;
            Impagina.Aggiungifnz(p, Testofnz(descr, 130, false, 9.5f, false));
            // Mentions only the first detected installation, whatever its origin.
            if (esistenti.Count > 0)
            {
                Esistente e0 = esistenti[0];
                Impagina.Aggiungifnz(p, Testofnz(
                    "È già presente un'installazione in:\n" + e0.cartella + "\n\nVerrà aggiornata: le tue impostazioni e i tuoi dati saranno conservati.",
                    110, true, 9.5f, false));
            }
            return p;
        }

        private Panel Paginalicenzafnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            Impagina.Aggiungifnz(p, Testofnz("Leggi la licenza prima di continuare.", 22, false, 9.5f, false));
            tlicenza = Memofnz(p, 250, true);
            string t = Json.Testofnz(manifesto, "licenzatesto", "");
            // Normalizes line endings for the TextBox: CRLF is first collapsed to LF and then
            // every LF becomes CRLF, so "a\nb\r\nc" becomes "a\r\nb\r\nc" with no doubled CR.
            tlicenza.Text = t.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Places the caret at the start so the box opens on the top of the licence.
            tlicenza.Select(0, 0);
            caccetta = Tema.Spuntafnz("Accetto le condizioni della licenza", 0, 0, 0, false);
            // Ticking or unticking re-evaluates Avanti, which stays disabled on this page until
            // the box is checked.
            caccetta.CheckedChanged += (o, e) => Aggiornapulsantifnz();
            Impagina.Aggiungifnz(p, caccetta);
            return p;
        }

        private Panel Paginadestinazionefnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            // A manifest mode of "utente" or "tutti" hides the other radio button, leaving the
            // user only one option.
            string modo = Json.Testofnz(manifesto, "modoinstallazione", "scelta");
            Impagina.Aggiungifnz(p, Testofnz("Installa per:", 22, false, 9.5f, false));
            rutente = Tema.Sceltafnz("Solo per me (non servono permessi di amministratore)", 0, 0, 0, scelte.modo == "utente");
            rtutti = Tema.Sceltafnz("Per tutti gli utenti di questo computer (richiede l'amministratore)", 0, 0, 0, scelte.modo == "tutti");
            if (modo == "utente") rtutti.Visible = false;
            if (modo == "tutti") rutente.Visible = false;
            // Runs for both radio buttons, and switching fires it twice (one unchecks, the other
            // checks); it recomputes the same result each time, so the second run does no harm.
            EventHandler cambiomodo = (o, e) =>
            {
                if (aggiornando) return;
                scelte.modo = rtutti.Checked ? "tutti" : "utente";
                if (!cartellamodificata)
                {
                    aggiornando = true;
                    // Replaces the folder with the default for the new mode, but only while the
                    // user has not typed their own; aggiornando stops the TextChanged handler from
                    // marking this as a user edit.
                    tcartella.Text = scelte.cartella = Percorsi.Cartelladestinazionefnz(sistema, manifesto, scelte.modo);
                    aggiornando = false;
                }
                Aggiornaesistentifnz();
            };
            rutente.CheckedChanged += cambiomodo;
            rtutti.CheckedChanged += cambiomodo;
            Impagina.Aggiungifnz(p, rutente);
            Impagina.Aggiungifnz(p, rtutti);

            CampoUI campo = Impagina.Campofnz("Cartella di installazione", "", false, 0, true, "...");
            tcartella = campo.campo;
            // Set before the TextChanged handler is attached, so the initial value does not count
            // as a user change.
            tcartella.Text = scelte.cartella;
            tcartella.TextChanged += (o, e) =>
            {
                if (aggiornando) return;
                cartellamodificata = true;
                // Any user edit locks the folder against later mode switches and re-checks it
                // against existing installations.
                scelte.cartella = tcartella.Text.Trim();
                Aggiornaesistentifnz();
            };
            campo.sfoglia.Click += (o, e) =>
            {
                string r = SelettoreRisorsa.Mostrafnz(this, "cartella", null, tcartella.Text);
                // A cancelled picker returns null and leaves the folder unchanged; a picked folder
                // goes through TextChanged like typing.
                if (r != null) tcartella.Text = r;
            };
            Impagina.Aggiungifnz(p, campo.pannello);
            lnota = Testofnz("", 96, true, 9.5f, false);
            lnota.ForeColor = Tema.glowarning;
            Impagina.Aggiungifnz(p, lnota);
            cmigra = Tema.Spuntafnz("Sposta l'installazione esistente in questa cartella", 0, 0, 0, true);
            cmigra.Visible = false;
            Impagina.Aggiungifnz(p, cmigra);
            // Called last because it needs lnota and cmigra to exist.
            Aggiornaesistentifnz();
            return p;
        }

        /// <summary>
        /// Recomputes the warning under the folder field each time the mode or folder changes, and
        /// decides whether the move checkbox is offered.
        /// </summary>
        private void Aggiornaesistentifnz()
        {
            // Returns until the destination page has created its note label.
            if (lnota == null) return;
            cmigra.Visible = false;
            lnota.Text = "";
            if (esistenti.Count == 0) return;
            Esistente altra = null;
            bool sopranostra = false;
            foreach (Esistente e in esistenti)
            {
                bool stessacartella = false;
                try
                {
                    // Same folder means equal full paths, ignoring trailing slashes and letter
                    // case: "C:\App\" and "c:\app" match. A path that cannot be resolved, such as
                    // one half typed, counts as a different folder.
                    stessacartella = string.Equals(
                        Path.GetFullPath(e.cartella).TrimEnd('\\', '/'),
                        Path.GetFullPath(scelte.cartella).TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase);
                }
                catch { }
                // Of the installations in other folders only the first is reported.
                if (stessacartella) sopranostra = true;
                else if (altra == null) altra = e;
            }
            string modomigra = Json.Testofnz(manifesto, "migrazione", "chiedi");
            // An installation elsewhere takes priority over one in the chosen folder when deciding
            // which message to show.
            if (altra != null)
            {
                string origine = altra.origine == "inno" ? " (installata con Inno Setup)" : "";
                string testo = "Esiste già un'installazione in un'altra cartella" + origine + ":\n" + altra.cartella + "\n";
                // "automatica" and "mai" decide the move without asking; any other value shows the
                // checkbox and lets the user choose.
                if (modomigra == "automatica") testo += "Verrà spostata automaticamente qui: impostazioni e dati saranno conservati.";
                else if (modomigra == "mai") testo += "Verrà lasciata dov'è: avrai due copie del programma.";
                else
                {
                    testo += "Puoi spostarla qui mantenendo impostazioni e dati.";
                    cmigra.Visible = true;
                }
                lnota.Text = testo;
            }
            else if (sopranostra)
            {
                lnota.Text = "In questa cartella c'è già il programma: verrà aggiornato e i tuoi dati saranno conservati.";
            }
        }

        private Panel Paginaopzionifnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            // One row per "exe" entry in the manifest, with a header row on top; the four columns
            // line up with the four controls in each row.
            List<object> exe = Json.Listafnz(manifesto, "exe");
            // una riga di intestazione, con le colonne che si ripartiscono l'area cliente
            ColonnePanel intestazione = new ColonnePanel(4, 20);
            intestazione.Controls.Add(Testofnz("Programma", 20, true, 9.5f, false));
            intestazione.Controls.Add(Testofnz("Menu Start", 20, true, 9.5f, false));
            intestazione.Controls.Add(Testofnz("Desktop", 20, true, 9.5f, false));
            intestazione.Controls.Add(Testofnz("Avvio con Windows", 20, true, 9.5f, false));
            Impagina.Aggiungifnz(p, intestazione);

            // Row height follows the checkbox height for the 9.5 point font, plus 4 pixels.
            int altezzarigasp = Tema.Altezzaspuntafnz(Tema.Fontfnz(9.5f, false)) + 4;
            for (int i = 0; i < exe.Count; i++)
            {
                ColonnePanel riga = new ColonnePanel(4, altezzarigasp);
                Label nome = Testofnz(Json.Testofnz(exe[i], "nome", "Programma"), 24, false, 9.5f, false);
                // Initial ticks come from scelte by position; an index past the end of a list
                // starts unticked.
                CheckBox c1 = Tema.Spuntafnz("", 0, 0, 0, i < scelte.menu.Count && scelte.menu[i]);
                CheckBox c2 = Tema.Spuntafnz("", 0, 0, 0, i < scelte.desktop.Count && scelte.desktop[i]);
                CheckBox c3 = Tema.Spuntafnz("", 0, 0, 0, i < scelte.avvio.Count && scelte.avvio[i]);
                riga.Controls.Add(nome);
                riga.Controls.Add(c1);
                riga.Controls.Add(c2);
                riga.Controls.Add(c3);
                // cmenu, cdesktop and cavvio stay index-aligned with the exe list, which
                // Raccogliopzionifnz depends on.
                cmenu.Add(c1); cdesktop.Add(c2); cavvio.Add(c3);
                Impagina.Aggiungifnz(p, riga);
            }
            bool cisonoaperture = false;
            foreach (object item in exe)
            {
                // The "launch afterwards" option is shown only if at least one exe has avviadopo
                // set to true.
                if (Json.Boolfnz(item, "avviadopo", false)) cisonoaperture = true;
            }
            cavviadopo = Tema.Spuntafnz("Avvia " + nomevis + " al termine dell'installazione", 0, 0, 0, scelte.avviadopo);
            cavviadopo.Visible = cisonoaperture;
            Impagina.Aggiungifnz(p, cavviadopo);
            return p;
        }

        private Panel Paginariepilogofnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            Impagina.Aggiungifnz(p, Testofnz("Tutto pronto. Controlla i dati e premi Installa.", 22, false, 9.5f, false));
            // Left empty here; filled each time the page is shown, so it always reflects the
            // latest choices.
            triepilogo = Memofnz(p, 280, true);
            return p;
        }

        private Panel Paginaavanzamentofnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            Impagina.Aggiungifnz(p, Testofnz("Installazione in corso...", 22, false, 9.5f, false));
            // barrap and lstato are updated from the worker thread through Aggiornaprogressofnz.
            barrap = new BarraAvanzamento();
            barrap.Height = 16;
            Impagina.Aggiungifnz(p, barrap);
            lstato = Testofnz("", 40, true, 9.5f, false);
            Impagina.Aggiungifnz(p, lstato);
            return p;
        }

        private Panel Paginafinefnz()
        {
            FlowLayoutPanel p = Impagina.Corpofnz();
            // Text and colour are set by Fineinstallazionefnz according to the outcome.
            lfine = Testofnz("", 30, false, 13f, true);
            Impagina.Aggiungifnz(p, lfine);
            tavvisi = Memofnz(p, 240, true);
            return p;
        }

        private void Mostrapaginafnz(int i)
        {
            // Out-of-range requests are ignored, which covers Indietro on the first page and
            // IndexOf returning -1 for a page that was not added.
            if (i < 0 || i >= pagine.Count) return;
            indice = i;
            for (int k = 0; k < pagine.Count; k++) pagine[k].Visible = (k == i);
            // The summary is rebuilt from scelte on every visit, after Avantifnz has collected the
            // options.
            if (nomipagine[i] == "riepilogo") triepilogo.Text = Riepilogotestofnz();
            // ricalcola la disposizione della pagina mostrata
            if (pagine[i] is FlowLayoutPanel) Impagina.Riflettifnz((FlowLayoutPanel)pagine[i]);
            // Forces an immediate repaint so the new page appears even when the next step keeps
            // the UI thread busy.
            Invalidate(true);
            Update();
            Aggiornapulsantifnz();
        }

        private void Aggiornapulsantifnz()
        {
            // Button state depends only on the current page name: no Indietro on the first,
            // progress and final pages, Annulla disabled during progress and hidden at the end.
            string n = nomipagine[indice];
            bindietro.Visible = indice > 0 && n != "avanzamento" && n != "fine";
            bannulla.Visible = (n != "fine");
            bannulla.Enabled = (n != "avanzamento");
            bavanti.Text = n == "scelta" ? "Continua" : n == "riepilogo" ? "Installa" : (n == "fine" ? "Chiudi" : "Avanti");
            // Reading caccetta is limited to the licence page, the only one where it is sure to
            // exist.
            bavanti.Enabled = (n != "avanzamento") && (n != "licenza" || caccetta.Checked);
        }

        private void Avantifnz()
        {
            string n = nomipagine[indice];
            // On the choice page, uninstall hands off to the external program; repair jumps
            // straight to destinazione, skipping the welcome and licence pages.
            if (n == "scelta")
            {
                if (rdisinstalla.Checked)
                {
                    Avviadisinstallazioneesternafnz();
                    return;
                }
                Mostrapaginafnz(nomipagine.IndexOf("destinazione"));
                return;
            }
            if (n == "destinazione")
            {
                // Invalid folders keep the user on the page; the folder and migration choice are
                // copied into scelte only after it passes.
                if (!Validadestinazionefnz()) return;
                Raccoglidestinazionefnz();
            }
            if (n == "opzioni") Raccogliopzionifnz();
            // Riepilogo and fine do not advance: the first starts the install and the second
            // closes the window.
            if (n == "riepilogo") { Avviainstallazionefnz(); return; }
            if (n == "fine") { Close(); return; }
            Mostrapaginafnz(indice + 1);
        }

        private void Annullafnz()
        {
            // Returns only when the second button, "Esci", is chosen (index 1, the same numbering
            // where Chiedichiusurafnz treats 0 as the first button); any other answer leaves the
            // wizard as it was.
            int r = Messaggio.Mostrafnz(this, "Annulla installazione", "Vuoi davvero uscire dall'installazione?", "domanda", "Torna indietro", "Esci");
            if (r != 1) return;
            codiceuscita = 2;
            Close();
        }

        private bool Validadestinazionefnz()
        {
            string c = tcartella.Text.Trim();
            // Valid means non-empty, rooted, free of invalid path characters and under 200
            // characters; for example "App" fails because it is not rooted.
            bool ok = (c.Length > 0 && Path.IsPathRooted(c) && c.IndexOfAny(Path.GetInvalidPathChars()) < 0 && c.Length < 200);
            if (ok)
            {
                // Any path GetFullPath rejects is treated as invalid too.
                try { Path.GetFullPath(c); } catch { ok = false; }
            }
            if (!ok)
            {
                Messaggio.Mostrafnz(this, "Cartella non valida", "Indica una cartella completa e valida, per esempio C:\\Programmi\\NomeApp.", "avviso", "OK");
                return false;
            }
            return true;
        }

        private void Raccoglidestinazionefnz()
        {
            scelte.modo = rtutti.Checked ? "tutti" : "utente";
            // Trailing slashes are stripped, so "C:\App\" is stored as "C:\App".
            scelte.cartella = tcartella.Text.Trim().TrimEnd('\\', '/');
            string modomigra = Json.Testofnz(manifesto, "migrazione", "chiedi");
            // "automatica" always moves and "mai" never does; otherwise the checkbox decides when
            // it is visible, and with no other installation shown (checkbox hidden) the result is
            // still true.
            scelte.migra = (modomigra == "automatica") || (modomigra != "mai" && (cmigra.Visible ? cmigra.Checked : true));
        }

        private void Raccogliopzionifnz()
        {
            for (int i = 0; i < cmenu.Count; i++)
            {
                // Only updates positions that already exist in scelte; the lists are never grown
                // here.
                if (i < scelte.menu.Count) scelte.menu[i] = cmenu[i].Checked;
                if (i < scelte.desktop.Count) scelte.desktop[i] = cdesktop[i].Checked;
                if (i < scelte.avvio.Count) scelte.avvio[i] = cavvio[i].Checked;
            }
            // A hidden option always means no launch afterwards, whatever the box shows.
            scelte.avviadopo = (cavviadopo.Visible ? cavviadopo.Checked : false);
        }

        private string Riepilogotestofnz()
        {
            StringBuilder t = new StringBuilder();
            t.AppendLine("Programma: " + nomevis);
            t.AppendLine("Installazione: " + (scelte.modo == "tutti" ? "per tutti gli utenti" : "solo per l'utente corrente"));
            t.AppendLine("Cartella: " + scelte.cartella);
            List<object> exe = Json.Listafnz(manifesto, "exe");
            for (int i = 0; i < exe.Count; i++)
            {
                List<string> parti = new List<string>();
                if (i < scelte.menu.Count && scelte.menu[i]) parti.Add("menu Start");
                if (i < scelte.desktop.Count && scelte.desktop[i]) parti.Add("desktop");
                if (i < scelte.avvio.Count && scelte.avvio[i]) parti.Add("avvio con Windows");
                // Lists the shortcuts chosen for each exe, or "nessun collegamento" when none is
                // ticked.
                t.AppendLine(Json.Testofnz(exe[i], "nome", "Programma") + ": " + (parti.Count > 0 ? string.Join(", ", parti.ToArray()) : "nessun collegamento"));
            }
            if (esistenti.Count > 0)
            {
                // Wording follows scelte.migra, which is only meaningful when installations were
                // detected.
                t.AppendLine(scelte.migra ? "Installazione esistente: verrà aggiornata/spostata, i dati saranno conservati." : "Installazione esistente: aggiornamento nella stessa cartella.");
            }
            if (Json.Listafnz(manifesto, "firewall").Count > 0)
            {
                // Firewall rules are listed as created only in all-users mode.
                t.AppendLine("Regole del firewall: " + (scelte.modo == "tutti" ? "verranno create." : "non create (servono permessi di amministratore)."));
            }
            // Uses the "modo" of the "chiusuraprogrammi" manifest object, defaulting to
            // "automatica".
            t.AppendLine("Programmi in esecuzione: verranno chiusi automaticamente (modo: " + Json.Testofnz(Json.Oggettofnz(manifesto, "chiusuraprogrammi"), "modo", "automatica") + ").");
            // Same line-ending normalization as the licence text, so the lines separate correctly
            // in the TextBox.
            return t.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Progress callback given to Motore; it may be called from the worker thread, so the
        /// update is posted to the UI thread with BeginInvoke.
        /// </summary>
        private void Aggiornaprogressofnz(int percento, string messaggio)
        {
            // Skips updates once the window is gone or before it has a handle; the catch covers
            // the window closing between this check and BeginInvoke.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (barrap != null)
                    {
                        barrap.Valorebarrafnz = percento;
                        lstato.Text = messaggio;
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Callback that asks the user about running programs; it can be called from the worker
        /// thread, and Invoke blocks that thread until the dialog is answered.
        /// </summary>
        private bool Chiedichiusurafnz(List<InfoProcesso> lista)
        {
            bool risposta = false;
            StringBuilder elenco = new StringBuilder("Per continuare vanno chiusi questi programmi:\n\n");
            foreach (InfoProcesso ip in lista) elenco.AppendLine(ip.nome);
            Invoke((Action)(() =>
            {
                int r = Messaggio.Mostrafnz(this, "Programmi in esecuzione", elenco.ToString(),
                                    "avviso", "Chiudi i programmi", "Annulla");
                // risposta is written on the UI thread and read only after Invoke returns; true
                // only for the first button, "Chiudi i programmi".
                risposta = (r == 0);
            }));
            return risposta;
        }

        private void Avviainstallazionefnz()
        {
            // All-users mode without admin rights cannot install in this process: choices are
            // saved to a uniquely named temporary JSON file and the program relaunches elevated
            // with /riprendi pointing to it.
            if (scelte.modo == "tutti" && !sistema.Eamministratorefnz())
            {
                string filescelte = Path.Combine(Path.GetTempPath(), "nsi_scelte_" + Guid.NewGuid().ToString("N") + ".json");
                Impostazioni.Scrivifilejsonfnz(filescelte, ScelteIo.Adizionariofnz(scelte));
                // The Avvio lock is released before the relaunch and, if the relaunch fails, taken
                // again with Occupafnz.
                Avvio.Rilasciafnz();
                bool ok = sistema.Rilanciaamministratorefnz("/riprendi=\"" + filescelte + "\"");
                if (ok)
                {
                    codiceuscita = 0;
                    Close();
                    return;
                }
                // On failure the temporary file is removed, the user is warned and sent back to
                // destinazione to pick "Solo per me" or retry.
                try { File.Delete(filescelte); } catch { }
                Avvio.Occupafnz(Avvio.glonomemutex);
                Messaggio.Mostrafnz(this, "Permessi di amministratore",
                            "Senza i permessi di amministratore non si può installare per tutti gli utenti.\nScegli \"Solo per me\" oppure riprova e consenti l'operazione.",
                            "avviso", "OK");
                Mostrapaginafnz(nomipagine.IndexOf("destinazione"));
                return;
            }
            Mostrapaginafnz(nomipagine.IndexOf("avanzamento"));
            // Set before the thread starts so the window cannot be closed mid-install.
            inelaborazione = true;
            Thread t = new Thread(() =>
            {
                RisultatoOperazione risultato = null;
                ErroreStrumento errore = null;
                Exception inatteso = null;
                try
                {
                    // The package is checked before anything is installed; a failed check becomes
                    // an ErroreStrumento with code 3, which becomes the exit code.
                    if (!Pacchetto.Verificaintegritafnz(percorsosetup, dati))
                        throw new ErroreStrumento(3, "Il file di installazione è danneggiato o incompleto. Scaricalo di nuovo.");
                    // The archive is passed as a function that opens it, while the cleaned stub is
                    // read up front.
                    risultato = motore.Installafnz(scelte, () => Pacchetto.Aprizipfnz(percorsosetup, dati), Pacchetto.Leggistubpulitofnz(percorsosetup));
                }
                catch (ErroreStrumento ex) { errore = ex; }
                catch (Exception ex) { inatteso = ex; }
                try
                {
                    // The outcome goes back to the UI thread; the catch covers a window that no
                    // longer exists.
                    BeginInvoke((Action)(() => Fineinstallazionefnz(risultato, errore, inatteso)));
                }
                catch { }
            });
            // A background thread does not keep the process alive once the window has closed.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread when the worker finishes; clearing inelaborazione first lets the
        /// window close again.
        /// </summary>
        private void Fineinstallazionefnz(RisultatoOperazione risultato, ErroreStrumento errore, Exception inatteso)
        {
            inelaborazione = false;
            Mostrapaginafnz(nomipagine.IndexOf("fine"));
            if (errore == null && inatteso == null)
            {
                codiceuscita = 0;
                lfine.Text = "Installazione completata";
                lfine.ForeColor = Tema.glook;
                // With no warnings a plain success sentence is shown; otherwise every warning is
                // listed on its own line.
                tavvisi.Text = risultato.avvisi.Count == 0
                    ? nomevis + " è stato installato correttamente."
                    : "Completata, con alcuni avvisi:\r\n\r\n" + string.Join("\r\n", risultato.avvisi.ToArray());
            }
            else
            {
                // Exit code is the tool error's code, or 9 for an unexpected exception; the
                // message is also written to the log.
                codiceuscita = (errore != null ? errore.codice : 9);
                lfine.Text = "Installazione non riuscita";
                lfine.ForeColor = Tema.gloerrore;
                string msg = errore != null ? errore.Message : "Errore imprevisto: " + inatteso.Message;
                tavvisi.Text = msg;
                Registro.Scrivifnz("Wizard", "installa", "ERRORE", msg);
            }
        }

        /// <summary>
        /// Help text depends on the current page; pages without their own text get the general
        /// navigation hint.
        /// </summary>
        private void Aiutofnz(object o, EventArgs e)
        {
            string n = nomipagine[indice];
            string testo = "Segui i passaggi con Avanti e Indietro.";
            if (n == "destinazione")
                testo = "Scegli se installare solo per te o per tutti gli utenti (serve l'amministratore) e la cartella di destinazione. Se il programma è già installato altrove puoi spostarlo qui senza perdere impostazioni e dati.";
            else if (n == "opzioni")
                testo = "Scegli dove creare i collegamenti e se il programma deve partire con Windows.";
            else if (n == "riepilogo")
                testo = "Controlla i dati e premi Installa. I programmi in esecuzione verranno chiusi automaticamente.";
            else if (n == "avanzamento") testo = "Attendi il completamento: non chiudere la finestra.";
            Messaggio.Mostrafnz(this, "Aiuto", testo, "info", "OK");
        }
    }
}
