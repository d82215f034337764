// Stand-in for the CAO engine's option string parser (ORiN2.CAO.Provider.Utility).
using System;
using System.Collections.Generic;

namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>
    /// Parses a CAO option string such as "MyIP=127.0.0.1,Timeout=500": comma separated
    /// key=value pairs, keys without regard to case, keys and values trimmed.
    /// </summary>
    public class OptionStringParser
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionStringParser(string option)
        {
            foreach (var item in (option ?? string.Empty).Split(','))
            {
                int pos = item.IndexOf('=');
                string key = (pos < 0 ? item : item.Substring(0, pos)).Trim();
                if (key.Length > 0)
                {
                    _options[key] = pos < 0 ? string.Empty : item.Substring(pos + 1).Trim();
                }
            }
        }

        public bool ContainsKey(string key)
        {
            return _options.ContainsKey(key);
        }

        public string this[string key]
        {
            get { return _options[key]; }
        }
    }
}
