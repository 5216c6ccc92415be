/*
 * Reads and writes the small JSON dialect used for hero profiles, a dialect that allows //
 * comments. Parsing works through one string with a shared position passed by ref. Value skips
 * blanks and comments, looks at the next character and hands off to Object, Array, Text, the
 * keyword check or Num. Each of these leaves the position just past what it read. Every error goes
 * through Bad, which turns the failing position into a line number. String, Float and Int read
 * typed fields from a parsed object with a fallback, and Quote and Number write values back as
 * JSON text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorvoNex.Orders
{
    /// <summary>
    /// The little JSON the hero profiles need (with // comments). <see cref="Parse"/> gives
    /// Dictionary&lt;string, object&gt; for objects, List&lt;object&gt; for arrays,
    /// double, string, bool or null for values, and throws
    /// <see cref="FormatException"/> on a malformed document.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// After the top value, blanks and comments are skipped once more, so a trailing comment is
        /// accepted while "{} x" throws for text after the document.
        /// </summary>
        internal static object Parse(string json)
        {
            // A null text throws the same FormatException as bad text, so callers need to catch
            // only one exception type.
            if (json == null) throw new FormatException("no text");
            int i = 0;
            object value = Value(json, ref i);
            Skip(json, ref i);
            if (i < json.Length) throw Bad(json, i, "text after the document");
            return value;
        }

        internal static string String(Dictionary<string, object> o, string key, string fallback)
        {
            // Only a string value counts; a missing key, a null dictionary or a value of another
            // type gives the fallback.
            return o != null && o.TryGetValue(key, out object v) && v is string s ? s : fallback;
        }

        internal static float Float(Dictionary<string, object> o, string key, float fallback)
        {
            // Parse yields every number as double, so only a double is converted; a number written
            // as a string, such as "2", gives the fallback.
            return o != null && o.TryGetValue(key, out object v) && v is double d ? (float)d : fallback;
        }

        internal static int Int(Dictionary<string, object> o, string key, int fallback)
        {
            // Math.Round uses its default midpoint rounding to even, so 2.5 becomes 2 and 3.5
            // becomes 4.
            return o != null && o.TryGetValue(key, out object v) && v is double d ? (int)Math.Round(d) : fallback;
        }

        /// <summary>The string as a JSON string literal, quotes included.</summary>
        internal static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            // A null string is written as an empty literal, just the two quotes.
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>The number as JSON writes it, whatever the machine's culture.</summary>
        internal static string Number(float v) => v.ToString(CultureInfo.InvariantCulture);

        // --- reading --------------------------------------------------------

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            // Reached when the text ends where a value is due, as in "[1," or an empty text.
            if (i >= s.Length) throw Bad(s, i, "unexpected end");
            char c = s[i];
            if (c == '{') return Object(s, ref i);
            if (c == '[') return Array(s, ref i);
            if (c == '"') return Text(s, ref i);
            // The keywords match by prefix only, and the caller checks what follows, so "trueX"
            // reads true and then fails on the X.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Anything else must be a number; Num throws "unexpected character" when no number
            // character is there.
            return Num(s, ref i);
        }

        private static Dictionary<string, object> Object(string s, ref int i)
        {
            var o = new Dictionary<string, object>();
            i++; // {
            Skip(s, ref i);
            // Only an empty object may close at once; a trailing comma, as in {"a":1,}, fails with
            // "a key expected".
            if (i < s.Length && s[i] == '}') { i++; return o; }
            while (true)
            {
                Skip(s, ref i);
                if (i >= s.Length || s[i] != '"') throw Bad(s, i, "a key expected");
                string key = Text(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw Bad(s, i, "':' expected");
                i++;
                // A repeated key keeps the last value read.
                o[key] = Value(s, ref i);
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return o; }
                throw Bad(s, i, "',' or '}' expected");
            }
        }

        private static List<object> Array(string s, ref int i)
        {
            var a = new List<object>();
            i++; // [
            Skip(s, ref i);
            // A value must follow each comma, so [1,] fails when Num meets the ']'.
            if (i < s.Length && s[i] == ']') { i++; return a; }
            while (true)
            {
                a.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return a; }
                throw Bad(s, i, "',' or ']' expected");
            }
        }

        private static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++; // opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and ends as an unterminated
                // string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int code))
                            throw Bad(s, i, "bad \\u escape");
                        sb.Append((char)code);
                        i += 4;
                        break;
                    // Every other escaped character stands for itself, so \q reads as q.
                    default: sb.Append(e); break; // \" \\ \/
                }
            }
            throw Bad(s, i, "unterminated string");
        }

        private static double Num(string s, ref int i)
        {
            // The whole run of sign, digit, point and exponent characters is taken and then parsed
            // with the invariant culture. A run such as "1.2.3" or a lone "-" is therefore
            // rejected at its start.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double d))
                throw Bad(s, start, "unexpected character");
            return d;
        }

        private static bool Word(string s, ref int i, string word)
        {
            // With a length, CompareOrdinal compares only what is left of the text, so a shorter
            // remainder does not match.
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        // White space and // comments (the profile file explains itself in them).
        private static void Skip(string s, ref int i)
        {
            while (i < s.Length)
            {
                // A comment runs up to the line break, which the next pass skips as white space; a
                // single '/' stops skipping and later fails as an unexpected character.
                if (char.IsWhiteSpace(s[i])) i++;
                else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
                    while (i < s.Length && s[i] != '\n') i++;
                else return;
            }
        }

        private static FormatException Bad(string s, int i, string what)
        {
            // Lines count from 1; each line break before the failing position adds one.
            int line = 1;
            for (int k = 0; k < i && k < s.Length; k++) if (s[k] == '\n') line++;
            return new FormatException($"JSON: {what} at line {line}");
        }
    }
}
