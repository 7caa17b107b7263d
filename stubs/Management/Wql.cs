// Stand-in for System.Management used off Windows (answers from the WMI_STANDIN_FILE text file).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Management
{
    /// <summary>
    /// Answers "SELECT names|* FROM Class [WHERE Prop='v' AND Prop=v ...]" from the rows of the
    /// file that WMI_STANDIN_FILE names, read again at every query. A row is a line
    /// "namespace | Class | Prop=value | Prop=value ..."; blank lines and lines starting with #
    /// are skipped. Names and values compare case-insensitively, as in WQL.
    /// </summary>
    internal static class Wql
    {
        private const string Sep = " | ";

        public static List<ManagementBaseObject> Run(string ns, string wql)
        {
            List<string> select;
            string cls;
            List<KeyValuePair<string, string>> where;
            Parse(wql, out select, out cls, out where);

            var found = new List<ManagementBaseObject>();
            foreach (string line in Lines())
            {
                string t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                string[] f = t.Split(new[] { Sep }, StringSplitOptions.None);
                // A namespace or class with no rows simply yields no objects, whereas real WMI
                // reports an unknown namespace or class as a ManagementException.
                if (f.Length < 2 || !Same(f[0].Trim(), ns) || !Same(f[1].Trim(), cls)) continue;

                var props = new List<KeyValuePair<string, string>>();
                for (int i = 2; i < f.Length; i++)
                {
                    int eq = f[i].IndexOf('=');
                    // Every value stays a string, whereas WMI hands back typed values such as
                    // integers and booleans.
                    if (eq > 0) props.Add(new KeyValuePair<string, string>(f[i].Substring(0, eq).Trim(), f[i].Substring(eq + 1).Trim()));
                }
                bool match = true;
                // Conditions can only test equality joined by AND. The OR, LIKE and comparison
                // forms that real WQL accepts make Parse throw here.
                foreach (var c in where)
                {
                    string v = Find(props, c.Key);
                    if (v == null || !Same(v, c.Value)) { match = false; break; }
                }
                if (!match) continue;

                var data = new PropertyDataCollection();
                if (select == null)
                    foreach (var p in props) data.Add(p.Key, p.Value);
                else
                    foreach (string name in select) data.Add(name, Find(props, name));
                found.Add(new ManagementBaseObject(data));
            }
            return found;
        }

        private static string[] Lines()
        {
            string path = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
            if (string.IsNullOrEmpty(path)) return new string[0];
            try { return File.ReadAllLines(path); }
            catch (IOException) { return new string[0]; }    // no file: no rows
        }

        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        private static string Find(List<KeyValuePair<string, string>> props, string name)
        {
            foreach (var p in props) if (Same(p.Key, name)) return p.Value;
            return null;
        }

        private static void Parse(string wql, out List<string> select, out string cls, out List<KeyValuePair<string, string>> where)
        {
            List<Token> t = Tokens(wql);
            int i = 0;
            Func<string, bool> word = w => i < t.Count && !t[i].Quoted && Same(t[i].Text, w);
            Func<string> name = () =>
            {
                if (i >= t.Count || t[i].Quoted || "*,=".Contains(t[i].Text)) throw Bad(wql);
                return t[i++].Text;
            };

            if (!word("SELECT")) throw Bad(wql);
            i++;
            select = null;
            if (word("*")) i++;
            else
            {
                select = new List<string> { name() };
                while (word(",")) { i++; select.Add(name()); }
            }
            if (!word("FROM")) throw Bad(wql);
            i++;
            cls = name();

            where = new List<KeyValuePair<string, string>>();
            if (i == t.Count) return;
            if (!word("WHERE")) throw Bad(wql);
            do
            {
                i++;
                string prop = name();
                if (!word("=") || ++i >= t.Count) throw Bad(wql);
                where.Add(new KeyValuePair<string, string>(prop, t[i++].Text));
            }
            while (word("AND"));
            if (i != t.Count) throw Bad(wql);
        }

        private static ManagementException Bad(string wql) { return new ManagementException("Invalid query: " + wql); }

        private struct Token
        {
            public string Text;
            public bool Quoted;
        }

        private static List<Token> Tokens(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == ',' || c == '=' || c == '*') { list.Add(new Token { Text = c.ToString() }); i++; continue; }
                var b = new StringBuilder();
                if (c == '\'' || c == '"')
                {
                    // Inside quotes a backslash takes the next character as it is: \\ and \'.
                    for (i++; i < s.Length && s[i] != c; i++)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        b.Append(s[i]);
                    }
                    if (i >= s.Length) throw Bad(s);
                    i++;
                    list.Add(new Token { Text = b.ToString(), Quoted = true });
                    continue;
                }
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && ",=*'\"".IndexOf(s[i]) < 0) b.Append(s[i++]);
                list.Add(new Token { Text = b.ToString() });
            }
            return list;
        }
    }
}
