using System.Text;
using System.Text.RegularExpressions;

namespace Emulated.HW.Common.Display.Terminals
{
    /// <summary>
    /// A termcap entry: "names:cap:cap:..." where a capability is a flag ("am"), a number
    /// ("li#24") or a string ("cl=\E[H\E[J", with \E for ESC and ^X for control characters).
    /// </summary>
    public class Termcap
    {
        private readonly Dictionary<string, string> capabilities = new Dictionary<string, string>();

        /// <summary>
        /// Loads an entry; later entries add to or replace earlier capabilities.
        /// </summary>
        public void LoadTermcapDefinition(string termcapEntry)
        {
            // Lines continue with a backslash at their end.
            string entry = Regex.Replace(termcapEntry, @"\\\s*\n\s*", "");
            string[] fields = entry.Trim().Split(':');
            for (int i = 1; i < fields.Length; i++)
            {
                string field = fields[i].Trim();
                if (field.Length == 0)
                    continue;
                int eq = field.IndexOf('=');
                int hash = field.IndexOf('#');
                if (eq > 0 && (hash < 0 || eq < hash))
                    capabilities[field.Substring(0, eq)] = Decode(field.Substring(eq + 1));
                else if (hash > 0)
                    capabilities[field.Substring(0, hash)] = field.Substring(hash + 1);
                else
                    capabilities[field] = "true";
            }
        }

        /// <summary>
        /// The capability's value (a number as text, a decoded string, or "true" for a flag), or ""
        /// when the entry does not have it.
        /// </summary>
        public string GetCapability(string name)
        {
            return capabilities.TryGetValue(name, out string value) ? value : "";
        }

        /// <summary>
        /// What the terminal sends for a key: the termcap's sequence for the arrows, Home,
        /// Backspace and the function keys, otherwise the key's character.
        /// </summary>
        public string MapKeyToAnsi(ConsoleKeyInfo keyInfo)
        {
            string cap = keyInfo.Key switch
            {
                ConsoleKey.UpArrow => "ku",
                ConsoleKey.DownArrow => "kd",
                ConsoleKey.LeftArrow => "kl",
                ConsoleKey.RightArrow => "kr",
                ConsoleKey.Home => "kh",
                ConsoleKey.Backspace => "kb",
                >= ConsoleKey.F1 and <= ConsoleKey.F9 => "k" + (keyInfo.Key - ConsoleKey.F1 + 1),
                ConsoleKey.F10 => "k0",
                _ => null,
            };
            string sequence = cap == null ? "" : GetCapability(cap);
            return sequence.Length > 0 ? sequence : keyInfo.KeyChar == '\0' ? "" : keyInfo.KeyChar.ToString();
        }

        private static string Decode(string value)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '^' && i + 1 < value.Length)
                {
                    sb.Append((char)(value[++i] & 0x1F));
                }
                else if (c == '\\' && i + 1 < value.Length)
                {
                    char n = value[++i];
                    if (n >= '0' && n <= '7')
                    {
                        int v = 0;
                        for (int d = 0; d < 3 && i < value.Length && value[i] >= '0' && value[i] <= '7'; d++, i++)
                            v = v * 8 + (value[i] - '0');
                        i--;
                        sb.Append((char)v);
                    }
                    else
                    {
                        sb.Append(n switch { 'E' or 'e' => '\x1B', 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => n });
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
