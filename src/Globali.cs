/*
 * Holds the shared static settings of the program as public mutable fields. File names, registry
 * paths and limits have fixed values. The tool folder, version and log switch start empty or false
 * and are overwritten by Impostazioni.Caricafnz, so code that reads them must run after that call.
 */
using System.IO;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Variabili globali di InstallerDorlaFen.
    /// </summary>
    public static class Globali
    {
        public static string glonomestrumento = "InstallerDorlaFen";
        /// <summary>
        /// Set by Impostazioni.Caricafnz, which also uses it as the base for app.json and the
        /// default cfg path.
        /// </summary>
        public static string glocartellastrumento = "";       // cartella dello strumento (dell'applicazione da installare)
        public static string gloversionestrumento = "";        // letta da app.json
        public static string glosito = "https://dorlafen.example";
        /// <summary>
        /// Format string with a single {0} slot, so it needs exactly one argument when formatted.
        /// </summary>
        public static string glocreditoformato = "Analyst: DorlaFen | Dev: Claude AI | v{0} | CC BY 4.0 - dorlafen.example";
        public static string glonomefilelogodorlafen = "DorlaFen.png";

        /// <summary>
        /// Overwritten by Caricafnz from the merged "logattivo" value, whose default in
        /// Predefinitifnz is false.
        /// </summary>
        public static bool glologattivo = false;             // attivo SOLO se cfg_generale lo dice
        public static string glocartellalog = "";
        public static string glonomelog = "InstallerDorlaFen";

        public static bool glosilenzioso = false;
        public static int glosecondipressionelunga = 5;

        public static string glomagicopacchetto = "NSIPKG01";
        public static string glonomefiledisinstalla = "disinstalla.exe";
        public static string glonomefiledatidisinstalla = "disinstalla.json";
        public static string glonomefileinstaller = "installer.json";
        public static string glonomefilecfggenerale = "cfg_generale_InstallerDorlaFen.json";
        public static string glonomefileappjson = "app.json";

        public static string gloprefissochiaveregistro = "DorlaFenInstaller_";
        /// <summary>
        /// These registry paths are relative subkeys with no hive, so the caller chooses the root
        /// key.
        /// </summary>
        public static string glochiavedisinstallazione = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public static string glochiaveavvioautomatico = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The "*" class is the Windows shell key that applies to files of every type.
        /// </summary>
        public static string glochiaveclassifile = @"Software\Classes\*\shell";
        public static string glochiaveclassicartelle = @"Software\Classes\Directory\shell";
        /// <summary>
        /// Quoting %1 keeps a path that contains spaces as one argument.
        /// </summary>
        public static string gloparametrimenucontestuale = "\"%1\"";
        /// <summary>
        /// Regex class that matches any character other than ASCII letters, digits, underscore,
        /// hyphen and dot.
        /// </summary>
        public static string glocaratterinomefile = @"[^a-zA-Z0-9_\-.]";
        public static int glolunghezzamassimanomefile = 80;

        /// <summary>
        /// 1048576 = 1024 x 1024 bytes.
        /// </summary>
        public static long glodimensionemassimalogo = 1048576;        // 1 MB
        public static int glomassimevocilog = 500;
        public static int glotentativifilebloccato = 6;
        public static int glopausatentativimillisecondi = 500;        // 6 tentativi x 0,5s = 3 secondi
    }
}
