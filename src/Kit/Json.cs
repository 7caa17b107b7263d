using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>A JSON object; members are written in the order they were added.</summary>
    internal sealed class JsonObject : Dictionary<string, object>
    {
    }

    /// <summary>
    /// Parses to JsonObject, List&lt;object&gt;, string, double, bool or null; throws on bad text.
    /// </summary>
    internal static class Json
    {
        private const int MaxDepth = 64;

        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i, 0);
            Space(text, ref i);
            if (i != text.Length) throw Bad(i);
            return v;
        }

        public static string Str(object o, string key) { return Member(o, key) as string; }

        public static double? Num(object o, string key)
        {
            object v = Member(o, key);
            return v is double ? (double?)(double)v : null;
        }

        public static bool Bool(object o, string key)
        {
            object v = Member(o, key);
            return v is bool && (bool)v;
        }

        public static List<object> Arr(object o, string key) { return Member(o, key) as List<object> ?? new List<object>(); }

        private static object Member(object o, string key)
        {
            JsonObject obj = o as JsonObject;
            object v;
            return obj != null && obj.TryGetValue(key, out v) ? v : null;
        }

        private static FormatException Bad(int at) { return new FormatException("Bad JSON at " + at.ToString(CultureInfo.InvariantCulture)); }

        private static void Space(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        private static object Value(string s, ref int i, int depth)
        {
            if (depth > MaxDepth) throw Bad(i);
            Space(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                JsonObject obj = new JsonObject();
                i++; Space(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                while (true)
                {
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string key = Text(s, ref i);
                    Space(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i);
                    i++;
                    obj[key] = Value(s, ref i, depth + 1);
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return obj; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                i++; Space(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(Value(s, ref i, depth + 1));
                    Space(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    throw Bad(i);
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;

            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double d;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                || double.IsInfinity(d))
                throw Bad(start);
            return d;
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        private static string Text(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Bad(i);
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Bad(i - 1);
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Bad(i);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(i - 1);
                }
            }
        }

        public static string Serialize(object value, bool indented)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value, indented, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v, bool indented, int level)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            JsonObject obj = v as JsonObject;
            if (obj != null)
            {
                List<KeyValuePair<string, object>> members = obj.ToList();
                Open(sb, '{', members.Count, indented, level, k =>
                {
                    Quote(sb, members[k].Key);
                    sb.Append(indented ? ": " : ":");
                    Write(sb, members[k].Value, indented, level + 1);
                }, '}');
                return;
            }
            IEnumerable seq = v as IEnumerable;
            if (seq != null)
            {
                List<object> items = seq.Cast<object>().ToList();
                Open(sb, '[', items.Count, indented, level, k => Write(sb, items[k], indented, level + 1), ']');
                return;
            }
            double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
        }

        private static void Open(StringBuilder sb, char open, int count, bool indented, int level, Action<int> item, char close)
        {
            sb.Append(open);
            for (int k = 0; k < count; k++)
            {
                if (k > 0) sb.Append(',');
                if (indented) sb.Append('\n').Append(' ', (level + 1) * 2);
                item(k);
            }
            if (indented && count > 0) sb.Append('\n').Append(' ', level * 2);
            sb.Append(close);
        }

        private static void Quote(StringBuilder sb, string s)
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
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
