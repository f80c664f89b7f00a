/*
 * Writing runs through one recursive Write that handles nulls, booleans, numbers, dictionaries,
 * other enumerables and, as a quoted string, everything else. The named entry points for partition
 * rows, history lines, settings and runtime status all end in that method. Reading goes Parse →
 * nested Dictionary/List/double/string/bool values, then either Fill copies them onto a new
 * object's writable properties or Find locates one key for the typed getters. The typed getters
 * all go through GetString and then parse its text with the invariant culture. Round trips hold
 * because Text writes DateTime with the "o" pattern and numbers invariantly, and Fill parses the
 * same forms back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Festplattenwarner
{
    /// <summary>
    /// Writes the app's objects as JSON and reads single values back. Reading parses the whole text
    /// into dictionaries, lists, strings, numbers, booleans and nulls; a key is then looked up depth
    /// first, so it is found in any JSON text whatever its nesting.
    /// </summary>
    internal static class SimpleJson
    {
        /// <summary>
        /// Maps each record to a fixed key set. Three keys differ from the property names: Name
        /// holds DisplayLabel, Connection holds PhysicalInterface and Port holds PhysicalPort. The
        /// rows are written as an indented array of objects.
        /// </summary>
        public static string PartitionRecords(IEnumerable<PartitionRecord> records)
        {
            var rows = records.Select(r => (object)new Dictionary<string, object>
            {
                {"Drive", r.Drive}, {"Name", r.DisplayLabel}, {"FileSystem", r.FileSystem}, {"TotalBytes", r.TotalBytes}, {"FreeBytes", r.FreeBytes}, {"TotalGB", r.TotalGB}, {"FreeGB", r.FreeGB}, {"FreePercent", r.FreePercent}, {"UsedPercent", r.UsedPercent}, {"RecycleBinBytes", r.RecycleBinBytes}, {"RecycleBinItems", r.RecycleBinItems}, {"Status", r.Status}, {"IsWarning", r.IsWarning}, {"IsMappedNetwork", r.IsMappedNetwork}, {"IsCloudDrive", r.IsCloudDrive}, {"ExclusionKind", r.ExclusionKind}, {"PhysicalDevice", r.PhysicalDevice}, {"PhysicalDriveIndex", r.PhysicalDriveIndex}, {"Connection", r.PhysicalInterface}, {"Port", r.PhysicalPort}, {"ScanDurationMs", r.ScanDurationMs}, {"Message", r.Message}
            }).ToList();
            return Write(rows, true);
        }

        /// <summary>
        /// One line without breaks, as the history file holds one entry per line.
        /// </summary>
        public static string History(HistoryEntry entry)
        {
            // The compact form has no line breaks between members, and Escape turns newlines
            // inside values into \n, so the output never contains a raw line break.
            return Properties(entry, false);
        }

        /// <summary>
        /// A line that fails to parse, or whose values do not fit HistoryEntry, gives null instead
        /// of an exception.
        /// </summary>
        public static HistoryEntry ReadHistory(string line)
        {
            try
            {
                return ReadProperties<HistoryEntry>(line);
            }
            catch
            {
                return null;
            }
        }

        public static string Settings(AppSettings settings)
        {
            return Properties(settings, true);
        }

        public static AppSettings ReadSettings(string json)
        {
            // Unlike ReadHistory, a parse or fill failure reaches the caller.
            return ReadProperties<AppSettings>(json);
        }

        /// <summary>
        /// Writes every get/set property of an object; without indenting it stays on one line.
        /// </summary>
        public static string Properties(object source, bool indented)
        {
            // Only properties with both getter and setter are written, the same set Fill reads
            // back. Values keep their runtime types, so a DateTime goes out in round-trip form and
            // a null as null.
            return Write(source.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite).ToDictionary(p => p.Name, p => p.GetValue(source)), indented);
        }

        /// <summary>
        /// Text that is not a JSON object throws; keys that are missing keep the defaults.
        /// </summary>
        public static T ReadProperties<T>(string json) where T : new()
        {
            // The cast throws when the top-level value is an array or a scalar. The fresh T
            // supplies the defaults for absent keys.
            return Fill(new T(), (Dictionary<string, object>)Parse(json));
        }

        public static string RuntimeStatus(bool trayVisible, bool mainVisible, string state)
        {
            // Text writes UpdatedAt in the "o" round-trip format.
            return Write(new Dictionary<string, object>
            {
                {"UpdatedAt", DateTime.Now}, {"ProcessId", Compat.ProcessId()}, {"Version", FestplattenwarnerVersion.Value}, {"TrayVisible", trayVisible}, {"MainVisible", mainVisible}, {"State", state}
            }, true);
        }

        public static string Dictionary(Dictionary<string, object> values)
        {
            return Write(values, true);
        }

        /// <summary>
        /// Any parse failure makes Find return null, which gives the fallback. Numbers come back as
        /// invariant text: 5 gives "5" and 0.5 gives "0.5". Objects and arrays give the fallback.
        /// </summary>
        public static string GetString(string json, string name, string fallback)
        {
            var value = Find(json, name);
            if (value == null) return fallback;
            if (value is bool b) return b ? "true" : "false";
            return value is string || value is double ? Text(value) : fallback;
        }

        public static int GetInt(string json, string name, int fallback)
        {
            // Goes through the text form, so a JSON 5 or "5" gives 5, while 5.5 or a missing key
            // fails TryParse and gives the fallback.
            return int.TryParse(GetString(json, name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        public static long GetLong(string json, string name, long fallback)
        {
            return long.TryParse(GetString(json, name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        public static double GetDouble(string json, string name, double fallback)
        {
            return double.TryParse(GetString(json, name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        public static bool GetBool(string json, string name, bool fallback)
        {
            var text = GetString(json, name, "");
            if (bool.TryParse(text, out var parsed)) return parsed;
            // bool.TryParse has already handled true and false in any case. Beyond that, "1" gives
            // true, "0" gives false, and anything else, including a missing key (""), gives the
            // fallback.
            return text == "1" || (text != "0" && fallback);
        }

        /// <summary>
        /// Every lookup parses the whole text again.
        /// </summary>
        private static object Find(string json, string name)
        {
            try
            {
                return Find(Parse(json), name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A key directly in this object wins over any nested one. Otherwise each member value is
        /// searched in dictionary order and the first non-null hit is returned. A key that is
        /// present with a null value yields null for its object, so the parent goes on with its
        /// other members.
        /// </summary>
        private static object Find(object node, string name)
        {
            if (node is Dictionary<string, object> map)
            {
                if (map.TryGetValue(name, out var direct)) return direct;
                return map.Values.Select(v => Find(v, name)).FirstOrDefault(v => v != null);
            }
            // Scalars end the search with null.
            return node is List<object> list ? list.Select(v => Find(v, name)).FirstOrDefault(v => v != null) : null;
        }

        /// <summary>
        /// Sets each writable property whose key is present; a null never replaces a string, and a
        /// value of the wrong kind throws, which the callers treat as a corrupt file.
        /// </summary>
        private static T Fill<T>(T target, Dictionary<string, object> values)
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                if (!values.TryGetValue(property.Name, out var value) || value == null) continue;
                // Nullable properties convert to their underlying type. Numbers arrive as double
                // and go through Convert.ChangeType, so 3.0 becomes 3 for an int property.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object converted;
                // A number or bool in a string property becomes its invariant text.
                if (type == typeof(string)) converted = Text(value);
                else if (type == typeof(List<string>)) converted = ((List<object>)value).Select(Text).ToList();
                else if (type == typeof(bool)) converted = (bool)value;
                else if (type == typeof(DateTime)) converted = DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                else converted = Convert.ChangeType((double)value, type, CultureInfo.InvariantCulture);
                // A failing conversion stops the loop, leaving the properties set so far on the
                // target.
                property.SetValue(target, converted);
            }
            return target;
        }

        private static string Text(object value)
        {
            // The round-trip pattern lets Fill's RoundtripKind parse restore both the value and
            // its kind.
            if (value is DateTime d) return d.ToString("o", CultureInfo.InvariantCulture);
            // Invariant formatting writes 1.5 with a dot whatever the regional setting.
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Write(object value, bool indented)
        {
            var sb = new StringBuilder();
            // A depth of -1 marks compact output.
            Write(sb, value, indented ? 0 : -1);
            return sb.ToString();
        }

        /// <summary>
        /// A negative depth writes everything on one line; otherwise each member gets its own
        /// indented line.
        /// </summary>
        private static void Write(StringBuilder sb, object value, int depth)
        {
            // Returns a newline plus two spaces per level (level 2 indents four spaces), or
            // nothing when compact.
            string Break(int d) => depth < 0 ? "" : Environment.NewLine + new string(' ', 2 * d);
            if (value == null) sb.Append("null");
            else if (value is bool b) sb.Append(b ? "true" : "false");
            else if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal || value is uint || value is ulong) sb.Append(Text(value));
            else if (value is IDictionary map)
            {
                // Tested before the general IEnumerable case because a dictionary is also
                // enumerable and would otherwise come out as an array.
                sb.Append('{');
                int i = 0;
                foreach (DictionaryEntry pair in map)
                {
                    // Every member but the first is preceded by a comma. Keys pass through
                    // Convert.ToString and Escape. The colon is followed by a space even in
                    // compact mode, giving {"a": 1}.
                    sb.Append(i++ > 0 ? "," : "").Append(Break(depth + 1)).Append('"').Append(Escape(Convert.ToString(pair.Key, CultureInfo.InvariantCulture))).Append("\": ");
                    // A negative depth stays negative through nesting, so compact output stays on
                    // one line at every level.
                    Write(sb, pair.Value, depth < 0 ? depth : depth + 1);
                }
                // An empty object closes at once as {} with no line break.
                sb.Append(i > 0 ? Break(depth) : "").Append('}');
            }
            else if (value is IEnumerable items && !(value is string))
            {
                // Strings are enumerable too; the test above excludes them so they reach the
                // quoted case.
                sb.Append('[');
                int i = 0;
                foreach (var item in items)
                {
                    sb.Append(i++ > 0 ? "," : "").Append(Break(depth + 1));
                    Write(sb, item, depth < 0 ? depth : depth + 1);
                }
                // An empty sequence is written as [].
                sb.Append(i > 0 ? Break(depth) : "").Append(']');
            }
            else sb.Append('"').Append(Escape(Text(value))).Append('"');
        }

        private static string Escape(string value)
        {
            var sb = new StringBuilder();
            // Null is escaped as an empty string.
            foreach (char ch in value ?? "")
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses one JSON value that must fill the whole text: objects become
        /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers doubles.
        /// </summary>
        public static object Parse(string json)
        {
            int pos = 0;
            var value = ParseValue(json, ref pos);
            SkipSpace(json, ref pos);
            // For "{} x" the object ends at position 2, the space is skipped, and the exception
            // reports position 3.
            if (pos != json.Length) throw new FormatException("Unexpected text after JSON value at " + pos);
            return value;
        }

        private static object ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new FormatException("Unexpected end of JSON");
            char ch = s[pos];
            if (ch == '{')
            {
                var map = new Dictionary<string, object>();
                pos++;
                SkipSpace(s, ref pos);
                // An empty object returns early; otherwise a quoted key must follow.
                if (pos < s.Length && s[pos] == '}') { pos++; return map; }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    var key = ParseString(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    // A repeated key keeps its last value.
                    map[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return map;
                }
            }
            if (ch == '[')
            {
                var list = new List<object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return list; }
                while (true)
                {
                    list.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return list;
                }
            }
            if (ch == '"') return ParseString(s, ref pos);
            foreach (var literal in new[] { "true", "false", "null" })
            {
                // Literals are matched as exact lowercase ordinal prefixes at the current
                // position.
                if (string.CompareOrdinal(s, pos, literal, 0, literal.Length) == 0)
                {
                    pos += literal.Length;
                    return literal == "null" ? null : (object)(literal == "true");
                }
            }
            // Anything else is read as a number from the allowed characters. A token that starts
            // with none of them leaves an empty substring, and double.Parse throws.
            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
            return double.Parse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (pos >= s.Length) throw new FormatException("Unterminated JSON string");
                char ch = s[pos++];
                if (ch == '"') return sb.ToString();
                if (ch != '\\') { sb.Append(ch); continue; }
                // Escapes other than those listed, such as \" \\ and \/, append the escaped
                // character itself.
                char esc = s[pos++];
                switch (esc)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Reads exactly four hex digits into one UTF-16 unit. A surrogate pair arrives
                    // as two escapes and is rebuilt as they are appended in turn.
                    case 'u': sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); pos += 4; break;
                    default: sb.Append(esc); break;
                }
            }
        }

        private static void Expect(string s, ref int pos, char expected)
        {
            // Throws with the position when the text ends or holds another character.
            if (pos >= s.Length || s[pos] != expected) throw new FormatException("Expected '" + expected + "' at " + pos);
            pos++;
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more characters than the four JSON whitespace characters.
        /// </summary>
        private static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }
    }
}
