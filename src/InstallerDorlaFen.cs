/*
 * Keeps a JSON activity log and caps how many entries it holds. It also stamps an executable with
 * a new icon and version information. A PNG or .ico file becomes a seven-size .ico, which is split
 * into RT_ICON images and an RT_GROUP_ICON directory. A VS_VERSIONINFO tree is built in memory,
 * and both are written through the Win32 resource-update calls in one transaction. A WinForms
 * dialog edits the general settings, saves them as JSON and returns them. ErroreStrumento carries
 * a numeric code with each failure, so callers can turn it into an exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Principal;

namespace InstallerDorlaFen {
// ============================================================================
// Registro delle attività (log_<nome>.json in cartella_log, se attivo)
// ============================================================================
public static class Registro {
    /// <summary>
    /// One lock shared by every call, so threads in this process never interleave the read, append
    /// and rewrite of the same log file.
    /// </summary>
    static readonly object bloccoscrittura = new object();

    // Percorso: cartella_log\log_<nome>.json, oppure cartella_strumento\log se la cartella del log non e' impostata
    // (la cartella viene creata alla prima scrittura, solo se il log e' attivo)
    public static string Percorsofnz() {
        string dir = Globali.glocartellalog;
        if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Globali.glocartellastrumento, "log");
        return Path.Combine(dir, "log_" + Globali.glonomelog + ".json");
    }

    public static void Scrivifnz(string procedura, string azione, string esito, string dettaglio) {
        // When logging is off, nothing is read or created, not even the log folder.
        if (!Globali.glologattivo) return;
        lock (bloccoscrittura) {
            try {
                string f = Percorsofnz();
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // The whole file is parsed as a JSON array, one entry is added, and the whole
                // array is written back. A missing file, or valid JSON that is not an array,
                // starts a fresh list.
                List<object> voci = new List<object>();
                if (File.Exists(f)) {
                    try {
                        List<object> a = Json.Leggifnz(File.ReadAllText(f, new UTF8Encoding(false))) as List<object>;
                        if (a != null) voci = a;
                    } catch (FormatException) {
                        // Log precedente corrotto: si riparte da zero
                        voci = new List<object>();
                    }
                }
                Dictionary<string, object> voce = Json.Nuovooggettofnz();
                // Round-trip ("o") format keeps the local time with its offset, so entries sort
                // and compare as text.
                voce["data_ora"] = DateTime.Now.ToString("o");
                voce["procedura"] = procedura;
                voce["azione"] = azione;
                voce["esito"] = esito;
                voce["dettaglio"] = dettaglio ?? "";
                voci.Add(voce);
                Ruotafnz(voci);
                // The text goes to a .tmp file first, then replaces the log. A failure while
                // writing leaves the previous log intact and only a stale .tmp behind.
                string temp = f + ".tmp";
                File.WriteAllText(temp, Json.Scrivifnz(voci, true) + "\n", new UTF8Encoding(false));
                if (File.Exists(f)) File.Delete(f);
                File.Move(temp, f);
            } catch {
                // Il log non deve mai far fallire l'installazione
            }
        }
    }

    /// <summary>
    /// Trims the list in place to at most glomassimevocilog entries. Each pass drops the oldest
    /// entry whose esito is neither "ERRORE" nor "WARN". If every entry is an error or warning,
    /// indice stays 0 and the oldest entry goes. Example with a limit of 3 and [ERRORE, OK, WARN,
    /// OK]: index 1 is removed, leaving [ERRORE, WARN, OK].
    /// </summary>
    public static void Ruotafnz(List<object> voci) {
        while (voci.Count > Globali.glomassimevocilog) {
            int indice = 0;
            for (int i = 0; i < voci.Count; i++) {
                string esito = Json.Testofnz(voci[i], "esito", "");
                if (esito != "ERRORE" && esito != "WARN") { indice = i; break; }
            }
            voci.RemoveAt(indice);
        }
    }
}

// ============================================================================
// Risorse dell'exe (.rsrc): icona e informazioni di versione
// ============================================================================
public static class RisorseExe {
    [DllImport("kernel32.dll", EntryPoint = "BeginUpdateResource", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr BeginUpdateResource(string file, bool eliminaesistenti);

    [DllImport("kernel32.dll", EntryPoint = "UpdateResource", SetLastError = true)]
    static extern bool UpdateResource(IntPtr h, IntPtr tipo, IntPtr nome, ushort lingua, byte[] dati, uint lunghezza);

    [DllImport("kernel32.dll", EntryPoint = "EndUpdateResource", SetLastError = true)]
    static extern bool EndUpdateResource(IntPtr h, bool scarta);

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryEx(string file, IntPtr riservato, uint flag);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr modulo);

    delegate bool EnumLingueDelegate(IntPtr modulo, IntPtr tipo, IntPtr nome, ushort lingua, IntPtr param);
    delegate bool EnumNomiDelegate(IntPtr modulo, IntPtr tipo, IntPtr nome, IntPtr param);

    [DllImport("kernel32.dll", EntryPoint = "EnumResourceLanguages", SetLastError = true)]
    static extern bool EnumResourceLanguages(IntPtr modulo, IntPtr tipo, IntPtr nome, EnumLingueDelegate f, IntPtr param);

    [DllImport("kernel32.dll", EntryPoint = "EnumResourceNames", SetLastError = true)]
    static extern bool EnumResourceNames(IntPtr modulo, IntPtr tipo, EnumNomiDelegate f, IntPtr param);

    // PNG o .ico -> .ico multi-risoluzione (16, 24, 32, 48, 64, 128, 256)
    public static byte[] Leggioconvertiiconafnz(string percorso) {
        // Whatever the source format, one bitmap is decoded and then rescaled to every target
        // size.
        using (Bitmap orig = Caricabitmapfnz(File.ReadAllBytes(percorso))) {
            return Immagineaicofnz(orig);
        }
    }

    static Bitmap Caricabitmapfnz(byte[] dati) {
        // The first two 16-bit fields of an .ico are reserved 0 and type 1. Anything else, such as
        // a PNG, goes straight to GDI+.
        if (dati.Length < 6 || BitConverter.ToUInt16(dati, 0) != 0 || BitConverter.ToUInt16(dati, 2) != 1) {
            // GDI+ legge dallo stream finche' la bitmap esiste: non va chiuso.
            return new Bitmap(new MemoryStream(dati));
        }
        int conteggio = BitConverter.ToUInt16(dati, 4);
        int miglioredimensione = -1;
        int miglioreposizione = 0, migliorelunghezza = 0;
        // Walks the 16-byte directory entries and keeps the largest. A width byte of 0 means 256.
        // Because of the strict >, the first of several equal-size entries wins.
        for (int i = 0; i < conteggio; i++) {
            int p = 6 + i * 16;
            int dim = dati[p] != 0 ? dati[p] : 256;
            if (dim > miglioredimensione) {
                miglioredimensione = dim;
                migliorelunghezza = (int)BitConverter.ToUInt32(dati, p + 8);
                miglioreposizione = (int)BitConverter.ToUInt32(dati, p + 12);
            }
        }
        byte[] immagine = new byte[migliorelunghezza];
        Array.Copy(dati, miglioreposizione, immagine, 0, migliorelunghezza);
        // Entries stored as PNG start with 0x89 'P' and load directly. Other entries are classic
        // DIB icons, decoded by Icon with the chosen size from the whole file.
        if (immagine.Length > 8 && immagine[0] == 0x89 && immagine[1] == 0x50) {
            return new Bitmap(new MemoryStream(immagine));
        }
        using (MemoryStream m = new MemoryStream(dati))
        using (Icon icona = new Icon(m, new Size(miglioredimensione, miglioredimensione))) {
            return icona.ToBitmap();
        }
    }

    public static byte[] Immagineaicofnz(Bitmap img) {
        // Every output .ico holds exactly these seven sizes, each a 32-bit ARGB image drawn from
        // the same source.
        int[] dimensioni = { 16, 24, 32, 48, 64, 128, 256 };
        List<byte[]> immagini = new List<byte[]>();
        foreach (int s in dimensioni) {
            using (Bitmap ridota = new Bitmap(s, s, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(ridota)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    // Clearing to transparent keeps the alpha channel empty wherever the scaled
                    // source does not cover, for example around a source with transparent edges.
                    g.Clear(Color.Transparent);
                    g.DrawImage(img, 0, 0, s, s);
                }
                immagini.Add(Dibfnz(ridota, s));
            }
        }
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // ICONDIR header: reserved 0, type 1 (icon), then the image count.
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)dimensioni.Length);
        // Image data follows the 6-byte header and seven 16-byte entries, so the first body starts
        // at 6 + 16 * 7 = 118. Each later offset adds the previous body length. A 16 px body is 40
        // + 1024 + 64 = 1128 bytes, so the 24 px body starts at 1246.
        int offset = 6 + 16 * dimensioni.Length;
        for (int i = 0; i < dimensioni.Length; i++) {
            int s = dimensioni[i];
            byte[] corpo = immagini[i];
            // Width and height are single bytes, so 256 is written as 0, the same rule
            // Caricabitmapfnz reads back.
            byte e = (byte)(s >= 256 ? 0 : s);
            w.Write(e);
            w.Write(e);
            // Colour count 0 (no palette) and reserved 0, then 1 plane and 32 bits per pixel, then
            // body size and offset.
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((ushort)1);
            w.Write((ushort)32);
            w.Write((uint)corpo.Length);
            w.Write((uint)offset);
            offset += corpo.Length;
        }
        foreach (byte[] corpo in immagini) w.Write(corpo);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Builds one icon image as a BITMAPINFOHEADER, then bottom-up 32-bit pixels, then a 1-bit AND
    /// mask.
    /// </summary>
    static byte[] Dibfnz(Bitmap bmp, int s) {
        Rectangle r = new Rectangle(0, 0, s, s);
        System.Drawing.Imaging.BitmapData dati = bmp.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] grezzo = new byte[dati.Stride * s];
        Marshal.Copy(dati.Scan0, grezzo, 0, grezzo.Length);
        bmp.UnlockBits(dati);
        // Il BMP nel .ico e' capovolto (dal basso verso l'alto)
        byte[] pixel = new byte[s * s * 4];
        for (int y = 0; y < s; y++) {
            // Copies exactly s * 4 bytes per row, so any padding in the locked stride is dropped.
            // Row y of the output takes source row s-1-y.
            Array.Copy(grezzo, (s - 1 - y) * dati.Stride, pixel, y * s * 4, s * 4);
        }
        // Each mask row is padded to a multiple of 32 bits. For s = 16 that is 4 bytes per row, 64
        // bytes in all. The mask is left zeroed and the alpha channel carries transparency.
        byte[] maschera = new byte[((s + 31) / 32) * 4 * s];
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((uint)40);
        w.Write(s);
        // In icon DIBs the header height counts both the colour image and the mask, hence twice
        // the real height.
        w.Write(s * 2);
        w.Write((ushort)1);
        w.Write((ushort)32);
        // Compression 0 (uncompressed RGB), then the image size, zero resolution and zero palette
        // counts, completing the 40-byte header.
        w.Write((uint)0);
        w.Write((uint)(pixel.Length + maschera.Length));
        w.Write(0); w.Write(0);
        w.Write((uint)0); w.Write((uint)0);
        w.Write(pixel);
        w.Write(maschera);
        w.Flush();
        return ms.ToArray();
    }

    // Trasforma un .ico in un gruppo di risorsa .rsrc (RT_GROUP_ICON e RT_ICON da primoid in poi).
    public static byte[] Costruiscigruppoiconafnz(byte[] ico, out List<byte[]> immagini, int primoid) {
        immagini = new List<byte[]>();
        // Code 1 marks a bad input file, as opposed to code 3 for failures while writing the exe.
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 0) != 0 || BitConverter.ToUInt16(ico, 2) != 1) {
            throw new ErroreStrumento(1, "Il file dell'icona non e' un .ico valido.");
        }
        int conteggio = BitConverter.ToUInt16(ico, 4);
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)conteggio);
        for (int i = 0; i < conteggio; i++) {
            int p = 6 + i * 16;
            // Both the directory entry and the image it points to must lie inside the buffer
            // before anything is copied.
            if (p + 16 > ico.Length) throw new ErroreStrumento(1, "File .ico troncato.");
            uint lunghezza = BitConverter.ToUInt32(ico, p + 8);
            uint posizione = BitConverter.ToUInt32(ico, p + 12);
            if (posizione + lunghezza > ico.Length) throw new ErroreStrumento(1, "File .ico troncato.");
            byte[] immagine = new byte[lunghezza];
            Array.Copy(ico, posizione, immagine, 0, lunghezza);
            immagini.Add(immagine);
            w.Write(ico, p, 12);
            w.Write((ushort)(primoid + i));
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Pads with zero bytes to the next 4-byte boundary. Each block is built in its own stream
    /// starting at 0, so this matches the alignment the block gets inside its parent.
    /// </summary>
    static void Allineafnz(BinaryWriter w) {
        while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
    }

    /// <summary>
    /// Keys and string values are UTF-16 with a 16-bit null terminator.
    /// </summary>
    static void Testofnz(BinaryWriter w, string s) {
        w.Write(Encoding.Unicode.GetBytes(s));
        w.Write((ushort)0);
    }

    // Blocco VS_VERSIONINFO
    static byte[] Bloccofnz(string chiave, ushort tipo, byte[] valore, ushort lunghezzavalore, List<byte[]> figli) {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write((ushort)0);
        w.Write(lunghezzavalore);
        w.Write(tipo);
        Testofnz(w, chiave);
        Allineafnz(w);
        if (valore != null) {
            w.Write(valore);
            // Padding after the value is needed only when children follow. Otherwise the block
            // ends right after the value.
            if (figli != null && figli.Count > 0) Allineafnz(w);
        }
        if (figli != null) {
            for (int i = 0; i < figli.Count; i++) {
                w.Write(figli[i]);
                if (i < figli.Count - 1) Allineafnz(w);
            }
        }
        w.Flush();
        byte[] risultato = ms.ToArray();
        BitConverter.GetBytes((ushort)risultato.Length).CopyTo(risultato, 0);
        return risultato;
    }

    // Informazioni di versione: un campo stringa per ogni voce ricevuta
    public static byte[] Costruisciversionefnz(Dictionary<string, string> campi, string versione) {
        // "1.2.3" gives {1, 2, 3, 0}. Missing parts, non-numeric parts and values above 65535
        // become 0.
        ushort[] v = new ushort[4];
        string[] pezzi = (versione ?? "").Split('.');
        for (int i = 0; i < 4; i++) {
            ushort x = 0;
            if (i < pezzi.Length) ushort.TryParse(pezzi[i], out x);
            v[i] = x;
        }
        MemoryStream fissi = new MemoryStream();
        BinaryWriter w = new BinaryWriter(fissi);
        // VS_FIXEDFILEINFO: signature and structure version, then the file version and product
        // version, both set from the same parsed number. For 1.2.3, the first dword is 0x00010002
        // and the second 0x00030000.
        w.Write(0xFEEF04BDu);
        w.Write(0x00010000u);
        w.Write(((uint)v[0] << 16) | v[1]);
        w.Write(((uint)v[2] << 16) | v[3]);
        w.Write(((uint)v[0] << 16) | v[1]);
        w.Write(((uint)v[2] << 16) | v[3]);
        // Flags mask 0x3F with no flags set, then the OS value 0x00040004 and file type 1
        // (application). Subtype and the two date dwords are 0. That makes 13 dwords, which is the
        // 52 passed as value length below.
        w.Write(0x3Fu);
        w.Write(0u);
        w.Write(0x00040004u);
        w.Write(1u);
        w.Write(0u);
        w.Write(0u);
        w.Write(0u);
        w.Flush();
        List<byte[]> campistringa = new List<byte[]>();
        foreach (KeyValuePair<string, string> kv in campi) {
            byte[] corpo = Encoding.Unicode.GetBytes(kv.Value + "\0");
            // For string values, wValueLength counts UTF-16 characters including the terminator.
            // "abc" becomes 8 bytes, so the length is 4.
            campistringa.Add(Bloccofnz(kv.Key, 1, corpo, (ushort)(corpo.Length / 2), null));
        }
        // Every string sits under one table keyed 040904B0. The Translation value below holds the
        // same language 0x0409 and code page 0x04B0 as little-endian words, so the two agree.
        byte[] blocco040904B0 = Bloccofnz("040904B0", 1, null, 0, campistringa);
        byte[] blocco = Bloccofnz("StringFileInfo", 1, null, 0, new List<byte[]> { blocco040904B0 });
        byte[] bloccovar = Bloccofnz("Translation", 0, new byte[] { 0x09, 0x04, 0xB0, 0x04 }, 4, null);
        byte[] blocco2 = Bloccofnz("VarFileInfo", 1, null, 0, new List<byte[]> { bloccovar });
        return Bloccofnz("VS_VERSION_INFO", 0, fissi.ToArray(), 52, new List<byte[]> { blocco, blocco2 });
    }

    // Risorse di tipo icona presenti nell'exe di partenza (da eliminare prima di scrivere la nuova icona)
    static List<int[]> Iconeesistentifnz(string file) {
        List<int[]> res = new List<int[]>();
        // Flag 0x2 loads the file only as data, so its resources can be enumerated without running
        // any of its code.
        IntPtr m = LoadLibraryEx(file, IntPtr.Zero, 0x2);
        if (m == IntPtr.Zero) return res;
        try {
            // Resource types 3 (RT_ICON) and 14 (RT_GROUP_ICON). Each is collected as {type, id,
            // language} so it can later be deleted exactly.
            int[] tipi = { 3, 14 };
            foreach (int tipo in tipi) {
                EnumResourceNames(m, (IntPtr)tipo, delegate(IntPtr mod, IntPtr t, IntPtr nome, IntPtr param) {
                    // Only integer ids, whose value fits in the low 16 bits, are recorded. Entries
                    // named by a string are skipped.
                    if (((long)nome) >> 16 == 0) {
                        int id = (int)nome;
                        EnumResourceLanguages(mod, t, nome, delegate(IntPtr mm, IntPtr tt, IntPtr nn, ushort l, IntPtr pp) {
                            res.Add(new int[] { tipo, id, (int)l });
                            return true;
                        }, IntPtr.Zero);
                    }
                    return true;
                }, IntPtr.Zero);
            }
        } catch {
        } finally {
            FreeLibrary(m);
        }
        return res;
    }

    // Lingua di una risorsa dell'exe di partenza (evita "risorsa duplicata")
    static ushort Trovalinguafnz(string file, int tipo, int nome, ushort predefinita) {
        IntPtr m = LoadLibraryEx(file, IntPtr.Zero, 0x2);
        if (m == IntPtr.Zero) return predefinita;
        ushort trovata = predefinita;
        try {
            // Returning false stops the enumeration at the first language found. If there is none,
            // or the file cannot be loaded, predefinita comes back.
            EnumResourceLanguages(m, (IntPtr)tipo, (IntPtr)nome, delegate(IntPtr mm, IntPtr tt, IntPtr nn, ushort l, IntPtr pp) {
                trovata = l;
                return false;
            }, IntPtr.Zero);
        } finally {
            FreeLibrary(m);
        }
        return trovata;
    }

    /// <summary>
    /// Every input and every query of the current exe is prepared before BeginUpdateResource. Each
    /// LoadLibraryEx handle is freed by then, so the file is not held open while it is rewritten.
    /// The version resource is always replaced. Icons change only when percorsoico exists.
    /// </summary>
    public static void Applicafnz(string percorsoexe, string percorsoico, Dictionary<string, string> campi, string versione) {
        byte[] gruppoicona = null;
        List<byte[]> immagini = new List<byte[]>();
        if (File.Exists(percorsoico)) {
            gruppoicona = Costruiscigruppoiconafnz(Leggioconvertiiconafnz(percorsoico), out immagini, 1);
        }
        byte[] versioneexe = Costruisciversionefnz(campi, versione);
        // Reads the language of the existing type 16 (RT_VERSION) id 1 resource. Writing under
        // that same language replaces it instead of adding a second version block.
        ushort linguamanifest = Trovalinguafnz(percorsoexe, 16, 1, 0);
        List<int[]> iconeesist = gruppoicona != null ? Iconeesistentifnz(percorsoexe) : new List<int[]>();
        // false keeps every existing resource. Only the entries updated or deleted below change.
        IntPtr h = BeginUpdateResource(percorsoexe, false);
        if (h == IntPtr.Zero) {
            throw new ErroreStrumento(3, "Impossibile aprire l'exe per aggiornare le risorse (codice " + Marshal.GetLastWin32Error() + ").");
        }
        bool riuscito = false;
        try {
            if (!UpdateResource(h, (IntPtr)16, (IntPtr)1, linguamanifest, versioneexe, (uint)versioneexe.Length)) {
                throw new ErroreStrumento(3, "Risorsa versione non scritta.");
            }
            if (gruppoicona != null) {
                // Null data with length 0 deletes an entry. Old icons and groups are removed
                // first, so none of their images or extra languages survive next to the new set.
                // Results of these deletions are not checked.
                foreach (int[] ix in iconeesist) {
                    UpdateResource(h, (IntPtr)ix[0], (IntPtr)ix[1], (ushort)ix[2], null, 0);
                }
                for (int i = 0; i < immagini.Count; i++) {
                    // Ids 1 + i must match the primoid of 1 passed to Costruiscigruppoiconafnz, or
                    // the group would point at missing images.
                    if (!UpdateResource(h, (IntPtr)3, (IntPtr)(1 + i), 0, immagini[i], (uint)immagini[i].Length)) {
                        throw new ErroreStrumento(3, "Immagine icona non scritta.");
                    }
                }
                if (!UpdateResource(h, (IntPtr)14, (IntPtr)1, 0, gruppoicona, (uint)gruppoicona.Length)) {
                    throw new ErroreStrumento(3, "Gruppo icona non scritto.");
                }
            }
            riuscito = true;
        } finally {
            // When any step threw, riuscito is still false and every pending change is discarded,
            // so the exe stays unchanged.
            EndUpdateResource(h, !riuscito);
        }
    }
}

// ============================================================================
// FinestraImpostazioni: le impostazioni generali salvate come JSON
// ============================================================================
public static class FinestraImpostazioni {
    // Menu a tendina con scelte fisse
    static ComboBox Combofnz(int x, int y, int larghezza, string[] voci, string selezionata) {
        ComboBox c = new ComboBox();
        c.DropDownStyle = ComboBoxStyle.DropDownList;
        c.FlatStyle = FlatStyle.Flat;
        c.BackColor = Tema.glosfondoinput;
        c.ForeColor = Tema.glotestoinput;
        c.Left = x; c.Top = y; c.Width = larghezza;
        c.Items.AddRange(voci);
        // A saved value that is not among the choices falls back to the first item. For example,
        // an unknown modo shows "scelta".
        int ix = Array.IndexOf(voci, selezionata);
        c.SelectedIndex = ix >= 0 ? ix : 0;
        return c;
    }

    static string Righefnz(List<string> l) { return string.Join("\r\n", l.ToArray()); }
    /// <summary>
    /// Turns the multi-line text back into a list: lines are trimmed and blank ones dropped.
    /// "a\r\n\r\n b " gives ["a", "b"].
    /// </summary>
    static List<object> Daritestofnz(string t) {
        List<object> r = new List<object>();
        foreach (string riga in t.Replace("\r", "").Split('\n')) {
            if (riga.Trim().Length > 0) r.Add(riga.Trim());
        }
        return r;
    }

    /// <summary>
    /// Shows a modal dialog pre-filled from generale. It returns the new settings only after they
    /// were written to disk. It returns null on Annulla, on closing the window, or when the save
    /// failed and the user then closed the dialog.
    /// </summary>
    public static Dictionary<string, object> Mostrafnz(IWin32Window proprietario, Dictionary<string, object> generale, string percorsocfg) {
        Dictionary<string, object> risultato = null;
        using (Form f = new Form()) {
            Tema.Applicaformfnz(f);
            f.Text = "Impostazioni generali";
            f.ClientSize = new Size(640, 610);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            Panel cont = new Panel();
            cont.Dock = DockStyle.Fill;
            cont.Padding = new Padding(24, 14, 24, 8);
            Panel piede = new Panel();
            piede.Dock = DockStyle.Bottom;
            piede.Height = 56;
            piede.BackColor = Tema.glotitlebar;
            // With docking, the control added last is laid out first. piede therefore takes the
            // bottom strip and cont fills what remains.
            f.Controls.Add(cont);
            f.Controls.Add(piede);
            int y = 0;
            cont.Controls.Add(Tema.Etichettafnz("Cartella di installazione per l'utente corrente", 0, y, 560, false));
            y += 22;
            TextBox tutente = Tema.Campofnz(0, y, 540, false);
            tutente.Text = Json.Testofnz(generale, "cartellabaseutente", "");
            cont.Controls.Add(tutente);
            Button sfoglia1 = Tema.Pulsantefnz("...", false, 44);
            sfoglia1.Left = 548;
            sfoglia1.Top = y - 2;
            sfoglia1.Height = 28;
            cont.Controls.Add(sfoglia1);
            y += 34;
            cont.Controls.Add(Tema.Etichettafnz("Cartella di installazione per tutti gli utenti", 0, y, 560, false));
            y += 22;
            TextBox ttutti = Tema.Campofnz(0, y, 540, false);
            ttutti.Text = Json.Testofnz(generale, "cartellabasetutti", "");
            cont.Controls.Add(ttutti);
            Button sfoglia2 = Tema.Pulsantefnz("...", false, 44);
            sfoglia2.Left = 548;
            sfoglia2.Top = y - 2;
            sfoglia2.Height = 28;
            cont.Controls.Add(sfoglia2);
            y += 38;
            // When the picker returns null, the current text is left unchanged.
            sfoglia1.Click += delegate {
                string p = SelettoreRisorsa.Mostrafnz(f, "cartella", null, tutente.Text);
                if (p != null) tutente.Text = p;
            };
            sfoglia2.Click += delegate {
                string p = SelettoreRisorsa.Mostrafnz(f, "cartella", null, ttutti.Text);
                if (p != null) ttutti.Text = p;
            };
            cont.Controls.Add(Tema.Etichettafnz("Modo di installazione (scelta = decide l'utente)", 0, y, 300, false));
            cont.Controls.Add(Tema.Etichettafnz("Predefinito", 330, y, 200, false));
            y += 22;
            ComboBox cmodo = Combofnz(0, y, 300, new string[] { "scelta", "utente", "tutti" }, Json.Testofnz(generale, "modoinstallazione", "scelta"));
            cont.Controls.Add(cmodo);
            ComboBox cpred = Combofnz(330, y, 200, new string[] { "utente", "tutti" }, Json.Testofnz(generale, "modopredefinito", "utente"));
            cont.Controls.Add(cpred);
            y += 38;
            Dictionary<string, object> chiusura = Json.Oggettofnz(generale, "chiusuraprogrammi");
            cont.Controls.Add(Tema.Etichettafnz("Chiusura dei programmi", 0, y, 300, false));
            cont.Controls.Add(Tema.Etichettafnz("Attesa (secondi)", 330, y, 200, false));
            y += 22;
            ComboBox cchi = Combofnz(0, y, 300, new string[] { "automatica", "chiedi", "solocortese" }, Json.Testofnz(chiusura, "modo", "automatica"));
            cont.Controls.Add(cchi);
            NumericUpDown natt = new NumericUpDown();
            natt.Minimum = 1;
            natt.Maximum = 120;
            // The stored number is clamped to 1..120 before assignment, because NumericUpDown
            // throws on a Value outside Minimum..Maximum. A missing value defaults to 10.
            natt.Value = Math.Max(1, Math.Min(120, (int)Json.Numerofnz(chiusura, "attesasecondi", 10)));
            natt.Left = 330; natt.Top = y; natt.Width = 100;
            natt.BackColor = Tema.glosfondoinput;
            natt.ForeColor = Tema.glotestoinput;
            cont.Controls.Add(natt);
            y += 38;
            cont.Controls.Add(Tema.Etichettafnz("Migrazione di un'installazione in un'altra cartella", 0, y, 300, false));
            cont.Controls.Add(Tema.Etichettafnz("Avvio automatico", 330, y, 200, false));
            y += 22;
            ComboBox cmig = Combofnz(0, y, 300, new string[] { "chiedi", "automatica", "mai" }, Json.Testofnz(generale, "migrazione", "chiedi"));
            cont.Controls.Add(cmig);
            ComboBox cavv = Combofnz(330, y, 200, new string[] { "chiave", "task" }, Json.Testofnz(Json.Oggettofnz(generale, "avvioautomatico"), "modo", "chiave"));
            cont.Controls.Add(cavv);
            y += 40;
            CheckBox criapri = Tema.Spuntafnz("Riapri i programmi chiusi al termine (se erano in esecuzione)", 0, y, 560, Json.Boolfnz(chiusura, "riapri", true));
            cont.Controls.Add(criapri);
            y += criapri.Height + 2;
            CheckBox cdis = Tema.Spuntafnz("Crea anche il collegamento \"Disinstalla\" nel menu Start", 0, y, 560, Json.Boolfnz(generale, "scorciatoiadisinstalla", false));
            cont.Controls.Add(cdis);
            y += cdis.Height + 2;
            CheckBox cepu = Tema.Spuntafnz("Nel titolo mostra il nome senza la sigla \"DorlaFen\"", 0, y, 560, Json.Boolfnz(generale, "epuradorlafen", true));
            cont.Controls.Add(cepu);
            y += cepu.Height + 2;
            CheckBox clog = Tema.Spuntafnz("Registro attività attivo", 0, y, 560, Json.Boolfnz(generale, "logattivo", false));
            cont.Controls.Add(clog);
            y += clog.Height + 10;
            cont.Controls.Add(Tema.Etichettafnz("File da non sovrascrivere negli aggiornamenti (uno per riga)", 0, y, 400, false));
            cont.Controls.Add(Tema.Etichettafnz("File da escludere dal pacchetto", 300, y, 300, false));
            y += 22;
            TextBox tnon = Tema.Campofnz(0, y, 280, false);
            tnon.Multiline = true;
            tnon.Height = 70;
            tnon.Text = Righefnz(Json.Listatestifnz(generale, "nonsovrascrivere"));
            cont.Controls.Add(tnon);
            TextBox tesc = Tema.Campofnz(300, y, 290, false);
            tesc.Multiline = true;
            tesc.Height = 70;
            tesc.Text = Righefnz(Json.Listatestifnz(generale, "escludi"));
            cont.Controls.Add(tesc);
            Button annulla = Tema.Pulsantefnz("Annulla", false, 108);
            Button salva = Tema.Pulsantefnz("Salva", true, 108);
            salva.Top = 12; annulla.Top = 12;
            annulla.Left = 516;
            // Salva sits to the left of Annulla, one button width plus Impagina.glogap away.
            salva.Left = annulla.Left - Impagina.glogap - 108;
            piede.Controls.Add(salva);
            piede.Controls.Add(annulla);
            annulla.Click += delegate { f.Close(); };
            salva.Click += delegate {
                // Both install folders are required. The check runs on trimmed text, so whitespace
                // alone is rejected and the dialog stays open.
                if (tutente.Text.Trim().Length == 0 || ttutti.Text.Trim().Length == 0) {
                    Messaggio.Mostrafnz(f, "Impostazioni", "Le due cartelle di installazione non possono essere vuote.", "avviso", new string[] { "OK" });
                    return;
                }
                // Starts from Impostazioni.Uniscifnz(generale, null). Every field this dialog
                // edits is then overwritten. chiusuraprogrammi and avvioautomatico are rebuilt as
                // new objects holding only the keys set here.
                Dictionary<string, object> nuove = Impostazioni.Uniscifnz(generale, null);
                nuove["cartellabaseutente"] = tutente.Text.Trim();
                nuove["cartellabasetutti"] = ttutti.Text.Trim();
                nuove["modoinstallazione"] = cmodo.SelectedItem.ToString();
                nuove["modopredefinito"] = cpred.SelectedItem.ToString();
                Dictionary<string, object> ochi = Json.Nuovooggettofnz();
                ochi["modo"] = cchi.SelectedItem.ToString();
                // Stored as long, matching how whole numbers are written into these JSON
                // dictionaries elsewhere in this file.
                ochi["attesasecondi"] = (long)natt.Value;
                ochi["riapri"] = criapri.Checked;
                nuove["chiusuraprogrammi"] = ochi;
                nuove["migrazione"] = cmig.SelectedItem.ToString();
                Dictionary<string, object> oav = Json.Nuovooggettofnz();
                oav["modo"] = cavv.SelectedItem.ToString();
                nuove["avvioautomatico"] = oav;
                nuove["scorciatoiadisinstalla"] = cdis.Checked;
                nuove["epuradorlafen"] = cepu.Checked;
                nuove["logattivo"] = clog.Checked;
                nuove["nonsovrascrivere"] = Daritestofnz(tnon.Text);
                nuove["escludi"] = Daritestofnz(tesc.Text);
                try {
                    // Without an explicit path, the file goes to the cfg folder under
                    // cartella_strumento, named by glonomefilecfggenerale.
                    Impostazioni.Scrivifilejsonfnz(!string.IsNullOrEmpty(percorsocfg) ? percorsocfg
                        : Path.Combine(Path.Combine(Globali.glocartellastrumento, "cfg"), Globali.glonomefilecfggenerale), nuove);
                    risultato = nuove;
                    // The global log switch changes only after a successful write, so later
                    // Registro calls follow the saved choice at once.
                    Globali.glologattivo = clog.Checked;
                    f.Close();
                } catch (Exception ex) {
                    Messaggio.Mostrafnz(f, "Impostazioni", "Impossibile salvare le impostazioni: " + ex.Message, "errore", new string[] { "OK" });
                }
            };
            f.ShowDialog(proprietario);
        }
        return risultato;
    }
}

// ============================================================================
// Errore strutturato: permette alle funzioni di comunicare il codice di uscita
// ============================================================================
public class ErroreStrumento : Exception {
    /// <summary>
    /// Numeric code for the caller's exit status. In this file, 1 marks an unusable icon file and 3
    /// a failure while updating the exe's resources.
    /// </summary>
    public int codice;
    public ErroreStrumento(int codice, string messaggio) : base(messaggio) { this.codice = codice; }
}
}
