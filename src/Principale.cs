/*
 * Decides what the running executable is and drives that role. If a package is embedded in the
 * file and /costruisci is absent, it acts as the installer. If its file name matches the
 * uninstaller name and the uninstall data file sits beside it, it acts as the uninstaller; in
 * every other case it acts as the builder. Each role sets the log globals, takes a named global
 * mutex so only one instance runs, then either takes a silent console path or runs a WinForms
 * window whose exit code becomes the process exit code. ErroreStrumento failures exit with their
 * own code, any other exception with 9, and a finally releases the mutex. The uninstaller reads
 * the saved install data, undoes what the install recorded, and hands the files it cannot delete
 * while running to a scheduled self-removal.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    public static class Programma
    {
        /// <summary>
        /// Windows Forms windows and common dialogs need a single-threaded apartment, which this
        /// attribute sets for the main thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] argomenti)
        {
            return Avvio.Eseguifnz(argomenti);
        }
    }

    /// <summary>
    /// Holds the command-line switches in a case-insensitive map, so /Silenzioso and /silenzioso
    /// are the same key.
    /// </summary>
    public class Argomenti
    {
        public Dictionary<string, string> valori = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts "--name", "/name" and "-name" and skips any token without one of these prefixes.
        /// The token is split at its first '=' and quotes are trimmed from the value, so
        /// /cartella="C:\App" gives key cartella and value C:\App, while -s gives key s with an
        /// empty value. A repeated switch overwrites the earlier one.
        /// </summary>
        public static Argomenti Leggifnz(string[] args)
        {
            Argomenti a = new Argomenti();
            foreach (string grezzo in args)
            {
                string x = grezzo;
                if (x.StartsWith("--")) x = x.Substring(2);
                else if (x.StartsWith("/") || x.StartsWith("-")) x = x.Substring(1);
                else continue;
                int eq = x.IndexOf('=');
                if (eq < 0) a.valori[x] = "";
                else a.valori[x.Substring(0, eq)] = x.Substring(eq + 1).Trim('"');
            }
            return a;
        }

        /// <summary>
        /// Tests only presence, so a switch given with no value still counts as set.
        /// </summary>
        public bool Hafnz(string nome) { return valori.ContainsKey(nome); }
        /// <summary>
        /// The default is returned only when the switch is absent, so /cartella with no value
        /// yields an empty string rather than the default.
        /// </summary>
        public string Valorefnz(string nome, string predefinito) { string v; return valori.TryGetValue(nome, out v) ? v : predefinito; }
    }

    public static class Avvio
    {
        /// <summary>
        /// Holds the single-instance mutex for the rest of the process; Eseguifnz releases it in
        /// its finally.
        /// </summary>
        public static Mutex glomutex = null;
        public static string glonomemutex = "";
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int idprocesso);
        static bool gloconsolecollegata = false;
        static bool gloguipronta = false;

        /// <summary>
        /// The mutex lives in the Global namespace, so it is shared across sessions. When the name
        /// already exists, creato is false and initial ownership is not granted, so the handle is
        /// closed and the caller treats the role as already running.
        /// </summary>
        public static bool Occupafnz(string nome)
        {
            glonomemutex = nome;
            bool creato;
            glomutex = new Mutex(true, "Global\\" + nome, out creato);
            if (!creato) { glomutex.Dispose(); glomutex = null; return false; }
            return true;
        }

        /// <summary>
        /// ReleaseMutex throws when the calling thread does not own the mutex, so that error is
        /// swallowed; the handle is always disposed and the field is cleared.
        /// </summary>
        public static void Rilasciafnz()
        {
            if (glomutex == null) return;
            try { glomutex.ReleaseMutex(); } catch { }
            glomutex.Dispose();
            glomutex = null;
        }

        /// <summary>
        /// A windowed executable has no console, so this attaches to the console of the parent
        /// process when there is one. The flag is set only when that succeeds; otherwise help and
        /// messages fall back to dialogs.
        /// </summary>
        static void Collegaconsolefnz()
        {
            // Fuori da Windows il processo scrive gia' sul suo terminale.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { gloconsolecollegata = true; return; }
            try
            {
                // -1 asks for the parent process's console.
                if (AttachConsole(-1))
                {
                    gloconsolecollegata = true;
                    // Fresh auto-flushing writers over the standard handles make output appear on
                    // the attached console immediately.
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Console.OutputEncoding) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), Console.OutputEncoding) { AutoFlush = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// Guarded by a flag because SetCompatibleTextRenderingDefault throws once any window
        /// exists. Both settings must be applied before the first form is created.
        /// </summary>
        public static void Preparaguifnz()
        {
            if (gloguipronta) return;
            gloguipronta = true;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Write errors are swallowed so that a missing or closed console never aborts
        /// installation.
        /// </summary>
        public static void Diconsolefnz(string testo)
        {
            try { Console.WriteLine(testo); } catch { }
        }

        /// <summary>
        /// The exit codes listed here are the ones returned by the role methods and by the
        /// ErroreStrumento codes thrown below.
        /// </summary>
        public static string Testoaiutofnz()
        {
            StringBuilder h = new StringBuilder();
            h.AppendLine("InstallerDorlaFen - costruttore di installer Windows");
            h.AppendLine();
            h.AppendLine("Costruzione (senza argomenti si apre la finestra guidata):");
            h.AppendLine("  InstallerDorlaFen.exe /costruisci /progetto=<cartella> [/config=<installer.json>] [/uscita=<cartella>]");
            h.AppendLine("                       [/nome=<nomesetup>] [/cfg=<cfg_generale>] [/risultato=<file.json>] [/log]");
            h.AppendLine();
            h.AppendLine("Setup generato:  /silenzioso  /utente  /tutti  /cartella=<percorso>  /chiusura=automatica|solocortese");
            h.AppendLine("                 /migrazione=automatica|mai  /senzaavvio  /nomenu  /desktop  /avvioautomatico  /log");
            h.AppendLine("Disinstallatore: /silenzioso  /rimuovidati");
            h.AppendLine();
            h.AppendLine("Codici di uscita: 0 ok, 1 configurazione, 2 annullato, 3 errore file/pacchetto,");
            h.AppendLine("4 servono permessi di amministratore, 5 programmi non chiusi, 6 gia' in esecuzione, 9 imprevisto.");
            return h.ToString();
        }

        public static int Eseguifnz(string[] args)
        {
            Argomenti a = Argomenti.Leggifnz(args);
            // The path of the running executable, which is also the file the embedded package is
            // read from.
            string exe = Assembly.GetEntryAssembly().Location;
            string cartella = Path.GetDirectoryName(exe);

            // A console is attached only for roles that write to it; a normal GUI launch stays
            // detached.
            bool serveconsole = a.Hafnz("silenzioso") || a.Hafnz("s") || a.Hafnz("costruisci") || a.Hafnz("aiuto") || a.Hafnz("?") || a.Hafnz("help");
            if (serveconsole) Collegaconsolefnz();

            try
            {
                if (a.Hafnz("aiuto") || a.Hafnz("?") || a.Hafnz("help"))
                {
                    // Help goes to the console when one was attached; otherwise it appears in a
                    // message box.
                    if (gloconsolecollegata) Diconsolefnz(Testoaiutofnz()); else Messaggio.Mostrafnz(null, "InstallerDorlaFen", Testoaiutofnz(), "info", new string[] { "OK" });
                    return 0;
                }

                ISistema sistema = new SistemaWindows();
                DatiPacchetto pacchettoincorporato = Pacchetto.Leggifnz(exe);
                // /costruisci forces the builder even when this executable carries a package.
                bool installatore = pacchettoincorporato != null && !a.Hafnz("costruisci");
                // Both the uninstaller file name and its data file in the same folder are
                // required; a renamed or copied uninstaller falls through to the builder.
                bool disinstallatore = !installatore && string.Equals(Path.GetFileName(exe), Globali.glonomefiledisinstalla, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(cartella, Globali.glonomefiledatidisinstalla)) && !a.Hafnz("costruisci");

                if (installatore) return Installatorefnz(a, sistema, exe, pacchettoincorporato);
                if (disinstallatore) return Disinstallatorefnz(a, sistema, exe, cartella);
                return Costruttorefnz(a, cartella);
            }
            catch (ErroreStrumento e)
            {
                // ErroreStrumento carries its own exit code, such as 3 for a damaged package or 4
                // for missing administrator rights.
                Registro.Scrivifnz("Avvio", "errore", "ERRORE", e.Message);
                Mostraerrorefnz(a, e.Message);
                return e.codice;
            }
            catch (Exception e)
            {
                Registro.Scrivifnz("Avvio", "errore", "ERRORE", e.ToString());
                Mostraerrorefnz(a, "Errore imprevisto: " + e.Message);
                return 9;
            }
            finally
            {
                // Releases whichever mutex the chosen role took, including on error paths.
                Rilasciafnz();
            }
        }

        /// <summary>
        /// Silent and build runs never show a dialog. If the dialog itself fails, the message goes
        /// to standard error instead.
        /// </summary>
        static void Mostraerrorefnz(Argomenti a, string messaggio)
        {
            bool mostrato = false;
            if (!a.Hafnz("silenzioso") && !a.Hafnz("s") && !a.Hafnz("costruisci"))
            {
                try { Messaggio.Mostrafnz(null, "InstallerDorlaFen", messaggio, "errore", new string[] { "OK" }); mostrato = true; }
                catch { }
            }
            if (!mostrato) { try { Console.Error.WriteLine(messaggio); } catch { } }
        }

        /// <summary>
        /// The log folder sits in the temp folder and is named after the product id. Logging is on
        /// when /log is given or when the caller's default is true.
        /// </summary>
        static void Preparalogfnz(Argomenti a, string nomelog, bool attivodefault)
        {
            Globali.glonomelog = nomelog;
            Globali.glocartellalog = Path.Combine(Path.GetTempPath(), "InstallerDorlaFen_" + nomelog);
            Globali.glologattivo = a.Hafnz("log") || attivodefault;
        }

        static int Installatorefnz(Argomenti a, ISistema sistema, string exe, DatiPacchetto pacchetto)
        {
            // The manifest is the JSON text stored in the package; anything that is not a JSON
            // object is rejected with code 3.
            Dictionary<string, object> m = Json.Leggifnz(pacchetto.manifestotesto) as Dictionary<string, object>;
            if (m == null) throw new ErroreStrumento(3, "Il pacchetto di installazione non è valido.");
            Globali.gloversionestrumento = Json.Testofnz(m, "strumentoversione", "");
            string id = Json.Testofnz(m, "identificativo", "app");
            Preparalogfnz(a, id, Json.Boolfnz(m, "logattivo", false));
            bool silenzioso = a.Hafnz("silenzioso") || a.Hafnz("s");
            Registro.Scrivifnz("Avvio", "installatore avviato", "OK", "id=" + id + (silenzioso ? " (silenzioso)" : ""));

            // A second setup for the same id exits with code 6 before touching anything.
            if (!Occupafnz("InstallerDorlaFen_setup_" + id))
            {
                Registro.Scrivifnz("Avvio", "istanza singola setup", "WARN", "mutex occupato: Global\\InstallerDorlaFen_setup_" + id + " -> esco in silenzio con codice 6 (rilancio interno del setup)");
                if (silenzioso) Diconsolefnz("Il programma di installazione è già in esecuzione.");
                return 6;
            }
            Registro.Scrivifnz("Avvio", "istanza singola setup", "OK", "mutex preso: Global\\InstallerDorlaFen_setup_" + id);

            Scelte riprendi = null;
            // /riprendi names a JSON file of earlier choices. It is read, then deleted; a failed
            // delete is ignored. Its presence also tells the window that it is resuming.
            string filerip = a.Valorefnz("riprendi", "");
            if (filerip.Length > 0)
            {
                riprendi = ScelteIo.Dadizionariofnz(Impostazioni.Leggifilejsonfnz(filerip));
                try { File.Delete(filerip); } catch { }
            }
            if (silenzioso) return Installasilenziosofnz(a, sistema, exe, pacchetto, m);

            Preparaguifnz();
            using (FinestraInstallazione f = new FinestraInstallazione(sistema, m, exe, pacchetto, riprendi, riprendi != null))
            {
                Application.Run(f);
                return f.codiceuscita;
            }
        }

        /// <summary>
        /// Builds choices from the defaults and then applies the switches in a fixed order: mode,
        /// folder, previous preferences, closing mode, migration, shortcuts. A later step can
        /// override an earlier one.
        /// </summary>
        static int Installasilenziosofnz(Argomenti a, ISistema sistema, string exe, DatiPacchetto pacchetto, Dictionary<string, object> manifesto)
        {
            Scelte scelte = Scelte.Predefinitefnz(sistema, manifesto);
            string modoconsigliato = Json.Testofnz(manifesto, "modoinstallazione", "scelta");
            // The manifest can lock the mode. With modoinstallazione "tutti", /utente is ignored
            // and the mode keeps its default; with "utente", /tutti is ignored.
            if (a.Hafnz("tutti") && modoconsigliato != "utente") scelte.modo = "tutti";
            if (a.Hafnz("utente") && modoconsigliato != "tutti") scelte.modo = "utente";
            Motore mot = new Motore(sistema, manifesto, null, null);
            // Without a mode switch, the second argument is true only when the manifest fixes the
            // mode (anything other than "scelta"). With a mode switch, it is called with true
            // unless /cartella is given.
            if (!a.Hafnz("tutti") && !a.Hafnz("utente")) mot.Aggiornasulpostofnz(scelte, modoconsigliato != "scelta");
            else if (!a.Hafnz("cartella")) mot.Aggiornasulpostofnz(scelte, true);
            // An explicit folder always wins. Otherwise a folder that does not exist is replaced
            // by the standard destination for the final mode.
            if (a.Hafnz("cartella")) scelte.cartella = a.Valorefnz("cartella", "");
            else if (!Directory.Exists(scelte.cartella)) scelte.cartella = Percorsi.Cartelladestinazionefnz(sistema, manifesto, scelte.modo);
            mot.Applicapreferenzeprecedentifnz(scelte);
            if (a.Hafnz("chiusura")) scelte.chiusuramodo = a.Valorefnz("chiusura", "");
            else if (Json.Testofnz(Json.Oggettofnz(manifesto, "chiusuraprogrammi"), "modo", "automatica") == "chiedi") scelte.chiusuramodo = "automatica";
            // Migration stays on unless the value is exactly "mai"; an absent switch also enables
            // it.
            scelte.migra = a.Valorefnz("migrazione", "") != "mai";
            if (a.Hafnz("senzaavvio")) scelte.avviadopo = false;
            // desktop and avvio are indexed by the count of menu, so those lists must be at least
            // as long as menu.
            for (int i = 0; i < scelte.menu.Count; i++)
            {
                if (a.Hafnz("nomenu")) scelte.menu[i] = false;
                if (a.Hafnz("desktop")) scelte.desktop[i] = true;
                if (a.Hafnz("avvioautomatico")) scelte.avvio[i] = true;
            }
            // The rights check and the integrity check both come before any file is written.
            if (scelte.modo == "tutti" && !sistema.Eamministratorefnz()) throw new ErroreStrumento(4, "Per installare per tutti gli utenti avvia il setup come amministratore.");
            if (!Pacchetto.Verificaintegritafnz(exe, pacchetto)) throw new ErroreStrumento(3, "Il file di installazione è danneggiato o incompleto.");
            // Progress prints as "[  5%] text"; PadLeft(3) right-aligns percentages up to 100.
            Motore mi = new Motore(sistema, manifesto, (p, t) => Diconsolefnz("[" + p.ToString().PadLeft(3) + "%] " + t), null);
            // The zip is opened through a delegate, so it is only opened when the engine asks for
            // it. The clean stub is passed so the engine can use it.
            RisultatoOperazione r = mi.Installafnz(scelte, () => Pacchetto.Aprizipfnz(exe, pacchetto), Pacchetto.Leggistubpulitofnz(exe));
            foreach (string avviso in r.avvisi) Diconsolefnz("Avviso: " + avviso);
            // Warnings do not change the exit code; failures arrive only as exceptions.
            return 0;
        }

        static int Disinstallatorefnz(Argomenti a, ISistema sistema, string exe, string cartella)
        {
            // The data is loaded before the mutex is taken because the mutex name needs the id. A
            // missing file throws code 1.
            Dictionary<string, object> dati = Disinstallatore.Caricadatifnz(cartella);
            Globali.gloversionestrumento = Json.Testofnz(dati, "strumentoversione", "");
            string id = Json.Testofnz(dati, "identificativo", "app");
            Preparalogfnz(a, id + "_disinstalla", false);
            bool silenzioso = a.Hafnz("silenzioso") || a.Hafnz("s");
            Registro.Scrivifnz("Avvio", "disinstallatore avviato", "OK", "id=" + id + (silenzioso ? " (silenzioso)" : ""));
            if (!Occupafnz("InstallerDorlaFen_disinstalla_" + id))
            {
                Registro.Scrivifnz("Avvio", "istanza singola disinstalla", "WARN", "mutex occupato: Global\\InstallerDorlaFen_disinstalla_" + id + " -> esco con codice 6");
                if (silenzioso) Diconsolefnz("La disinstallazione è già in esecuzione.");
                else Messaggio.Mostrafnz(null, "Disinstallazione", "La disinstallazione è già in esecuzione.", "avviso", new string[] { "OK" });
                return 6;
            }
            if (silenzioso)
            {
                // No close-confirmation callback is passed, because a silent run cannot ask.
                Disinstallatore dd = new Disinstallatore(sistema, cartella, (p, t) => Diconsolefnz("[" + p.ToString().PadLeft(3) + "%] " + t), null);
                RisultatoOperazione r = dd.Disinstallafnz(a.Hafnz("rimuovidati"), exe);
                foreach (string avviso in r.avvisi) Diconsolefnz("Avviso: " + avviso);
                return 0;
            }
            Preparaguifnz();
            // /avviodiretto and /rimuovidati are passed straight to the window.
            using (FinestraDisinstallazione f = new FinestraDisinstallazione(sistema, cartella, exe, a.Hafnz("avviodiretto"), a.Hafnz("rimuovidati")))
            {
                Application.Run(f);
                return f.codiceuscita;
            }
        }

        static int Costruttorefnz(Argomenti a, string cartellastrumento)
        {
            // All later paths, including the log folder, are relative to the tool's base folder as
            // Cartellabasefnz resolves it.
            cartellastrumento = Impostazioni.Cartellabasefnz(cartellastrumento);
            string cfgpassato = a.Valorefnz("cfg", "");
            Dictionary<string, object> cfg = Impostazioni.Caricafnz(cartellastrumento, cfgpassato);
            Globali.glonomelog = "InstallerDorlaFen";
            Globali.glocartellalog = Path.Combine(cartellastrumento, "log");
            if (a.Hafnz("log")) Globali.glologattivo = true;
            // A command-line build does not take the builder mutex, so it can run alongside the
            // GUI builder.
            if (a.Hafnz("costruisci"))
            {
                OpzioniCostruzione o = new OpzioniCostruzione();
                o.cartellaprogetto = a.Valorefnz("progetto", Directory.GetCurrentDirectory());
                o.fileinstaller = a.Valorefnz("config", "");
                o.uscita = a.Valorefnz("uscita", "");
                o.nomesetup = a.Valorefnz("nome", "");
                o.cfg = cfgpassato;
                o.stub = a.Valorefnz("stub", "");
                string filerisultato = a.Valorefnz("risultato", "");
                try
                {
                    string setup = Costruttore.Costruiscifnz(o, delegate (string t) { Diconsolefnz(t); });
                    Diconsolefnz("SETUP: " + setup);
                    // The result file is written on success and on failure. The exception is then
                    // rethrown so that Eseguifnz maps it to the exit code.
                    Scriviesitofnz(filerisultato, true, setup, "");
                    return 0;
                }
                catch (ErroreStrumento e)
                {
                    Scriviesitofnz(filerisultato, false, "", e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    Scriviesitofnz(filerisultato, false, "", e.Message);
                    throw;
                }
            }
            // Only the interactive builder is single-instance.
            if (!Occupafnz("InstallerDorlaFen_costruttore"))
            {
                Messaggio.Mostrafnz(null, "InstallerDorlaFen", "Il costruttore è già in esecuzione.", "avviso", new string[] { "OK" });
                return 6;
            }
            Preparaguifnz();
            using (FinestraCostruttore f = new FinestraCostruttore(new SistemaWindows(), cfg, cartellastrumento, cfgpassato, a.Valorefnz("progetto", "")))
            {
                Application.Run(f);
                // The GUI builder always exits with 0, whatever happened inside the window.
                return 0;
            }
        }

        /// <summary>
        /// Writes {ok, setup, errore} as JSON for callers that pass /risultato. It does nothing
        /// without a path and swallows write errors, so that the build outcome is not replaced by a
        /// reporting error.
        /// </summary>
        static void Scriviesitofnz(string file, bool ok, string setup, string errore)
        {
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                Dictionary<string, object> r = Json.Nuovooggettofnz();
                r["ok"] = ok;
                r["setup"] = setup;
                r["errore"] = errore;
                Impostazioni.Scrivifilejsonfnz(file, r);
            }
            catch { }
        }
    }

    /// <summary>
    /// Undoes an installation using the data file written into the install folder.
    /// </summary>
    public class Disinstallatore
    {
        ISistema sistema;
        string cartella;
        Action<int, string> progresso;
        /// <summary>
        /// May be null; it is passed unchanged to Chiusura.Chiudifnz.
        /// </summary>
        Func<List<InfoProcesso>, bool> chiedichiusura;

        public Disinstallatore(ISistema sistema, string cartella, Action<int, string> progresso, Func<List<InfoProcesso>, bool> chiedichiusura)
        {
            this.sistema = sistema;
            // Trailing separators are trimmed; this trimmed string is what the process search and
            // the path checks receive.
            this.cartella = cartella.TrimEnd('\\', '/');
            // A null progress callback becomes a no-op, so the calls below need no null checks.
            this.progresso = progresso ?? delegate (int p, string m) { };
            this.chiedichiusura = chiedichiusura;
        }

        public static Dictionary<string, object> Caricadatifnz(string cartellainstallazione)
        {
            string f = Path.Combine(cartellainstallazione, Globali.glonomefiledatidisinstalla);
            if (!File.Exists(f)) throw new ErroreStrumento(1, "File dei dati di installazione non trovato: " + f);
            return Impostazioni.Leggifilejsonfnz(f);
        }

        /// <summary>
        /// The order is: rights check, closing running programs (which throws code 5 before
        /// anything is removed), shortcuts, autostart entries, firewall rules, context menu
        /// entries, files, empty folders, registry entry, then self-removal. Most individual
        /// failures become warnings in the result instead of stopping the run.
        /// </summary>
        public RisultatoOperazione Disinstallafnz(bool rimuovidati, string percorsodisinstalla)
        {
            RisultatoOperazione r = new RisultatoOperazione();
            Dictionary<string, object> dati = Caricadatifnz(cartella);
            Dictionary<string, object> ins = Json.Oggettofnz(dati, "installazione");
            string modo = Json.Testofnz(ins, "modo", "utente");
            // Uses the registry root recorded at install time, falling back to HKLM for "tutti"
            // and HKCU otherwise.
            string radice = Json.Testofnz(ins, "radice", modo == "tutti" ? "HKLM" : "HKCU");
            // The display name falls back to nome and then to "App".
            string nome = Json.Testofnz(dati, "nomevisualizzato", Json.Testofnz(dati, "nome", "App"));
            if (modo == "tutti" && !sistema.Eamministratorefnz()) throw new ErroreStrumento(4, "Per disinstallare un programma installato per tutti gli utenti servono i permessi di amministratore.");
            Registro.Scrivifnz("Disinstallatore", "disinstalla", "INFO", nome + " da " + cartella);
            progresso(5, "Controllo dei programmi in esecuzione...");
            List<string> exedisinst = new List<string>();
            // Executable names are compared without extension.
            foreach (object e in Json.Listafnz(dati, "exe")) exedisinst.Add(Path.GetFileNameWithoutExtension(Json.Testofnz(e, "file", "")));
            List<string> nomicartella = new List<string>(); nomicartella.Add(cartella);
            // The current process id is passed so the uninstaller is not among the programs to
            // close.
            List<InfoProcesso> trovati = Chiusura.Cercafnz(sistema, nomicartella, exedisinst, Json.Listatestifnz(dati, "processidachiudere"), System.Diagnostics.Process.GetCurrentProcess().Id);
            Registro.Scrivifnz("Disinstalla", "processi da chiudere trovati", "OK", Chiusura.Descrivifnz(trovati));
            OpzioniChiusura oc = OpzioniChiusura.Dalmanifestofnz(dati, "");
            if (!Chiusura.Chiudifnz(sistema, trovati, oc, chiedichiusura, delegate (string m) { progresso(8, m); }, new List<string>()))
            {
                Registro.Scrivifnz("Disinstalla", "chiusura programmi", "WARN", "ancora aperti: " + Chiusura.Descrivivivifnz(sistema, trovati) + " -> codice 5");
                throw new ErroreStrumento(5, "Alcuni programmi sono ancora aperti e non e' stato possibile chiuderli. Chiudili e riprova.");
            }

            progresso(15, "Rimozione dei collegamenti...");
            foreach (string l in Json.Listatestifnz(ins, "collegamenti"))
            {
                try { if (File.Exists(l)) File.Delete(l); } catch { r.avvisi.Add("Collegamento non rimosso: " + l); }
            }
            progresso(25, "Rimozione dell'avvio automatico...");
            // "chiave" deletes a value under the autostart key in the recorded root, "task"
            // deletes a scheduled task with schtasks, and "app" deletes a value only from HKCU and
            // only when it exists. Quotes are stripped from names so they cannot break the
            // command-line argument.
            foreach (object o in Json.Listafnz(ins, "avvii"))
            {
                string tipo = Json.Testofnz(o, "tipo", "");
                try
                {
                    if (tipo == "chiave") sistema.Eliminavaloreregistrofnz(Json.Testofnz(o, "radice", radice), Globali.glochiaveavvioautomatico, Json.Testofnz(o, "nome", ""));
                    else if (tipo == "task") { string e; sistema.Eseguicomandofnz("schtasks.exe", "/delete /tn \"" + Json.Testofnz(o, "nome", "").Replace("\"", "") + "\" /f", out e); }
                    else if (tipo == "app" && sistema.Leggiregistrofnz("HKCU", Globali.glochiaveavvioautomatico, Json.Testofnz(o, "nome", "")) != null)
                        sistema.Eliminavaloreregistrofnz("HKCU", Globali.glochiaveavvioautomatico, Json.Testofnz(o, "nome", ""));
                }
                catch { r.avvisi.Add("Voce di avvio automatico non rimossa: " + Json.Testofnz(o, "nome", "")); }
            }
            // Firewall rules can only be removed with administrator rights; without them a single
            // warning is added. Errors for individual rules are ignored.
            List<string> regole = Json.Listatestifnz(ins, "firewall");
            if (regole.Count > 0)
            {
                if (!sistema.Eamministratorefnz()) r.avvisi.Add("Regole del firewall non rimosse: servono i permessi di amministratore.");
                else foreach (string nr in regole) { try { string e; sistema.Eseguicomandofnz("netsh.exe", "advfirewall firewall delete rule name=\"" + (nr ?? "").Replace("\"", "") + "\"", out e); } catch { } }
            }
            progresso(30, "Rimozione delle voci del tasto destro...");
            Motore.Rimuovimenucontestualefnz(sistema, ins);

            progresso(35, "Rimozione dei file...");
            // Files matching nonsovrascrivere are kept unless rimuovidati is set.
            List<string> protetti = Json.Listatestifnz(dati, "nonsovrascrivere");
            List<string> file = Json.Listatestifnz(ins, "file");
            int n = 0;
            foreach (string f in file)
            {
                n++;
                // Progress runs from 35 to 85 across the files. With 4 files, n*50/4 gives 12, 25,
                // 37 and 50, so it reports 47, 60, 72 and 85.
                progresso(35 + (file.Count == 0 ? 50 : n * 50 / file.Count), f);
                if (rimuovidati || !Percorsi.Corrispondeunofnz(f, protetti))
                {
                    try
                    {
                        // The recorded entry is resolved against the install folder through
                        // Destinazionesicurafnz before deletion.
                        string dest = Percorsi.Destinazionesicurafnz(cartella, f);
                        if (File.Exists(dest))
                        {
                            // The running uninstaller is skipped, because a running executable
                            // cannot be deleted.
                            if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(percorsodisinstalla ?? ""), StringComparison.OrdinalIgnoreCase))
                                File.Delete(dest);
                        }
                    }
                    catch (Exception e) { r.avvisi.Add("File non rimosso: " + f + " (" + e.Message + ")"); }
                }
            }
            // Empty subfolders are removed, but not the install folder itself.
            Rimuovicartellevuotefnz(cartella, false);
            progresso(90, "Rimozione dalla lista dei programmi...");
            // When no key was recorded, the key name is built from the uninstall path, the prefix
            // and the id.
            string chiavedis = Json.Testofnz(ins, "chiaveregistro", Globali.glochiavedisinstallazione + "\\" + Globali.gloprefissochiaveregistro + Json.Testofnz(dati, "identificativo", "app"));
            try { sistema.Eliminachiaveregistrofnz(radice, chiavedis); } catch { r.avvisi.Add("Voce del registro non rimossa."); }
            // Collects the uninstaller and the data file. Each one that is not the running
            // uninstaller is deleted now and dropped from the list; whatever is left goes to the
            // scheduled self-removal together with the folder.
            List<string> restanti = new List<string>();
            if (!string.IsNullOrEmpty(percorsodisinstalla)) restanti.Add(percorsodisinstalla);
            restanti.Add(Path.Combine(cartella, Globali.glonomefiledatidisinstalla));
            // The loop iterates over a copy because entries are removed from the list inside it.
            foreach (string rf in restanti.ToArray())
                if (!string.Equals(Path.GetFullPath(rf), Path.GetFullPath(percorsodisinstalla ?? "\0"), StringComparison.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(rf)) { File.Delete(rf); restanti.Remove(rf); } } catch { }
                }
            sistema.Programmaautoeliminazionefnz(restanti, cartella, rimuovidati);
            progresso(100, "Disinstallazione completata.");
            Registro.Scrivifnz("Disinstallatore", "disinstalla", "OK", nome);
            return r;
        }

        /// <summary>
        /// Depth-first, so a parent emptied by removing its children can then be removed too. A
        /// folder is deleted only when eliminaquesta is true and it has no entries left; delete
        /// errors are ignored.
        /// </summary>
        static void Rimuovicartellevuotefnz(string cartella, bool eliminaquesta)
        {
            foreach (string d in Directory.GetDirectories(cartella)) Rimuovicartellevuotefnz(d, true);
            if (eliminaquesta && Directory.GetFileSystemEntries(cartella).Length == 0)
            {
                try { Directory.Delete(cartella); } catch { }
            }
        }
    }
}
