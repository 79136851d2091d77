/*
 * Edits a project's installer configuration and builds its setup from a WinForms window. The
 * constructor lays out the header, a scrolling body filled by Costruiscicampifnz, and a button
 * bar. Caricafnz reads the project's installer file into the fields and into exelista. The program
 * list is edited one entry at a time through Mostraexefnz and Applicaexefnz. Raccoglifnz merges
 * the field values over originale, Salvafnz writes the result, and Costruiscifnz saves and then
 * runs Costruttore on a worker thread that posts its log lines and outcome back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
/// Pannello del costruttore: compila la configurazione di un progetto e crea il setup.
public class FinestraCostruttore : Form
{
    /// <summary>
    /// General settings, replaced whenever the settings dialog returns an updated copy.
    /// </summary>
    private Dictionary<string, object> generale;
    /// <summary>
    /// Settings path, handed to the settings dialog and, as the cfg option, to each build.
    /// </summary>
    private string percorsocfg;

    /// <summary>
    /// Body panel; every section and field is appended here in call order, so the order of calls in
    /// Costruiscicampifnz is the visual order.
    /// </summary>
    private FlowLayoutPanel corpo;
    private TextBox tprogetto;
    private TextBox tnome;
    private TextBox teditore;
    private TextBox tsito;
    private TextBox tnomesetup;
    private TextBox tuscita;
    private TextBox tincludi;
    private TextBox tescludi;
    private TextBox tprocessi;
    private TextBox tposizioni;
    private TextBox tidinno;
    private TextBox tlicenza;
    private TextBox tlogo;
    private TextBox ticona;
    private TextBox tlog;
    private ListBox lista;
    private TextBox tfile;
    private TextBox tnomeexe;
    private CheckBox cmenu;
    private CheckBox cdesk;
    private CheckBox cavvio;
    private CheckBox cavviadopo;
    private ComboBox cmodo;
    private ComboBox cpred;
    private ComboBox cchi;
    private ComboBox cmig;
    private ComboBox cavv;
    private Label lversioneapp;
    private Button bcostruisci;
    /// <summary>
    /// True while a build runs on the worker thread; it blocks Chiudi and cancels FormClosing until
    /// the worker's posted callback resets it.
    /// </summary>
    private bool inelaborazione;
    /// <summary>
    /// Last loaded or saved configuration. Raccoglifnz starts from a merge of it, so keys this form
    /// never edits survive a save.
    /// </summary>
    private Dictionary<string, object> originale = Json.Nuovooggettofnz();
    /// <summary>
    /// Program entries in the same order as the items of lista, so list index i always refers to
    /// exelista[i].
    /// </summary>
    private List<Dictionary<string, object>> exelista = new List<Dictionary<string, object>>();

    public FinestraCostruttore(ISistema sistema, Dictionary<string, object> generale, string cartellastrumento, string percorsocfg, string progettoiniziale)
    {
        this.generale = generale;
        this.percorsocfg = percorsocfg;

        Tema.Applicaformfnz(this);
        Text = "InstallerDorlaFen";
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Caps the window at 900x780 but keeps an 80-pixel margin inside the working area, e.g. a
        // 1024x768 area gives 900x688.
        ClientSize = new Size(Math.Min(900, area.Width - 80), Math.Min(780, area.Height - 80));
        MinimumSize = new Size(600, 520);
        StartPosition = FormStartPosition.CenterScreen;

        corpo = Impagina.Corpofnz();
        Button bsalva = Tema.Pulsanteruolofnz("Salva configurazione", "neutro", 170);
        bcostruisci = Tema.Pulsanteruolofnz("Crea installer", "primario", 150);
        Button bchiudi = Tema.Pulsanteruolofnz("Chiudi", "distruttivo", 108);
        FlowLayoutPanel barra = Impagina.Barrapulsantifnz("destra", bchiudi, bcostruisci, bsalva);

        Image logo = null;
        string png = Path.Combine(Path.Combine(cartellastrumento, "media"), "icon.png");
        // The logo is optional; a missing or unreadable image leaves it null and the header is
        // built without it.
        if (File.Exists(png)) { try { logo = Image.FromFile(png); } catch { } }
        Panel intestazione = Intestazione.Creafnz(Percorsi.Nomeepuratofnz(Globali.glonomestrumento, true), logo, Globali.glosito, Aiutofnz, Impostazionifnz);
        PiedeFirma piede = new PiedeFirma(this);

        // WinForms docks controls from the end of the collection backward, so the header, footer
        // and bar take their edges before corpo; changing this order changes the layout.
        Controls.Add(corpo);
        Controls.Add(barra);
        Controls.Add(piede);
        Controls.Add(intestazione);

        // The fields must exist before Caricafnz below, because it writes straight into them.
        Costruiscicampifnz();
        corpo.PerformLayout();

        bsalva.Click += delegate { Salvafnz(true); };
        bcostruisci.Click += delegate { Costruiscifnz(); };
        bchiudi.Click += delegate { if (!inelaborazione) { Close(); } };
        // Closing is refused during a build because the worker later calls BeginInvoke on this
        // form and updates its controls.
        FormClosing += delegate (object o, FormClosingEventArgs e) { if (inelaborazione) { e.Cancel = true; } };

        if (!string.IsNullOrEmpty(progettoiniziale))
        {
            tprogetto.Text = progettoiniziale;
            Caricafnz();
        }
    }

    private void Titolofnz(string testo)
    {
        Impagina.Aggiungifnz(corpo, Impagina.Sezionefnz(testo));
    }

    /// <summary>
    /// An empty sfoglia string means no browse button; otherwise it is the browse mode handed to
    /// Sfogliafnz ("cartella", "file", "exe" or "ico").
    /// </summary>
    private TextBox Campofnz(string etichetta, string suggerimento, string sfoglia)
    {
        bool conpulsante = sfoglia.Length > 0;
        CampoUI c = Impagina.Campofnz(etichetta, suggerimento, false, 0, conpulsante, "...");
        if (conpulsante) { c.sfoglia.Click += delegate { Sfogliafnz(c.campo, sfoglia); }; }
        Impagina.Aggiungifnz(corpo, c.pannello);
        return c.campo;
    }

    private TextBox Areafnz(string etichetta, string suggerimento, int altezza)
    {
        CampoUI c = Impagina.Campofnz(etichetta, suggerimento, true, altezza, false, "");
        Impagina.Aggiungifnz(corpo, c.pannello);
        return c.campo;
    }

    private Label Etfnz(string testo)
    {
        return new Label { Text = testo, AutoSize = false, Height = 20, ForeColor = Tema.glotestoetichette, BackColor = Color.Transparent, Font = Tema.Fontfnz(9.5f, false) };
    }

    /// <summary>
    /// Index 0 is selected at creation. For every combo here that item is "(generale)", which
    /// Impostacombofnz saves as an absent key.
    /// </summary>
    private ComboBox Combofnz(string[] voci)
    {
        ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Tema.glosfondoinput, ForeColor = Tema.glotestoinput };
        c.Items.AddRange(voci);
        c.SelectedIndex = 0;
        return c;
    }

    private void Costruiscicampifnz()
    {
        Titolofnz("Progetto");
        CampoUI sprogetto = Impagina.Campofnz("Cartella del progetto", "quella che contiene app.json e installer.json", false, 0, true, "...");
        tprogetto = sprogetto.campo;
        sprogetto.sfoglia.Click += delegate { Sfogliafnz(tprogetto, "cartella"); };
        Button bcarica = Tema.Pulsanteruolofnz("Carica", "neutro", 80);
        bcarica.Dock = DockStyle.Right;
        bcarica.Width = 80;
        bcarica.Height = 24;
        Panel buffer = new Panel();
        buffer.Dock = DockStyle.Right;
        buffer.Width = Impagina.glogap;
        buffer.BackColor = Color.Transparent;
        // Relies on the first child of the field panel being the row that holds the text box. A
        // spacer and the Carica button are docked to its right, next to the browse button.
        Control spannello = sprogetto.pannello.Controls[0];
        spannello.Controls.Add(buffer);
        spannello.Controls.Add(bcarica);
        bcarica.Click += delegate { Caricafnz(); };
        Impagina.Aggiungifnz(corpo, sprogetto.pannello);

        lversioneapp = new Label();
        lversioneapp.Text = "";
        lversioneapp.AutoSize = false;
        lversioneapp.Height = 18;
        lversioneapp.ForeColor = Tema.glonota;
        lversioneapp.BackColor = Color.Transparent;
        lversioneapp.Font = Tema.Fontfnz(9f, false);
        Impagina.Aggiungifnz(corpo, lversioneapp);

        Titolofnz("Applicazione");
        CampoUI snome = Impagina.Campofnz("Nome", "vuoto = nome di app.json", false, 0, false, "");
        CampoUI seditore = Impagina.Campofnz("Editore", "", false, 0, false, "");
        tnome = snome.campo;
        teditore = seditore.campo;
        ColonnePanel coppia = new ColonnePanel(2, snome.pannello.Height);
        coppia.Controls.Add(snome.pannello);
        coppia.Controls.Add(seditore.pannello);
        // Docking is cleared so the two field panels are placed by the ColonnePanel instead of
        // docking inside it.
        snome.pannello.Dock = DockStyle.None;
        seditore.pannello.Dock = DockStyle.None;
        Impagina.Aggiungifnz(corpo, coppia);
        tsito = Campofnz("Sito web", "", "");

        Titolofnz("File di setup");
        tnomesetup = Campofnz("Nome del file di setup", "vuoto = nomeartefatto di app.json, poi nome progetto", "");
        tuscita = Campofnz("Cartella di uscita", "vuoto = sottocartella compilato del progetto", "cartella");

        Titolofnz("Programmi da installare");
        Impagina.Aggiungifnz(corpo, Etfnz("Il setup installa tutti i programmi elencati insieme."));
        Panel sezione = new Panel();
        sezione.Height = 110;
        sezione.BackColor = Color.Transparent;
        FlowLayoutPanel barra = new FlowLayoutPanel();
        barra.Dock = DockStyle.Right;
        barra.Width = 116;
        barra.FlowDirection = FlowDirection.TopDown;
        barra.WrapContents = false;
        barra.BackColor = Color.Transparent;
        Button baggiungi = Tema.Pulsanteruolofnz("Aggiungi", "positivo", 108);
        Button bapplica = Tema.Pulsanteruolofnz("Applica", "neutro", 108);
        Button brimuovi = Tema.Pulsanteruolofnz("Rimuovi", "distruttivo", 108);
        Padding bordo = new Padding(0, 0, 0, 6);
        bapplica.Margin = bordo;
        baggiungi.Margin = bordo;
        barra.Controls.Add(baggiungi);
        barra.Controls.Add(bapplica);
        barra.Controls.Add(brimuovi);
        lista = new ListBox();
        lista.Dock = DockStyle.Fill;
        lista.BackColor = Tema.glosfondoinput;
        lista.ForeColor = Tema.glotestoinput;
        lista.BorderStyle = BorderStyle.FixedSingle;
        lista.SelectedIndexChanged += delegate { Mostraexefnz(); };
        sezione.Controls.Add(lista);
        sezione.Controls.Add(barra);
        Impagina.Aggiungifnz(corpo, sezione);
        // Appends a placeholder entry and selects it, which loads it into the editors below for
        // the user to change and apply.
        baggiungi.Click += delegate
        {
            Dictionary<string, object> p = Json.Nuovooggettofnz();
            p["file"] = "NuovoProgramma.exe";
            p["nome"] = "Nuovo programma";
            exelista.Add(p);
            Aggiornalistafnz(exelista.Count - 1);
        };
        bapplica.Click += delegate { Applicaexefnz(); };
        // After removal nothing is selected, so Aggiornalistafnz falls through to Mostraexefnz,
        // which clears and disables the editors.
        brimuovi.Click += delegate
        {
            if (lista.SelectedIndex >= 0)
            {
                exelista.RemoveAt(lista.SelectedIndex);
                Aggiornalistafnz(-1);
            }
        };
        // These editors show the selected program only. Their changes reach exelista through
        // Applicaexefnz, called by Applica or at the start of Raccoglifnz.
        tfile = Campofnz("File del programma", "percorso nella cartella di installazione, es. App.exe", "exe");
        tnomeexe = Campofnz("Nome mostrato nei collegamenti", "", "");
        cmenu = Tema.Spuntafnz("Collegamento nel menu Start", 0, 0, 0, true);
        cdesk = Tema.Spuntafnz("Collegamento sul desktop", 0, 0, 0, false);
        cavvio = Tema.Spuntafnz("Avvio con Windows", 0, 0, 0, false);
        ColonnePanel riga = new ColonnePanel(3, Tema.Altezzaspuntafnz(Tema.Fontfnz(9.5f, false)) + 4);
        riga.Controls.Add(cmenu);
        riga.Controls.Add(cdesk);
        riga.Controls.Add(cavvio);
        Impagina.Aggiungifnz(corpo, riga);
        cavviadopo = Tema.Spuntafnz("Avvia al termine dell'installazione", 0, 0, 0, false);
        Impagina.Aggiungifnz(corpo, cavviadopo);

        Titolofnz("Contenuto");
        tincludi = Areafnz("File e cartelle extra da includere (uno per riga)", "cfg, media e app.json sono gia' inclusi; forma: da  oppure  da => a", 70);
        tescludi = Areafnz("File da escludere (uno per riga)", "vuoto = valori delle impostazioni generali", 60);

        Titolofnz("Installazione");
        ColonnePanel intestazioni = new ColonnePanel(3, 20);
        intestazioni.Controls.Add(Etfnz("Modo di installazione"));
        intestazioni.Controls.Add(Etfnz("Predefinito"));
        intestazioni.Controls.Add(Etfnz("Chiusura programmi"));
        Impagina.Aggiungifnz(corpo, intestazioni);
        // The chosen text is saved verbatim as the JSON value, so these strings must match what
        // the build expects.
        cmodo = Combofnz(new string[] { "(generale)", "scelta", "utente", "tutti" });
        cpred = Combofnz(new string[] { "(generale)", "utente", "tutti" });
        cchi = Combofnz(new string[] { "(generale)", "automatica", "chiedi", "solocortese" });
        ColonnePanel intermedie = new ColonnePanel(3, 26);
        intermedie.Controls.Add(cmodo);
        intermedie.Controls.Add(cpred);
        intermedie.Controls.Add(cchi);
        Impagina.Aggiungifnz(corpo, intermedie);
        ColonnePanel seconde = new ColonnePanel(2, 20);
        seconde.Controls.Add(Etfnz("Migrazione da altra cartella"));
        seconde.Controls.Add(Etfnz("Avvio automatico"));
        Impagina.Aggiungifnz(corpo, seconde);
        cmig = Combofnz(new string[] { "(generale)", "chiedi", "automatica", "mai" });
        cavv = Combofnz(new string[] { "(generale)", "chiave", "task" });
        ColonnePanel terze = new ColonnePanel(2, 26);
        terze.Controls.Add(cmig);
        terze.Controls.Add(cavv);
        Impagina.Aggiungifnz(corpo, terze);

        Titolofnz("Avanzate");
        tprocessi = Areafnz("Altri processi da chiudere prima di installare (nome, uno per riga)", "i programmi elencati sopra si chiudono gia'", 50);
        tposizioni = Areafnz("Cartelle di vecchie installazioni da rilevare e migrare (una per riga)", "es. %LOCALAPPDATA%\\MioProgramma", 50);
        tidinno = Campofnz("Identificativo Inno Setup della vecchia versione", "AppId, per migrare un'installazione fatta con Inno", "");
        tlicenza = Campofnz("File di licenza da mostrare", "testo, opzionale", "file");
        tlogo = Campofnz("Logo dell'applicazione nella procedura", "immagine PNG, opzionale", "file");
        ticona = Campofnz("Icona del file di setup", ".ico o .png, opzionale", "ico");

        Titolofnz("Risultato");
        tlog = Areafnz("Messaggi", "", 130);
        // Log area; it is written only through Scrivilogfnz.
        tlog.ReadOnly = true;
    }

    /// <summary>
    /// Makes a path relative to the project folder when it lies inside it, ignoring case. For
    /// example, base "C:\P\" and "C:\P\media\a.png" give "media\a.png". A path outside the folder,
    /// or an empty base, is returned unchanged.
    /// </summary>
    private string Relativofnz(string basecartella, string completo)
    {
        if (string.IsNullOrEmpty(basecartella))
        {
            return completo;
        }
        string prefisso = basecartella.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        if (completo.StartsWith(prefisso, StringComparison.OrdinalIgnoreCase))
        {
            return completo.Substring(prefisso.Length);
        }
        return completo;
    }

    /// <summary>
    /// Folder mode starts from the field's own folder if it exists, else from the project text.
    /// When the project folder itself is chosen, the configuration is reloaded at once.
    /// </summary>
    private void Sfogliafnz(TextBox t, string modo)
    {
        if (modo == "cartella")
        {
            string scelta = SelettoreRisorsa.Mostrafnz(this, "cartella", null, Directory.Exists(t.Text) ? t.Text : tprogetto.Text);
            if (scelta != null)
            {
                t.Text = scelta;
                if (t == tprogetto)
                {
                    Caricafnz();
                }
            }
            return;
        }
        // Only ico and exe modes get a filter; "file" mode passes null.
        string filtro = modo == "ico" ? "*.ico;*.png" : (modo == "exe" ? "*.exe" : null);
        string file = SelettoreRisorsa.Mostrafnz(this, "file", filtro, Directory.Exists(tprogetto.Text) ? tprogetto.Text : null);
        if (file == null)
        {
            return;
        }
        string valore = Relativofnz(tprogetto.Text, file);
        // For programs only the file name is kept, whatever folder it was picked from, because the
        // field holds a path inside the installation folder.
        if (modo == "exe")
        {
            valore = Path.GetFileName(file);
        }
        t.Text = valore;
        // Fills the shortcut name from the picked file, e.g. "App" for App.exe, but only when the
        // name is still empty.
        if (modo == "exe" && tnomeexe.Text.Length == 0)
        {
            tnomeexe.Text = Path.GetFileNameWithoutExtension(file);
        }
    }

    /// <summary>
    /// A value not among the items, including one read from a hand-edited file, falls back to index
    /// 0, "(generale)".
    /// </summary>
    private static void Selezionafnz(ComboBox c, string valore)
    {
        int i = c.Items.IndexOf(valore);
        c.SelectedIndex = i >= 0 ? i : 0;
    }

    /// <summary>
    /// Joins with CRLF, the line break a multiline TextBox displays.
    /// </summary>
    private static string Righefnz(List<string> l)
    {
        return string.Join("\r\n", l.ToArray());
    }

    /// <summary>
    /// Also receives the build's progress lines from the worker thread. Off the UI thread the
    /// append is queued with BeginInvoke, and failures there, such as a handle already gone, are
    /// ignored.
    /// </summary>
    private void Scrivilogfnz(string t)
    {
        if (IsDisposed)
        {
            return;
        }
        Action azione = delegate { tlog.AppendText(t + "\r\n"); };
        if (InvokeRequired)
        {
            try { BeginInvoke(azione); } catch { }
        }
        else
        {
            azione();
        }
    }

    /// <summary>
    /// The project folder must exist. originale is reset before reading, so a missing installer
    /// file loads as an empty configuration. A read error shows a message and returns before any
    /// field is filled.
    /// </summary>
    private void Caricafnz()
    {
        string cartella = tprogetto.Text.Trim();
        if (!Directory.Exists(cartella))
        {
            Messaggio.Mostrafnz(this, "Progetto", "Cartella del progetto non trovata.", "avviso", "OK");
            return;
        }
        originale = Json.Nuovooggettofnz();
        string percorso = Path.Combine(cartella, Globali.glonomefileinstaller);
        try
        {
            if (File.Exists(percorso))
            {
                originale = Impostazioni.Leggifilejsonfnz(percorso);
            }
        }
        catch (ErroreStrumento e)
        {
            Messaggio.Mostrafnz(this, "installer.json", e.Message, "errore", "OK");
            return;
        }
        // app.json is read only to show its version. A missing or unreadable file changes the note
        // but never stops loading.
        string vfile = Path.Combine(cartella, Globali.glonomefileappjson);
        lversioneapp.Text = "";
        try
        {
            if (File.Exists(vfile))
            {
                Dictionary<string, object> app = Impostazioni.Leggifilejsonfnz(vfile);
                lversioneapp.Text = "Da app.json: " + Json.Testofnz(app, "versione", "-");
            }
            else
            {
                lversioneapp.Text = "app.json non trovato: la versione va indicata in app.json.";
            }
        }
        catch (ErroreStrumento)
        {
            lversioneapp.Text = "app.json non leggibile.";
        }
        tnome.Text = Json.Testofnz(originale, "nome", "");
        teditore.Text = Json.Testofnz(originale, "editore", "");
        tsito.Text = Json.Testofnz(originale, "sito", "");
        tnomesetup.Text = Json.Testofnz(originale, "nomesetup", "");
        tuscita.Text = Json.Testofnz(originale, "cartellaoutput", "");

        // Entries that are not JSON objects are dropped. The first program is selected when there
        // is one.
        exelista.Clear();
        foreach (object o in Json.Listafnz(originale, "exe"))
        {
            Dictionary<string, object> voce = o as Dictionary<string, object>;
            if (voce != null)
            {
                exelista.Add(voce);
            }
        }
        Aggiornalistafnz(exelista.Count > 0 ? 0 : -1);

        // String entries are shown as they are, object entries as "da => a", the same form
        // Raccoglifnz parses back.
        List<string> includi = new List<string>();
        foreach (object o in Json.Listafnz(originale, "includi"))
        {
            string s = o as string;
            if (s != null)
            {
                includi.Add(s);
            }
            else
            {
                includi.Add(Json.Testofnz(o, "da", "") + " => " + Json.Testofnz(o, "a", ""));
            }
        }
        tincludi.Text = Righefnz(includi);
        tescludi.Text = Righefnz(Json.Listatestifnz(originale, "escludi"));
        tprocessi.Text = Righefnz(Json.Listatestifnz(originale, "processidachiudere"));
        tposizioni.Text = Righefnz(Json.Listatestifnz(originale, "posizioniprecedenti"));
        tidinno.Text = Json.Testofnz(originale, "idinnoprecedente", "");
        tlicenza.Text = Json.Testofnz(originale, "licenza", "");
        tlogo.Text = Json.Testofnz(originale, "logo", "");
        ticona.Text = Json.Testofnz(originale, "icona", "");
        Selezionafnz(cmodo, Json.Testofnz(originale, "modoinstallazione", "(generale)"));
        Selezionafnz(cpred, Json.Testofnz(originale, "modopredefinito", "(generale)"));
        // Closing mode and autostart are nested objects whose "modo" key holds the choice. A
        // missing object or key shows "(generale)".
        Selezionafnz(cchi, Json.Testofnz(Json.Oggettofnz(originale, "chiusuraprogrammi"), "modo", "(generale)"));
        Selezionafnz(cmig, Json.Testofnz(originale, "migrazione", "(generale)"));
        Selezionafnz(cavv, Json.Testofnz(Json.Oggettofnz(originale, "avvioautomatico"), "modo", "(generale)"));
        Scrivilogfnz(File.Exists(percorso) ? "Configurazione caricata da " + percorso : "Nessun installer.json: compila i campi e salva.");
    }

    /// <summary>
    /// Rebuilds the visible list as "nome   [file]", with the name falling back to the file and
    /// then to "?". A valid index is selected, which raises SelectedIndexChanged and so calls
    /// Mostraexefnz. Otherwise Mostraexefnz is called directly so the editors still refresh.
    /// </summary>
    private void Aggiornalistafnz(int seleziona)
    {
        lista.Items.Clear();
        foreach (Dictionary<string, object> p in exelista)
        {
            lista.Items.Add(Json.Testofnz(p, "nome", Json.Testofnz(p, "file", "?")) + "   [" + Json.Testofnz(p, "file", "") + "]");
        }
        if (seleziona >= 0 && seleziona < lista.Items.Count)
        {
            lista.SelectedIndex = seleziona;
        }
        else
        {
            Mostraexefnz();
        }
    }

    /// <summary>
    /// Disables and empties the editors when nothing valid is selected. Missing flags get defaults:
    /// menu shortcut on, desktop and autostart off, and "launch after install" on only for the
    /// first program (index 0).
    /// </summary>
    private void Mostraexefnz()
    {
        int i = lista.SelectedIndex;
        bool abilitato = i >= 0 && i < exelista.Count;
        tfile.Enabled = tnomeexe.Enabled = cmenu.Enabled = cdesk.Enabled = cavvio.Enabled = cavviadopo.Enabled = abilitato;
        if (!abilitato)
        {
            tfile.Text = "";
            tnomeexe.Text = "";
            return;
        }
        Dictionary<string, object> p = exelista[i];
        tfile.Text = Json.Testofnz(p, "file", "");
        tnomeexe.Text = Json.Testofnz(p, "nome", "");
        cmenu.Checked = Json.Boolfnz(p, "scorciatoiamenu", true);
        cdesk.Checked = Json.Boolfnz(p, "scorciatoiadesktop", false);
        cavvio.Checked = Json.Boolfnz(p, "avvioautomatico", false);
        cavviadopo.Checked = Json.Boolfnz(p, "avviadopo", i == 0);
    }

    /// <summary>
    /// Writes the editors back into the selected entry in place, then refreshes the list with the
    /// same selection. An empty file shows a warning and leaves the entry unchanged.
    /// </summary>
    private void Applicaexefnz()
    {
        int i = lista.SelectedIndex;
        if (i < 0 || i >= exelista.Count)
        {
            return;
        }
        if (tfile.Text.Trim().Length == 0)
        {
            Messaggio.Mostrafnz(this, "Programma", "Indica il file del programma.", "avviso", "OK");
            return;
        }
        Dictionary<string, object> p = exelista[i];
        p["file"] = tfile.Text.Trim();
        // An empty display name falls back to the file name without its extension, e.g.
        // "bin\App.exe" gives "App".
        p["nome"] = tnomeexe.Text.Trim().Length > 0 ? tnomeexe.Text.Trim() : Path.GetFileNameWithoutExtension(tfile.Text.Trim());
        p["scorciatoiamenu"] = cmenu.Checked;
        p["scorciatoiadesktop"] = cdesk.Checked;
        p["avvioautomatico"] = cavvio.Checked;
        p["avviadopo"] = cavviadopo.Checked;
        Aggiornalistafnz(i);
    }

    /// <summary>
    /// An empty value removes the key instead of storing "", so the saved file leaves that setting
    /// to the general defaults.
    /// </summary>
    private static void Impostafnz(Dictionary<string, object> d, string chiave, string valore)
    {
        if (valore.Length > 0)
        {
            d[chiave] = valore;
        }
        else
        {
            d.Remove(chiave);
        }
    }

    private static void Impostacombofnz(Dictionary<string, object> d, string chiave, ComboBox c)
    {
        string v = c.SelectedItem.ToString();
        if (v == "(generale)")
        {
            d.Remove(chiave);
        }
        else
        {
            d[chiave] = v;
        }
    }

    /// <summary>
    /// Strips CR, splits on LF, trims each line and drops blank ones, e.g. "a\r\n\r\n b " gives
    /// ["a", "b"].
    /// </summary>
    private static List<object> Righeinlistafnz(string t)
    {
        List<object> esito = new List<object>();
        foreach (string r in t.Replace("\r", "").Split('\n'))
        {
            if (r.Trim().Length > 0)
            {
                esito.Add(r.Trim());
            }
        }
        return esito;
    }

    /// <summary>
    /// Applicaexefnz runs first so pending edits to the selected program are included. If its file
    /// field is empty, its warning appears and the save continues with that entry as it was.
    /// </summary>
    private Dictionary<string, object> Raccoglifnz()
    {
        Dictionary<string, object> esito = Impostazioni.Uniscifnz(originale, null);
        Applicaexefnz();
        Impostafnz(esito, "nome", tnome.Text.Trim());
        Impostafnz(esito, "editore", teditore.Text.Trim());
        Impostafnz(esito, "sito", tsito.Text.Trim());
        Impostafnz(esito, "nomesetup", tnomesetup.Text.Trim());
        Impostafnz(esito, "cartellaoutput", tuscita.Text.Trim());
        // A new list holds the same entry dictionaries, so the saved data and exelista share them.
        esito["exe"] = new List<object>(exelista.ToArray());
        List<object> includi = new List<object>();
        foreach (string r in Righeinlistafnz(tincludi.Text))
        {
            // Splits at the first "=>", e.g. "media\x => dati\x" gives da "media\x" and a
            // "dati\x". Lines without an arrow stay plain strings.
            int prima = r.IndexOf("=>");
            if (prima < 0)
            {
                includi.Add(r);
            }
            else
            {
                Dictionary<string, object> coppia = Json.Nuovooggettofnz();
                coppia["da"] = r.Substring(0, prima).Trim();
                coppia["a"] = r.Substring(prima + 2).Trim();
                includi.Add(coppia);
            }
        }
        // Empty lists are removed rather than saved empty, the same rule Impostafnz applies to
        // text.
        if (includi.Count > 0)
        {
            esito["includi"] = includi;
        }
        else
        {
            esito.Remove("includi");
        }
        List<object> escludi = Righeinlistafnz(tescludi.Text);
        if (escludi.Count > 0) { esito["escludi"] = escludi; } else { esito.Remove("escludi"); }
        List<object> chiudi = Righeinlistafnz(tprocessi.Text);
        if (chiudi.Count > 0) { esito["processidachiudere"] = chiudi; } else { esito.Remove("processidachiudere"); }
        List<object> vecchie = Righeinlistafnz(tposizioni.Text);
        if (vecchie.Count > 0) { esito["posizioniprecedenti"] = vecchie; } else { esito.Remove("posizioniprecedenti"); }
        Impostafnz(esito, "idinnoprecedente", tidinno.Text.Trim());
        Impostafnz(esito, "licenza", tlicenza.Text.Trim());
        Impostafnz(esito, "logo", tlogo.Text.Trim());
        Impostafnz(esito, "icona", ticona.Text.Trim());
        Impostacombofnz(esito, "modoinstallazione", cmodo);
        Impostacombofnz(esito, "modopredefinito", cpred);
        Impostacombofnz(esito, "migrazione", cmig);
        // Saved as a nested object with a "modo" key, the shape Caricafnz reads back. This
        // top-level "avvioautomatico" is separate from the per-program flag of the same name.
        if (cchi.SelectedItem.ToString() == "(generale)")
        {
            esito.Remove("chiusuraprogrammi");
        }
        else
        {
            Dictionary<string, object> chiusura = Json.Nuovooggettofnz();
            chiusura["modo"] = cchi.SelectedItem.ToString();
            esito["chiusuraprogrammi"] = chiusura;
        }
        if (cavv.SelectedItem.ToString() == "(generale)")
        {
            esito.Remove("avvioautomatico");
        }
        else
        {
            Dictionary<string, object> avvio = Json.Nuovooggettofnz();
            avvio["modo"] = cavv.SelectedItem.ToString();
            esito["avvioautomatico"] = avvio;
        }
        return esito;
    }

    /// <summary>
    /// Needs an existing project folder and at least one program. After a successful write,
    /// originale becomes the saved data, so later saves build on it. Any exception from collecting
    /// or writing is reported and gives false.
    /// </summary>
    private bool Salvafnz(bool mostraconferma)
    {
        string cartella = tprogetto.Text.Trim();
        if (!Directory.Exists(cartella))
        {
            Messaggio.Mostrafnz(this, "Progetto", "Indica la cartella del progetto.", "avviso", "OK");
            return false;
        }
        if (exelista.Count == 0)
        {
            Messaggio.Mostrafnz(this, "Programmi", "Aggiungi almeno un programma da installare.", "avviso", "OK");
            return false;
        }
        try
        {
            Dictionary<string, object> dati = Raccoglifnz();
            originale = dati;
            string percorso = Path.Combine(cartella, Globali.glonomefileinstaller);
            Impostazioni.Scrivifilejsonfnz(percorso, dati);
            Scrivilogfnz("Configurazione salvata: " + percorso);
            return true;
        }
        catch (Exception e)
        {
            Messaggio.Mostrafnz(this, "Salvataggio", "Impossibile salvare: " + e.Message, "errore", "OK");
            return false;
        }
    }

    /// <summary>
    /// Saves first, so the build reads the configuration just written to disk, and stops if the
    /// save fails.
    /// </summary>
    private void Costruiscifnz()
    {
        if (!Salvafnz(false))
        {
            return;
        }
        OpzioniCostruzione o = new OpzioniCostruzione();
        o.cartellaprogetto = tprogetto.Text.Trim();
        o.cfg = percorsocfg;
        inelaborazione = true;
        bcostruisci.Enabled = false;
        Scrivilogfnz("Costruzione in corso...");
        // A background thread keeps the window responsive and does not keep the process alive on
        // exit. Progress lines reach the log through Scrivilogfnz.
        new Thread(delegate()
        {
            string setup = null;
            string errore = null;
            try
            {
                setup = Costruttore.Costruiscifnz(o, Scrivilogfnz);
            }
            catch (ErroreStrumento e)
            {
                // Tool errors show their message as is, and any other exception gets a generic
                // prefix.
                errore = e.Message;
            }
            catch (Exception e)
            {
                errore = "Errore imprevisto: " + e.Message;
            }
            try
            {
                // The outcome is posted back to the UI thread, which re-enables the build button
                // and clears inelaborazione. A failed post, for example if the form is gone, is
                // ignored.
                BeginInvoke(new Action(delegate
                {
                    inelaborazione = false;
                    bcostruisci.Enabled = true;
                    if (errore != null)
                    {
                        Scrivilogfnz("ERRORE: " + errore);
                        Messaggio.Mostrafnz(this, "Creazione non riuscita", errore, "errore", "OK");
                        return;
                    }
                    int scelta = Messaggio.Mostrafnz(this, "Installer creato", "Il setup è pronto:\n" + setup, "ok", "Apri la cartella", "Chiudi");
                    // Index 0 is the first button, "Apri la cartella", which opens the folder
                    // containing the setup.
                    if (scelta == 0)
                    {
                        Tema.Apriindirizzofnz(Path.GetDirectoryName(setup));
                    }
                }));
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A null result means the dialog made no change, and the current general settings are kept.
    /// </summary>
    private void Impostazionifnz(object o, EventArgs e)
    {
        Dictionary<string, object> aggiornato = FinestraImpostazioni.Mostrafnz(this, generale, percorsocfg);
        if (aggiornato != null)
        {
            generale = aggiornato;
            Scrivilogfnz("Impostazioni generali salvate.");
        }
    }

    /// <summary>
    /// Shows fixed help text describing the load, save and build steps.
    /// </summary>
    private void Aiutofnz(object o, EventArgs e)
    {
        Messaggio.Mostrafnz(this, "Aiuto", "1. Indica la cartella del progetto.\n2. Elenca i programmi da installare (uno o più).\n3. Premi Salva configurazione per scrivere installer.json.\n4. Premi Crea installer: il setup viene creato nella cartella di uscita.\n\nL'ingranaggio apre le impostazioni valide per tutti i progetti.", "info", "OK");
    }
}
}
