/*
 * Serialises armour records to a fixed-layout JSON text and parses such text back with a small
 * hand-written recursive-descent reader. Write emits one object holding DataVersion and an Armors
 * array, skipping records without a PrefabName. Read accepts that object or a bare array, passing
 * one index by ref through the primitives so that each consumes exactly its value and leaves the
 * index on the next character. Structural errors raise ParseException with the character offset,
 * while keys the reader does not recognise are consumed by SkipValue and discarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Reader and writer for the armour data file.
    ///
    /// Strict where it matters: a malformed file raises ParseException.
    /// Forgiving about harmless things a future editor might add: unknown
    /// keys are skipped, and a file with no version stamp is still accepted.
    /// </summary>
    internal static class ArmorJson
    {
        /// <summary>
        /// Builds the whole document in one StringBuilder and reports through written how many
        /// records were emitted, which can be lower than records.Count. A null or fully skipped
        /// list still yields a valid document whose array prints as "Armors": [].
        /// </summary>
        internal static string Write(int dataVersion, List<ArmorRecord> records, out int written)
        {
            written = 0;
            StringBuilder sb = new StringBuilder(256 + (records?.Count ?? 0) * 150);

            sb.Append("{\n")
              .Append("    \"DataVersion\": ").Append(dataVersion.ToString(CultureInfo.InvariantCulture)).Append(",\n")
              .Append("    \"Armors\": [");

            if (records != null)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    ArmorRecord r = records[i];
                    if (r == null || string.IsNullOrEmpty(r.PrefabName))
                        continue;   // a nameless record cannot be keyed; drop it

                    // The comma goes before each record after the first emitted one, keyed on
                    // written rather than i, so skipped records never leave a doubled or trailing
                    // comma.
                    if (written > 0) sb.Append(',');
                    written++;

                    sb.Append("\n        {\n");
                    Field(sb, "PrefabName", r.PrefabName); sb.Append(",\n");
                    Field(sb, "ItemName", r.ItemName); sb.Append(",\n");
                    // BaseArmor and the two booleans are written bare; every other field goes
                    // through Field so it is quoted and escaped. The key order here is fixed, but
                    // ReadRecord accepts keys in any order.
                    sb.Append("            \"BaseArmor\": ").Append(Number(r.BaseArmor)).Append(",\n");
                    Field(sb, "Weight", r.Weight); sb.Append(",\n");
                    Field(sb, "Material", r.Material); sb.Append(",\n");
                    sb.Append("            \"Camo\": ").Append(r.Camo ? "true" : "false").Append(",\n");
                    Field(sb, "CamoKeyword", r.CamoKeyword); sb.Append(",\n");
                    sb.Append("            \"Protected\": ").Append(r.Protected ? "true" : "false").Append("\n");
                    sb.Append("        }");
                }
            }

            // With at least one record the closing bracket gets its own indented line; with none
            // the array stays on the key's line.
            if (written > 0) sb.Append("\n    ");
            sb.Append("]\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Emits one indented key and its quoted value with no separator; callers add the comma and
        /// newline. The key is appended unescaped, so callers pass only plain literal names.
        /// </summary>
        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append("            \"").Append(key).Append("\": ");
            AppendString(sb, value);
        }

        /// <summary>
        /// JSON has no token for NaN or infinity, so those become 0. Finite values use the
        /// round-trip "R" format with the invariant culture, so 12.5 is always written with a dot
        /// and ReadNumber gets back the same float.
        /// </summary>
        private static string Number(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void AppendString(StringBuilder sb, string value)
        {
            // A null string is written as "", so a record with a null ItemName reads back with an
            // empty string rather than null.
            if (value == null) { sb.Append("\"\""); return; }
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ----------------------------- read --------------------------------

        /// <summary>Thrown on malformed input.</summary>
        internal sealed class ParseException : Exception
        {
            internal ParseException(string message) : base(message) { }
        }

        /// <summary>
        /// Parse a document into <paramref name="records"/>. Returns the
        /// file's DataVersion, or <paramref name="currentVersion"/> when the
        /// document is empty. An empty document parses to zero records.
        /// </summary>
        /// <exception cref="ParseException">The text is not valid JSON of the expected shape.</exception>
        internal static int Read(string json, int currentVersion, out List<ArmorRecord> records)
        {
            // Assigned before any check, so every successful return hands back a list, empty when
            // nothing was read.
            records = new List<ArmorRecord>();
            // Null, empty or whitespace-only text counts as a document with no records and reports
            // currentVersion, so a blank file is treated as already current.
            if (string.IsNullOrEmpty(json)) return currentVersion;

            int i = 0;
            SkipWhitespace(json, ref i);
            if (i >= json.Length) return currentVersion;

            // Two accepted shapes: the canonical object with an Armors array
            // and a DataVersion, or a bare array of entries (version unknown).
            if (json[i] == '[')
            {
                // A bare array carries no version, so it reports the legacy version 1; any
                // non-whitespace after its closing bracket is rejected.
                ReadRecordArray(json, ref i, records);
                SkipWhitespace(json, ref i);
                ExpectEnd(json, i);
                return UnversionedIsLegacy;
            }

            if (json[i] != '{')
                throw new ParseException("the file starts with '" + json[i] + "' at offset " + i +
                                         "; a JSON document must start with " + "'{' or '['");

            // Stays 0 when the object has no DataVersion key; the final return maps that, and any
            // negative value, to the legacy version.
            int version = 0;
            bool sawArmors = false;
            i++;                                              // consume '{'
            SkipWhitespace(json, ref i);

            // An empty object {} skips the key loop and ends with no records and the legacy
            // version.
            if (Peek(json, i) == '}') { i++; }                // empty object
            else
            {
                for (;;)
                {
                    SkipWhitespace(json, ref i);
                    string key = ReadString(json, ref i);
                    SkipWhitespace(json, ref i);
                    Expect(json, ref i, ':');
                    SkipWhitespace(json, ref i);

                    if (string.Equals(key, "DataVersion", StringComparison.Ordinal))
                    {
                        // Parsed as a float and truncated toward zero, so 3.9 becomes 3; a
                        // repeated DataVersion key keeps the last value.
                        version = (int)ReadNumber(json, ref i);
                    }
                    else if (string.Equals(key, "Armors", StringComparison.Ordinal))
                    {
                        // A null Armors counts as present but empty. A second Armors array appends
                        // to the same list rather than replacing it.
                        sawArmors = true;
                        if (Peek(json, i) == 'n') ReadLiteral(json, ref i, "null");
                        else ReadRecordArray(json, ref i, records);
                    }
                    else
                    {
                        SkipValue(json, ref i);               // forward-compatibility
                    }

                    SkipWhitespace(json, ref i);
                    char sep = Peek(json, i);
                    // A trailing comma before '}' fails on the next pass, because ReadString then
                    // expects a quote and finds the brace.
                    if (sep == ',') { i++; continue; }
                    if (sep == '}') { i++; break; }
                    throw new ParseException("expected ',' or '}' after the value for \"" + key +
                                             "\" at offset " + i + ", found " + Describe(sep));
                }
            }

            SkipWhitespace(json, ref i);
            // Anything but whitespace after the closing brace is an error, so two concatenated
            // documents are rejected.
            ExpectEnd(json, i);

            // An object with a current version stamp but no Armors key
            // describes no items: every item will be re-classified and the
            // file rewritten, so say so once.
            if (!sawArmors && version >= currentVersion)
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM] The armour data file carries a version stamp but no \"Armors\" key at all, so it " +
                    "describes no items. Every item will be re-classified this launch and the file rewritten. " +
                    "If it also contained hand edits, they are in the .bak beside it.");

            // For example {"DataVersion": 2, "Armors": []} returns 2 with no records, while
            // {"Armors": []} returns 1.
            return version > 0 ? version : UnversionedIsLegacy;
        }

        /// <summary>The DataVersion reported for a document that carries no version stamp.</summary>
        private const int UnversionedIsLegacy = 1;

        // -------------------------- primitives -----------------------------

        private static void ReadRecordArray(string s, ref int i, List<ArmorRecord> into)
        {
            // Consumes one array starting exactly at '[' and appends records in file order. Every
            // element must be an object, since ReadRecord expects '{'.
            Expect(s, ref i, '[');
            SkipWhitespace(s, ref i);
            if (Peek(s, i) == ']') { i++; return; }

            for (;;)
            {
                SkipWhitespace(s, ref i);
                into.Add(ReadRecord(s, ref i));
                SkipWhitespace(s, ref i);
                char sep = Peek(s, i);
                if (sep == ',') { i++; continue; }
                if (sep == ']') { i++; return; }
                throw new ParseException("expected ',' or ']' between armour entries at offset " + i + ", found " + Describe(sep) +
                                         " (a trailing comma after the last entry is the usual cause)");
            }
        }

        /// <summary>
        /// Starts from default values and fills only the keys present, so a missing key leaves
        /// null, 0 or false. An empty {} yields a record with no PrefabName, which Write later
        /// drops. A repeated key keeps its last value.
        /// </summary>
        private static ArmorRecord ReadRecord(string s, ref int i)
        {
            var r = new ArmorRecord();
            Expect(s, ref i, '{');
            SkipWhitespace(s, ref i);
            if (Peek(s, i) == '}') { i++; return r; }

            for (;;)
            {
                SkipWhitespace(s, ref i);
                string key = ReadString(s, ref i);
                SkipWhitespace(s, ref i);
                Expect(s, ref i, ':');
                SkipWhitespace(s, ref i);

                // Key matching is ordinal and case-sensitive: "prefabname" falls to the default
                // branch and is skipped.
                switch (key)
                {
                    case "PrefabName": r.PrefabName = ReadStringOrNull(s, ref i); break;
                    case "ItemName":   r.ItemName = ReadStringOrNull(s, ref i);   break;
                    // BaseArmor must be a bare number; a quoted "12" fails, because ReadNumber
                    // consumes nothing at the quote.
                    case "BaseArmor":  r.BaseArmor = ReadNumber(s, ref i);        break;
                    case "Weight":     r.Weight = ReadStringOrNull(s, ref i);     break;
                    case "Material":   r.Material = ReadStringOrNull(s, ref i);   break;
                    case "Camo":       r.Camo = ReadBool(s, ref i);               break;
                    case "CamoKeyword": r.CamoKeyword = ReadStringOrNull(s, ref i); break;
                    case "Protected":  r.Protected = ReadBool(s, ref i);          break;
                    default:           SkipValue(s, ref i);                       break;   // forward-compatibility
                }

                SkipWhitespace(s, ref i);
                char sep = Peek(s, i);
                if (sep == ',') { i++; continue; }
                if (sep == '}') { i++; return r; }
                throw new ParseException("expected ',' or '}' after \"" + key + "\" at offset " + i + ", found " + Describe(sep));
            }
        }

        private static void SkipWhitespace(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r') break;
                i++;
            }
        }

        /// <summary>
        /// Returns '\0' past the end, so callers can test the next character without a bounds
        /// check; Describe reports that value as the end of the file.
        /// </summary>
        private static char Peek(string s, int i) => i < s.Length ? s[i] : '\0';

        private static void Expect(string s, ref int i, char expected)
        {
            if (i >= s.Length || s[i] != expected)
                throw new ParseException("expected '" + expected + "' at offset " + i + ", found " + Describe(Peek(s, i)));
            i++;
        }

        private static void ExpectEnd(string s, int i)
        {
            if (i < s.Length)
                throw new ParseException("unexpected " + Describe(s[i]) + " at offset " + i + ", after the end of the document");
        }

        private static string Describe(char c)
        {
            if (c == '\0') return "the end of the file";
            if (c < 0x20) return "control character 0x" + ((int)c).ToString("x2");
            return "'" + c + "'";
        }

        private static string ReadStringOrNull(string s, ref int i)
        {
            if (Peek(s, i) == 'n') { ReadLiteral(s, ref i, "null"); return null; }
            return ReadString(s, ref i);
        }

        /// <summary>
        /// Starts at the opening quote and leaves i just past the closing one. Backslash escapes
        /// are resolved; other characters are copied as they are.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder(32);
            for (;;)
            {
                if (i >= s.Length) throw new ParseException("the file ends in the middle of a quoted string - a closing '\"' is missing");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }

                if (i >= s.Length) throw new ParseException("the file ends in the middle of an escape sequence");
                char e = s[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Needs exactly four characters after the u. Each escape yields one UTF-16
                        // unit, so a character outside the basic plane arrives as two escapes that
                        // append its surrogate pair.
                        if (i + 4 > s.Length) throw new ParseException("a \\u escape at offset " + (i - 2) + " is cut short by the end of the file");
                        int code;
                        if (!int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new ParseException("\"\\u" + s.Substring(i, 4) + "\" at offset " + (i - 2) + " is not four hexadecimal digits");
                        sb.Append((char)code); i += 4; break;
                    default:
                        throw new ParseException("'\\" + e + "' at offset " + (i - 2) + " is not a valid escape sequence");
                }
            }
        }

        /// <summary>
        /// Scans an optional sign and then any run of digits, '.', 'e', 'E', '+' and '-', leaving
        /// the strict check to float.TryParse. For "12.5," the scan stops at the comma and yields
        /// 12.5; for "1-2" it takes all three characters, TryParse rejects them and ParseException
        /// is raised.
        /// </summary>
        private static float ReadNumber(string s, ref int i)
        {
            int start = i;
            if (Peek(s, i) == '-' || Peek(s, i) == '+') i++;
            while (i < s.Length)
            {
                char c = s[i];
                if ((c >= '0' && c <= '9') || c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-') { i++; continue; }
                break;
            }
            // True only when not even a sign was consumed; a lone "-" gets past this and is
            // reported as not a number instead.
            if (i == start) throw new ParseException("expected a number at offset " + start + ", found " + Describe(Peek(s, start)));

            string text = s.Substring(start, i - start);
            float v;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                throw new ParseException("\"" + text + "\" at offset " + start + " is not a number");
            return v;
        }

        private static bool ReadBool(string s, ref int i)
        {
            char c = Peek(s, i);
            if (c == 't') { ReadLiteral(s, ref i, "true"); return true; }
            if (c == 'f') { ReadLiteral(s, ref i, "false"); return false; }
            // null reads as false.
            if (c == 'n') { ReadLiteral(s, ref i, "null"); return false; }
            throw new ParseException("expected true or false at offset " + i + ", found " + Describe(c));
        }

        /// <summary>
        /// Checks the length first, so text ending in "nul" throws instead of reading past the end.
        /// Trailing letters, as in "truex", are left for the caller's separator check.
        /// </summary>
        private static void ReadLiteral(string s, ref int i, string literal)
        {
            if (i + literal.Length > s.Length || string.CompareOrdinal(s, i, literal, 0, literal.Length) != 0)
                throw new ParseException("expected \"" + literal + "\" at offset " + i);
            i += literal.Length;
        }

        /// <summary>Forward-compatibility: skip any value we were not asked to keep.</summary>
        private static void SkipValue(string s, ref int i)
        {
            // Scalars are dispatched by their first character; anything other than a string,
            // literal or container goes to ReadNumber, which throws if it is not a number.
            SkipWhitespace(s, ref i);
            char c = Peek(s, i);
            if (c == '"') { ReadString(s, ref i); return; }
            if (c == 't') { ReadLiteral(s, ref i, "true"); return; }
            if (c == 'f') { ReadLiteral(s, ref i, "false"); return; }
            if (c == 'n') { ReadLiteral(s, ref i, "null"); return; }
            if (c != '{' && c != '[') { ReadNumber(s, ref i); return; }

            // Containers are skipped by counting openers and closers, with strings consumed whole
            // so brackets inside them are not counted. For {"a":[1,{"b":"]"}]} the depth runs 1,
            // 2, 3, 2, 1, 0 and returns just after the last brace.
            int depth = 0;
            while (i < s.Length)
            {
                char d = s[i];
                if (d == '"') { ReadString(s, ref i); continue; }
                i++;
                if (d == '{' || d == '[') depth++;
                else if (d == '}' || d == ']') { depth--; if (depth == 0) return; }
            }
            throw new ParseException("the file ends with an unclosed '{' or '['");
        }
    }
}
