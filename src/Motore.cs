/*
 * Installs or migrates an application described by a manifest dictionary. It first finds earlier
 * installations through uninstall registry keys and listed folders, and closes the processes
 * running from them. It can then copy an old folder into the new one and extracts a zip stream,
 * replacing each file atomically. After that it creates shortcuts, autostart entries, firewall
 * rules and context-menu keys, and registers everything. Every registry, shortcut, command and
 * launch operation goes through the ISistema passed to the constructor. What gets created is saved
 * in a data file in the install folder; a later run reads that record to remove the old entries,
 * so the previous record must be captured before extraction and before new entries are created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Motore di installazione e migrazione. Registro, collegamenti, comandi e avvio dei
    /// programmi passano da ISistema.
    /// </summary>
    public class Motore
    {
        /// <summary>
        /// Every side effect outside the file system (registry, shortcuts, external commands,
        /// waits, program launches) goes through this object.
        /// </summary>
        private ISistema sistema;
        /// <summary>
        /// Manifest read only through the Json helpers; each lookup supplies its own default, so
        /// missing keys never throw here.
        /// </summary>
        private Dictionary<string, object> manifesto;
        /// <summary>
        /// Progress callback taking a percentage from 0 to 100 and a message; Installainternafnz
        /// calls it with rising values from 2 to 100.
        /// </summary>
        private Action<int, string> progresso;
        /// <summary>
        /// Passed unchanged to Chiusura.Chiudifnz with the processes to close; not used anywhere
        /// else in this class.
        /// </summary>
        private Func<List<InfoProcesso>, bool> chiedichiusura;

        public Motore(ISistema sistema, Dictionary<string, object> manifesto, Action<int, string> progresso, Func<List<InfoProcesso>, bool> chiedichiusura)
        {
            this.sistema = sistema;
            this.manifesto = manifesto;
            // A null callback becomes a no-op delegate, so the rest of the class can call
            // progresso without checking it.
            this.progresso = progresso ?? delegate(int p, string m) { };
            this.chiedichiusura = chiedichiusura;
        }

        // ------------------------------------------------------------------
        // Manifesto
        // ------------------------------------------------------------------

        public string Identificativofnz()
        {
            // Falls back to "app" when the manifest has no identifier, so the registry key name is
            // never built from an empty id.
            return Json.Testofnz(manifesto, "identificativo", "app");
        }

        public string Nomevisualizzatofnz()
        {
            // Two-level fallback: "nomevisualizzato", then "nome", then the literal "App".
            return Json.Testofnz(manifesto, "nomevisualizzato", Json.Testofnz(manifesto, "nome", "App"));
        }

        public string Chiaveregistrofnz()
        {
            // The same string is used both to find the own installation in Rilevaesistentifnz and
            // to write the uninstall entry, so changing the identifier makes earlier installations
            // invisible to detection.
            return Globali.glochiavedisinstallazione + "\\" + Globali.gloprefissochiaveregistro + Identificativofnz();
        }

        // ------------------------------------------------------------------
        // Installazioni esistenti (propria, Inno Setup, cartelle note)
        // ------------------------------------------------------------------

        /// <summary>Cerca installazioni precedenti, nell'ordine dal piu' attendibile.</summary>
        public List<Esistente> Rilevaesistentifnz()
        {
            // The result order matters: callers take the first matching item. Entries come in this
            // order: HKCU own key, HKCU Inno key, HKLM own key, HKLM Inno key, then the manifest
            // folders.
            List<Esistente> lista = new List<Esistente>();
            string[] radici = new string[] { "HKCU", "HKLM" };
            // An empty Inno id skips the Inno Setup lookup in both roots.
            string idinno = Json.Testofnz(manifesto, "idinnoprecedente", "");

            foreach (string radice in radici)
            {
                string chiave = Chiaveregistrofnz();
                // Only the InstallLocation value decides whether the own key counts; the version
                // is read just for the record.
                string cartella = sistema.Leggiregistrofnz(radice, chiave, "InstallLocation");
                if (!string.IsNullOrEmpty(cartella))
                {
                    Aggiungifnz(lista, cartella, "dorlafen", radice, sistema.Leggiregistrofnz(radice, chiave, "DisplayVersion"), chiave);
                }

                if (idinno.Length > 0)
                {
                    // Inno Setup names its uninstall key after the AppId followed by "_is1", so
                    // the manifest gives only the AppId.
                    string chiaveinno = Globali.glochiavedisinstallazione + "\\" + idinno + "_is1";
                    string cartellainno = sistema.Leggiregistrofnz(radice, chiaveinno, "InstallLocation");
                    if (string.IsNullOrEmpty(cartellainno))
                    {
                        // Fallback when InstallLocation is empty: the path value Inno Setup writes
                        // under its own name.
                        cartellainno = sistema.Leggiregistrofnz(radice, chiaveinno, "Inno Setup: App Path");
                    }
                    if (!string.IsNullOrEmpty(cartellainno))
                    {
                        Aggiungifnz(lista, cartellainno, "inno", radice, sistema.Leggiregistrofnz(radice, chiaveinno, "DisplayVersion"), chiaveinno);
                    }
                }
            }

            // Folders listed in the manifest are expanded first, so entries may hold placeholders
            // that Percorsi.Espandifnz resolves.
            foreach (string vecchio in Json.Listatestifnz(manifesto, "posizioniprecedenti"))
            {
                string cartella = Percorsi.Espandifnz(sistema, vecchio);
                if (Directory.Exists(cartella))
                {
                    // Una cartella generica si accetta solo se assomiglia a un'installazione.
                    bool assomiglia = false;
                    // One manifest executable found in the folder is enough; a folder with no
                    // manifest "exe" entries is never accepted.
                    foreach (object exe in Json.Listafnz(manifesto, "exe"))
                    {
                        if (File.Exists(Path.Combine(cartella, Percorsi.Osfnz(Json.Testofnz(exe, "file", "")))))
                        {
                            assomiglia = true;
                            break;
                        }
                    }
                    if (assomiglia)
                    {
                        // Folder-only detections have empty root, version and key; migration
                        // cleanup later skips registry deletion for them because the root is
                        // empty.
                        Aggiungifnz(lista, cartella, "cartella", "", "", "");
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Normalises and deduplicates one detection before adding it; folders that do not exist
        /// are dropped, so stale registry values are ignored.
        /// </summary>
        private void Aggiungifnz(List<Esistente> lista, string cartella, string origine, string radice, string versione, string chiave)
        {
            // Removes spaces, surrounding quotes and trailing separators: " \"C:\\App\\\"" becomes
            // "C:\\App".
            string pulita = cartella.Trim().Trim('"').TrimEnd('\\', '/');
            if (pulita.Length == 0 || !Directory.Exists(pulita))
            {
                return;
            }
            foreach (Esistente gia in lista)
            {
                // Duplicates are judged on folder, origin and root together. The same folder found
                // through the own key and through the Inno key produces two entries.
                if (string.Equals(gia.cartella.TrimEnd('\\', '/'), pulita, StringComparison.OrdinalIgnoreCase)
                    && gia.origine == origine && gia.radice == radice)
                {
                    return;
                }
            }
            Esistente e = new Esistente();
            e.cartella = pulita;
            e.origine = origine;
            e.radice = radice;
            e.versione = versione ?? "";
            e.chiaveregistro = chiave;
            lista.Add(e);
        }

        private static bool Stessacartellafnz(string a, string b)
        {
            // GetFullPath resolves relative parts before comparing, so "C:\\App\\" and "c:\\app"
            // are the same folder; the comparison ignores case.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Dati di disinstallazione gia' presenti nella cartella indicata.</summary>
        private Dictionary<string, object> Leggidatiprecedentifnz(string cartella)
        {
            // The data file written at the end of Installainternafnz; only its "installazione"
            // object is returned.
            string file = Path.Combine(cartella, Globali.glonomefiledatidisinstalla);
            if (!File.Exists(file))
            {
                // An empty object means "nothing known", and callers treat Count == 0 as no
                // previous data.
                return Json.Nuovooggettofnz();
            }
            try
            {
                return Json.Oggettofnz(Impostazioni.Leggifilejsonfnz(file), "installazione");
            }
            catch (ErroreStrumento)
            {
                // Only ErroreStrumento from Impostazioni is swallowed; other exceptions reach the
                // caller.
                return Json.Nuovooggettofnz();
            }
        }

        // ------------------------------------------------------------------
        // Preferenze dell'installazione precedente
        // ------------------------------------------------------------------

        private static void Copiacartellafnz(string origine, string destinazione)
        {
            // Copies the files of each level first, then recurses into each subfolder; existing
            // destination files are overwritten. Nothing is undone here if a copy fails, which is
            // why Installainternafnz wraps the call.
            Directory.CreateDirectory(destinazione);
            foreach (string file in Directory.GetFiles(origine))
            {
                File.Copy(file, Path.Combine(destinazione, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(origine))
            {
                Copiacartellafnz(dir, Path.Combine(destinazione, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Points the choices at the first own installation found: HKCU is checked before HKLM, so
        /// a per-user one wins. The mode is changed only when modofisso is false. With no own
        /// installation, sc stays as it is.
        /// </summary>
        public void Aggiornasulpostofnz(Scelte sc, bool modofisso)
        {
            foreach (Esistente e in Rilevaesistentifnz())
            {
                if (e.origine != "dorlafen")
                {
                    continue;
                }
                if (!modofisso)
                {
                    // An HKLM installation means it was installed for all users, so the mode
                    // becomes "tutti"; otherwise "utente".
                    sc.modo = (e.radice == "HKLM" ? "tutti" : "utente");
                }
                sc.cartella = e.cartella;
                return;
            }
        }

        /// <summary>
        /// Pre-fills the desktop and autostart checkboxes from what the previous installation
        /// actually created; any failure is only logged.
        /// </summary>
        public void Applicapreferenzeprecedentifnz(Scelte sc)
        {
            try
            {
                Dictionary<string, object> dati = Json.Nuovooggettofnz();
                // The data file in the chosen folder has priority; otherwise the first own
                // installation found elsewhere is used.
                if (!string.IsNullOrWhiteSpace(sc.cartella) && Directory.Exists(sc.cartella)
                    && File.Exists(Path.Combine(sc.cartella, Globali.glonomefiledatidisinstalla)))
                {
                    dati = Leggidatiprecedentifnz(sc.cartella);
                }
                else
                {
                    foreach (Esistente e in Rilevaesistentifnz())
                    {
                        if (e.origine == "dorlafen")
                        {
                            dati = Leggidatiprecedentifnz(e.cartella);
                            break;
                        }
                    }
                }
                // With no previous data the choices already in sc are kept unchanged.
                if (dati.Count == 0)
                {
                    return;
                }

                List<string> vecchi = Json.Listatestifnz(dati, "collegamenti");
                List<object> avvii = Json.Listafnz(dati, "avvii");
                string desktop = sistema.Cartellaspecialefnz("desktoputente");
                string desktopTutti = sistema.Cartellaspecialefnz("desktoptutti");

                List<object> exe = Json.Listafnz(manifesto, "exe");
                string nomeapp = Nomevisualizzatofnz();
                // The loop stops at the shortest of the three lists, so choice entries beyond the
                // exe count are left as they were.
                for (int i = 0; i < exe.Count && i < sc.desktop.Count && i < sc.avvio.Count; i++)
                {
                    // Collegamento desktop: c'era in precedenza nello stesso posto.
                    string nomelnk = Percorsi.Nomecollegamentofnz(Json.Testofnz(exe[i], "nome", nomeapp), "app") + ".lnk";
                    bool desk = false;
                    foreach (string vecchio in vecchi)
                    {
                        if (string.Equals(Path.GetFileName(vecchio), nomelnk, StringComparison.OrdinalIgnoreCase))
                        {
                            string dovera = Path.GetDirectoryName(vecchio) ?? "";
                            // Only a shortcut on the user or all-users desktop counts; a Start
                            // menu shortcut with the same file name does not tick the desktop
                            // option.
                            if (Stessacartellafnz(dovera, desktop) || Stessacartellafnz(dovera, desktopTutti))
                            {
                                desk = true;
                                break;
                            }
                        }
                    }
                    sc.desktop[i] = desk;

                    // Avvio automatico: gestito dal programma (impostazioni dell'app) o da una voce.
                    string nometask = Percorsi.Sanificanomefnz(nomeapp + "_" + Json.Testofnz(exe[i], "nome", "app"), "app");
                    bool avviato = false;
                    foreach (object voce in avvii)
                    {
                        if (string.Equals(Json.Testofnz(voce, "nome", ""), nometask, StringComparison.OrdinalIgnoreCase))
                        {
                            avviato = true;
                            break;
                        }
                    }
                    // Also true when the application's own setting reports autostart as on, even
                    // if the installer never registered it.
                    sc.avvio[i] = avviato || Scelte.Avvioappattivofnz(sistema, exe[i]);
                }
            }
            catch (Exception e)
            {
                // Le preferenze precedenti sono solo comodita', non devono mai fermare l'installazione.
                Registro.Scrivifnz("Motore", "preferenze precedenti", "AVVISO", e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Installazione e migrazione
        // ------------------------------------------------------------------

        /// <summary>Installa (o migra) eseguendo nell'ordine le fasi del manifesto.</summary>
        public RisultatoOperazione Installafnz(Scelte sc, Func<Stream> aprizip, byte[] stubdisinstalla)
        {
            // Thin wrapper that maps file-system failures to exit codes: access denied becomes 4
            // and other IO errors become 3. ErroreStrumento thrown inside passes through
            // unchanged.
            try
            {
                return Installainternafnz(sc, aprizip, stubdisinstalla);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ErroreStrumento(4, "Accesso negato alla cartella di installazione. Scegli un'altra cartella oppure avvia l'installazione come amministratore. (" + e.Message + ")");
            }
            catch (IOException e)
            {
                throw new ErroreStrumento(3, "Errore durante la scrittura dei file: " + e.Message);
            }
        }

        /// <summary>
        /// Runs the phases in a fixed order. Checks come first, then detection and process closing,
        /// then capture of the old record, migration copy and removal of old entries. Extraction,
        /// shortcuts, autostart, firewall, context menu and registration follow, and last come
        /// old-folder cleanup and launches.
        /// </summary>
        private RisultatoOperazione Installainternafnz(Scelte sc, Func<Stream> aprizip, byte[] stubdisinstalla)
        {
            RisultatoOperazione ris = new RisultatoOperazione();
            string nomeapp = Nomevisualizzatofnz();
            // Any mode other than "tutti" counts as per user; radiceAvvio then picks the root for
            // the Run key, the context menu and the uninstall key alike.
            bool tutti = sc.modo == "tutti";
            string radiceAvvio = tutti ? "HKLM" : "HKCU";

            // Checked before anything is changed, so a per-machine install without rights fails
            // with code 4 and leaves the system untouched.
            if (tutti && !sistema.Eamministratorefnz())
            {
                throw new ErroreStrumento(4, "Per installare per tutti gli utenti servono i permessi di amministratore.");
            }
            // A relative folder is rejected with code 1, because later steps combine it with entry
            // paths and write it into the registry.
            if (string.IsNullOrWhiteSpace(sc.cartella) || !Path.IsPathRooted(sc.cartella))
            {
                throw new ErroreStrumento(1, "La cartella di installazione non e' valida.");
            }
            // Trailing separators are trimmed so the stored InstallLocation and the folder
            // comparisons use one form.
            string cartella = sc.cartella.TrimEnd('\\', '/');
            Registro.Scrivifnz("Motore", "installa", "INFO", nomeapp + " -> " + cartella + " (" + sc.modo + ")");

            // ------------------------- Ricerca di installazioni esistenti
            progresso(2, "Ricerca di installazioni esistenti...");
            List<Esistente> esistenti = Rilevaesistentifnz();
            Esistente vecchia = null;
            // The migration source is the first detected installation in a different folder;
            // detections in the target folder itself are skipped. For this reason an in-place
            // update never migrates from itself.
            foreach (Esistente e in esistenti)
            {
                if (!Stessacartellafnz(e.cartella, cartella))
                {
                    vecchia = e;
                    break;
                }
            }

            string migrazione = Json.Testofnz(manifesto, "migrazione", "chiedi");
            // Migration needs three things: an installation elsewhere, the user's consent in
            // sc.migra, and a manifest "migrazione" value other than "mai" (default "chiedi").
            bool migra = vecchia != null && sc.migra && migrazione != "mai";
            // Rejected in both directions. For example, with old C:\\App and new C:\\App\\Nuova
            // the copy would run into its own output, and the final recursive delete of the old
            // folder would also remove the new one.
            if (migra && (Percorsi.Sottopercorsofnz(Path.GetFullPath(cartella), Path.GetFullPath(vecchia.cartella))
                       || Percorsi.Sottopercorsofnz(Path.GetFullPath(vecchia.cartella), Path.GetFullPath(cartella))))
            {
                migra = false;
                ris.avvisi.Add("La vecchia cartella e la nuova sono una dentro l'altra: la migrazione non è stata eseguita.");
            }

            // ------------------------- File aperti: chiusura
            List<string> cartelleDaControllare = new List<string>();
            // The target folder and every detected installation are searched for running programs,
            // not only the migration source.
            cartelleDaControllare.Add(cartella);
            foreach (Esistente e in esistenti)
            {
                cartelleDaControllare.Add(e.cartella);
            }
            List<string> exeDelProgramma = new List<string>();
            foreach (object exe in Json.Listafnz(manifesto, "exe"))
            {
                // Stored without extension, e.g. "bin/app.exe" gives "app".
                exeDelProgramma.Add(Path.GetFileNameWithoutExtension(Json.Testofnz(exe, "file", "")));
            }

            OpzioniChiusura opzioni = OpzioniChiusura.Dalmanifestofnz(manifesto, sc.chiusuramodo);
            progresso(5, "Controllo dei programmi in esecuzione...");

            List<InfoProcesso> processidachiudere = Chiusura.Cercafnz(sistema, cartelleDaControllare,
                exeDelProgramma, Json.Listatestifnz(manifesto, "processidachiudere"),
                System.Diagnostics.Process.GetCurrentProcess().Id);
            Registro.Scrivifnz("Motore", "processi da chiudere trovati", "OK", Chiusura.Descrivifnz(processidachiudere));

            List<string> percorsichiusi = new List<string>();
            // percorsichiusi is filled by this call and used at the end to reopen the programs
            // that were closed.
            bool ok = Chiusura.Chiudifnz(sistema, processidachiudere, opzioni, chiedichiusura,
                delegate(string m) { progresso(6, m); }, percorsichiusi);
            // Nothing on disk or in the registry has changed yet when this throws code 5.
            if (!ok)
            {
                Registro.Scrivifnz("Motore", "chiusura programmi", "WARN", "ancora aperti dopo la chiusura: " + Chiusura.Descrivivivifnz(sistema, processidachiudere) + " -> codice 5");
                throw new ErroreStrumento(5,
                    "Alcuni programmi sono ancora aperti e non e' stato possibile chiuderli. Chiudili e riprova.");
            }
            Registro.Scrivifnz("Motore", "chiusura", "OK", processidachiudere.Count + " processi: " + Chiusura.Descrivifnz(processidachiudere));

            // ------------------------- Cattura il manifesto precedente PRIMA di sovrascrivere
            // Dopo l'estrazione verrebbe distrutto: non sapremmo piu' cosa ripulire. Lo stesso
            // vale per il programma piazzato sul posto: i suoi file vecchi vanno tolti quando il
            // percorso cambia, altrimenti restano due copie della stessa app (app.exe e NuovoNome.exe).
            Dictionary<string, object> manifestoprecedente = Json.Nuovooggettofnz();
            // The target folder's own record has priority for cleanup; without one, the old
            // installation's record is used.
            if (Directory.Exists(cartella) && File.Exists(Path.Combine(cartella, Globali.glonomefiledatidisinstalla)))
            {
                manifestoprecedente = Leggidatiprecedentifnz(cartella);
            }
            else if (vecchia != null)
            {
                manifestoprecedente = Leggidatiprecedentifnz(vecchia.cartella);
            }
            // Always read from the migration source, independently of manifestoprecedente, so both
            // records can be cleaned when the target already had its own.
            Dictionary<string, object> manifestomigrabile = vecchia != null ? Leggidatiprecedentifnz(vecchia.cartella) : Json.Nuovooggettofnz();

            // ------------------------- Migrazione: copia dalla vecchia cartella
            if (migra)
            {
                progresso(10, "Migrazione da " + vecchia.cartella + "...");
                // Remembers whether the target existed before the copy, so that only a folder
                // created by this run is deleted on failure.
                bool facartella = !Directory.Exists(cartella);
                try
                {
                    Copiacartellafnz(vecchia.cartella, cartella);
                }
                catch (Exception e)
                {
                    // Mai lasciare il dato a meta: se avevamo creato la nuova cartella da zero,
                    // la togliamo e lasciamo intatta quella originale.
                    if (facartella)
                    {
                        try { Directory.Delete(cartella, true); } catch { }
                    }
                    throw new ErroreStrumento(3, "Migrazione non riuscita: l'installazione esistente e' rimasta intatta. Dettaglio: " + e.Message);
                }
                Registro.Scrivifnz("Motore", "migrazione", "OK", vecchia.cartella + " -> " + cartella);
            }

            // Old shortcuts, autostart entries, firewall rules and menu keys are removed before
            // the new ones exist. Entries recreated with the same names are therefore not wiped
            // afterwards.
            Rimuovivociprecedentifnz(manifestoprecedente, ris);
            if (vecchia != null && migra)
            {
                Rimuovivociprecedentifnz(manifestomigrabile, ris);
            }

            // Needed when no migration created the folder; harmless if it already exists.
            Directory.CreateDirectory(cartella);

            // File da non sovrascrivere se gia' presenti.
            List<string> conservati = Json.Listatestifnz(manifesto, "nonsovrascrivere");

            // ------------------------- Estrazione
            progresso(15, "Estrazione dei file...");
            List<string> filescritti = new List<string>();
            using (Stream flusso = aprizip())
            using (ZipArchive zip = new ZipArchive(flusso, ZipArchiveMode.Read))
            {
                // Sum of uncompressed sizes, used only to scale the progress from 15 to 70.
                long totale = 0;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    totale += e.Length;
                }
                long fatto = 0;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    // Directory entries in a zip have an empty Name, because their full name ends
                    // with a separator.
                    if (string.IsNullOrEmpty(e.Name))
                    {
                        continue; // cartella vuota
                    }
                    string rel = Percorsi.Normalizzafnz(e.FullName);
                    string dest = Percorsi.Destinazionesicurafnz(cartella, rel);
                    // Kept only if the file already exists at the destination and its relative
                    // path matches a protected pattern.
                    bool conservato = File.Exists(dest) && Percorsi.Corrispondeunofnz(rel, conservati);
                    if (!conservato)
                    {
                        string cartelladest = Path.GetDirectoryName(dest);
                        Directory.CreateDirectory(cartelladest);
                        // Scrittura atomica via .nsnuovo: se un file resta bloccato non perdi l'originale.
                        Scrivifilefnz(e, dest, rel);
                    }
                    // Kept files are listed too, so the obsolete-file pass below never deletes
                    // them and the record knows they belong to the app.
                    filescritti.Add(rel);
                    fatto += e.Length;
                    // Maps bytes done onto 15..70: with 200 bytes in total and 100 done, 15 +
                    // 100*55/200 = 42. An archive with zero total size reports 70 at once.
                    progresso(15 + (int)(totale == 0 ? 55 : fatto * 55 / totale), (conservato ? "Conservato: " : "Copia: ") + rel);
                }
            }
            Registro.Scrivifnz("Motore", "estrazione", "OK", filescritti.Count + " file");

            // File che c'erano nell'installazione precedente ma non fanno parte piu' di questa.
            foreach (string precedente in Json.Listatestifnz(manifestoprecedente, "file"))
            {
                if (filescritti.Contains(precedente) || Percorsi.Corrispondeunofnz(precedente, conservati))
                {
                    continue;
                }
                try
                {
                    string dest = Percorsi.Destinazionesicurafnz(cartella, precedente);
                    if (File.Exists(dest))
                    {
                        // Failures here are ignored on purpose, so an obsolete file that cannot be
                        // removed never aborts the installation.
                        File.Delete(dest);
                    }
                }
                catch
                {
                    // File bloccato o cartella condivisa con le impostazioni: non e' un errore.
                }
            }

            // ------------------------- Collegamenti
            progresso(72, "Creazione dei collegamenti...");
            List<string> collegamenti = new List<string>();
            List<object> exeElenco = Json.Listafnz(manifesto, "exe");
            string gruppomenu = Json.Testofnz(manifesto, "gruppomenu", "");
            string iconacol = Json.Testofnz(manifesto, "iconacollegamenti", "");
            // The icon path is relative to the install folder and only used if the file exists
            // after extraction; otherwise each shortcut uses its executable's icon.
            string icona = iconacol.Length > 0 ? Path.Combine(cartella, Percorsi.Osfnz(iconacol)) : "";
            bool iconaok = icona.Length > 0 && File.Exists(icona);

            for (int i = 0; i < exeElenco.Count; i++)
            {
                string filerel = Json.Testofnz(exeElenco[i], "file", "");
                string destexe = Path.Combine(cartella, Percorsi.Osfnz(filerel));
                string nome = Json.Testofnz(exeElenco[i], "nome", nomeapp);
                string parametri = Json.Testofnz(exeElenco[i], "parametri", "");
                string lavoro = Json.Testofnz(exeElenco[i], "cartellalavoro", "");
                // An empty "cartellalavoro" makes the install folder the working directory.
                string cartellaAvvio = lavoro.Length > 0 ? Path.Combine(cartella, Percorsi.Osfnz(lavoro)) : cartella;

                // The choice lists are aligned by index with the manifest executables; a missing
                // index means no shortcut.
                if (i < sc.menu.Count && sc.menu[i])
                {
                    // Per-machine installs use the all-users Start menu; per-user installs use the
                    // user's.
                    string cartellamenu = sistema.Cartellaspecialefnz(tutti ? "menustarttutti" : "menustartutente");
                    if (gruppomenu.Length > 0)
                    {
                        cartellamenu = Path.Combine(cartellamenu, gruppomenu);
                    }
                    string link = Path.Combine(cartellamenu, Percorsi.Nomecollegamentofnz(nome, "app") + ".lnk");
                    sistema.Creacollegamentofnz(link, destexe, parametri, cartellaAvvio, iconaok ? icona : destexe, nomeapp);
                    collegamenti.Add(link);
                }
                if (i < sc.desktop.Count && sc.desktop[i])
                {
                    string desktop = sistema.Cartellaspecialefnz(tutti ? "desktoptutti" : "desktoputente");
                    string link = Path.Combine(desktop, Percorsi.Nomecollegamentofnz(nome, "app") + ".lnk");
                    sistema.Creacollegamentofnz(link, destexe, parametri, cartellaAvvio, iconaok ? icona : destexe, nomeapp);
                    collegamenti.Add(link);
                }
            }

            // The uninstall shortcut goes into the same Start menu group and targets the
            // uninstaller written later in this method.
            if (Json.Boolfnz(manifesto, "scorciatoiadisinstalla", false))
            {
                string cartellamenu = sistema.Cartellaspecialefnz(tutti ? "menustarttutti" : "menustartutente");
                if (gruppomenu.Length > 0)
                {
                    cartellamenu = Path.Combine(cartellamenu, gruppomenu);
                }
                string linkdis = Path.Combine(cartellamenu, "Disinstalla " + Percorsi.Nomecollegamentofnz(nomeapp, "app") + ".lnk");
                sistema.Creacollegamentofnz(linkdis, Path.Combine(cartella, Globali.glonomefiledisinstalla), "", cartella, iconaok ? icona : "", "Disinstalla " + nomeapp);
                collegamenti.Add(linkdis);
            }

            // ------------------------- Avvio automatico
            progresso(80, "Impostazione dell'avvio automatico...");
            List<object> avviimpostati = new List<object>();
            // Read from the "avvioautomatico" object; only the value "task" tries Task Scheduler,
            // and anything else uses the Run key.
            string modoAvvio = Json.Testofnz(Json.Oggettofnz(manifesto, "avvioautomatico"), "modo", "chiave");
            for (int i = 0; i < exeElenco.Count; i++)
            {
                Dictionary<string, object> gestito = Json.Oggettofnz(exeElenco[i], "avviogestito");
                string cfg = Json.Testofnz(gestito, "cfg", "");
                string chiavecfg = Json.Testofnz(gestito, "chiave", "");

                // An executable with both "cfg" and "chiave" in "avviogestito" has its autostart
                // handled by its own settings file instead of by the installer.
                if (cfg.Length > 0 && chiavecfg.Length > 0)
                {
                    // Avvio gestito dall'app stessa: si aggiorna la sua impostazione nel file indicato.
                    bool acceso = i < sc.avvio.Count && sc.avvio[i];
                    string voce = Json.Testofnz(gestito, "voce", "");
                    // The file is written when the user wants autostart, or when
                    // Scelte.Avvioappattivofnz reports it already on, so that a false can switch
                    // it off. Otherwise the file is left untouched.
                    if (acceso || Scelte.Avvioappattivofnz(sistema, exeElenco[i]))
                    {
                        string percorso = Percorsi.Espandifnz(sistema, cfg);
                        try
                        {
                            Dictionary<string, object> dati = Json.Nuovooggettofnz();
                            if (File.Exists(percorso))
                            {
                                try { dati = Impostazioni.Leggifilejsonfnz(percorso); }
                                catch (Exception e)
                                {
                                    Registro.Scrivifnz("Motore", "avvio gestito dall'app", "AVVISO", "cfg non leggibile, riscritto solo con la richiesta: " + e.Message);
                                    dati = Json.Nuovooggettofnz(); // file malformato: si riscrive da zero
                                }
                            }
                            // Only this key is set; other settings read from the file are written
                            // back as they were. For example, {"tema":"scuro"} with chiave "avvio"
                            // becomes {"tema":"scuro","avvio":true}.
                            dati[chiavecfg] = acceso;
                            Impostazioni.Scrivifilejsonfnz(percorso, dati);
                            Registro.Scrivifnz("Motore", "avvio gestito dall'app", "OK", chiavecfg + "=" + (acceso ? "true" : "false") + " in " + percorso);
                        }
                        catch (Exception e)
                        {
                            ris.avvisi.Add("Avvio automatico di " + Json.Testofnz(exeElenco[i], "nome", "app") + " non impostato: attivalo dalle impostazioni del programma.");
                            Registro.Scrivifnz("Motore", "avvio gestito dall'app", "ERRORE", e.Message);
                        }
                    }
                    // La voce dell'app si registra sempre, cosi' la disinstallazione sa di doverla togliere.
                    if (voce.Length > 0)
                    {
                        // Recorded with type "app"; Rimuovivociprecedentifnz handles only "chiave"
                        // and "task", so these entries are skipped when old entries are removed.
                        Dictionary<string, object> risvoce = Json.Nuovooggettofnz();
                        risvoce["tipo"] = "app";
                        risvoce["radice"] = "HKCU";
                        risvoce["nome"] = voce;
                        avviimpostati.Add(risvoce);
                    }
                }
                else if (i < sc.avvio.Count && sc.avvio[i])
                {
                    // Avvio standard dell'installer: task pianificato o chiave Run.
                    string destexe = Path.Combine(cartella, Percorsi.Osfnz(Json.Testofnz(exeElenco[i], "file", "")));
                    string parametri = Json.Testofnz(exeElenco[i], "parametri", "");
                    string nometask = Percorsi.Sanificanomefnz(nomeapp + "_" + Json.Testofnz(exeElenco[i], "nome", "app"), "app");
                    // The executable path is quoted so spaces survive: "C:\\Prog\\a.exe" -x.
                    string riga = "\"" + destexe + "\"" + (parametri.Length > 0 ? " " + parametri : "");

                    bool fatto = false;
                    if (modoAvvio == "task")
                    {
                        string uscita;
                        // Inner quotes are escaped with backslashes for the /tr argument. The task
                        // runs at logon with limited rights, and /f replaces an existing task with
                        // the same name.
                        string comando = "/create /tn \"" + nometask + "\" /tr \"" + riga.Replace("\"", "\\\"") + "\" /sc onlogon /rl limited /f";
                        if (sistema.Eseguicomandofnz("schtasks.exe", comando, out uscita) == 0)
                        {
                            Dictionary<string, object> risul = Json.Nuovooggettofnz();
                            risul["tipo"] = "task";
                            risul["nome"] = nometask;
                            avviimpostati.Add(risul);
                            fatto = true;
                        }
                        else
                        {
                            // A non-zero exit code leaves fatto false, so the Run key below is
                            // written instead.
                            ris.avvisi.Add("Attività pianificata non creata per " + nometask + " (uso la chiave di avvio del registro).");
                        }
                    }
                    if (!fatto)
                    {
                        // The value name is the same sanitized task name, so the record alone is
                        // enough to delete it later.
                        sistema.Scriviregistrofnz(radiceAvvio, Globali.glochiaveavvioautomatico, nometask, riga, "sz");
                        Dictionary<string, object> risul = Json.Nuovooggettofnz();
                        risul["tipo"] = "chiave";
                        risul["radice"] = radiceAvvio;
                        risul["nome"] = nometask;
                        avviimpostati.Add(risul);
                    }
                }
            }

            // ------------------------- Firewall
            // Senza questo il primo accesso in rete del programma scatena il blocco di Windows:
            // meglio predisporre le regole per i suoi eseguibili.
            List<object> firewallcreato = new List<object>();
            List<object> firewall = Json.Listafnz(manifesto, "firewall");
            if (firewall.Count > 0)
            {
                // Without administrator rights no rule is attempted; the installation continues
                // with a warning.
                if (!sistema.Eamministratorefnz())
                {
                    ris.avvisi.Add("Regole del firewall non create: servono i permessi di amministratore.");
                }
                else
                {
                    foreach (object regola in firewall)
                    {
                        // Prefixed with the application name, which is also the name used for
                        // deletion later.
                        string nomeregola = nomeapp + " - " + Json.Testofnz(regola, "nome", "regola");
                        string protocollo = Json.Testofnz(regola, "protocollo", "TCP").ToUpperInvariant();
                        string porta = Json.Testofnz(regola, "porta", "");
                        string exe = Json.Testofnz(regola, "exe", "");
                        string uscita;
                        // Prima si toglie l'eventuale regola rimasta da un'installazione precedente
                        // con gli stessi dati, cosi' non resta tutta una serie di voci uguali.
                        sistema.Eseguicomandofnz("netsh.exe", "advfirewall firewall delete rule name=\"" + nomeregola + "\"", out uscita);
                        // Inbound allow rule; localport and program are added only when given,
                        // with the program path resolved inside the install folder.
                        string comando = "advfirewall firewall add rule name=\"" + nomeregola + "\" dir=in action=allow protocol=" + protocollo + (porta.Length > 0 ? " localport=" + porta : "") + (exe.Length > 0 ? " program=\"" + Path.Combine(cartella, Percorsi.Osfnz(exe)) + "\"" : "");
                        // Only rules created with exit code 0 are recorded, so uninstall deletes
                        // just those.
                        if (sistema.Eseguicomandofnz("netsh.exe", comando, out uscita) == 0)
                        {
                            firewallcreato.Add(nomeregola);
                        }
                        else
                        {
                            ris.avvisi.Add("Regola firewall non creata: " + nomeregola);
                        }
                    }
                }
            }

            // ------------------------- Tasto destro: sui file e/o sulle cartelle
            // Il nome della chiave di menu e' preceduto dal codice dell'app: un nome comune
            // come "Apri" si scontrerebbe facilmente con le voci di altri programmi.
            List<object> menunuovo = Json.Listafnz(manifesto, "menucontestuale");
            List<object> menucreato = new List<object>();
            string idapp = Identificativofnz();
            foreach (object voce in menunuovo)
            {
                string testo = Json.Testofnz(voce, "testo", "");
                string tipo = Json.Testofnz(voce, "tipo", "entrambi");
                string destexe = Path.Combine(cartella, Percorsi.Osfnz(Json.Testofnz(voce, "exe", "")));
                string comandoV = "\"" + destexe + "\" " + Json.Testofnz(voce, "parametri", Globali.gloparametrimenucontestuale);
                // Key name is the app id plus an identifier built from the visible text.
                string nomechiave = idapp + "_" + Percorsi.Creaidentificativofnz(testo);

                List<string> bersagli = new List<string>();
                // "cartelle" targets only folders, "file" only files, and any other value,
                // including the default "entrambi", targets both.
                if (tipo != "cartelle")
                {
                    bersagli.Add(Globali.glochiaveclassifile);
                }
                if (tipo != "file")
                {
                    bersagli.Add(Globali.glochiaveclassicartelle);
                }
                foreach (string bersaglio in bersagli)
                {
                    string chiaveV = bersaglio + "\\" + nomechiave;
                    try
                    {
                        // The key's default value is the menu text, "Icon" holds the icon, and the
                        // command subkey's default value holds the command line that runs.
                        sistema.Scriviregistrofnz(radiceAvvio, chiaveV, "", testo, "sz");
                        sistema.Scriviregistrofnz(radiceAvvio, chiaveV, "Icon", iconaok ? icona : destexe, "sz");
                        sistema.Scriviregistrofnz(radiceAvvio, chiaveV + "\\command", "", comandoV, "sz");
                        Dictionary<string, object> risV = Json.Nuovooggettofnz();
                        risV["radice"] = radiceAvvio;
                        risV["chiave"] = chiaveV;
                        // One record per target key, so a voice added for both files and folders
                        // yields two records.
                        menucreato.Add(risV);
                    }
                    catch (Exception e)
                    {
                        ris.avvisi.Add("Voce del tasto destro non creata: " + testo);
                        Registro.Scrivifnz("Motore", "menu contestuale", "ERRORE", chiaveV + ": " + e.Message);
                    }
                }
            }
            if (menucreato.Count > 0)
            {
                Registro.Scrivifnz("Motore", "menu contestuale", "OK", menucreato.Count + " chiavi");
            }

            // ------------------------- Registro di disinstallazione
            progresso(88, "Registrazione dell'installazione...");
            // When the stub is null no uninstaller is written here, although the registry entries
            // below still point at its path.
            if (stubdisinstalla != null)
            {
                File.WriteAllBytes(Path.Combine(cartella, Globali.glonomefiledisinstalla), stubdisinstalla);
            }

            Dictionary<string, object> installazione = Json.Nuovooggettofnz();
            installazione["modo"] = sc.modo;
            installazione["radice"] = radiceAvvio;
            installazione["cartella"] = cartella;
            // Round-trip "o" format keeps the full local date and time with its offset.
            installazione["data"] = DateTime.Now.ToString("o");
            installazione["file"] = filescritti;
            installazione["collegamenti"] = collegamenti;
            installazione["avvii"] = avviimpostati;
            installazione["firewall"] = firewallcreato;
            installazione["menucontestuale"] = menucreato;
            installazione["chiaveregistro"] = Chiaveregistrofnz();

            Dictionary<string, object> manifestodadisinst = Json.Nuovooggettofnz();
            // The data file holds the whole manifest except "logo", plus the record of what was
            // created; Leggidatiprecedentifnz later reads only the record.
            foreach (KeyValuePair<string, object> kv in manifesto)
            {
                if (kv.Key == "logo")
                {
                    continue;
                }
                manifestodadisinst[kv.Key] = kv.Value;
            }
            manifestodadisinst["installazione"] = installazione;
            // Written only after every entry was created, so an earlier exception leaves no new
            // record.
            Impostazioni.Scrivifilejsonfnz(Path.Combine(cartella, Globali.glonomefiledatidisinstalla), manifestodadisinst);

            string chiave = Chiaveregistrofnz();
            // The first executable supplies the icon shown in the installed programs list; with no
            // executables, DisplayIcon is not written.
            string exeprinc = exeElenco.Count > 0 ? Path.Combine(cartella, Percorsi.Osfnz(Json.Testofnz(exeElenco[0], "file", ""))) : "";
            string comandodisinstalla = "\"" + Path.Combine(cartella, Globali.glonomefiledisinstalla) + "\"";
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "DisplayName", nomeapp, "sz");
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "DisplayVersion", Json.Testofnz(manifesto, "versione", ""), "sz");
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "Publisher", Json.Testofnz(manifesto, "editore", ""), "sz");
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "InstallLocation", cartella, "sz");
            if (exeprinc.Length > 0)
            {
                sistema.Scriviregistrofnz(radiceAvvio, chiave, "DisplayIcon", exeprinc, "sz");
            }
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "UninstallString", comandodisinstalla, "sz");
            // The silent variant passes "/silenzioso" to the same uninstaller.
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "QuietUninstallString", comandodisinstalla + " /silenzioso", "sz");
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "URLInfoAbout", Json.Testofnz(manifesto, "sito", ""), "sz");
            // Invariant culture keeps the date as digits, e.g. 20240131, whatever the user's
            // locale.
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), "sz");
            // NoModify and NoRepair set to 1 hide the modify and repair options for this entry.
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "NoModify", "1", "dword");
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "NoRepair", "1", "dword");
            // EstimatedSize is expected in kilobytes: 5,242,880 bytes give 5120. The value is
            // clamped to int.MaxValue before the cast so it fits the dword.
            sistema.Scriviregistrofnz(radiceAvvio, chiave, "EstimatedSize", ((int)Math.Min(int.MaxValue, Json.Numerofnz(manifesto, "dimensionetotale", 0) / 1024)).ToString(CultureInfo.InvariantCulture), "dword");

            // ------------------------- Migrazione: pulizia della vecchia installazione
            if (migra)
            {
                progresso(93, "Rimozione della vecchia installazione...");
                // An empty root marks a folder-only detection, which has no uninstall key to
                // delete.
                if (vecchia.radice.Length > 0)
                {
                    // Se la chiave di disinstallazione era la stessa di quella nuova l'abbiamo gia' riscritta:
                    // la rimozione dell'intero ramo ucciderebbe la nuova voce.
                    if (vecchia.chiaveregistro != chiave || vecchia.radice != radiceAvvio)
                    {
                        try
                        {
                            sistema.Eliminachiaveregistrofnz(vecchia.radice, vecchia.chiaveregistro);
                        }
                        catch
                        {
                            ris.avvisi.Add("Non è stato possibile rimuovere la vecchia voce di disinstallazione.");
                        }
                    }
                }
                try
                {
                    // The old folder is deleted only after the new installation is registered; a
                    // failure leaves a warning, not an error.
                    Directory.Delete(vecchia.cartella, true);
                }
                catch (Exception e)
                {
                    ris.avvisi.Add("La vecchia cartella non è stata rimossa del tutto (" + e.Message + ").");
                }
                if (vecchia.origine == "inno")
                {
                    ris.avvisi.Add("Installazione Inno Setup migrata: controlla che non restino vecchi collegamenti nel menu Start.");
                }
            }

            // ------------------------- Avvio dell'app e fine
            progresso(97, "Completamento...");
            List<string> avviati = new List<string>();
            // Runs only executables flagged "avviadopo" in the manifest, and only when the user
            // asked for it.
            if (sc.avviadopo)
            {
                for (int i = 0; i < exeElenco.Count; i++)
                {
                    if (!Json.Boolfnz(exeElenco[i], "avviadopo", false))
                    {
                        continue;
                    }
                    string destexe = Path.Combine(cartella, Percorsi.Osfnz(Json.Testofnz(exeElenco[i], "file", "")));
                    try
                    {
                        sistema.Avviaprogrammafnz(destexe, Json.Testofnz(exeElenco[i], "parametri", ""), cartella);
                        avviati.Add(destexe);
                    }
                    catch (Exception e)
                    {
                        ris.avvisi.Add("Avvio non riuscito: " + e.Message);
                    }
                }
            }
            // Si riaprono i programmi chiusi prima dell'installazione, se il file c'e' ancora.
            if (opzioni.riapri)
            {
                foreach (string chiuso in percorsichiusi)
                {
                    // Programs just launched above and programs whose file no longer exists are
                    // skipped, so nothing starts twice.
                    if (avviati.Exists(a => string.Equals(a, chiuso, StringComparison.OrdinalIgnoreCase)) || !File.Exists(chiuso))
                    {
                        continue;
                    }
                    try
                    {
                        sistema.Avviaprogrammafnz(chiuso, "", Path.GetDirectoryName(chiuso));
                    }
                    catch (Exception e)
                    {
                        ris.avvisi.Add("Riapertura non riuscita: " + e.Message);
                    }
                }
            }
            progresso(100, "Installazione completata.");
            Registro.Scrivifnz("Motore", "installa", "OK", nomeapp);
            return ris;
        }

        /// <summary>Scrive un file estratto in modo atomico: l'originale resta finche' la nuova copia e' pronta.</summary>
        private void Scrivifilefnz(ZipArchiveEntry e, string dest, string rel)
        {
            // The temporary copy sits next to the destination, so the move stays on the same
            // volume.
            string temp = dest + ".nsnuovo";
            e.ExtractToFile(temp, true);
            try
            {
                // Restores the timestamp stored in the archive; a failure here is ignored because
                // it does not affect the content.
                File.SetLastWriteTime(temp, e.LastWriteTime.DateTime);
            }
            catch
            {
            }
            // Each attempt deletes the destination and moves the temporary copy into place; a
            // locked file makes the attempt fail, and the loop pauses before trying again.
            for (int t = 0; t < Globali.glotentativifilebloccato; t++)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        File.Delete(dest);
                    }
                    File.Move(temp, dest);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                sistema.Attendifnz(Globali.glopausatentativimillisecondi);
            }
            // After the last attempt the temporary copy is removed, and code 3 aborts the whole
            // installation.
            try
            {
                File.Delete(temp);
            }
            catch
            {
            }
            throw new ErroreStrumento(3, "Il file è in uso e non può essere sostituito: " + rel);
        }

        /// <summary>
        /// Removes what a previous record says was created: shortcuts, Run values, scheduled tasks,
        /// firewall rules and context-menu keys. Each removal has its own catch, so one failure
        /// does not stop the rest.
        /// </summary>
        private void Rimuovivociprecedentifnz(Dictionary<string, object> prec, RisultatoOperazione ris)
        {
            foreach (string collegamento in Json.Listatestifnz(prec, "collegamenti"))
            {
                try
                {
                    if (File.Exists(collegamento))
                    {
                        File.Delete(collegamento);
                    }
                }
                catch
                {
                }
            }
            foreach (object voce in Json.Listafnz(prec, "avvii"))
            {
                try
                {
                    string tipo = Json.Testofnz(voce, "tipo", "");
                    if (tipo == "chiave")
                    {
                        // Records without a root default to HKCU.
                        sistema.Eliminavaloreregistrofnz(Json.Testofnz(voce, "radice", "HKCU"), Globali.glochiaveavvioautomatico, Json.Testofnz(voce, "nome", ""));
                    }
                    else if (tipo == "task")
                    {
                        string uscita;
                        sistema.Eseguicomandofnz("schtasks.exe", "/delete /tn \"" + Json.Testofnz(voce, "nome", "") + "\" /f", out uscita);
                    }
                }
                catch
                {
                }
            }
            foreach (string regola in Json.Listatestifnz(prec, "firewall"))
            {
                try
                {
                    string uscita;
                    sistema.Eseguicomandofnz("netsh.exe", "advfirewall firewall delete rule name=\"" + regola + "\"", out uscita);
                }
                catch
                {
                }
            }
            Rimuovimenucontestualefnz(sistema, prec);
        }

        /// <summary>Elimina le voci del tasto destro scritte dall'installazione indicata.</summary>
        public static void Rimuovimenucontestualefnz(ISistema sistema, Dictionary<string, object> inst)
        {
            // Public and static so it can be called with just an ISistema and a record; entries
            // with no "chiave" are skipped, and failures are ignored.
            foreach (object voce in Json.Listafnz(inst, "menucontestuale"))
            {
                string chiave = Json.Testofnz(voce, "chiave", "");
                if (chiave.Length == 0)
                {
                    continue;
                }
                try
                {
                    sistema.Eliminachiaveregistrofnz(Json.Testofnz(voce, "radice", "HKCU"), chiave);
                }
                catch
                {
                }
            }
        }
    }
}
