/*
 * Stands in for the system interface during tests by keeping all state in public fields that a
 * test can preset and then inspect. Registry values live in one case-insensitive dictionary, and
 * processes count as running only while their id is in the live set. Commands, program launches
 * and files scheduled for self-deletion are only recorded in lists, and nothing is actually run.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InstallerDorlaFen.Tests
{
    // ISistema finto: registro in memoria, processi simulati, comandi registrati.
    public class SistemaFinto : ISistema
    {
        public bool amministratore = true;
        public Dictionary<string, string> registro = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<InfoProcesso> processi = new List<InfoProcesso>();
        /// <summary>
        /// A process in the list is reported only while its id is also in this set, so a test must
        /// add it to both.
        /// </summary>
        public HashSet<int> vivi = new HashSet<int>();
        public bool chiusuracortese = true;     // il processo si chiude alla richiesta gentile
        public List<string> comandi = new List<string>();
        public List<string> autoeliminati = new List<string>();
        public string speciali;

        public SistemaFinto(string speciali) { this.speciali = speciali; }

        /// <summary>
        /// A value's key joins root and key with one backslash and the name with two; for example,
        /// "HKCU", "Software\X" and "Ver" give "HKCU\Software\X\\Ver".
        /// </summary>
        static string Chiavefnz(string radice, string chiave, string nome) { return radice + "\\" + chiave + "\\\\" + nome; }

        public bool Eamministratorefnz() { return amministratore; }
        public string Leggiregistrofnz(string radice, string chiave, string nome)
        {
            string v;
            return registro.TryGetValue(Chiavefnz(radice, chiave, nome), out v) ? v : null;
        }
        /// <summary>
        /// The type argument is ignored, so every value is stored as a plain string.
        /// </summary>
        public void Scriviregistrofnz(string radice, string chiave, string nome, string valore, string tipo) { registro[Chiavefnz(radice, chiave, nome)] = valore; }
        public void Eliminavaloreregistrofnz(string radice, string chiave, string nome) { registro.Remove(Chiavefnz(radice, chiave, nome)); }
        public void Eliminachiaveregistrofnz(string radice, string chiave)
        {
            // Keys are copied first because removing from a dictionary while enumerating it
            // throws. The trailing backslash in the prefix removes the key's own values and its
            // subkeys, but not a sibling key like "Software\XY".
            foreach (string k in new List<string>(registro.Keys))
                if (k.StartsWith(radice + "\\" + chiave + "\\", StringComparison.OrdinalIgnoreCase)) registro.Remove(k);
        }
        public List<InfoProcesso> Elencaprocessifnz() { return processi.FindAll(p => vivi.Contains(p.id)); }
        /// <summary>
        /// When polite closing is off, the id stays live and false is returned, so the caller has
        /// to fall back to termination.
        /// </summary>
        public bool Chiudiprocessofnz(int id) { if (chiusuracortese) vivi.Remove(id); return chiusuracortese; }
        public void Terminaprocessofnz(int id) { vivi.Remove(id); }
        public bool Processovivofnz(int id) { return vivi.Contains(id); }
        public void Creacollegamentofnz(string percorsolnk, string destinazione, string argomenti, string cartellalavoro, string icona, string descrizione)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(percorsolnk));
            // The shortcut file only holds the destination text, which a test can read back.
            File.WriteAllText(percorsolnk, destinazione);
        }
        public int Eseguicomandofnz(string programma, string argomenti, out string uscita)
        {
            comandi.Add(programma + " " + argomenti);
            // Each command reports success with empty output.
            uscita = "";
            return 0;
        }
        public string Cartellaspecialefnz(string nome) { return Path.Combine(speciali, nome); }
        public string Espandivariabilifnz(string testo) { return Environment.ExpandEnvironmentVariables(testo ?? ""); }
        public void Avviaprogrammafnz(string percorso, string argomenti, string cartellalavoro) { comandi.Add("avvia " + percorso); }
        public bool Rilanciaamministratorefnz(string argomenti) { return false; }
        public void Programmaautoeliminazionefnz(List<string> file, string cartella, bool ricorsivo) { autoeliminati.AddRange(file); }
        public void Attendifnz(int millisecondi) { }
    }
}
