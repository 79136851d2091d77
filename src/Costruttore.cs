/*
 * Builds one setup executable from a program folder. It merges the general settings with
 * installer.json, reads app.json and checks the choice fields. It then collects every file to ship
 * into a case-insensitive map keyed by a slash-separated relative path, and removes excluded
 * entries and the setup being written. The sorted list is zipped into a temporary file, and a stub
 * executable (given, or the running tool's own) optionally gets the icon and version details
 * stamped on. Pacchetto.Scrivisetupfnz then joins stub, JSON manifest and zip into the setup. The
 * temporary zip, stub and converted icon are deleted whether the build succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace InstallerDorlaFen
{
    /// <summary>Crea il file unico di installazione partendo da una cartella di programma che ha un file installer.json.</summary>
    public static class Costruttore
    {
        // ----- Raccolta dei file da pacchettizzare -----

        /// <summary>
        /// Aggiunge un file alla mappa di quelli da mettere nel pacchetto. La chiave è il percorso relativo alla cartella
        /// installata, scritto con gli slash: così il confronto e i duplicati funzionano su tutte le versioni di Windows.
        /// </summary>
        private static void Aggiungifilefnz(Dictionary<string, VoceFile> mappa, string origine, string rel, Action<string> scrivi)
        {
            // Only a key that is empty after normalizing is skipped silently; every other file in
            // the package passes through this check.
            string chiave = Percorsi.Normalizzafnz(rel);
            if (chiave.Length == 0)
            {
                return;
            }
            // The map compares keys ignoring case, so "Cfg/a.txt" and "cfg/a.txt" collide. Because
            // the first entry wins, the call order in Costruiscifnz decides which source is kept:
            // programs first, then default content, then 'includi', then the shortcut icon.
            if (mappa.ContainsKey(chiave))
            {
                // Lo stesso file può arrivare da più direttive: vale il primo aggiunto.
                if (scrivi != null)
                {
                    scrivi("Attenzione: file duplicato nel pacchetto, tengo il primo: " + chiave);
                }
                return;
            }
            VoceFile v = new VoceFile();
            v.origine = origine;
            v.relativo = chiave;
            // The size is read now from the source file, which must exist or FileInfo.Length
            // throws. It is later summed into the manifest's total and the KB figure in the log.
            v.dimensione = new FileInfo(origine).Length;
            mappa[chiave] = v;
        }

        /// <summary>Unisce un prefisso e un percorso relativo con una barra: path.Combine inserirebbe la barra del sistema.</summary>
        private static string Uniscirelfnz(string prefisso, string rel)
        {
            // Trailing slashes are trimmed so that "bin/" and "a.exe" give "bin/a.exe" rather than
            // "bin//a.exe". An empty prefix returns rel unchanged, so ("", "a.exe") gives "a.exe".
            // The result is normalized again in Aggiungifilefnz.
            string p = Percorsi.Normalizzafnz(prefisso).TrimEnd('/');
            if (p.Length > 0)
            {
                return p + "/" + rel;
            }
            return rel;
        }

        /// <summary>
        /// Aggiunge un elemento tra quelli inclusi: un file, una cartella (presa fin nelle sottocartelle) oppure i file
        /// che rispondono a un modello con caratteri di sostituzione. Si scrive come stringa secca o come oggetto {da, a}.
        /// Se da non esiste la creazione si ferma con un errore.
        /// </summary>
        private static void Aggiungiincludifnz(string progetto, object voce, Dictionary<string, VoceFile> mappa, Action<string> scrivi)
        {
            // da is the source path relative to the project; a is the optional destination inside
            // the installed folder.
            string da;
            string a = null;
            // A plain string sets only da. An object may also carry a. A stays null when the key
            // is absent, and null differs from an empty string: null keeps the source layout,
            // while "" places the files at the package root.
            string testo = voce as string;
            if (testo != null)
            {
                da = testo;
            }
            else
            {
                da = Json.Testofnz(voce, "da", "");
                object v = Json.Valorefnz(voce, "a");
                if (v != null)
                {
                    // Convert.ToString lets a number or a boolean written in JSON still act as a
                    // destination path.
                    a = Convert.ToString(v);
                }
            }

            string dan = Percorsi.Normalizzafnz(da);
            // An entry that normalizes to nothing is ignored rather than treated as the whole
            // project folder.
            if (dan.Length == 0)
            {
                return;
            }
            string assoluto = Path.Combine(progetto, Percorsi.Osfnz(dan));

            // Caratteri di sostituzione: si scelgono i file che rispondono nella cartella.
            if (dan.IndexOf('*') >= 0 || dan.IndexOf('?') >= 0)
            {
                string cartella = Path.GetDirectoryName(assoluto);
                string modello = Path.GetFileName(assoluto);
                // The prefix is taken from the normalized relative form, so package keys never
                // contain the absolute project path.
                string prefisso = dan.Contains("/") ? dan.Substring(0, dan.LastIndexOf('/')) : "";
                if (Directory.Exists(cartella))
                {
                    foreach (string f in Directory.GetFiles(cartella, modello))
                    {
                        Aggiungifilefnz(mappa, f, a == null ? Uniscirelfnz(prefisso, Path.GetFileName(f)) : Uniscirelfnz(a, Path.GetFileName(f)), scrivi);
                    }
                }
                return;
            }

            if (Directory.Exists(assoluto))
            {
                // The search covers every subfolder. Cutting assoluto.Length characters from each
                // result leaves the part below the included folder, which is appended to da, or to
                // a when given. Files in cfg\sub therefore keep their sub folder in the package.
                foreach (string f in Directory.GetFiles(assoluto, "*", SearchOption.AllDirectories))
                {
                    string dentro = Percorsi.Normalizzafnz(f.Substring(assoluto.Length));
                    Aggiungifilefnz(mappa, f, a == null ? Uniscirelfnz(dan, dentro) : Uniscirelfnz(a, dentro), scrivi);
                }
                return;
            }
            if (File.Exists(assoluto))
            {
                // Il nome dietro da può essere diverso da quello della consegna: così si rinomina prima dell'inclusione.
                string rel;
                // Three cases. With no a, the source path is kept. With a empty or ending in a
                // separator, a is a folder and the file name is kept: a "bin/" with da "out/x.dll"
                // gives "bin/x.dll". Otherwise a is the full new path, so a "bin/y.dll" renames
                // the file.
                if (a == null)
                {
                    rel = dan;
                }
                else if (a.Length == 0 || a.EndsWith("/") || a.EndsWith("\\"))
                {
                    rel = Uniscirelfnz(a, Path.GetFileName(assoluto));
                }
                else
                {
                    rel = a;
                }
                Aggiungifilefnz(mappa, assoluto, rel, scrivi);
                return;
            }
            // A plain path that is neither a folder nor a file stops the whole build with code 1.
            throw new ErroreStrumento(1, "Elemento di 'includi' non trovato: " + da);
        }

        /// <summary>Trova il programma da mettere tra quelli avviabili: prima la 'origine' indicata, poi la cartella del progetto, poi la cartella compilato.</summary>
        private static string Trovaorigineexefnz(string progetto, string file, string origine)
        {
            // Candidates are tried in order and the first existing file wins; origine takes part
            // only when it is non-empty. For file "app.exe" with no origine, the search tries
            // project\app.exe and then project\compilato\app.exe. The package key stays the 'file'
            // value wherever the source was found.
            List<string> cercati = new List<string>();
            if (!string.IsNullOrEmpty(origine))
            {
                cercati.Add(Path.Combine(progetto, Percorsi.Osfnz(origine)));
            }
            cercati.Add(Path.Combine(progetto, Percorsi.Osfnz(file)));
            cercati.Add(Path.Combine(Path.Combine(progetto, "compilato"), Percorsi.Osfnz(file)));
            foreach (string c in cercati)
            {
                if (File.Exists(c))
                {
                    return c;
                }
            }
            throw new ErroreStrumento(1, "Programma non trovato: '" + file + "' (cercato anche in compilato\\). Compila prima il progetto.");
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so "Utente" is rejected when "utente" is
        /// allowed. The error lists every allowed value.
        /// </summary>
        private static void Validavalorefnz(string campo, string valore, params string[] ammessi)
        {
            foreach (string a in ammessi)
            {
                if (a == valore)
                {
                    return;
                }
            }
            throw new ErroreStrumento(1, "Valore non valido per '" + campo + "': '" + valore + "' (ammessi: " + string.Join(", ", ammessi) + ").");
        }

        // ----- Costruzione del risultato -----

        /// <summary>Costruisce il file di installazione e lo scrive nella cartella di uscita. Restituisce il percorso del risultato.</summary>
        public static string Costruiscifnz(OpzioniCostruzione o, Action<string> scrivi)
        {
            // A null writer becomes a no-op, so later progress messages need no null checks.
            if (scrivi == null)
            {
                scrivi = delegate(string s) { };
            }
            string progetto = Path.GetFullPath(o.cartellaprogetto);
            if (!Directory.Exists(progetto))
            {
                throw new ErroreStrumento(1, "Cartella del progetto non trovata: " + progetto);
            }

            // The flag is saved before loading the settings and OR-ed back afterwards. Loading can
            // therefore switch logging on, but cannot switch off a flag that was already true.
            bool logattivo = Globali.glologattivo;
            Dictionary<string, object> comuni = Impostazioni.Caricafnz(Globali.glocartellastrumento, o.cfg);
            Globali.glologattivo |= logattivo;
            // A file given in the options takes precedence over the default installer file name in
            // the project folder.
            string fileinstaller = string.IsNullOrEmpty(o.fileinstaller)
                ? Path.Combine(progetto, Globali.glonomefileinstaller)
                : o.fileinstaller;
            // A missing installer.json is not an error here: an empty object stands in, and a
            // notice is written.
            Dictionary<string, object> installer = File.Exists(fileinstaller) ? Impostazioni.Leggifilejsonfnz(fileinstaller) : Json.Nuovooggettofnz();
            if (!File.Exists(fileinstaller))
            {
                scrivi("File " + Globali.glonomefileinstaller + " non trovato: uso solo app.json e le impostazioni generali.");
            }
            // c is the merged view used for behaviour settings such as the modes, 'escludi' and
            // 'nonsovrascrivere'. Identity fields such as nome, versione and exe are read from
            // installer alone.
            Dictionary<string, object> c = Impostazioni.Uniscifnz(comuni, installer);

            // app.json fornisce nome, versione, descrizione e nome del programma principale.
            Dictionary<string, object> app = Json.Nuovooggettofnz();
            string fileapp = Path.Combine(progetto, Globali.glonomefileappjson);
            if (File.Exists(fileapp))
            {
                app = Impostazioni.Leggifilejsonfnz(fileapp);
            }
            // The top-level nomeartefatto is overridden by the first delivery whose tipoconsegna
            // is "exe". This name only feeds the setup file name.
            string eseprincipale = Json.Testofnz(app, "nomeartefatto", "");
            foreach (object cons in Json.Listafnz(app, "consegne"))
            {
                if (Json.Testofnz(cons, "tipoconsegna", "") == "exe")
                {
                    eseprincipale = Json.Testofnz(cons, "nomeartefatto", eseprincipale);
                    break;
                }
            }

            // Precedence is installer.json, then app.json, then the project folder name. Trailing
            // separators are trimmed first because GetFileName of "C:\progetti\Foo\" would be
            // empty; trimmed, it gives "Foo".
            string nome = Json.Testofnz(installer, "nome", Json.Testofnz(app, "nome", Path.GetFileName(progetto.TrimEnd('\\', '/'))));
            string versione = Json.Testofnz(installer, "versione", Json.Testofnz(app, "versione", ""));
            // An empty string counts as missing, so a blank 'versione' in both files stops the
            // build.
            if (versione.Length == 0)
            {
                throw new ErroreStrumento(1, "Versione non indicata: scrivila in installer.json o in app.json (campo 'versione').");
            }
            string editore = Json.Testofnz(installer, "editore", "");
            bool epura = Json.Boolfnz(c, "epuradorlafen", true);
            // Each derived default applies only when installer.json lacks the field. The default
            // sottocartella is built from nome and the final identificativo.
            string nomevisualizzato = Json.Testofnz(installer, "nomevisualizzato", Percorsi.Nomeepuratofnz(nome, epura));
            string identificativo = Json.Testofnz(installer, "identificativo", Percorsi.Creaidentificativofnz(nome));
            string sottocartella = Json.Testofnz(installer, "sottocartella", Percorsi.Sanificanomefnz(nome, identificativo));
            // The defaults used here must match those written into the manifest further down.
            // Otherwise a value that was never validated could reach the manifest.
            Validavalorefnz("modoinstallazione", Json.Testofnz(c, "modoinstallazione", "scelta"), "scelta", "utente", "tutti");
            Validavalorefnz("modopredefinito", Json.Testofnz(c, "modopredefinito", "utente"), "utente", "tutti");
            Validavalorefnz("migrazione", Json.Testofnz(c, "migrazione", "chiedi"), "chiedi", "automatica", "mai");
            // Only 'modo' is checked inside chiusuraprogrammi and avvioautomatico; the whole
            // objects are copied into the manifest as they are.
            Validavalorefnz("chiusuraprogrammi.modo", Json.Testofnz(Json.Oggettofnz(c, "chiusuraprogrammi"), "modo", "automatica"), "automatica", "chiedi", "solocortese");
            Validavalorefnz("avvioautomatico.modo", Json.Testofnz(Json.Oggettofnz(c, "avvioautomatico"), "modo", "chiave"), "chiave", "task");

            // ----- Elenco dei programmi consegnati, preso da installer.json -----
            List<object> exe = Json.Listafnz(installer, "exe");
            if (exe.Count == 0)
            {
                throw new ErroreStrumento(1, "Nell'installer non e' indicato nessun programma: compila il campo 'exe' di " + Globali.glonomefileinstaller + ".");
            }

            Dictionary<string, VoceFile> mappa = new Dictionary<string, VoceFile>(StringComparer.OrdinalIgnoreCase);
            List<object> listaexe = new List<object>();
            foreach (object voceex in exe)
            {
                // The normalized path is both the package key and the manifest's 'file' value.
                // This is what lets the later checks find each program in the map.
                string file = Percorsi.Normalizzafnz(Json.Testofnz(voceex, "file", ""));
                if (file.Length == 0)
                {
                    throw new ErroreStrumento(1, "Un programma dell'elenco 'exe' non ha il campo 'file'.");
                }
                string origine = Trovaorigineexefnz(progetto, file, Json.Testofnz(voceex, "origine", ""));
                // Programs enter the map before any include, so an include that targets the same
                // path is dropped with a warning.
                Aggiungifilefnz(mappa, origine, file, scrivi);

                Dictionary<string, object> rigoexe = Json.Nuovooggettofnz();
                rigoexe["file"] = file;
                rigoexe["nome"] = Json.Testofnz(voceex, "nome", Path.GetFileNameWithoutExtension(file));
                rigoexe["scorciatoiamenu"] = Json.Boolfnz(voceex, "scorciatoiamenu", true);
                rigoexe["scorciatoiadesktop"] = Json.Boolfnz(voceex, "scorciatoiadesktop", false);
                rigoexe["avvioautomatico"] = Json.Boolfnz(voceex, "avvioautomatico", false);
                // Before the add, listaexe.Count is 0 only for the first program, so by default
                // only the first is started after installation.
                rigoexe["avviadopo"] = Json.Boolfnz(voceex, "avviadopo", listaexe.Count == 0);
                rigoexe["parametri"] = Json.Testofnz(voceex, "parametri", "");
                rigoexe["cartellalavoro"] = Percorsi.Normalizzafnz(Json.Testofnz(voceex, "cartellalavoro", ""));
                Dictionary<string, object> ag = Json.Oggettofnz(voceex, "avviogestito");
                // avviogestito is copied only when both cfg and chiave are non-empty; voce may
                // stay empty.
                if (Json.Testofnz(ag, "cfg", "").Length > 0 && Json.Testofnz(ag, "chiave", "").Length > 0)
                {
                    Dictionary<string, object> av = Json.Nuovooggettofnz();
                    av["cfg"] = Json.Testofnz(ag, "cfg", "");
                    av["chiave"] = Json.Testofnz(ag, "chiave", "");
                    av["voce"] = Json.Testofnz(ag, "voce", "");
                    rigoexe["avviogestito"] = av;
                }
                listaexe.Add(rigoexe);
            }

            // ----- File da includere automaticamente: cfg, media e app.json se ci sono -----
            if (Json.Boolfnz(installer, "contenutopredefinito", true))
            {
                foreach (string a in new string[] { "cfg", "media", "app.json" })
                {
                    string ass = Path.Combine(progetto, a);
                    if (Directory.Exists(ass) || File.Exists(ass))
                    {
                        Aggiungiincludifnz(progetto, a, mappa, scrivi);
                    }
                }
            }
            // Entries are processed in file order, so among duplicates the earlier entry is kept.
            foreach (object v in Json.Listafnz(installer, "includi"))
            {
                Aggiungiincludifnz(progetto, v, mappa, scrivi);
            }

            // Icona usata per i collegamenti creati dall'installer (può essere in formato png).
            string iconasorgente = Json.Testofnz(installer, "icona", "");
            // When no icon is named, media\icon.png is preferred over media\icon.ico. The
            // separator from Path.Combine is converted again through Percorsi.Osfnz when the file
            // is opened.
            if (iconasorgente.Length == 0)
            {
                if (File.Exists(Path.Combine(progetto, "media\\icon.png")))
                {
                    iconasorgente = Path.Combine("media", "icon.png");
                }
                else if (File.Exists(Path.Combine(progetto, "media\\icon.ico")))
                {
                    iconasorgente = Path.Combine("media", "icon.ico");
                }
            }
            string iconatemp = null;
            string iconarel = "";
            // The source is converted to .ico bytes, written to a temporary file and packed at the
            // root as icona_collegamenti.ico. The manifest then names that file, or holds "" when
            // the icon is missing or conversion fails.
            if (iconasorgente.Length > 0 && File.Exists(Path.Combine(progetto, Percorsi.Osfnz(iconasorgente))))
            {
                try
                {
                    byte[] icoconsegna = RisorseExe.Leggioconvertiiconafnz(Path.Combine(progetto, Percorsi.Osfnz(iconasorgente)));
                    iconatemp = Path.Combine(Path.GetTempPath(), "nsi_" + Guid.NewGuid().ToString("N") + ".ico");
                    File.WriteAllBytes(iconatemp, icoconsegna);
                    iconarel = "icona_collegamenti.ico";
                    Aggiungifilefnz(mappa, iconatemp, iconarel, scrivi);
                }
                catch (Exception iconex)
                {
                    // Un'icona difettosa non deve bloccare tutta la creazione: si salta e avvisa.
                    scrivi("Attenzione: icona dei collegamenti non preparata (" + iconex.Message + ").");
                    iconarel = "";
                }
            }

            // ----- Cartella e manifest -----
            string usc = !string.IsNullOrEmpty(o.uscita) ? o.uscita : Path.Combine(progetto, Percorsi.Osfnz(Json.Testofnz(installer, "cartellaoutput", "compilato")));
            // The explicit name wins from the options, then from installer.json.
            // Percorsi.Nomesetupfnz also receives the main program name and nome.
            string nomefilesetup = Percorsi.Nomesetupfnz(!string.IsNullOrEmpty(o.nomesetup) ? o.nomesetup : Json.Testofnz(installer, "nomesetup", ""), eseprincipale, nome);
            string setup = Path.Combine(usc, nomefilesetup);
            string temp = Path.GetTempPath();
            // GUIDs in "N" format (32 hex digits, no dashes) keep temporary names unique across
            // concurrent builds.
            string zipTemp = Path.Combine(temp, "nsi_" + Guid.NewGuid().ToString("N") + ".zip");
            string stubTemp = Path.Combine(temp, "nsi_" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                // L'installer e gli esclusi non entrano nel pacchetto.
                List<string> esclusi = Json.Listatestifnz(c, "escludi");
                esclusi.Add(Globali.glonomefileinstaller);
                // Si toglie anche il Setup che si sta creando, confrontando il percorso completo senza distinguere maiuscole/minuscole.
                List<string> daTogliere = new List<string>();
                foreach (KeyValuePair<string, VoceFile> coppia in mappa)
                {
                    // Comparing full source paths keeps a setup that already sits at the output
                    // path, for example when compilato is included, from being packed into itself.
                    if (Percorsi.Corrispondeunofnz(coppia.Key, esclusi) || string.Equals(Path.GetFullPath(coppia.Value.origine), Path.GetFullPath(setup), StringComparison.OrdinalIgnoreCase))
                    {
                        daTogliere.Add(coppia.Key);
                    }
                }
                foreach (string da in daTogliere)
                {
                    mappa.Remove(da);
                }
                // Ogni programma dell'elenco deve essere rimasto nel pacchetto.
                foreach (object voceex in listaexe)
                {
                    // This check runs after exclusions, so an 'escludi' pattern that matches a
                    // program fails the build instead of shipping a setup without it.
                    if (!mappa.ContainsKey(Json.Testofnz(voceex, "file", "")))
                    {
                        throw new ErroreStrumento(1, "Il programma '" + Json.Testofnz(voceex, "file", "") + "' e' stato escluso dal pacchetto: controlla 'escludi'.");
                    }
                }

                // ----- Voci di menu contestuale -----
                List<object> vocimenu = new List<object>();
                foreach (object v in Json.Listafnz(installer, "menucontestuale"))
                {
                    string testo = Json.Testofnz(v, "testo", "").Trim();
                    if (testo.Length == 0)
                    {
                        throw new ErroreStrumento(1, "Una voce di 'menucontestuale' non ha il campo 'testo'.");
                    }
                    // When 'exe' is absent, the first program's file is used. The path must be a
                    // key still present in the map, compared ignoring case.
                    string ex = Percorsi.Normalizzafnz(Json.Testofnz(v, "exe", listaexe.Count > 0 ? Json.Testofnz(listaexe[0], "file", "") : ""));
                    if (!mappa.ContainsKey(ex))
                    {
                        throw new ErroreStrumento(1, "La voce '" + testo + "' di 'menucontestuale' indica un programma non presente nel pacchetto: " + ex);
                    }
                    // tipo defaults to "entrambi" and must be one of the three allowed values.
                    string tv = Json.Testofnz(v, "tipo", "entrambi");
                    Validavalorefnz("menucontestuale.tipo", tv, "file", "cartelle", "entrambi");
                    Dictionary<string, object> rigov = Json.Nuovooggettofnz();
                    rigov["testo"] = testo;
                    rigov["exe"] = ex;
                    rigov["tipo"] = tv;
                    rigov["parametri"] = Json.Testofnz(v, "parametri", Globali.gloparametrimenucontestuale);
                    vocimenu.Add(rigov);
                }

                // ----- Assemblaggio del manifest -----
                List<VoceFile> elenco = new List<VoceFile>(mappa.Values);
                // Sorting by ordinal relative path makes the zip order and the manifest totals
                // independent of dictionary order.
                elenco.Sort(delegate(VoceFile x, VoceFile y) { return string.CompareOrdinal(x.relativo, y.relativo); });
                long totale = 0;
                foreach (VoceFile v in elenco)
                {
                    totale += v.dimensione;
                }
                // Integer division truncates, so 1500 bytes is shown as 1 KB.
                scrivi("File nel pacchetto: " + elenco.Count + " (" + (totale / 1024) + " KB)");

                Dictionary<string, object> manifest = Json.Nuovooggettofnz();
                // Numbers are stored as long here and in numerofile, matching the type the JSON
                // writer is given for integers.
                manifest["schema"] = 1L;
                manifest["strumentoversione"] = Globali.gloversionestrumento;
                manifest["nome"] = nome;
                manifest["nomevisualizzato"] = nomevisualizzato;
                manifest["versione"] = versione;
                manifest["editore"] = editore;
                manifest["sito"] = Json.Testofnz(installer, "sito", "");
                manifest["descrizione"] = Json.Testofnz(installer, "descrizione", Json.Testofnz(app, "descrizione", ""));
                manifest["identificativo"] = identificativo;
                manifest["sottocartella"] = sottocartella;
                manifest["gruppomenu"] = Json.Testofnz(installer, "gruppomenu", "");
                manifest["iconacollegamenti"] = iconarel;
                manifest["idinnoprecedente"] = Json.Testofnz(installer, "idinnoprecedente", "");
                manifest["posizioniprecedenti"] = Json.Listatestifnz(installer, "posizioniprecedenti");
                manifest["exe"] = listaexe;
                manifest["processidachiudere"] = Json.Listatestifnz(installer, "processidachiudere");
                List<object> ns = new List<object>();
                // Each 'nonsovrascrivere' path is normalized in the same way as package keys.
                foreach (string v in Json.Listatestifnz(c, "nonsovrascrivere"))
                {
                    ns.Add(Percorsi.Normalizzafnz(v));
                }
                manifest["nonsovrascrivere"] = ns;
                manifest["modoinstallazione"] = Json.Testofnz(c, "modoinstallazione", "scelta");
                manifest["modopredefinito"] = Json.Testofnz(c, "modopredefinito", "utente");
                manifest["cartellabaseutente"] = Json.Testofnz(c, "cartellabaseutente", "");
                manifest["cartellabasetutti"] = Json.Testofnz(c, "cartellabasetutti", "");
                manifest["chiusuraprogrammi"] = Json.Oggettofnz(c, "chiusuraprogrammi");
                manifest["migrazione"] = Json.Testofnz(c, "migrazione", "chiedi");
                manifest["avvioautomatico"] = Json.Oggettofnz(c, "avvioautomatico");
                manifest["firewall"] = Json.Listafnz(installer, "firewall");
                manifest["menucontestuale"] = vocimenu;
                manifest["scorciatoiadisinstalla"] = Json.Boolfnz(c, "scorciatoiadisinstalla", false);
                manifest["epuradorlafen"] = epura;
                manifest["logattivo"] = Json.Boolfnz(c, "logattivo", false);
                manifest["numerofile"] = (long)elenco.Count;
                manifest["dimensionetotale"] = totale;

                // The licence is read as UTF-8 text and embedded in the manifest; a named file
                // that does not exist stops the build.
                string lic = Json.Testofnz(installer, "licenza", "");
                if (lic.Length > 0)
                {
                    string filelic = Path.Combine(progetto, Percorsi.Osfnz(lic));
                    if (!File.Exists(filelic))
                    {
                        throw new ErroreStrumento(1, "File di licenza non trovato: " + lic);
                    }
                    manifest["licenzatesto"] = File.ReadAllText(filelic, Encoding.UTF8);
                }
                string lg = Json.Testofnz(installer, "logo", "");
                if (lg.Length > 0)
                {
                    string filelogo = Path.Combine(progetto, Percorsi.Osfnz(lg));
                    if (!File.Exists(filelogo))
                    {
                        throw new ErroreStrumento(1, "File del logo non trovato: " + lg);
                    }
                    // The limit comes from Globali.glodimensionemassimalogo. Base64 then grows the
                    // logo by about a third inside the manifest.
                    if (new FileInfo(filelogo).Length > Globali.glodimensionemassimalogo)
                    {
                        throw new ErroreStrumento(1, "Il logo e' troppo grande (massimo 1 MB): " + lg);
                    }
                    manifest["logo"] = Convert.ToBase64String(File.ReadAllBytes(filelogo));
                }

                // ----- Creazione del pacchetto e dello stub -----
                Directory.CreateDirectory(usc);
                scrivi("Compressione dei file...");
                // The output folder is created only here, after every validation has passed. The
                // zip is then written from the sorted list.
                Pacchetto.Creazipfnz(zipTemp, elenco, null);

                // Without an explicit stub, the running program's own executable serves as the
                // base of the setup.
                byte[] datistub = Pacchetto.Leggistubpulitofnz(!string.IsNullOrEmpty(o.stub) ? o.stub : System.Reflection.Assembly.GetEntryAssembly().Location);
                File.WriteAllBytes(stubTemp, datistub);

                // Icona e informazioni del file Setup si applicano allo stub pulito, prima di aggiungere manifest e pacchetto.
                // Se non si riesce, il Setup esce senza e si avvisa.
                string iconasetup = iconasorgente;
                // Resources are stamped only on Windows NT. After success the bytes are read back,
                // because Applicafnz changes the file on disk. On failure datistub keeps the
                // unstamped bytes, so the setup is still produced.
                if (iconasetup.Length > 0 && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    try
                    {
                        Dictionary<string, string> info = new Dictionary<string, string>();
                        info["FileDescription"] = "Installazione di " + nomevisualizzato;
                        info["ProductName"] = nomevisualizzato;
                        info["CompanyName"] = editore;
                        info["FileVersion"] = versione;
                        info["ProductVersion"] = versione;
                        info["OriginalFilename"] = nomefilesetup;
                        info["LegalCopyright"] = editore;
                        RisorseExe.Applicafnz(stubTemp, Path.Combine(progetto, Percorsi.Osfnz(iconasetup)), info, versione);
                        datistub = File.ReadAllBytes(stubTemp);
                    }
                    catch (Exception icex)
                    {
                        scrivi("Attenzione: icona e informazioni del file non applicate (" + icex.Message + ").");
                    }
                }

                // The setup is written from stub bytes, manifest JSON and the temporary zip, in
                // that argument order.
                Pacchetto.Scrivisetupfnz(setup, datistub, Json.Scrivifnz(manifest, false), zipTemp);
            }
            finally
            {
                // Each deletion swallows its own error, so cleanup cannot hide an exception from
                // the build. The temporary files are removed after success and after failure
                // alike.
                try { if (File.Exists(zipTemp)) { File.Delete(zipTemp); } } catch { }
                try { if (File.Exists(stubTemp)) { File.Delete(stubTemp); } } catch { }
                try { if (iconatemp != null && File.Exists(iconatemp)) { File.Delete(iconatemp); } } catch { }
            }

            // The final size is read from disk after writing, and the success is recorded in the
            // log through Registro.
            scrivi("Setup creato: " + setup + " (" + (new FileInfo(setup).Length / 1024) + " KB)");
            Registro.Scrivifnz("Costruttore", "costruisci", "OK", setup);
            return setup;
        }
    }
}
