// Messaggio.cs
// Messaggio modale con i colori del tema: restituisce l'indice del pulsante premuto, -1 se chiuso altrimenti.

using System;
using System.Drawing;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Shows a modal themed dialog and returns the index into pulsanti of the button that was
    /// clicked, or -1 if the window was closed any other way.
    /// </summary>
    public static class Messaggio
    {
        // tipo: info, avviso, errore, domanda, ok
        public static int Mostrafnz(IWin32Window proprietario, string titolo, string testo, string tipo, params string[] pulsanti)
        {
            Avvio.Preparaguifnz();
            // Only a button click changes this, so closing with the title-bar X or Esc leaves -1.
            int scelta = -1;
            // "avviso", "errore" and "ok" get their own colour; "info", "domanda" and any other
            // value fall back to the accent colour.
            Color colore = tipo == "avviso" ? Tema.glowarning : tipo == "errore" ? Tema.gloerrore : tipo == "ok" ? Tema.glook : Tema.gloaccento;
            using (Form f = new Form())
            {
                Tema.Applicaformfnz(f);
                f.Text = titolo;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                // Without an owner the dialog gets its own taskbar entry and is centred on the
                // screen.
                f.ShowInTaskbar = proprietario == null;
                f.StartPosition = proprietario == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

                Panel striscia = new Panel();
                striscia.Dock = DockStyle.Left;
                striscia.Width = 6;
                striscia.BackColor = colore;

                Label l = new Label();
                l.Text = testo;
                // Wrapping is capped at 460 px and the label gets 8 px of padding; text measuring
                // 300x45 gives a 308x53 label.
                Size misura = TextRenderer.MeasureText(testo, f.Font, new Size(460, 0), TextFormatFlags.WordBreak);
                l.SetBounds(24, 20, Math.Min(460, misura.Width) + 8, misura.Height + 8);
                l.ForeColor = Tema.glotestoinput;
                // Keeps a literal '&' in the text from turning into an underlined access key.
                l.UseMnemonic = false;

                Button[] bottoni = new Button[pulsanti.Length];
                for (int i = 0; i < pulsanti.Length; i++)
                {
                    // The copy is needed because a for-loop variable is shared by all the
                    // closures, so every click would otherwise report pulsanti.Length.
                    int indice = i;
                    Button b = Tema.Pulsanteruolofnz(pulsanti[i], i == 0 ? "primario" : "neutro", Math.Max(90, TextRenderer.MeasureText(pulsanti[i], f.Font).Width + 28));
                    b.Click += delegate { scelta = indice; f.Close(); };
                    // Buttons are stored in reverse, so pulsanti[0], the primary one, ends up last
                    // in the right-aligned bar; {"Si","No"} becomes {No, Si}.
                    bottoni[pulsanti.Length - 1 - i] = b;
                }
                if (bottoni.Length > 0)
                {
                    // The last array slot is pulsanti[0], so Enter picks the first caption.
                    f.AcceptButton = bottoni[bottoni.Length - 1];
                }
                FlowLayoutPanel barra = Impagina.Barrapulsantifnz("destra", bottoni);

                f.Controls.Add(l);
                f.Controls.Add(striscia);
                f.Controls.Add(barra);
                // The window is at least 360 px wide; the height is the label plus 36 px of
                // margins plus the button bar.
                f.ClientSize = new Size(Math.Max(360, l.Width + 48), l.Height + 36 + barra.Height);
                f.ShowDialog(proprietario);
            }
            return scelta;
        }
    }
}
