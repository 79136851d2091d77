/*
 * Tests installation and removal against SistemaFinto, a fake system that records registry values,
 * commands, shortcuts, live process ids and self-deleting files without touching the machine. Each
 * test builds a setup with Progetto, installs it through Installafnz the way a silent run does,
 * then checks the install folder, the fake registry and the recorded commands; some tests then run
 * Disinstallatore on the same fake. One test runs a real shell command through SistemaWindows
 * instead.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InstallerDorlaFen.Tests
{
    public class ProveMotore
    {
        /// <summary>
        /// Fake registry key of the uninstall entry; the key path and value name are joined by two
        /// backslashes, so a value is looked up as glochiave + "InstallLocation".
        /// </summary>
        const string glochiave = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DorlaFenInstaller_app_dorlafen\\\\";
        /// <summary>
        /// Same form for the Run entry, where the value name App_App follows the two backslashes.
        /// </summary>
        const string gloavvio = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\\\App_App";

        // Installa il Setup come fa /silenzioso: scelte predefinite, zip e stub pulito letti dal Setup.
        static RisultatoOperazione Installafnz(SistemaFinto s, string setup, string modochiusura)
        {
            DatiPacchetto d = Pacchetto.Leggifnz(setup);
            Dictionary<string, object> m = (Dictionary<string, object>)Json.Leggifnz(d.manifestotesto);
            // Defaults come from the fake system and the manifest; the close mode is then forced,
            // and launching after install is turned off so no start command is recorded.
            Scelte sc = Scelte.Predefinitefnz(s, m);
            sc.chiusuramodo = modochiusura;
            sc.avviadopo = false;
            // The zip is reopened through a factory on demand, the callback handed to Motore
            // always returns false, and the clean stub read from the setup becomes the
            // uninstaller.
            return new Motore(s, m, null, delegate { return false; }).Installafnz(sc, () => Pacchetto.Aprizipfnz(setup, d), Pacchetto.Leggistubpulitofnz(setup));
        }

        /// <summary>
        /// Expected install folder: the base from the general settings plus the app name with its
        /// space turned into an underscore.
        /// </summary>
        static string Cartellafnz(Progetto p) { return Path.Combine(p.radice, "programmi", "App_DorlaFen"); }

        [Fact]
        public void Installa_file_registro_e_disinstallatore()
        {
            using (Progetto p = new Progetto())
            {
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));
                RisultatoOperazione r = Installafnz(s, p.Costruiscifnz(), "");

                string c = Cartellafnz(p);
                Assert.Empty(r.avvisi);
                Assert.Equal("programma", File.ReadAllText(Path.Combine(c, "App.exe")));
                Assert.True(File.Exists(Path.Combine(c, "cfg", "impostazioni.json")));
                // The uninstaller is the stub without a package, so reading a package from it
                // gives null.
                Assert.Null(Pacchetto.Leggifnz(Path.Combine(c, "disinstalla.exe")));
                Assert.Equal("1.0.0", Json.Testofnz(Disinstallatore.Caricadatifnz(c), "versione", ""));
                Assert.Equal(c, s.registro[glochiave + "InstallLocation"]);
                // The Run value is the program path in quotes.
                Assert.Equal("\"" + Path.Combine(c, "App.exe") + "\"", s.registro[gloavvio]);
                Assert.True(File.Exists(Path.Combine(s.speciali, "menustartutente", "App.lnk")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Disinstalla_e_tiene_i_dati_se_non_chiesto(bool rimuovidati)
        {
            using (Progetto p = new Progetto())
            {
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));
                Installafnz(s, p.Costruiscifnz(), "");
                string c = Cartellafnz(p);
                string dis = Path.Combine(c, "disinstalla.exe");

                // The uninstaller's own path is passed in; the fake then lists it in
                // autoeliminati.
                new Disinstallatore(s, c, null, null).Disinstallafnz(rimuovidati, dis);

                Assert.False(File.Exists(Path.Combine(c, "App.exe")));
                Assert.False(File.Exists(Path.Combine(c, "disinstalla.json")));
                // cfg/impostazioni.json survives only when data removal was not requested.
                Assert.Equal(!rimuovidati, File.Exists(Path.Combine(c, "cfg", "impostazioni.json")));
                Assert.False(File.Exists(Path.Combine(s.speciali, "menustartutente", "App.lnk")));
                // Every registry value written by the install, the uninstall and Run entries
                // included, must be gone.
                Assert.Empty(s.registro);
                Assert.Equal(new List<string> { dis }, s.autoeliminati);
            }
        }

        [Fact]
        public void Task_e_firewall_si_creano_e_si_tolgono_con_i_comandi()
        {
            using (Progetto p = new Progetto())
            {
                Dictionary<string, object> regola = Json.Nuovooggettofnz();
                regola["nome"] = "web";
                p.installer["firewall"] = new List<object> { regola };
                Dictionary<string, object> avvio = Json.Nuovooggettofnz();
                avvio["modo"] = "task";
                p.installer["avvioautomatico"] = avvio;
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));
                Installafnz(s, p.Costruiscifnz(), "");
                // With modo "task", autostart goes through schtasks; the firewall rule name gets
                // the "App - " prefix before the rule's own name.
                Assert.Contains(s.comandi, x => x.StartsWith("schtasks.exe /create /tn \"App_App\""));
                Assert.Contains(s.comandi, x => x.StartsWith("netsh.exe advfirewall firewall add rule name=\"App - web\""));

                // Cleared so that only the commands issued by the uninstaller are checked.
                s.comandi.Clear();
                new Disinstallatore(s, Cartellafnz(p), null, null).Disinstallafnz(false, Path.Combine(Cartellafnz(p), "disinstalla.exe"));
                Assert.Contains("schtasks.exe /delete /tn \"App_App\" /f", s.comandi);
                Assert.Contains("netsh.exe advfirewall firewall delete rule name=\"App - web\"", s.comandi);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task Un_comando_che_scrive_molti_errori_non_blocca_l_installazione()
        {
            string uscita = null;
            int codice = -1;
            // Real process run through sh: 200000 bytes go to stderr, then one line to stdout; if
            // stderr were not read while waiting, the child would block on a full pipe and the
            // task would never finish.
            System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Run(() =>
                codice = new SistemaWindows().Eseguicomandofnz("sh", "-c \"head -c 200000 /dev/zero >&2; echo fatto\"", out uscita));
            // WhenAny against a 30-second delay turns a hang into a failure, because the task that
            // completes first must be the command's.
            Assert.Same(t, await System.Threading.Tasks.Task.WhenAny(t, System.Threading.Tasks.Task.Delay(30000)));
            Assert.Equal(0, codice);
            Assert.StartsWith("fatto", uscita);
        }

        [Fact]
        public void Un_aggiornamento_conserva_i_file_protetti_e_toglie_quelli_vecchi()
        {
            using (Progetto p = new Progetto())
            {
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));
                p.Scrivifnz("vecchio.txt", "via");
                p.installer["includi"] = new List<object> { "vecchio.txt" };
                Installafnz(s, p.Costruiscifnz(), "");
                string c = Cartellafnz(p);
                // Simulates the user editing the settings after the first install.
                File.WriteAllText(Path.Combine(c, "cfg", "impostazioni.json"), "dell'utente");

                p.installer.Remove("includi");
                p.Scrivifnz("cfg/impostazioni.json", "nuove");
                p.Scrivifnz("App.exe", "versione 2");
                // The second build drops vecchio.txt from the package and changes both
                // cfg/impostazioni.json and App.exe.
                Installafnz(s, p.Costruiscifnz(), "");

                // A file that was in the old package but not the new one is deleted; the user's
                // cfg file keeps its content while the program file is replaced.
                Assert.False(File.Exists(Path.Combine(c, "vecchio.txt")));
                Assert.Equal("dell'utente", File.ReadAllText(Path.Combine(c, "cfg", "impostazioni.json")));
                Assert.Equal("versione 2", File.ReadAllText(Path.Combine(c, "App.exe")));
            }
        }

        [Fact]
        public void Una_vecchia_posizione_viene_migrata_e_rimossa()
        {
            using (Progetto p = new Progetto())
            {
                string vecchia = Path.Combine(p.radice, "vecchia");
                Directory.CreateDirectory(Path.Combine(vecchia, "dati"));
                File.WriteAllText(Path.Combine(vecchia, "App.exe"), "vecchio");
                File.WriteAllText(Path.Combine(vecchia, "dati", "note.txt"), "mie");
                p.installer["posizioniprecedenti"] = new List<object> { vecchia };
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));

                Installafnz(s, p.Costruiscifnz(), "");

                // The old folder is removed and its extra data moved into the new folder, while
                // App.exe comes from the package and not from the old copy.
                Assert.False(Directory.Exists(vecchia));
                Assert.Equal("mie", File.ReadAllText(Path.Combine(Cartellafnz(p), "dati", "note.txt")));
                Assert.Equal("programma", File.ReadAllText(Path.Combine(Cartellafnz(p), "App.exe")));
            }
        }

        /// <summary>
        /// Each row gives the close mode, whether a polite close succeeds in the fake, whether the
        /// install must succeed, and the reopen setting written to the general settings before
        /// building; "solocortese" without a polite close must fail with code 5 and leave no
        /// install folder.
        /// </summary>
        [Theory]
        [InlineData("automatica", true, true, true)]
        [InlineData("automatica", false, true, false)]
        [InlineData("solocortese", false, false, true)]
        [InlineData("chiedi", true, false, true)]
        public void I_programmi_aperti_si_chiudono_secondo_il_modo_e_si_riaprono(string modo, bool cortese, bool installato, bool riapri)
        {
            using (Progetto p = new Progetto())
            {
                Dictionary<string, object> g = Impostazioni.Leggifilejsonfnz(p.generale);
                g["chiusuraprogrammi"] = new Dictionary<string, object> { { "riapri", riapri } };
                Impostazioni.Scrivifilejsonfnz(p.generale, g);
                string setup = p.Costruiscifnz();
                SistemaFinto s = new SistemaFinto(Path.Combine(p.radice, "speciali"));
                // Process 42 runs from the install folder; 43 has the same file name elsewhere and
                // must never be closed.
                s.processi.Add(new InfoProcesso { id = 42, nome = "App", percorso = Path.Combine(Cartellafnz(p), "App.exe") });
                s.processi.Add(new InfoProcesso { id = 43, nome = "Estraneo", percorso = Path.Combine(p.radice, "altro", "App.exe") });
                s.vivi.Add(42);
                s.vivi.Add(43);
                s.chiusuracortese = cortese;

                if (installato)
                {
                    Installafnz(s, setup, modo);
                    Assert.True(File.Exists(Path.Combine(Cartellafnz(p), "App.exe")));
                }
                else
                {
                    Assert.Equal(5, Assert.Throws<ErroreStrumento>(() => Installafnz(s, setup, modo)).codice);
                    Assert.False(Directory.Exists(Cartellafnz(p)));
                }
                // 42 is closed exactly when the install goes ahead, and the fake records an
                // "avvia" command with the path only when reopening is also enabled.
                Assert.Equal(!installato, s.vivi.Contains(42));
                Assert.Contains(43, s.vivi);
                Assert.Equal(installato && riapri, s.comandi.Contains("avvia " + Path.Combine(Cartellafnz(p), "App.exe")));
            }
        }

        [Fact]
        public void Una_cartella_non_valida_ferma_l_installazione()
        {
            using (Progetto p = new Progetto())
            {
                string setup = p.Costruiscifnz();
                DatiPacchetto d = Pacchetto.Leggifnz(setup);
                Dictionary<string, object> m = (Dictionary<string, object>)Json.Leggifnz(d.manifestotesto);
                Scelte sc = Scelte.Predefinitefnz(new SistemaFinto(p.radice), m);
                // A relative target folder must be rejected with code 1.
                sc.cartella = "relativa/App";
                ErroreStrumento e = Assert.Throws<ErroreStrumento>(() => new Motore(new SistemaFinto(p.radice), m, null, null).Installafnz(sc, () => Pacchetto.Aprizipfnz(setup, d), null));
                Assert.Equal(1, e.codice);
            }
        }
    }
}
