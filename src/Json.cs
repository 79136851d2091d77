using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace InstallerDorlaFen
{
    /// <summary>
    /// Lettura e scrittura JSON senza librerie esterne (il Setup deve restare un file unico).
    /// Oggetti: Dictionary&lt;string, object&gt;; liste: List&lt;object&gt;; numeri: long o double.
    /// </summary>
    public static class Json
    {
        public static Dictionary<string, object> Nuovooggettofnz()
        {
            return new Dictionary<string, object>();
        }

        // ----- Lettura dei campi: l'oggetto puo' essere null o non essere un oggetto -----

        public static object Valorefnz(object o, string chiave)
        {
            // Returns null when o is not an object, when the key is missing, or when the stored
            // value is JSON null. Callers cannot tell these cases apart.
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            if (d == null || !d.TryGetValue(chiave, out v))
            {
                return null;
            }
            return v;
        }

        public static string Testofnz(object o, string chiave, string predefinito)
        {
            object v = Valorefnz(o, chiave);
            if (v is string)
            {
                return (string)v;
            }
            // Numbers become text in invariant culture, so 1.5 gives "1.5" on any locale. Booleans
            // and containers fall back to predefinito.
            if (v is long || v is double)
            {
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            return predefinito;
        }

        public static bool Boolfnz(object o, string chiave, bool predefinito)
        {
            object v = Valorefnz(o, chiave);
            // Only a real boolean counts, so the string "true" yields predefinito.
            return v is bool ? (bool)v : predefinito;
        }

        public static double Numerofnz(object o, string chiave, double predefinito)
        {
            object v = Valorefnz(o, chiave);
            if (v is long || v is double)
            {
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            }
            return predefinito;
        }

        public static List<object> Listafnz(object o, string chiave)
        {
            // The fallback list is new and not stored in o, so adding to it leaves o unchanged.
            return Valorefnz(o, chiave) as List<object> ?? new List<object>();
        }

        public static List<string> Listatestifnz(object o, string chiave)
        {
            List<string> r = new List<string>();
            // Items that are not strings are skipped without error.
            foreach (object x in Listafnz(o, chiave))
            {
                if (x is string)
                {
                    r.Add((string)x);
                }
            }
            return r;
        }

        public static Dictionary<string, object> Oggettofnz(object o, string chiave)
        {
            return Valorefnz(o, chiave) as Dictionary<string, object> ?? Nuovooggettofnz();
        }

        // ----- Lettura del testo -----

        public static object Leggifnz(string testo)
        {
            if (testo == null)
            {
                throw new FormatException("Testo JSON mancante.");
            }
            int i = 0;
            object r = Valoretestofnz(testo, ref i);
            Spazifnz(testo, ref i);
            // Anything after the first value other than whitespace is rejected, so "{} {}" fails.
            if (i < testo.Length)
            {
                throw Errorefnz("testo in piu' dopo il valore", i);
            }
            return r;
        }

        static FormatException Errorefnz(string cosa, int i)
        {
            return new FormatException("JSON non valido: " + cosa + " (posizione " + i + ").");
        }

        static void Spazifnz(string t, ref int i)
        {
            // The byte order mark counts as whitespace, so a BOM left at the start of the text is
            // skipped.
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || t[i] == '\n' || t[i] == '\uFEFF'))
            {
                i++;
            }
        }

        static object Valoretestofnz(string t, ref int i)
        {
            Spazifnz(t, ref i);
            if (i >= t.Length)
            {
                throw Errorefnz("fine inattesa", i);
            }
            char c = t[i];
            if (c == '{')
            {
                Dictionary<string, object> d = Nuovooggettofnz();
                i++;
                Spazifnz(t, ref i);
                if (i < t.Length && t[i] == '}')
                {
                    i++;
                    return d;
                }
                while (true)
                {
                    Spazifnz(t, ref i);
                    // This check also runs after each comma, so a trailing comma before '}' is
                    // rejected here.
                    if (i >= t.Length || t[i] != '"')
                    {
                        throw Errorefnz("attesa una chiave tra virgolette", i);
                    }
                    string chiave = Stringafnz(t, ref i);
                    Spazifnz(t, ref i);
                    if (i >= t.Length || t[i] != ':')
                    {
                        throw Errorefnz("attesi i due punti", i);
                    }
                    i++;
                    // A repeated key keeps the last value.
                    d[chiave] = Valoretestofnz(t, ref i);
                    if (Separatorefnz(t, ref i, '}'))
                    {
                        return d;
                    }
                }
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                i++;
                Spazifnz(t, ref i);
                if (i < t.Length && t[i] == ']')
                {
                    i++;
                    return l;
                }
                while (true)
                {
                    // After a comma a value is required: "[1,]" reaches Numerotestofnz and fails
                    // as an unrecognised value.
                    l.Add(Valoretestofnz(t, ref i));
                    if (Separatorefnz(t, ref i, ']'))
                    {
                        return l;
                    }
                }
            }
            if (c == '"')
            {
                return Stringafnz(t, ref i);
            }
            // Keywords are matched as prefixes. In "truex" the leftover 'x' is caught by the
            // caller's separator check.
            if (Parolafnz(t, ref i, "true"))
            {
                return true;
            }
            if (Parolafnz(t, ref i, "false"))
            {
                return false;
            }
            if (Parolafnz(t, ref i, "null"))
            {
                return null;
            }
            return Numerotestofnz(t, ref i);
        }

        // Vero alla chiusura, falso dopo una virgola.
        static bool Separatorefnz(string t, ref int i, char chiusura)
        {
            Spazifnz(t, ref i);
            if (i < t.Length && t[i] == ',')
            {
                i++;
                return false;
            }
            if (i < t.Length && t[i] == chiusura)
            {
                i++;
                return true;
            }
            throw Errorefnz("attesa una virgola o '" + chiusura + "'", i);
        }

        static bool Parolafnz(string t, ref int i, string parola)
        {
            if (string.CompareOrdinal(t, i, parola, 0, parola.Length) != 0)
            {
                return false;
            }
            i += parola.Length;
            return true;
        }

        /// <summary>
        /// Integers that fit in a long stay long, while a fraction, an exponent or an overflow
        /// gives a double. Example: "42" is long 42, but "42.0" and "9223372036854775808" are
        /// doubles.
        /// </summary>
        static object Numerotestofnz(string t, ref int i)
        {
            int inizio = i;
            if (i < t.Length && t[i] == '-')
            {
                i++;
            }
            int cifre = i;
            while (i < t.Length && char.IsDigit(t[i]))
            {
                i++;
            }
            if (i == cifre)
            {
                throw Errorefnz("valore non riconosciuto", inizio);
            }
            bool intero = true;
            if (i < t.Length && t[i] == '.')
            {
                intero = false;
                i++;
                while (i < t.Length && char.IsDigit(t[i]))
                {
                    i++;
                }
            }
            if (i < t.Length && (t[i] == 'e' || t[i] == 'E'))
            {
                intero = false;
                i++;
                if (i < t.Length && (t[i] == '+' || t[i] == '-'))
                {
                    i++;
                }
                while (i < t.Length && char.IsDigit(t[i]))
                {
                    i++;
                }
            }
            string s = t.Substring(inizio, i - inizio);
            long l;
            if (intero && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
            {
                return l;
            }
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                throw Errorefnz("numero non valido", inizio);
            }
            return d;
        }

        static string Stringafnz(string t, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // Skips the opening quote; callers reach this only when t[i] is '"'.
            i++;
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (i >= t.Length)
                {
                    // A backslash at the very end falls through to the unclosed-string error.
                    break;
                }
                char e = t[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int codice;
                        if (i + 4 > t.Length || !int.TryParse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out codice))
                        {
                            throw Errorefnz("sequenza \\u non valida", i);
                        }
                        sb.Append((char)codice);
                        i += 4;
                        break;
                    default:
                        // i - 1 points at the character after the backslash.
                        throw Errorefnz("sequenza di escape non valida", i - 1);
                }
            }
            throw Errorefnz("testo tra virgolette non chiuso", i);
        }

        // ----- Scrittura -----

        public static string Scrivifnz(object valore, bool indentato)
        {
            StringBuilder sb = new StringBuilder();
            Scrivivalorefnz(sb, valore, indentato, 0);
            return sb.ToString();
        }

        static void Acapofnz(StringBuilder sb, bool indentato, int livello)
        {
            if (indentato)
            {
                // Two spaces per nesting level.
                sb.Append('\n').Append(' ', livello * 2);
            }
        }

        static void Scrivivalorefnz(StringBuilder sb, object v, bool indentato, int livello)
        {
            // The order of tests matters: strings and dictionaries are enumerable, so they must be
            // handled before the IEnumerable branch.
            if (v == null)
            {
                sb.Append("null");
            }
            else if (v is string)
            {
                Scrivistringafnz(sb, (string)v);
            }
            else if (v is bool)
            {
                sb.Append((bool)v ? "true" : "false");
            }
            else if (v is double)
            {
                // Round-trip format, so rereading gives the same double. A whole value such as
                // 10.0 is written "10" and is read back as long.
                sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (v is IDictionary)
            {
                IDictionary d = (IDictionary)v;
                sb.Append('{');
                bool primo = true;
                foreach (DictionaryEntry kv in d)
                {
                    sb.Append(primo ? "" : ",");
                    primo = false;
                    Acapofnz(sb, indentato, livello + 1);
                    // Keys are converted to text, so non-string keys are written as quoted
                    // strings.
                    Scrivistringafnz(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append(indentato ? ": " : ":");
                    Scrivivalorefnz(sb, kv.Value, indentato, livello + 1);
                }
                // An empty container is written as {} or [] with no line break inside.
                if (!primo)
                {
                    Acapofnz(sb, indentato, livello);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable)
            {
                sb.Append('[');
                bool primo = true;
                foreach (object x in (IEnumerable)v)
                {
                    sb.Append(primo ? "" : ",");
                    primo = false;
                    Acapofnz(sb, indentato, livello + 1);
                    Scrivivalorefnz(sb, x, indentato, livello + 1);
                }
                if (!primo)
                {
                    Acapofnz(sb, indentato, livello);
                }
                sb.Append(']');
            }
            else if (v is IFormattable)
            {
                // Covers long and the other numeric types, written in invariant culture now that
                // double has been handled.
                sb.Append(((IFormattable)v).ToString(null, CultureInfo.InvariantCulture));
            }
            else
            {
                // Any other object is written as the quoted text of its ToString.
                Scrivistringafnz(sb, v.ToString());
            }
        }

        static void Scrivistringafnz(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
