using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace InstallerDorlaFen
{
    /// <summary>Percorsi relativi del pacchetto, modelli, cartelle di destinazione e nomi dei file.</summary>
    public static class Percorsi
    {
        /// <summary>Percorso relativo con le sole barre '/', senza './' o '/' all'inizio (la barra finale resta).</summary>
        public static string Normalizzafnz(string rel)
        {
            // A null path becomes empty, and every backslash becomes '/' before the other rules
            // run.
            string r = (rel ?? "").Trim().Replace('\\', '/');
            // A single Replace pass turns "///" into "//", so it repeats until no double slash is
            // left.
            while (r.Contains("//"))
            {
                r = r.Replace("//", "/");
            }
            // Only leading "./" and "/" are stripped, as many times as they occur. For example,
            // "././/x/" becomes "x/". Inner "./" and ".." segments stay.
            while (r.StartsWith("./") || r.StartsWith("/"))
            {
                r = r.Substring(r[0] == '/' ? 1 : 2);
            }
            // A lone "." stands for the root and becomes the empty path.
            return r == "." ? "" : r;
        }

        /// <summary>Barre '/' e '\' nel separatore del sistema.</summary>
        public static string Osfnz(string rel)
        {
            return (rel ?? "").Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Vero se il percorso relativo risponde ad almeno un modello ('*' qualsiasi sequenza, '?' un carattere), senza distinguere maiuscole e minuscole.</summary>
        public static bool Corrispondeunofnz(string rel, List<string> modelli)
        {
            string r = Normalizzafnz(rel);
            foreach (string m in modelli)
            {
                string modello = "^" + Regex.Escape(Normalizzafnz(m)).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(r, modello, RegexOptions.IgnoreCase | RegexOptions.Singleline))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Vero se il percorso e' la cartella stessa o sta dentro di essa.</summary>
        public static bool Sottopercorsofnz(string percorso, string cartella)
        {
            // A null or empty value on either side is never a match.
            if (string.IsNullOrEmpty(percorso) || string.IsNullOrEmpty(cartella))
            {
                return false;
            }
            // Trailing separators are trimmed so "C:\App\" equals "C:\App". The separator added
            // after c keeps "C:\App2" from counting as inside "C:\App".
            string p = Osfnz(percorso).TrimEnd(Path.DirectorySeparatorChar);
            string c = Osfnz(cartella).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(p, c, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(c + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Percorso completo di un file del pacchetto: non puo' uscire dalla cartella di installazione.</summary>
        public static string Destinazionesicurafnz(string cartella, string rel)
        {
            // Both paths are made full first, so any ".." in rel is resolved before the check.
            string basecartella = Path.GetFullPath(cartella);
            string completo = Path.GetFullPath(Path.Combine(basecartella, Osfnz(rel)));
            // This rejects targets outside the folder, and also a target that is the folder itself
            // or one of its parents, such as rel "" or ".". Both fail with exit code 3.
            if (!Sottopercorsofnz(completo, basecartella) || Sottopercorsofnz(basecartella, completo))
            {
                throw new ErroreStrumento(3, "Percorso non ammesso nel pacchetto (esce dalla cartella di installazione): " + rel);
            }
            return completo;
        }

        /// <summary>
        /// Environment variables are expanded first, then the separators are converted.
        /// </summary>
        public static string Espandifnz(ISistema sistema, string testo)
        {
            return Osfnz(sistema.Espandivariabilifnz(testo));
        }

        /// <summary>Cartella proposta per l'installazione: cartella base del modo piu' la sottocartella del programma.</summary>
        public static string Cartelladestinazionefnz(ISistema sistema, Dictionary<string, object> manifesto, string modo)
        {
            // "tutti" selects the all-users base, and any other mode selects the per-user base.
            // Missing keys give "".
            string basecartella = Espandifnz(sistema, Json.Testofnz(manifesto, modo == "tutti" ? "cartellabasetutti" : "cartellabaseutente", ""));
            return Path.Combine(basecartella, Osfnz(Json.Testofnz(manifesto, "sottocartella", "")));
        }

        /// <summary>Nome utilizzabile come file o cartella: i caratteri non ammessi diventano '_'.</summary>
        public static string Sanificanomefnz(string nome, string predefinito)
        {
            // Dots are trimmed at both ends. Cutting to the maximum length can expose new trailing
            // dots, so they are trimmed again. A result made only of '_' counts as empty.
            string r = Regex.Replace(nome ?? "", Globali.glocaratterinomefile, "_").Trim('.');
            if (r.Length > Globali.glolunghezzamassimanomefile)
            {
                r = r.Substring(0, Globali.glolunghezzamassimanomefile).Trim('.');
            }
            return r.Trim('_').Length == 0 ? predefinito : r;
        }

        /// <summary>Identificativo: lettere minuscole, cifre e '_', mai vuoto.</summary>
        public static string Creaidentificativofnz(string nome)
        {
            // Runs of other characters collapse into one '_' after lowering. For example, "My App
            // 2.0" becomes "my_app_2_0", and accented letters become '_' too.
            string r = Regex.Replace((nome ?? "").ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
            return r.Length == 0 ? "app" : r;
        }

        /// <summary>Nome senza la sigla "DorlaFen" (se richiesto), mai vuoto.</summary>
        public static string Nomeepuratofnz(string nome, bool epura)
        {
            string n = nome ?? "";
            if (epura)
            {
                // Every match, in any case, becomes a space, then spaces are collapsed and the
                // ends trimmed. If nothing is left, the original name is returned, and "App" only
                // when that is null or empty.
                n = Regex.Replace(n, "DorlaFen", " ", RegexOptions.IgnoreCase);
                n = Regex.Replace(n, "\\s+", " ").Trim(' ', '-', '_');
            }
            if (n.Length > 0)
            {
                return n;
            }
            return string.IsNullOrEmpty(nome) ? "App" : nome;
        }

        /// <summary>Nome di un collegamento: un nome di file valido per Windows.</summary>
        public static string Nomecollegamentofnz(string nome, string predefinito)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in nome ?? "")
            {
                // Control characters and the characters Windows forbids in file names become '_'.
                sb.Append(c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c);
            }
            // Windows does not keep trailing dots or spaces in file names.
            string r = sb.ToString().Trim().TrimEnd('.', ' ');
            // Reserved device names, with or without an extension, get a leading '_'. For example,
            // "con.txt" becomes "_con.txt".
            if (Regex.IsMatch(r, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\..*)?$", RegexOptions.IgnoreCase))
            {
                r = "_" + r;
            }
            return r.Length == 0 ? predefinito : r;
        }

        /// <summary>
        /// Nome del file di setup: quello indicato (con .exe aggiunto se manca), altrimenti dal nome del programma
        /// principale o del progetto con "_Setup.exe", cosi' non coincide mai con il programma stesso.
        /// </summary>
        public static string Nomesetupfnz(string nomesetup, string eseprincipale, string nome)
        {
            if (!string.IsNullOrEmpty(nomesetup))
            {
                // An explicit name is not sanitized; it only gets ".exe" appended. For example,
                // "Setup" becomes "Setup.exe".
                return nomesetup.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? nomesetup : nomesetup + ".exe";
            }
            // For example, "bin/Foo.exe" gives "Foo_Setup.exe".
            string radice = Path.GetFileNameWithoutExtension(eseprincipale ?? "");
            if (radice.Length == 0)
            {
                radice = nome;
            }
            return Sanificanomefnz(radice, "App") + "_Setup.exe";
        }
    }
}
