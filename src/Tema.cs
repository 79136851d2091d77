// Tema.cs
// Palette e controlli WinForms con i colori DorlaFen, intestazione, firma, barra di avanzamento.

using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Shared palette and control factories that the header, footer, progress bar and forms below
    /// all draw from; the colors are public mutable static fields, and since Color is a value type
    /// each control keeps the value it was given, so changing a field affects only controls created
    /// afterwards.
    /// </summary>
    public static class Tema
    {
        public static Color glosfondo = Color.FromArgb(30, 31, 36);
        public static Color glosfondoinput = Color.FromArgb(43, 45, 52);
        public static Color glotestoinput = Color.FromArgb(236, 236, 240);
        public static Color glotestoetichette = Color.FromArgb(212, 214, 222);
        public static Color glonota = Color.FromArgb(156, 160, 174);
        public static Color gloseparatore = Color.FromArgb(62, 65, 76);
        public static Color gloaccento = Color.FromArgb(79, 163, 224);
        public static Color glotitlebar = Color.FromArgb(22, 23, 27);
        public static Color gloareascura = Color.FromArgb(24, 25, 29);
        public static Color glowarning = Color.FromArgb(230, 180, 70);
        public static Color glook = Color.FromArgb(96, 196, 122);
        public static Color gloerrore = Color.FromArgb(226, 96, 96);

        /// <summary>
        /// Each call returns a new Segoe UI font of the given point size, bold or regular; every
        /// font in the theme passes through here, so the family is set in this one place.
        /// </summary>
        public static Font Fontfnz(float dimensione, bool grassetto)
        {
            return new Font("Segoe UI", dimensione, grassetto ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Gives the form the dark background, label text color and 9.5-point base font; PiedeFirma
        /// copies the form's BackColor when it is built, so this must run before the footer is
        /// created.
        /// </summary>
        public static void Applicaformfnz(Form f)
        {
            f.BackColor = glosfondo;
            f.ForeColor = glotestoetichette;
            f.Font = Fontfnz(9.5f, false);
        }

        // Ruoli: primario, neutro, positivo, distruttivo.
        public static Button Pulsanteruolofnz(string testo, string ruolo, int larghezza)
        {
            // Roles are compared as exact strings: "primario", "positivo" and "distruttivo" pick
            // their own fill, and any other string, "neutro" included, gets the separator color.
            Color sfondo = ruolo == "primario" ? gloaccento : ruolo == "positivo" ? glook : ruolo == "distruttivo" ? gloerrore : gloseparatore;
            Button b = new Button();
            b.Text = testo;
            b.Width = larghezza;
            b.Height = 32;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.UseVisualStyleBackColor = false;
            b.BackColor = sfondo;
            // Only "neutro" gets light text; every other role, an unrecognized one included, gets
            // the dark title-bar color as text against its bright fill.
            b.ForeColor = ruolo == "neutro" ? glotestoinput : glotitlebar;
            b.Font = Fontfnz(9.5f, ruolo == "primario");
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// Two-role shorthand where true maps to "primario" and false to "neutro".
        /// </summary>
        public static Button Pulsantefnz(string testo, bool primario, int larghezza)
        {
            return Pulsanteruolofnz(testo, primario ? "primario" : "neutro", larghezza);
        }

        /// <summary>
        /// Common setup for CheckBox and RadioButton through the ButtonBase constraint; it returns
        /// the same instance typed as passed in, so Spuntafnz and Sceltafnz can set Checked without
        /// a cast.
        /// </summary>
        static T Sceltabasefnz<T>(T c, string testo, int x, int y, int larghezza) where T : ButtonBase
        {
            c.Text = testo;
            c.Left = x;
            c.Top = y;
            // A width of zero or less keeps the control's default width.
            if (larghezza > 0)
            {
                c.Width = larghezza;
            }
            c.Font = Fontfnz(9.5f, false);
            // Must follow the Font assignment, because the row height is computed from that font.
            c.Height = Altezzaspuntafnz(c.Font);
            c.ForeColor = glotestoetichette;
            c.BackColor = glosfondo;
            c.FlatStyle = FlatStyle.Flat;
            return c;
        }

        public static CheckBox Spuntafnz(string testo, int x, int y, int larghezza, bool selezionata)
        {
            CheckBox c = Sceltabasefnz(new CheckBox(), testo, x, y, larghezza);
            c.Checked = selezionata;
            return c;
        }

        public static RadioButton Sceltafnz(string testo, int x, int y, int larghezza, bool selezionata)
        {
            RadioButton r = Sceltabasefnz(new RadioButton(), testo, x, y, larghezza);
            r.Checked = selezionata;
            return r;
        }

        public static Label Etichettafnz(string testo, int x, int y, int larghezza, bool nota)
        {
            Label l = new Label();
            l.Text = testo;
            // With AutoSize off and a fixed 20-pixel height, the label keeps the given width and
            // has room for a single line of text.
            l.AutoSize = false;
            l.Left = x;
            l.Top = y;
            l.Width = larghezza;
            l.Height = 20;
            l.ForeColor = nota ? glonota : glotestoetichette;
            // Transparent lets the label show its parent's background, whether the title bar or a
            // page body.
            l.BackColor = Color.Transparent;
            return l;
        }

        public static TextBox Campofnz(int x, int y, int larghezza, bool sololettura)
        {
            TextBox t = new TextBox();
            t.Left = x;
            t.Top = y;
            t.Width = larghezza;
            t.ReadOnly = sololettura;
            t.BackColor = glosfondoinput;
            t.ForeColor = glotestoinput;
            t.BorderStyle = BorderStyle.FixedSingle;
            return t;
        }

        // Altezza di una riga che contiene una casella di spunta in quel carattere.
        public static int Altezzaspuntafnz(Font font)
        {
            // Adds 8 pixels of padding to the font height with a 22-pixel floor: a font height of
            // 17 gives 25, a height of 12 gives 22.
            return Math.Max(22, font.Height + 8);
        }

        // Apre una cartella o un indirizzo web con la shell; un errore non deve chiudere la finestra.
        public static void Apriindirizzofnz(string indirizzo)
        {
            try
            {
                // UseShellExecute lets the shell pick the handler, so a folder opens in the file
                // browser and a web address in the default browser.
                Process.Start(new ProcessStartInfo(indirizzo) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // The failure is logged at WARN level with the address and message and is not
                // rethrown.
                Registro.Scrivifnz("Tema", "apri indirizzo", "WARN", indirizzo + ": " + e.Message);
            }
        }
    }

    // Intestazione in alto: logo, titolo, sito, aiuto e (solo se c'e' chi le gestisce) impostazioni.
    public static class Intestazione
    {
        /// <summary>
        /// Builds a 64-pixel top-docked header; x is the left edge of the text, starting at 16 and
        /// moving to 68 when the 40-pixel logo plus a 12-pixel gap is placed, so title and link
        /// shift right only when a logo is given.
        /// </summary>
        public static Panel Creafnz(string titolo, Image logo, string sito, EventHandler aiuto, EventHandler impostazioni)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Top;
            p.Height = 64;
            p.BackColor = Tema.glotitlebar;
            int x = 16;
            if (logo != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = logo;
                pb.SizeMode = PictureBoxSizeMode.Zoom;
                pb.SetBounds(x, 12, 40, 40);
                p.Controls.Add(pb);
                x += 52;
            }
            Label t = new Label();
            t.Text = titolo;
            t.AutoSize = true;
            t.Location = new Point(x, 8);
            t.Font = Tema.Fontfnz(14f, true);
            t.ForeColor = Tema.glotestoinput;
            p.Controls.Add(t);
            LinkLabel l = new LinkLabel();
            l.Text = sito;
            l.AutoSize = true;
            l.Location = new Point(x + 2, 38);
            l.LinkColor = Tema.gloaccento;
            l.ActiveLinkColor = Tema.gloaccento;
            // The handler captures sito, so the link opens exactly the string it displays.
            l.LinkClicked += delegate { Tema.Apriindirizzofnz(sito); };
            p.Controls.Add(l);

            FlowLayoutPanel destra = new FlowLayoutPanel();
            destra.Dock = DockStyle.Right;
            // RightToLeft puts the first button added, help, at the right edge and settings to its
            // left; the 100-pixel width fits both 36-pixel buttons.
            destra.FlowDirection = FlowDirection.RightToLeft;
            destra.Width = 100;
            destra.Padding = new Padding(0, 16, 12, 0);
            destra.BackColor = Color.Transparent;
            Button baiuto = Tema.Pulsanteruolofnz("?", "neutro", 36);
            baiuto.Click += aiuto;
            destra.Controls.Add(baiuto);
            if (impostazioni != null)
            {
                Button bimpostazioni = Tema.Pulsanteruolofnz("\u2699", "neutro", 36);
                // The gear glyph gets a larger 12-point font than the role's default.
                bimpostazioni.Font = Tema.Fontfnz(12f, false);
                bimpostazioni.Click += impostazioni;
                destra.Controls.Add(bimpostazioni);
            }
            p.Controls.Add(destra);
            return p;
        }
    }

    // Firma in fondo alla finestra con la versione dello strumento.
    public class PiedeFirma : Label
    {
        public PiedeFirma(Form form)
        {
            Dock = DockStyle.Bottom;
            Height = 22;
            AutoSize = false;
            TextAlign = ContentAlignment.MiddleCenter;
            // The text is Globali.glocreditoformato formatted with the tool version as its only
            // argument.
            Text = string.Format(Globali.glocreditoformato, Globali.gloversionestrumento);
            Font = Tema.Fontfnz(8f, false);
            ForeColor = Tema.glonota;
            // The form's background is read once here, so the footer does not follow later changes
            // to form.BackColor.
            BackColor = form.BackColor;
        }
    }

    // Barra di avanzamento disegnata con i colori del tema (0-100).
    public class BarraAvanzamento : Control
    {
        /// <summary>
        /// Fill percentage, kept within 0 to 100 by Valorebarrafnz.
        /// </summary>
        int valore;

        public BarraAvanzamento()
        {
            // Double buffering avoids flicker when the bar repaints on every update.
            DoubleBuffered = true;
            BackColor = Tema.gloareascura;
        }

        public int Valorebarrafnz
        {
            get { return valore; }
            // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0; Invalidate
            // schedules a repaint with the new value.
            set { valore = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (SolidBrush b = new SolidBrush(Tema.gloaccento))
            {
                // Integer math with the multiplication first: a 250-pixel bar at 37 fills
                // 250*37/100 = 92 pixels, and the rest shows the dark BackColor.
                e.Graphics.FillRectangle(b, 0, 0, ClientSize.Width * valore / 100, ClientSize.Height);
            }
        }
    }

    // Corpo di pagina che scorre senza sfarfallio.
    public class CorpoScorrevole : FlowLayoutPanel
    {
        public CorpoScorrevole()
        {
            DoubleBuffered = true;
        }
    }
}
