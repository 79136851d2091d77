// Impagina.cs
// Impaginazione dichiarativa dell'installer DorlaFen.
// Prende controlli WinForms e restituisce controlli WinForms: nessuna UI propria.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Bundle returned by Impagina.Campofnz: the container panel to add to a column, the text box
    /// to read or write, and the side button, which stays null when the field was built without
    /// one.
    /// </summary>
    public class CampoUI
    {
        public Panel pannello;
        public TextBox campo;
        public Button sfoglia;
    }

    /// <summary>
    /// Static builders for page columns, section headers, labeled fields and button bars; the glo*
    /// values below are read each time a control is built, so changing them affects only controls
    /// created afterwards.
    /// </summary>
    public static class Impagina
    {
        // Margine laterale di ogni colonna di pagina.
        public static int glomargine = 16;
        // Spaziatura tra pulsanti di una barra.
        public static int glogap = 8;
        // Ritmo verticale tra un blocco e l'altro (in pixel tra blocchi).
        public static int gloritmo = 10;

        // Colonna di pagina: FlowLayout verticale con scorrimento automatico.
        // Quando il contenuto non entra nel corpo esce la barra di scorrimento
        // verticale: il corpo scorre, non si comprime. I figli mantengono la
        // larghezza utile grazie a Riflettifnz (chiamata al cambio dimensione del corpo).
        public static FlowLayoutPanel Corpofnz()
        {
            // CorpoScorrevole is used here as a FlowLayoutPanel; the settings below give a single
            // top-to-bottom column that never wraps and scrolls instead.
            FlowLayoutPanel corpo = new CorpoScorrevole();
            corpo.Dock = DockStyle.Fill;
            corpo.FlowDirection = FlowDirection.TopDown;
            corpo.WrapContents = false;
            corpo.AutoScroll = true;
            corpo.BackColor = Tema.glosfondo;
            corpo.Padding = new Padding(glomargine, 12, glomargine, 12);
            // Every client-size change, including the one caused by the vertical scrollbar
            // appearing or disappearing, re-runs Riflettifnz so children track the usable width.
            corpo.ClientSizeChanged += (s, e) => Riflettifnz(corpo);
            return corpo;
        }

        // Larghezza utile = ClientSize - padding.
        private static int Larghezzautilefnz(FlowLayoutPanel corpo)
        {
            // Example: client width 500 with the default 16 px padding on both sides gives 468 px
            // of usable width.
            return corpo.ClientSize.Width - corpo.Padding.Left - corpo.Padding.Right;
        }

        // Imposta la larghezza di OGNI figlio alla larghezza utile attuale, cosi'
        // i figli si restringono anche quando entra la barra di scorrimento verticale.
        public static void Riflettifnz(FlowLayoutPanel corpo)
        {
            int larghezza = Larghezzautilefnz(corpo);
            corpo.SuspendLayout();
            foreach (Control x in corpo.Controls)
            {
                // Each child's own horizontal margins are subtracted; a non-positive result (very
                // narrow panel) leaves the child's width untouched rather than setting zero or a
                // negative value.
                int w = larghezza - x.Margin.Left - x.Margin.Right;
                if (w > 0) { x.Width = w; }
            }
            // Layout is suspended during the loop so the width changes do not each trigger a
            // layout pass; a single PerformLayout follows, then a repaint of the panel and its
            // children.
            corpo.ResumeLayout(false);
            corpo.PerformLayout();
            corpo.Invalidate(true);
            corpo.Update();
        }

        // Aggiunge un controllo alla colonna e ne impone subito la larghezza
        // disponibile con un margine di ritmo sotto ogni blocco.
        public static Control Aggiungifnz(FlowLayoutPanel corpo, Control x)
        {
            // Any margin already set on the control is replaced: no side margins and gloritmo
            // pixels below, which is the vertical spacing between blocks in the column.
            x.Margin = new Padding(0, 0, 0, gloritmo);
            corpo.Controls.Add(x);
            // Width is applied after adding, using the column's current usable width; later
            // resizes are handled by Riflettifnz.
            int w = Larghezzautilefnz(corpo) - x.Margin.Left - x.Margin.Right;
            if (w > 0) { x.Width = w; }
            return x;
        }

        // Sezione: pannello con titolo e filetto.
        public static Panel Sezionefnz(string titolo)
        {
            Panel p = new Panel();
            p.Height = 26;
            p.BackColor = Color.Transparent;
            Panel filetto = new Panel();
            // The 1 px rule uses the separator color and spans the panel width.
            filetto.Dock = DockStyle.Top; filetto.Height = 1; filetto.BackColor = Tema.gloseparatore;
            Label t = new Label();
            t.Text = titolo;
            t.AutoSize = false;
            t.Dock = DockStyle.Top; t.Height = 22;
            t.ForeColor = Tema.gloaccento;
            t.BackColor = Tema.glosfondo;
            t.Font = Tema.Fontfnz(11, true);
            // WinForms docks children in reverse order of addition, so the label, added last,
            // takes the top 22 px and the rule sits just below it inside the 26 px panel.
            p.Controls.Add(filetto);
            p.Controls.Add(t);
            return p;
        }

        // Campo di input: etichetta sopra, casella, e in opzione un pulsante a destra
        // (per "Sfoglia"). Restituisce pannello, casella e pulsante in un CampoUI.
        public static CampoUI Campofnz(string etichetta, string nota, bool multilinea, int altezza, bool conpulsante, string testopulsante)
        {
            CampoUI r = new CampoUI();
            // Single-line fields are always 26 px tall; multiline fields use the requested height
            // but never less than 40 px.
            int h = multilinea ? Math.Max(40, altezza) : 26;
            Panel contenitore = new Panel();
            // Container height is the 20 px label plus the input height plus 2 px, e.g. 48 for a
            // single-line field, or 62 for a multiline field asked for 30 px (raised to 40).
            contenitore.Height = 20 + h + 2;
            contenitore.BackColor = Color.Transparent;

            Label lbl = new Label();
            lbl.AutoSize = false;
            lbl.Dock = DockStyle.Top;
            lbl.Height = 20;
            lbl.ForeColor = Tema.glotestoetichette;
            lbl.BackColor = Tema.glosfondo;
            lbl.Font = Tema.Fontfnz(9.5f, false);
            // A non-empty note is appended after three spaces in parentheses, e.g. label "Path"
            // with note "optional" shows "Path   (optional)".
            lbl.Text = etichetta + (string.IsNullOrEmpty(nota) ? "" : "   (" + nota + ")");

            Panel dest = new Panel();
            dest.Dock = DockStyle.Fill;
            dest.BackColor = Color.Transparent;

            TextBox casella = new TextBox();
            casella.BackColor = Tema.glosfondoinput;
            casella.ForeColor = Tema.glotestoinput;
            casella.BorderStyle = BorderStyle.FixedSingle;
            casella.Dock = DockStyle.Fill;
            // Only multiline fields get a vertical scrollbar.
            if (multilinea) { casella.Multiline = true; casella.ScrollBars = ScrollBars.Vertical; }

            if (conpulsante)
            {
                // Pulsante sulla destra, larghezza fissa accanto al campo.
                int lw = testopulsante.Length > 2 ? 80 : 40;
                Button pulsante = Tema.Pulsantefnz(testopulsante, false, lw);
                pulsante.Dock = DockStyle.Right;
                pulsante.Height = 24;
                pulsante.Width = lw;
                pulsante.Margin = new Padding(glogap, 0, 0, 0);
                Panel fill = new Panel();
                fill.Dock = DockStyle.Right;
                fill.Width = glogap;
                fill.BackColor = Color.Transparent;
                // Added in this order, the button (last) docks at the far right, the glogap-wide
                // spacer docks just left of it, and the text box fills what remains.
                dest.Controls.Add(casella);
                dest.Controls.Add(fill);
                dest.Controls.Add(pulsante);
                r.sfoglia = pulsante;
            }
            else
            {
                dest.Controls.Add(casella);
            }

            // dest is added before the label so that, with reverse-order docking, the label claims
            // the top strip first and dest fills the rest.
            contenitore.Controls.Add(dest);
            contenitore.Controls.Add(lbl);
            r.pannello = contenitore;
            r.campo = casella;
            return r;
        }

        // Barra pulsanti fissa in fondo. "sinistra" = pulsanti da sinistra a destra;
        // altrimenti pulsanti allineati a destra, da destra a sinistra.
        public static FlowLayoutPanel Barrapulsantifnz(string allineamento, params Button[] pulsanti)
        {
            FlowLayoutPanel pan = new FlowLayoutPanel();
            pan.Dock = DockStyle.Bottom;
            pan.Height = 52;
            pan.BackColor = Tema.glotitlebar;
            pan.Padding = new Padding(glomargine, 10, glomargine, 10);
            pan.WrapContents = false;
            // Only the exact string "sinistra" selects left-to-right; any other value, including
            // null, lays buttons out right-to-left, so the first button passed ends up rightmost.
            if (allineamento == "sinistra")
            {
                pan.FlowDirection = FlowDirection.LeftToRight;
            }
            else
            {
                pan.FlowDirection = FlowDirection.RightToLeft;
            }
            foreach (Button b in pulsanti)
            {
                // Each button's margin is overwritten with a glogap-wide gap on its left side.
                b.Margin = new Padding(glogap, 0, 0, 0);
                pan.Controls.Add(b);
            }
            return pan;
        }
    }

    // Pannello in colonne uguali di larghezza: riempie la larghezza disponibile e
    // affianca i figli in colonne da N.
    public class ColonnePanel : Panel
    {
        int colonne;
        int gap = 12;
        /// <summary>
        /// A column count below 1 is raised to 1, so the width division in OnLayout never divides
        /// by zero; the panel height is fixed and is not recomputed from the children.
        /// </summary>
        public ColonnePanel(int n, int altezza)
        {
            colonne = Math.Max(1, n);
            this.Height = altezza;
            this.BackColor = Color.Transparent;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Example: 400 px client width, 3 columns, 12 px gap gives (400 - 24) / 3 = 125 px per
            // column at x = 0, 137 and 274; widths under 10 px are clamped to 10.
            int larghezza = (this.ClientSize.Width - (colonne - 1) * gap) / colonne;
            if (larghezza < 10) larghezza = 10;
            int x = 0;
            int y = 0, riga = 0;
            int conta = 0;
            foreach (Control c in this.Controls)
            {
                c.Left = x;
                c.Top = y;
                c.Width = larghezza;
                // A row's height is its tallest child, so the next row starts below that child
                // plus the gap.
                riga = Math.Max(riga, c.Height);
                conta++;
                // Every colonne-th child closes the row: x returns to 0 and y advances; otherwise
                // x moves one column plus gap to the right.
                if (conta % colonne == 0) { x = 0; y = y + riga + gap; riga = 0; }
                else { x = x + larghezza + gap; }
            }
        }
    }

    // Selettore di risorse: finestra propria per file e cartella. Albero a sinistra
    // con le radici delle unità, lista dei file a destra (se si cerca un file) e un
    // campo percorso con "Annulla"/"Scegli".
    // Filtro con estensioni separate da ";" (es. ".ok;.ova").
    public class SelettoreRisorsa : Form
    {
        TreeView albero;
        ListBox filelista;
        TextBox tpercorso;
        bool modofile;
        string cartellacorrente;
        /// <summary>
        /// Set only by Confermafnz when a selection is accepted; Mostrafnz reads it after the
        /// dialog closes.
        /// </summary>
        public string Percorso;

        // Toglie il tema visivo di sistema da TreeView/ListBox.
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr h, string app, string idlist);

        public static string Mostrafnz(IWin32Window proprietario, string modo, string filtro, string iniziale)
        {
            // Avvio.Preparaguifnz runs before the form is constructed; the form is disposed once
            // ShowDialog returns, and the result is null unless the dialog ended with OK.
            Avvio.Preparaguifnz();
            using (SelettoreRisorsa f = new SelettoreRisorsa(modo, filtro, iniziale))
            {
                return f.ShowDialog(proprietario) == DialogResult.OK ? f.Percorso : null;
            }
        }

        // filtro: estensioni ammesse (es. ".ok;.ova") per i file.
        List<string> filtri = new List<string>();

        public SelettoreRisorsa(string modo, string filtro, string iniziale)
        {
            // Only the exact string "file" selects file mode; any other value opens the folder
            // picker.
            modofile = (modo == "file");
            if (!string.IsNullOrEmpty(filtro))
            {
                foreach (string est in filtro.Split(';'))
                {
                    // Each entry is trimmed, loses leading asterisks, is lowercased and gains a
                    // leading dot if missing, so "*.OK; ova" yields ".ok" and ".ova"; empty pieces
                    // such as a trailing ";" are skipped.
                    string e = est.Trim().TrimStart('*').ToLowerInvariant();
                    if (e.Length > 0) { if (!e.StartsWith(".")) e = "." + e; filtri.Add(e); }
                }
            }

            Tema.Applicaformfnz(this);
            Text = modofile ? "Scegli un file" : "Scegli una cartella";
            ClientSize = new Size(820, 520);
            MinimumSize = new Size(620, 420);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;

            Button btnscegli = Tema.Pulsanteruolofnz(modofile ? "Scegli" : "Scegli cartella", "primario", 140);
            Button btnannulla = Tema.Pulsanteruolofnz("Annulla", "distruttivo", 108);
            // With the "destra" layout the first button is rightmost, so Annulla sits at the right
            // edge with Scegli to its left.
            FlowLayoutPanel barra = Impagina.Barrapulsantifnz("destra", btnannulla, btnscegli);

            Panel piedi = new Panel();
            piedi.Dock = DockStyle.Bottom; piedi.Height = 42; piedi.BackColor = Tema.glosfondo;
            piedi.Padding = new Padding(16, 8, 16, 8);
            tpercorso = new TextBox();
            tpercorso.Dock = DockStyle.Fill;
            tpercorso.BackColor = Tema.glosfondoinput;
            tpercorso.ForeColor = Tema.glotestoinput;
            tpercorso.BorderStyle = BorderStyle.FixedSingle;
            piedi.Controls.Add(tpercorso);

            // Albero delle cartelle con i colori della palette DorlaFen.
            albero = new TreeView();
            albero.BackColor = Tema.gloareascura;
            albero.ForeColor = Tema.glotestoinput;
            albero.BorderStyle = BorderStyle.FixedSingle;
            albero.HideSelection = false;
            // In file mode the tree is a fixed 320 px strip on the left beside the file list; in
            // folder mode it fills the whole center.
            albero.Dock = modofile ? DockStyle.Left : DockStyle.Fill;
            if (modofile) albero.Width = 320;
            albero.BeforeExpand += Espandifnz;
            albero.AfterSelect += Selezionatofnz;

            Panel centro = new Panel();
            centro.Dock = DockStyle.Fill;
            centro.BackColor = Tema.glosfondo;
            centro.Padding = new Padding(12, 10, 12, 6);

            if (modofile)
            {
                filelista = new ListBox();
                filelista.Dock = DockStyle.Fill;
                filelista.BackColor = Tema.glosfondoinput;
                filelista.ForeColor = Tema.glotestoinput;
                filelista.BorderStyle = BorderStyle.FixedSingle;
                // Selecting a file composes the full path from the currently selected folder;
                // without a selected folder the path box is left as it is.
                filelista.SelectedIndexChanged += (s, e) => {
                    if (filelista.SelectedItem != null && cartellacorrente != null)
                    {
                        tpercorso.Text = System.IO.Path.Combine(cartellacorrente, filelista.SelectedItem.ToString());
                    }
                };
                // Double-clicking a file accepts it through the same check as the Scegli button.
                filelista.DoubleClick += (s, e) => { if (Confermafnz()) { DialogResult = DialogResult.OK; Close(); } };
                // Margine a sinistra della lista file, per staccarla dall'albero.
                Panel margineFile = new Panel();
                margineFile.Dock = DockStyle.Fill;
                margineFile.BackColor = Tema.glosfondo;
                margineFile.Padding = new Padding(10, 0, 0, 0);
                margineFile.Controls.Add(filelista);
                centro.Controls.Add(margineFile);
                // The tree is added after the list's wrapper so that, with reverse-order docking,
                // it claims the left strip and the wrapper fills the rest.
                centro.Controls.Add(albero);
            }
            else
            {
                centro.Controls.Add(albero);
            }

            // Bottom-docked controls stack from the edge in reverse order of addition: the button
            // bar lies at the very bottom, the path row above it, and the center fills the
            // remaining space.
            Controls.Add(centro);
            Controls.Add(piedi);
            Controls.Add(barra);

            btnscegli.Click += (s, e) => { if (Confermafnz()) { DialogResult = DialogResult.OK; Close(); } };
            btnannulla.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Tema e popolamento albero al Load, quando gli handle esistono.
            Load += (s, e) => {
                // Reading Handle needs the window to exist, hence the Load event; a failure of the
                // theme call is ignored and the control keeps its default look.
                try { SetWindowTheme(albero.Handle, "", ""); } catch { }
                if (filelista != null) { try { SetWindowTheme(filelista.Handle, "", ""); } catch { } }
                Caricaradicifnz(iniziale);
            };
        }

        // Elenca le radici delle unità e, se c'è un percorso iniziale, ci salta dentro
        // espandendo l'albero e (per il solo file) selezionando il file nella lista.
        void Caricaradicifnz(string iniziale)
        {
            albero.BeginUpdate();
            albero.Nodes.Clear();
            foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
            {
                // Tag holds the full path of each node (for drives, their root name), and the
                // "..." child is a placeholder that gives the node an expand glyph until
                // Espandifnz loads the real subfolders.
                TreeNode n = new TreeNode(d.Name);
                n.Tag = d.Name;
                n.Nodes.Add(new TreeNode("..."));
                albero.Nodes.Add(n);
            }
            albero.EndUpdate();
            if (string.IsNullOrEmpty(iniziale)) return;
            try
            {
                // In file mode an existing file opens its parent folder and an existing folder
                // opens itself; in folder mode only an existing folder is used. Anything else
                // leaves the tree collapsed.
                string dir = modofile
                    ? (System.IO.File.Exists(iniziale) ? System.IO.Path.GetDirectoryName(iniziale)
                       : System.IO.Directory.Exists(iniziale) ? iniziale : null)
                    : (System.IO.Directory.Exists(iniziale) ? iniziale : null);
                if (dir != null) Espandiapercorsofnz(dir);
                // The path box shows the initial value even when it matched nothing on disk.
                tpercorso.Text = iniziale;
                // cartellacorrente is non-null here only if Espandiapercorsofnz selected a node
                // and AfterSelect ran Selezionatofnz; the list is then reloaded so the file name
                // can be searched and selected.
                if (modofile && System.IO.File.Exists(iniziale) && cartellacorrente != null)
                {
                    Caricafilefnz(cartellacorrente);
                    int i = filelista.Items.IndexOf(System.IO.Path.GetFileName(iniziale));
                    // Selecting the item raises SelectedIndexChanged, which rewrites the path box
                    // as folder plus file name.
                    if (i >= 0) filelista.SelectedIndex = i;
                }
            }
            catch { }
        }

        // Espande le cartelle fino a "dir" e seleziona il nodo corrispondente.
        void Espandiapercorsofnz(string dir)
        {
            // Example: for "C:\Users\x" the root "C:\" is matched against the drive nodes' Tag
            // values, case-insensitively.
            string radice = System.IO.Path.GetPathRoot(dir);
            TreeNode corrente = null;
            foreach (TreeNode n in albero.Nodes)
                if (string.Equals((string)n.Tag, radice, StringComparison.OrdinalIgnoreCase)) { corrente = n; break; }
            if (corrente == null) return;
            // Expand raises BeforeExpand, so Espandifnz replaces the placeholder with real
            // subfolders before they are searched.
            corrente.Expand();
            // The root is stripped and slashes of either kind are trimmed, so "C:\Users\x" leaves
            // "Users\x", split into "Users" and "x".
            string resto = dir.Substring(Math.Min(radice.Length, dir.Length)).Trim('\\', '/');
            if (resto.Length > 0)
            {
                foreach (string pezzo in resto.Split('\\', '/'))
                {
                    TreeNode prossimo = null;
                    foreach (TreeNode n in corrente.Nodes)
                        if (string.Equals(n.Text, pezzo, StringComparison.OrdinalIgnoreCase)) { prossimo = n; break; }
                    // Descent stops at the first name not found among the loaded children (for
                    // example a hidden folder), and the deepest folder reached is selected.
                    if (prossimo == null) break;
                    prossimo.Expand();
                    corrente = prossimo;
                }
            }
            albero.SelectedNode = corrente;
            corrente.EnsureVisible();
        }

        void Espandifnz(object o, TreeViewCancelEventArgs e)
        {
            TreeNode nodo = e.Node;
            // Folders load lazily: only a node whose sole child is the placeholder is filled, so
            // expanding it again does not reload.
            if (nodo.Nodes.Count == 1 && nodo.Nodes[0].Text == "...")
            {
                nodo.Nodes.Clear();
                try
                {
                    foreach (string d in System.IO.Directory.GetDirectories((string)nodo.Tag))
                    {
                        System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(d);
                        // Hidden and system folders are left out of the tree.
                        if ((di.Attributes & System.IO.FileAttributes.Hidden) != 0) continue;
                        if ((di.Attributes & System.IO.FileAttributes.System) != 0) continue;
                        TreeNode n = new TreeNode(di.Name);
                        n.Tag = d;
                        // Each subfolder gets its own placeholder only if it has subfolders; if it
                        // cannot be read, it is shown without an expand glyph.
                        try { if (System.IO.Directory.GetDirectories(d).Length > 0) n.Nodes.Add(new TreeNode("...")); }
                        catch { }
                        nodo.Nodes.Add(n);
                    }
                }
                catch { }
            }
        }

        void Selezionatofnz(object o, TreeViewEventArgs e)
        {
            // The node's Tag, not its display text, provides the full folder path.
            cartellacorrente = (string)e.Node.Tag;
            tpercorso.Text = cartellacorrente;
            if (modofile) Caricafilefnz(cartellacorrente);
        }

        void Caricafilefnz(string cartella)
        {
            // The list is always cleared first, so an unreadable folder leaves it empty.
            filelista.Items.Clear();
            try
            {
                foreach (string f in System.IO.Directory.GetFiles(cartella))
                {
                    string est = System.IO.Path.GetExtension(f).ToLowerInvariant();
                    // Extensions compare in lowercase against the parsed filter; with no filter
                    // every file is listed, and a file without an extension matches only if the
                    // filter list is empty.
                    if (filtri.Count == 0 || filtri.Contains(est))
                        filelista.Items.Add(System.IO.Path.GetFileName(f));
                }
            }
            catch { }
        }

        bool Confermafnz()
        {
            string v = tpercorso.Text.Trim();
            if (modofile)
            {
                // In file mode only a path to an existing file is accepted; otherwise a warning is
                // shown and the dialog stays open.
                if (v.Length == 0 || !System.IO.File.Exists(v)) { Messaggio.Mostrafnz(this, "Selezione", "Scegli un file esistente.", "avviso", new string[] { "OK" }); return false; }
                Percorso = v; return true;
            }
            if (v.Length == 0) { Messaggio.Mostrafnz(this, "Selezione", "Scegli o scrivi una cartella.", "avviso", new string[] { "OK" }); return false; }
            // Cartella non esistente: offri di crearla se la cartella madre esiste.
            if (!System.IO.Directory.Exists(v))
            {
                string padre = null;
                // GetDirectoryName returns null for a root and may throw on a malformed path; both
                // cases leave padre null and lead to the "not valid" warning.
                try { padre = System.IO.Path.GetDirectoryName(v); } catch { }
                if (padre != null && System.IO.Directory.Exists(padre))
                {
                    // A return of 0 from Messaggio.Mostrafnz, the first button "Crea", creates the
                    // folder; any other answer keeps the dialog open.
                    if (Messaggio.Mostrafnz(this, "Nuova cartella", "La cartella non esiste. Vuoi crearla?\n" + v, "domanda", new string[] { "Crea", "Annulla" }) == 0)
                    {
                        try { System.IO.Directory.CreateDirectory(v); }
                        catch (Exception ex) { Messaggio.Mostrafnz(this, "Nuova cartella", "Impossibile creare la cartella: " + ex.Message, "errore", new string[] { "OK" }); return false; }
                    }
                    else return false;
                }
                else { Messaggio.Mostrafnz(this, "Selezione", "Cartella non valida.", "avviso", new string[] { "OK" }); return false; }
            }
            // Reached for an existing folder or one just created successfully.
            Percorso = v; return true;
        }
    }

    // Mappa scelte<->JSON riusando Json.cs. Le sezioni menu/desktop/avvio assenti
    // dal JSON diventano liste vuote.
    public static class ScelteIo
    {
        /// <summary>
        /// Each bool list is copied into a new List of object, since that is the list type placed
        /// into the dictionary.
        /// </summary>
        public static Dictionary<string, object> Adizionariofnz(Scelte s)
        {
            Dictionary<string, object> r = Json.Nuovooggettofnz();
            r["modo"] = s.modo;
            r["cartella"] = s.cartella;
            r["avviadopo"] = s.avviadopo;
            r["migra"] = s.migra;
            r["chiusuramodo"] = s.chiusuramodo;
            r["menu"] = new List<object>();
            r["desktop"] = new List<object>();
            r["avvio"] = new List<object>();
            foreach (bool b in s.menu) ((List<object>)r["menu"]).Add(b);
            foreach (bool b in s.desktop) ((List<object>)r["desktop"]).Add(b);
            foreach (bool b in s.avvio) ((List<object>)r["avvio"]).Add(b);
            return r;
        }
        static List<bool> Listabooleanifnz(object d, string chiave)
        {
            List<bool> r = new List<bool>();
            // Any item that is not a JSON boolean becomes false, so the list keeps the same count
            // and positions as the JSON array.
            foreach (object x in Json.Listafnz(d, chiave)) r.Add(x is bool && (bool)x);
            return r;
        }
        public static Scelte Dadizionariofnz(Dictionary<string, object> d)
        {
            // Missing keys fall back to defaults: modo "utente", cartella and chiusuramodo empty,
            // avviadopo and migra true.
            return new Scelte {
                modo = Json.Testofnz(d, "modo", "utente"),
                cartella = Json.Testofnz(d, "cartella", ""),
                avviadopo = Json.Boolfnz(d, "avviadopo", true),
                migra = Json.Boolfnz(d, "migra", true),
                chiusuramodo = Json.Testofnz(d, "chiusuramodo", ""),
                menu = Listabooleanifnz(d, "menu"),
                desktop = Listabooleanifnz(d, "desktop"),
                avvio = Listabooleanifnz(d, "avvio")
            };
        }
    }
}
