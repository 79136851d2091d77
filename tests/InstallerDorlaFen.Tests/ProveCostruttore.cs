/*
 * Tests the setup builder end to end through the Progetto fixture. A complete project must yield a
 * setup whose manifest and embedded zip hold the expected programs and included files; each kind
 * of incomplete project must make the build throw ErroreStrumento with code 1; and logging that
 * was switched on must stay active during the build.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace InstallerDorlaFen.Tests
{
    public class ProveCostruttore
    {
        /// <summary>
        /// Returns the entry names of the zip embedded in the setup, sorted ordinally so uppercase
        /// comes first: "App.exe" and "Strumenti.exe" sort before "app.json".
        /// </summary>
        static List<string> Vocizipfnz(string setup, DatiPacchetto d)
        {
            using (ZipArchive z = new ZipArchive(Pacchetto.Aprizipfnz(setup, d), ZipArchiveMode.Read))
                return z.Entries.Select(e => e.FullName).OrderBy(n => n, System.StringComparer.Ordinal).ToList();
        }

        [Fact]
        public void Costruisce_il_setup_con_i_programmi_e_gli_inclusi()
        {
            using (Progetto p = new Progetto())
            {
                p.Scrivifnz("dati.json", "{}");
                p.Scrivifnz("documenti/leggimi.txt", "ciao");
                p.Scrivifnz("documenti/App.pdb", "simboli");
                // "*.json" pulls in app.json, dati.json and cfg/impostazioni.json, and "documenti"
                // pulls in the folder.
                p.installer["includi"] = new List<object> { "*.json", "documenti" };

                string setup = p.Costruiscifnz();

                Assert.Equal("App_Setup.exe", Path.GetFileName(setup));
                DatiPacchetto d = Pacchetto.Leggifnz(setup);
                Dictionary<string, object> m = (Dictionary<string, object>)Json.Leggifnz(d.manifestotesto);
                Assert.Equal(new[] { "App.exe", "Strumenti.exe" }, Json.Listafnz(m, "exe").Select(e => Json.Testofnz(e, "file", "")));
                // Strumenti.exe is expected at the zip root although it lives under compilato/;
                // installer.json is left out despite matching "*.json", and App.pdb is left out
                // although its folder is included.
                Assert.Equal(new[] { "App.exe", "Strumenti.exe", "app.json", "cfg/impostazioni.json", "dati.json", "documenti/leggimi.txt" }, Vocizipfnz(setup, d));
                Assert.True(Pacchetto.Verificaintegritafnz(setup, d));
            }
        }

        [Theory]
        [InlineData("versione", "Versione non indicata")]
        [InlineData("includi", "Elemento di 'includi' non trovato: manca")]
        [InlineData("exe", "non e' indicato nessun programma")]
        [InlineData("escluso", "e' stato escluso dal pacchetto")]
        public void Un_progetto_incompleto_ferma_la_costruzione(string difetto, string messaggio)
        {
            using (Progetto p = new Progetto())
            {
                if (difetto == "versione") p.Scrivifnz("app.json", "{ \"nome\": \"App\" }");
                if (difetto == "includi") p.installer["includi"] = new List<object> { "manca" };
                if (difetto == "exe") p.installer["exe"] = new List<object>();
                // Excluding "*.exe" removes both listed programs, which the build must report as
                // excluded.
                if (difetto == "escluso") p.installer["escludi"] = new List<object> { "*.exe" };

                ErroreStrumento e = Assert.Throws<ErroreStrumento>(() => p.Costruiscifnz());
                Assert.Equal(1, e.codice);
                Assert.Contains(messaggio, e.Message);
            }
        }

        [Fact]
        public void Il_registro_chiesto_con_log_resta_attivo_durante_la_costruzione()
        {
            using (Progetto p = new Progetto())
            {
                Globali.glologattivo = true;
                Globali.glocartellalog = Path.Combine(p.radice, "log");
                try
                {
                    p.Costruiscifnz();
                }
                finally
                {
                    // Reset in finally so a failed build does not leave logging on for later tests
                    // that share the static.
                    Globali.glologattivo = false;
                }
                // The log must record the costruisci operation, quoted as a JSON string.
                Assert.Contains("\"costruisci\"", File.ReadAllText(Registro.Percorsofnz()));
            }
        }
    }
}
