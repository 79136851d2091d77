namespace InstallerDorlaFen
{
    /// <summary>Un file da mettere nel pacchetto: da dove si prende e dove va nella cartella installata.</summary>
    public class VoceFile
    {
        public string origine;
        public string relativo;
        public long dimensione;
    }

    /// <summary>Opzioni di una costruzione (riga di comando /costruisci o finestra del costruttore).</summary>
    public class OpzioniCostruzione
    {
        public string cartellaprogetto;
        public string fileinstaller;
        public string uscita;
        public string nomesetup;
        public string cfg;
        public string stub;
    }
}
