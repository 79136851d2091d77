using System.Collections.Generic;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Tutto ciò che tocca il computer (registro, processi, collegamenti, comandi, cartelle di sistema).
    /// Il programma usa SistemaWindows; le prove possono passarne uno finto.
    /// </summary>
    public interface ISistema
    {
        /// <summary>
        /// Every computer access goes through this interface, so a fake can stand in for the whole
        /// machine.
        /// </summary>
        bool Eamministratorefnz();
        string Leggiregistrofnz(string radice, string chiave, string nome);
        void Scriviregistrofnz(string radice, string chiave, string nome, string valore, string tipo);
        void Eliminavaloreregistrofnz(string radice, string chiave, string nome);
        void Eliminachiaveregistrofnz(string radice, string chiave);
        List<InfoProcesso> Elencaprocessifnz();
        bool Chiudiprocessofnz(int id);
        void Terminaprocessofnz(int id);
        bool Processovivofnz(int id);
        void Creacollegamentofnz(string percorsolnk, string destinazione, string argomenti, string cartellalavoro, string icona, string descrizione);
        /// <summary>
        /// Implementations must assign uscita on every return path, because it is an out parameter.
        /// </summary>
        int Eseguicomandofnz(string programma, string argomenti, out string uscita);
        string Cartellaspecialefnz(string nome);
        string Espandivariabilifnz(string testo);
        void Avviaprogrammafnz(string percorso, string argomenti, string cartellalavoro);
        bool Rilanciaamministratorefnz(string argomenti);
        void Programmaautoeliminazionefnz(List<string> file, string cartella, bool ricorsivo);
        /// <summary>
        /// Waiting is on the interface too, so a fake controls retry delays as well.
        /// </summary>
        void Attendifnz(int millisecondi);
    }
}
