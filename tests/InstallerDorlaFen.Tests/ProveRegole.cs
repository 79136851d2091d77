/*
 * Unit tests for the smaller rule helpers. JSON writing and reading must round-trip and must
 * reject malformed text with FormatException; path patterns and destination checks must keep
 * package files inside the target folder; the name helpers must produce valid file and identifier
 * names; and the package reader must detect a setup that was altered or cut short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace InstallerDorlaFen.Tests
{
    public class ProveJson
    {
        [Fact]
        public void Scrittura_e_lettura_conservano_i_valori()
        {
            Dictionary<string, object> d = Json.Nuovooggettofnz();
            // Quote, backslash, newline, tab, a control character and an accented letter must all
            // survive escaping.
            d["testo"] = "virgolette \" barra \\ a capo \n tab \t controllo \u0001 è";
            // 2^53 + 1 cannot be held exactly by a double, so reading it back equal proves that
            // integers stay long.
            d["intero"] = 9007199254740993L;
            d["decimale"] = 0.1;
            d["vero"] = true;
            d["nullo"] = null;
            d["file"] = new List<string> { "a/b.txt" };
            d["vuoti"] = new List<object> { Json.Nuovooggettofnz(), new List<object>() };

            // Compact and indented output must both read back to the same values.
            foreach (bool indentato in new[] { false, true })
            {
                Dictionary<string, object> r = (Dictionary<string, object>)Json.Leggifnz(Json.Scrivifnz(d, indentato));
                Assert.Equal(d["testo"], r["testo"]);
                Assert.Equal(9007199254740993L, r["intero"]);
                Assert.Equal(0.1, r["decimale"]);
                Assert.Equal(true, r["vero"]);
                Assert.Null(r["nullo"]);
                Assert.Equal(new List<string> { "a/b.txt" }, Json.Listatestifnz(r, "file"));
                Assert.Equal(2, Json.Listafnz(r, "vuoti").Count);
            }
            // Compact output has no spaces and writes this double in exponent form with a
            // two-digit exponent.
            Assert.Equal("{\"n\":-1.5E-07}", Json.Scrivifnz(new Dictionary<string, object> { { "n", -1.5e-7 } }, false));
        }

        /// <summary>
        /// Cases: a trailing comma, a missing colon, a missing comma, an unclosed string, an
        /// unknown escape, text after the value, a cut-off literal and empty input.
        /// </summary>
        [Theory]
        [InlineData("{\"a\": 1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1 2]")]
        [InlineData("\"non chiuso")]
        [InlineData("\"\\x\"")]
        [InlineData("{} x")]
        [InlineData("tru")]
        [InlineData("")]
        public void Un_testo_non_valido_da_FormatException(string testo)
        {
            Assert.Throws<FormatException>(() => Json.Leggifnz(testo));
        }
    }

    public class ProvePercorsi
    {
        [Theory]
        [InlineData("installer.json", true)]
        [InlineData("sotto/installer.json", false)]
        [InlineData("cartella/App.PDB", true)]
        [InlineData("cfg/sotto/impostazioni.json", true)]
        [InlineData("cfgx/impostazioni.json", false)]
        [InlineData("log1.txt", true)]
        [InlineData("log12.txt", false)]
        public void I_modelli_rispondono_come_scritti(string rel, bool atteso)
        {
            List<string> modelli = new List<string> { "installer.json", "*.pdb", "cfg/*", "log?.txt" };
            Assert.Equal(atteso, Percorsi.Corrispondeunofnz(rel, modelli));
        }

        [Theory]
        [InlineData("../fuori.txt")]
        [InlineData("a/../../fuori.txt")]
        [InlineData("")]
        public void Nessun_file_del_pacchetto_esce_dalla_cartella(string rel)
        {
            string cartella = Path.Combine(Path.GetTempPath(), "dest");
            // Paths that climb out of the folder, and the empty path, fail with code 3, while "."
            // segments are simply dropped.
            Assert.Equal(3, Assert.Throws<ErroreStrumento>(() => Percorsi.Destinazionesicurafnz(cartella, rel)).codice);
            Assert.Equal(Path.Combine(cartella, "a", "b.txt"), Percorsi.Destinazionesicurafnz(cartella, "a/./b.txt"));
        }

        [Fact]
        public void Un_sottopercorso_si_riconosce_solo_al_separatore()
        {
            string c = Path.Combine(Path.GetTempPath(), "App");
            // Case is ignored and a trailing separator still counts, but "App2" is not inside
            // "App".
            Assert.True(Percorsi.Sottopercorsofnz(Path.Combine(c.ToUpperInvariant(), "x.exe"), c));
            Assert.True(Percorsi.Sottopercorsofnz(c + Path.DirectorySeparatorChar, c));
            Assert.False(Percorsi.Sottopercorsofnz(c + "2" + Path.DirectorySeparatorChar + "x.exe", c));
        }

        [Fact]
        public void I_nomi_sono_validi_e_il_setup_non_e_mai_il_programma()
        {
            // With no explicit name, the setup is named after the artifact, or after the project
            // name with spaces as underscores, plus "_Setup.exe"; an explicit name only gets
            // ".exe".
            Assert.Equal("App_Setup.exe", Percorsi.Nomesetupfnz("", "App.exe", "Progetto"));
            Assert.Equal("Mio_Progetto_Setup.exe", Percorsi.Nomesetupfnz(null, "", "Mio Progetto"));
            Assert.Equal("Installa.exe", Percorsi.Nomesetupfnz("Installa", "App.exe", "Progetto"));
            // Normalizing strips a leading "./", turns backslashes into slashes, collapses doubled
            // separators and keeps a trailing slash.
            Assert.Equal("cartella/file", Percorsi.Normalizzafnz("./cartella/file"));
            Assert.Equal("cartella/sotto/", Percorsi.Normalizzafnz(".\\cartella\\\\sotto\\"));
            Assert.Equal("app", Percorsi.Creaidentificativofnz("àèì"));
            Assert.Equal("mio_app_2", Percorsi.Creaidentificativofnz("Mio App 2!"));
            Assert.Equal("Appunti", Percorsi.Nomeepuratofnz("Appunti DorlaFen", true));
            Assert.Equal("DorlaFen", Percorsi.Nomeepuratofnz("DorlaFen", true));
            // Invalid characters become underscores, a reserved device name gets a leading
            // underscore, and ".." falls back to the given default.
            Assert.Equal("a_b_", Percorsi.Nomecollegamentofnz("a:b? ", "app"));
            Assert.Equal("_CON", Percorsi.Nomecollegamentofnz("CON", "app"));
            Assert.Equal("app", Percorsi.Sanificanomefnz("..", "app"));
        }
    }

    public class ProvePacchetto
    {
        [Fact]
        public void Un_setup_troncato_o_alterato_non_passa_la_verifica()
        {
            using (Progetto p = new Progetto())
            {
                string setup = p.Costruiscifnz();
                byte[] tutto = File.ReadAllBytes(setup);
                string stub = typeof(Costruttore).Assembly.Location;
                // The bare stub carries no package, and the clean stub read back from a setup
                // matches the stub byte for byte.
                Assert.Null(Pacchetto.Leggifnz(stub));
                Assert.Equal(File.ReadAllBytes(stub), Pacchetto.Leggistubpulitofnz(setup));

                string alterato = Path.Combine(p.radice, "alterato.exe");
                // Inverting one byte near the end must fail the integrity check.
                tutto[tutto.Length - 200] ^= 0xFF;
                File.WriteAllBytes(alterato, tutto);
                DatiPacchetto da = Pacchetto.Leggifnz(alterato);
                Assert.False(Pacchetto.Verificaintegritafnz(alterato, da));

                string troncato = Path.Combine(p.radice, "troncato.exe");
                // With 100 bytes cut off, the manifest can still be read, but the integrity check
                // must fail.
                File.WriteAllBytes(troncato, tutto.Take(tutto.Length - 100).ToArray());
                DatiPacchetto dt = Pacchetto.Leggifnz(troncato);
                Assert.Equal("App DorlaFen", Json.Testofnz(Json.Leggifnz(dt.manifestotesto), "nome", ""));
                Assert.False(Pacchetto.Verificaintegritafnz(troncato, dt));
            }
        }
    }
}
