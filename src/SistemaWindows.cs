/*
 * Gathers every direct touch on Windows behind ISistema: registry reads and writes, the process
 * list, closing and killing processes, shortcuts, child processes, special folders, elevation and
 * delayed deletion. Chiusura works only through an ISistema. It picks out running processes that
 * belong to the application's folders or names, asks each to close, polls until they are gone, and
 * kills whatever survives the wait unless the mode forbids it. Every step is logged through
 * Registro. OpzioniChiusura and Scelte turn manifest sections into settings with defaults, and
 * Esistente and RisultatoOperazione only carry values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace InstallerDorlaFen
{
    // ------------------------------------------------------------------ sistema

    public class InfoProcesso
    {
        /// <summary>
        /// Process id, used by the close, kill and liveness calls. A reused id would be seen as the
        /// same process.
        /// </summary>
        public int id;
        public string nome = "";
        /// <summary>
        /// Stays empty when the executable path cannot be read, and Cercafnz then falls back to
        /// matching by name.
        /// </summary>
        public string percorso = "";
    }

    // Tutto ciò che tocca il computer passa da qui, così il resto è verificabile senza toccarlo.
    public class SistemaWindows : ISistema
    {
        // ------------------------------------------------------------------ registro

        private RegistryKey Radicefnz(string radice, bool vista64)
        {
            // Only the exact string "HKLM" chooses LocalMachine with a 64- or 32-bit view. Any
            // other root string opens CurrentUser in the default view, and vista64 is then
            // ignored.
            if (radice == "HKLM")
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista64 ? RegistryView.Registry64 : RegistryView.Registry32);
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        }

        public bool Eamministratorefnz()
        {
            try
            {
                // Any failure while querying the token counts as not administrator.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        public string Leggiregistrofnz(string radice, string chiave, string nome)
        {
            // Pass 0 reads the 64-bit view and pass 1 the 32-bit view, so an HKLM value is found
            // on either side of the registry redirection. Errors in a pass are swallowed and the
            // other view is tried. The result is null when neither view has the value.
            for (int pass = 0; pass < 2; pass++)
            {
                try
                {
                    using (RegistryKey rad = Radicefnz(radice, pass == 0))
                    using (RegistryKey key = rad.OpenSubKey(chiave))
                    {
                        // A missing key jumps straight to the next pass and skips the break below,
                        // so an HKCU lookup with no key is just repeated once in the same view.
                        if (key == null) continue;
                        object v = key.GetValue(nome);
                        // Any value kind is turned into text, for example a DWORD of 1 comes back
                        // as "1".
                        if (v != null) return Convert.ToString(v);
                    }
                }
                catch { }
                if (radice != "HKLM") break;
            }
            return null;
        }

        public void Scriviregistrofnz(string radice, string chiave, string nome, string valore, string tipo)
        {
            // Writes go only to the 64-bit HKLM view, and CreateSubKey builds any missing part of
            // the path. Errors are not caught here, unlike in the read and delete methods.
            using (RegistryKey rad = Radicefnz(radice, true))
            using (RegistryKey key = rad.CreateSubKey(chiave))
            {
                // With "dword", the text is parsed with Convert.ToInt32, so "1" becomes 1 and
                // non-numeric text throws. Any other type is stored as a string.
                if (tipo == "dword")
                    key.SetValue(nome, Convert.ToInt32(valore), RegistryValueKind.DWord);
                else
                    key.SetValue(nome, valore, RegistryValueKind.String);
            }
        }

        public void Eliminavaloreregistrofnz(string radice, string chiave, string nome)
        {
            try
            {
                // Only the 64-bit view is touched. A missing value is ignored because of the false
                // flag, and every other error is swallowed.
                using (RegistryKey rad = Radicefnz(radice, true))
                using (RegistryKey key = rad.OpenSubKey(chiave, true))
                {
                    if (key != null) key.DeleteValue(nome, false);
                }
            }
            catch { }
        }

        public void Eliminachiaveregistrofnz(string radice, string chiave)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                try
                {
                    // For HKLM the tree is removed from both views, 64-bit first. A key that is
                    // absent is not an error, and failures are swallowed so the second view is
                    // still tried.
                    using (RegistryKey rad = Radicefnz(radice, pass == 0))
                        rad.DeleteSubKeyTree(chiave, false);
                }
                catch { }
                if (radice != "HKLM") break;
            }
        }

        public bool Esistechiaveregistrofnz(string radice, string chiave)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                try
                {
                    using (RegistryKey rad = Radicefnz(radice, pass == 0))
                    using (RegistryKey key = rad.OpenSubKey(chiave))
                    {
                        // True as soon as either view holds the key.
                        if (key != null) return true;
                    }
                }
                catch { }
                if (radice != "HKLM") break;
            }
            return false;
        }

        // ------------------------------------------------------------------ processi

        public List<InfoProcesso> Elencaprocessifnz()
        {
            List<InfoProcesso> lista = new List<InfoProcesso>();
            foreach (Process p in Process.GetProcesses())
            {
                InfoProcesso info = new InfoProcesso();
                info.id = p.Id;
                // A process that exits between listing and reading its name is dropped.
                try { info.nome = p.ProcessName; }
                catch (InvalidOperationException) { continue; }   // uscito nel frattempo
                // The main module is often unreadable for system, protected or other-bitness
                // processes. Those are still listed, with an empty path.
                try { info.percorso = p.MainModule.FileName; }
                catch { info.percorso = ""; }
                lista.Add(info);
            }
            return lista;
        }

        public bool Chiudiprocessofnz(int id)
        {
            try
            {
                using (Process p = Process.GetProcessById(id))
                    return p.CloseMainWindow();
            }
            catch
            {
                return false;
            }
        }

        public void Terminaprocessofnz(int id)
        {
            try
            {
                // A process that is already gone or cannot be killed is silently ignored, and
                // Chiudifnz rechecks liveness afterwards.
                using (Process p = Process.GetProcessById(id))
                    p.Kill();
            }
            catch { }
        }

        public bool Processovivofnz(int id)
        {
            try
            {
                // A pid that no longer exists makes GetProcessById throw, which reads as not
                // alive.
                using (Process p = Process.GetProcessById(id))
                    return !p.HasExited;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ collegamenti

        public void Creacollegamentofnz(string percorsolnk, string destinazione, string argomenti,
            string cartellalavoro, string icona, string descrizione)
        {
            string cartella = Path.GetDirectoryName(percorsolnk);
            // The shortcut's folder is created first, so a shortcut can go into a Start menu
            // folder that does not exist yet.
            if (!string.IsNullOrEmpty(cartella)) Directory.CreateDirectory(cartella);

            // WScript.Shell is reached by late binding through its ProgID. A null type means
            // Windows Script Host is not registered, reported as error code 3.
            Type tipoShell = Type.GetTypeFromProgID("WScript.Shell");
            if (tipoShell == null)
                throw new ErroreStrumento(3, "Impossibile creare collegamenti: componente Windows Script Host non disponibile.");

            object shell = Activator.CreateInstance(tipoShell);
            object scorciatoia = null;
            try
            {
                scorciatoia = tipoShell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
                    new object[] { percorsolnk });
                Type t = scorciatoia.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, scorciatoia, new object[] { destinazione });
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, scorciatoia, new object[] { argomenti ?? "" });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, scorciatoia, new object[] { cartellalavoro ?? "" });
                // With no icon given, the shortcut shows the target executable's own icon.
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, scorciatoia,
                    new object[] { string.IsNullOrEmpty(icona) ? destinazione : icona });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, scorciatoia, new object[] { descrizione ?? "" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, scorciatoia, null);
            }
            finally
            {
                // Both COM objects are released even when a property set or Save throws, and the
                // exception still propagates.
                if (scorciatoia != null) Marshal.ReleaseComObject(scorciatoia);
                Marshal.ReleaseComObject(shell);
            }
        }

        // ------------------------------------------------------------------ processi esterni

        public int Eseguicomandofnz(string programma, string argomenti, out string uscita)
        {
            // Output and errors are returned as one string, all of stdout followed by all of
            // stderr, not interleaved. A program that cannot be started throws out of
            // Process.Start uncaught.
            ProcessStartInfo psi = new ProcessStartInfo(programma, argomenti);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Gli errori si leggono a parte: se il loro buffer si riempie il programma non finisce l'uscita.
                System.Threading.Tasks.Task<string> errori = p.StandardError.ReadToEndAsync();
                // ReadToEnd returns once the program closes its stdout, and Result then waits for
                // the stderr task. WaitForExit follows so that ExitCode is available.
                uscita = p.StandardOutput.ReadToEnd() + errori.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public string Cartellaspecialefnz(string nome)
        {
            // Unknown names give an empty string. "temporanea" is the only case that comes from
            // GetTempPath, which ends with a separator.
            switch (nome)
            {
                case "menustartutente":
                    return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                case "menustarttutti":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                case "desktoputente":
                    return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                case "desktoptutti":
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                case "temporanea":
                    return Path.GetTempPath();
            }
            return "";
        }

        public string Espandivariabilifnz(string testo)
        {
            // Null is treated as empty text.
            return Environment.ExpandEnvironmentVariables(testo ?? "");
        }

        public void Avviaprogrammafnz(string percorso, string argomenti, string cartellalavoro)
        {
            ProcessStartInfo psi;
            // When this process is elevated and no arguments are given, the path is handed to
            // explorer.exe, which starts it, instead of starting it directly from this process.
            // With arguments, it is started directly.
            if (Eamministratorefnz() && string.IsNullOrEmpty(argomenti))
                psi = new ProcessStartInfo("explorer.exe", "\"" + percorso + "\"");
            else
                psi = new ProcessStartInfo(percorso, argomenti ?? "");
            psi.UseShellExecute = true;
            // The working directory is only applied on the direct start, because explorer.exe
            // would not pass it on.
            if (!string.IsNullOrEmpty(cartellalavoro) && psi.FileName != "explorer.exe")
                psi.WorkingDirectory = cartellalavoro;
            Process.Start(psi);
        }

        public bool Rilanciaamministratorefnz(string argomenti)
        {
            try
            {
                // Relaunches the running executable with the "runas" verb, which brings up the UAC
                // prompt.
                string eseguibile = Assembly.GetEntryAssembly().Location;
                ProcessStartInfo psi = new ProcessStartInfo(eseguibile, argomenti);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                return true;
            }
            catch (Win32Exception)
            {
                // A declined UAC prompt surfaces as Win32Exception and gives false. True only
                // means the new process was launched.
                return false;
            }
        }

        public void Programmaautoeliminazionefnz(List<string> file, string cartella, bool ricorsivo)
        {
            StringBuilder comando = new StringBuilder("/c ping 127.0.0.1 -n 3 >nul");
            foreach (string f in file)
                comando.Append(" & del /f /q \"").Append(f).Append("\"");
            if (!string.IsNullOrEmpty(cartella))
                comando.Append(ricorsivo ? " & rmdir /s /q \"" : " & rmdir \"").Append(cartella).Append("\"");

            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", comando.ToString());
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The hidden cmd process is not waited on and keeps running after this method returns.
            Process.Start(psi);
        }

        public void Attendifnz(int millisecondi)
        {
            // Blocks the calling thread. Chiusura's polling waits only through this call.
            Thread.Sleep(millisecondi);
        }
    }

    // ----------------------------------------------------- chiusura dei programmi della tabella

    public class OpzioniChiusura
    {
        /// <summary>
        /// Only "chiedi" and "solocortese" are tested in Chiudifnz, so any other text behaves like
        /// "automatica".
        /// </summary>
        public string modo = "automatica";   // automatica | chiedi | solocortese
        public int attesasecondi = 10;
        public bool riapri = true;

        public static OpzioniChiusura Dalmanifestofnz(Dictionary<string, object> manifesto, string modoforzato)
        {
            Dictionary<string, object> sezione = Json.Oggettofnz(manifesto, "chiusuraprogrammi");
            OpzioniChiusura o = new OpzioniChiusura();
            o.modo = Json.Testofnz(sezione, "modo", "automatica");
            // The number is truncated to an int, so 7.9 becomes 7.
            o.attesasecondi = (int)Json.Numerofnz(sezione, "attesasecondi", 10);
            o.riapri = Json.Boolfnz(sezione, "riapri", true);
            // Il parametro a riga di comando vince sul manifesto.
            if (!string.IsNullOrEmpty(modoforzato)) o.modo = modoforzato;
            return o;
        }
    }

    // Le applicazioni della tabella in esecuzione vanno chiuse prima di cambiare un solo file. Un
    // processo si riconosce da un file che sta sotto una delle cartelle della tabella, oppure,
    // se non mostra alcun percorso, dal solo nome dell'eseguibile.
    public static class Chiusura
    {
        public static List<InfoProcesso> Cercafnz(ISistema sistema, List<string> cartelle,
            List<string> nomiexe, List<string> nomiextra, int idproprio)
        {
            List<InfoProcesso> trovati = new List<InfoProcesso>();
            foreach (InfoProcesso p in sistema.Elencaprocessifnz())
            {
                // The installer's own process is never a candidate.
                if (p.id == idproprio) continue;
                bool match = false;
                // A process with a readable path matches only by folder, and nomiexe is not
                // consulted for it. A process without a path matches only by name. The names are
                // compared against ProcessName, which has no ".exe", so "App" matches "app" but
                // "app.exe" never matches.
                if (!string.IsNullOrEmpty(p.percorso))
                {
                    foreach (string c in cartelle)
                        if (Percorsi.Sottopercorsofnz(p.percorso, c)) { match = true; break; }
                }
                else
                {
                    foreach (string n in nomiexe)
                        if (string.Equals(p.nome, n, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
                }
                // nomiextra is checked for both kinds of process, whatever the first test gave.
                if (!match)
                    foreach (string n in nomiextra)
                        if (string.Equals(p.nome, n, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
                if (match) trovati.Add(p);
            }
            return trovati;
        }

        public static string Descrivifnz(List<InfoProcesso> lista)
        {
            // For example: "app [pid 42] C:\A\app.exe; svc [pid 7]", with the path left out when
            // it is unknown.
            if (lista == null || lista.Count == 0) return "nessuno";
            StringBuilder sb = new StringBuilder();
            foreach (InfoProcesso p in lista)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(p.nome).Append(" [pid ").Append(p.id).Append("]");
                if (!string.IsNullOrEmpty(p.percorso)) sb.Append(" ").Append(p.percorso);
            }
            return sb.ToString();
        }

        // Soltanto i processi ancora vivi, per scrivere nel registro com'è davvero andata.
        public static string Descrivivivifnz(ISistema sistema, List<InfoProcesso> lista)
        {
            List<InfoProcesso> vivi = new List<InfoProcesso>();
            // Each pid is checked again now, so the text lists only processes still alive at the
            // moment of logging.
            if (lista != null)
                foreach (InfoProcesso p in lista) if (sistema.Processovivofnz(p.id)) vivi.Add(p);
            return Descrivifnz(vivi);
        }

        // Aspetta che non resti vivo nessuno di loro, controllando cinque volte al secondo e al
        // massimo per quel tempo: è il riscontro, non un ritardo fisso.
        private static bool Attendichiusurafnz(ISistema sistema, List<InfoProcesso> lista, int secondi)
        {
            // secondi times five checks, 200 ms apart. For example, 10 seconds gives 50 checks
            // over about 10 seconds. Zero or negative still gives one check, and an empty list
            // returns true at once.
            int quante = Math.Max(1, secondi * 5);
            for (int i = 0; i < quante; i++)
            {
                bool qualcuno = false;
                foreach (InfoProcesso p in lista)
                    if (sistema.Processovivofnz(p.id)) { qualcuno = true; break; }
                if (!qualcuno) return true;
                sistema.Attendifnz(200);
            }
            // Un ultimo controllo a parte: se proprio all'ultima scadenza è sparito, non dice
            // di essere rimasto.
            foreach (InfoProcesso p in lista)
                if (sistema.Processovivofnz(p.id)) return false;
            return true;
        }

        // Falso significa: c'era qualcosa da chiudere e non si è chiuso.
        public static bool Chiudifnz(ISistema sistema, List<InfoProcesso> lista, OpzioniChiusura o,
            Func<List<InfoProcesso>, bool> chiedi, Action<string> avanza, List<string> percorsichiusi)
        {
            // With nothing to close, the user is not asked and no log line is written.
            if (lista.Count == 0) return true;
            // In "chiedi" mode, a refusal returns false before any process is touched. A null
            // callback means proceeding without asking.
            if (o.modo == "chiedi" && chiedi != null && !chiedi(lista)) return false;

            foreach (InfoProcesso p in lista)
            {
                if (avanza != null) avanza("Chiusura di " + p.nome + "...");
                // Each distinct executable path goes into the caller's list. That list must not be
                // null whenever a process has a path.
                if (!string.IsNullOrEmpty(p.percorso) && !percorsichiusi.Contains(p.percorso))
                    percorsichiusi.Add(p.percorso);
                sistema.Chiudiprocessofnz(p.id);
                // Logged as OK whatever CloseMainWindow returned. The real outcome comes from the
                // wait that follows.
                Registro.Scrivifnz("Chiusura", "chiusura gentile", "OK", p.nome + " [pid " + p.id + "]");
            }
            if (Attendichiusurafnz(sistema, lista, o.attesasecondi))
            {
                Registro.Scrivifnz("Chiusura", "attesa chiusura gentile", "OK",
                    "tutti chiusi entro " + o.attesasecondi + "s");
                return true;
            }
            // "solocortese" never kills, so leftovers are logged as WARN and the result is false.
            if (o.modo == "solocortese")
            {
                Registro.Scrivifnz("Chiusura", "attesa chiusura gentile", "WARN",
                    "modo solocortese, ancora vivi: " + Descrivivivifnz(sistema, lista));
                return false;
            }

            // Scaduta l'attesa: si forza la chiusura di chi è ancora vivo.
            Registro.Scrivifnz("Chiusura", "attesa chiusura gentile", "WARN",
                "scaduta, passo alla chiusura forzata; ancora vivi: " + Descrivivivifnz(sistema, lista));
            foreach (InfoProcesso p in lista)
            {
                // Only processes still alive are killed. A second fixed wait of 5 seconds, that is
                // 25 checks, then confirms the result.
                if (sistema.Processovivofnz(p.id))
                {
                    if (avanza != null) avanza("Chiusura forzata di " + p.nome + "...");
                    sistema.Terminaprocessofnz(p.id);
                    Registro.Scrivifnz("Chiusura", "chiusura forzata", "WARN", p.nome + " [pid " + p.id + "]");
                }
            }
            bool ok = Attendichiusurafnz(sistema, lista, 5);
            Registro.Scrivifnz("Chiusura", "esito finale", ok ? "OK" : "ERRORE",
                ok ? "tutti chiusi" : "ancora vivi: " + Descrivivivifnz(sistema, lista));
            return ok;
        }
    }

    // ------------------------------------------------------------------ scelte
    //
    // Le scelte dell'installazione, con i valori predefiniti.

    public class Scelte
    {
        public string modo = "utente";
        public string cartella = "";
        /// <summary>
        /// The three lists are parallel to the manifest's "exe" array: index i holds the choice for
        /// the i-th executable.
        /// </summary>
        public List<bool> menu = new List<bool>();
        public List<bool> desktop = new List<bool>();
        public List<bool> avvio = new List<bool>();
        public bool avviadopo = true;
        public bool migra = true;
        public string chiusuramodo = "";

        public static Scelte Predefinitefnz(ISistema sistema, Dictionary<string, object> manifesto)
        {
            Scelte s = new Scelte();
            string modo = Json.Testofnz(manifesto, "modoinstallazione", "scelta");
            // "utente" and "tutti" in "modoinstallazione" fix the mode. Any other value, including
            // the default "scelta", takes "modopredefinito", which is not checked further.
            s.modo = (modo == "utente" || modo == "tutti") ? modo
                : Json.Testofnz(manifesto, "modopredefinito", "utente");
            // The folder is computed after the mode because it depends on it.
            s.cartella = Percorsi.Cartelladestinazionefnz(sistema, manifesto, s.modo);
            foreach (object raw in Json.Listafnz(manifesto, "exe"))
            {
                s.menu.Add(Json.Boolfnz(raw, "scorciatoiamenu", true));
                s.desktop.Add(Json.Boolfnz(raw, "scorciatoiadesktop", false));
                // An autostart entry already present in the registry keeps this choice ticked even
                // when the manifest's default is off.
                s.avvio.Add(Json.Boolfnz(raw, "avvioautomatico", false) || Avvioappattivofnz(sistema, raw));
            }
            return s;
        }

        // Vero se la voce di avvio automatico dell'applicazione è già registrata per l'utente.
        public static bool Avvioappattivofnz(ISistema sistema, object raw)
        {
            try
            {
                Dictionary<string, object> avg = Json.Oggettofnz(raw, "avviogestito");
                string voce = Json.Testofnz(avg, "voce", "");
                // Both "cfg" and "voce" must be non-empty, but only "voce" names the value looked
                // up. Any error counts as not active.
                if (Json.Testofnz(avg, "cfg", "").Length == 0 || voce.Length == 0) return false;
                return sistema.Leggiregistrofnz("HKCU", Globali.glochiaveavvioautomatico, voce) != null;
            }
            catch
            {
                return false;
            }
        }
    }

    // ------------------------------------------------------------------ esistenti

    public class Esistente
    {
        public string cartella = "";
        public string origine = "";
        public string radice = "";
        public string versione = "";
        public string chiaveregistro = "";
    }

    // ------------------------------------------------------------------ esito

    public class RisultatoOperazione
    {
        /// <summary>
        /// A new instance means success with code 0 and no warnings.
        /// </summary>
        public int codice = 0;
        public bool ok = true;
        public string messaggio = "";
        public List<string> avvisi = new List<string>();
    }
}
