/*
 * Builds the installer configuration by laying a JSON file over built-in defaults. Caricafnz is
 * the entry point and works in a set order. It records the tool folder, reads the version from
 * app.json, merges the general cfg file over Predefinitifnz, and then sets the global log switch.
 * JSON files are written through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace InstallerDorlaFen
{
    public static class Impostazioni
    {
        /// <summary>
        /// Each call builds a new dictionary, so a caller can change the result without touching
        /// later defaults.
        /// </summary>
        public static Dictionary<string, object> Predefinitifnz()
        {
            var p = Json.Nuovooggettofnz();
            p["cartellabaseutente"] = "%LOCALAPPDATA%\\Programs\\DorlaFen";
            p["cartellabasetutti"] = "%ProgramFiles%\\DorlaFen";
            p["modoinstallazione"] = "scelta";
            p["modopredefinito"] = "utente";
            var chiusura = Json.Nuovooggettofnz();
            chiusura["modo"] = "automatica";
            chiusura["attesasecondi"] = (long)10;
            chiusura["riapri"] = true;
            p["chiusuraprogrammi"] = chiusura;
            p["migrazione"] = "chiedi";
            var avvio = Json.Nuovooggettofnz();
            avvio["modo"] = "chiave";
            p["avvioautomatico"] = avvio;
            p["nonsovrascrivere"] = new List<object> { "cfg/*", "log/*" };
            p["escludi"] = new List<object> { "installer.json", "*.pdb", "memoria/*", "log/*" };
            p["epuradorlafen"] = true;
            p["scorciatoiadisinstalla"] = false;
            p["logattivo"] = false;
            return p;
        }

        /// <summary>
        /// Merges recursively only where both sides hold an object. Lists and scalars in sopra
        /// replace the base value whole. For example, sopra {chiusuraprogrammi:{modo:"manuale"}}
        /// yields {modo:"manuale", attesasecondi:10, riapri:true}. The copy is shallow, so values
        /// not overridden are shared with baseval. A null sopra returns a plain copy.
        /// </summary>
        public static Dictionary<string, object> Uniscifnz(Dictionary<string, object> baseval, Dictionary<string, object> sopra)
        {
            var ris = Json.Nuovooggettofnz();
            foreach (var kv in baseval) ris[kv.Key] = kv.Value;
            if (sopra == null) return ris;
            foreach (var kv in sopra)
            {
                if (kv.Value is Dictionary<string, object> sotto && ris.ContainsKey(kv.Key) && ris[kv.Key] is Dictionary<string, object> baseSotto)
                    ris[kv.Key] = Uniscifnz(baseSotto, sotto);
                else
                    ris[kv.Key] = kv.Value;
            }
            return ris;
        }

        public static string Leggitestofilefnz(string percorso)
        {
            return File.ReadAllText(percorso, new UTF8Encoding(false));
        }

        public static Dictionary<string, object> Leggifilejsonfnz(string percorso)
        {
            try
            {
                // The "as" cast turns a top-level array or scalar into null, which is then
                // reported as error code 1.
                var r = Json.Leggifnz(Leggitestofilefnz(percorso)) as Dictionary<string, object>;
                if (r == null) throw new ErroreStrumento(1, "Il file non contiene un oggetto JSON: " + percorso);
                return r;
            }
            catch (FormatException e)
            {
                throw new ErroreStrumento(1, "File JSON non valido (" + percorso + "): " + e.Message);
            }
        }

        public static void Scrivifilejsonfnz(string percorso, object valore)
        {
            string acc = Path.GetDirectoryName(percorso);
            if (!string.IsNullOrEmpty(acc)) Directory.CreateDirectory(acc);
            // Writing the whole text to the .tmp file first means an exception during writing
            // leaves the existing file as it was. The file is written as UTF-8 without BOM, with a
            // trailing newline.
            string tmp = percorso + ".tmp";
            File.WriteAllText(tmp, Json.Scrivifnz(valore, true) + "\n", new UTF8Encoding(false));
            if (File.Exists(percorso)) File.Delete(percorso);
            File.Move(tmp, percorso);
        }

        /// <summary>
        /// Finds the folder that holds app.json. For an exe in C:\App\bin with C:\App\app.json, it
        /// returns C:\App. If neither folder has app.json, it returns the exe folder.
        /// </summary>
        public static string Cartellabasefnz(string cartellaexe)
        {
            if (File.Exists(Path.Combine(cartellaexe, Globali.glonomefileappjson)))
                return cartellaexe;
            // Trailing separators are trimmed so that GetDirectoryName returns the parent and not
            // the same folder.
            string p = Path.GetDirectoryName(cartellaexe.TrimEnd(Path.DirectorySeparatorChar, '/', '\\'));
            if (!string.IsNullOrEmpty(p) && File.Exists(Path.Combine(p, Globali.glonomefileappjson)))
                return p;
            return cartellaexe;
        }

        public static Dictionary<string, object> Caricafnz(string cartellastrumento, string percorsocfg)
        {
            Globali.glocartellastrumento = cartellastrumento;
            string appjson = Path.Combine(cartellastrumento, Globali.glonomefileappjson);
            Globali.gloversionestrumento = "";
            if (File.Exists(appjson))
            {
                // A missing or non-object app.json leaves the version empty, but I/O errors are
                // not caught.
                try { Globali.gloversionestrumento = Json.Testofnz(Leggifilejsonfnz(appjson), "versione", ""); }
                catch (ErroreStrumento) { }
            }
            var cfg = Predefinitifnz();
            string cfgfile = !string.IsNullOrEmpty(percorsocfg) ? percorsocfg
                : Path.Combine(Path.Combine(cartellastrumento, "cfg"), Globali.glonomefilecfggenerale);
            // If the file is missing, the defaults are kept unchanged.
            if (File.Exists(cfgfile))
                cfg = Uniscifnz(cfg, Leggifilejsonfnz(cfgfile));
            Globali.glologattivo = Json.Boolfnz(cfg, "logattivo", false);
            return cfg;
        }
    }
}
