/*
 * Test fixture that builds a throwaway project in its own temp folder: an app descriptor, two
 * program files (one under compilato/), a settings file under cfg, and a general settings file
 * that points the user install base to a folder under the same root. Tests change the installer
 * dictionary or rewrite files with Scrivifnz, then call Costruiscifnz, which writes installer.json
 * only at that moment and runs the real builder; Dispose deletes the whole root. Tests set static
 * Globali fields, so the assembly attribute makes test collections run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerDorlaFen.Tests
{
    // Cartella temporanea con un progetto da costruire: app.json, installer.json, i programmi e le impostazioni generali.
    public class Progetto : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives each instance its own root, so fixtures never share files.
        /// </summary>
        public string radice = Path.Combine(Path.GetTempPath(), "prove_dorlafen_" + Guid.NewGuid().ToString("N"));
        public string cartella;
        public string generale;
        public Dictionary<string, object> installer = Json.Nuovooggettofnz();

        public Progetto()
        {
            cartella = Path.Combine(radice, "progetto");
            Scrivifnz("app.json", "{ \"nome\": \"App DorlaFen\", \"versione\": \"1.0.0\", \"nomeartefatto\": \"App.exe\" }");
            Scrivifnz("App.exe", "programma");
            Scrivifnz("compilato/Strumenti.exe", "strumenti");
            Scrivifnz("cfg/impostazioni.json", "{ \"tema\": \"scuro\" }");
            installer["exe"] = new List<object> { Exefnz("App.exe"), Exefnz("Strumenti.exe") };
            generale = Path.Combine(radice, "generale.json");
            Dictionary<string, object> g = Json.Nuovooggettofnz();
            g["cartellabaseutente"] = Path.Combine(radice, "programmi");
            Impostazioni.Scrivifilejsonfnz(generale, g);
            // Logging starts off; a test that turns it on must reset it itself.
            Globali.glologattivo = false;
        }

        static Dictionary<string, object> Exefnz(string file)
        {
            Dictionary<string, object> e = Json.Nuovooggettofnz();
            e["file"] = file;
            e["avvioautomatico"] = true;
            return e;
        }

        public void Scrivifnz(string rel, string testo)
        {
            // rel uses forward slashes and is converted to the OS form; missing parent folders are
            // created first.
            string f = Path.Combine(cartella, Percorsi.Osfnz(rel));
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, testo);
        }

        // Costruisce il Setup con il costruttore del programma; lo stub e' l'exe del programma.
        public string Costruiscifnz()
        {
            Impostazioni.Scrivifilejsonfnz(Path.Combine(cartella, "installer.json"), installer);
            OpzioniCostruzione o = new OpzioniCostruzione();
            o.cartellaprogetto = cartella;
            o.cfg = generale;
            o.stub = typeof(Costruttore).Assembly.Location;
            return Costruttore.Costruiscifnz(o, null);
        }

        public void Dispose()
        {
            // Cleanup errors, such as a file still held open, are swallowed so they do not fail
            // the test.
            try { Directory.Delete(radice, true); } catch { }
        }
    }
}
