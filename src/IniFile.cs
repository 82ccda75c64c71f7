using System;
using System.Collections.Generic;
using System.IO;

namespace OTPTool
{
    /// <summary>
    /// A plain INI file named after the program, beside its executable, holding its keys in one
    /// section. Managed file code only, so it works under Mono as on Windows.
    /// </summary>
    class IniFile
    {
        private const string SECTION = "OTPTool";

        private string path;

        public IniFile()
        {
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SECTION + ".ini");
        }

        /// <summary>
        /// An unset key reads as an empty string.
        /// </summary>
        public string Read(string key)
        {
            string value;
            if (ReadAll().TryGetValue(key, out value))
            {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Rewrites the file with the key set and the other keys kept.
        /// </summary>
        public void Write(string key, string value)
        {
            Dictionary<string, string> values = ReadAll();
            values[key] = value;

            List<string> lines = new List<string>();
            lines.Add("[" + SECTION + "]");
            foreach (KeyValuePair<string, string> pair in values)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }
            File.WriteAllLines(path, lines);
        }

        private Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int pos = line.IndexOf('=');
                    if (pos > 0)
                    {
                        values[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                    }
                }
            }
            return values;
        }
    }
}
