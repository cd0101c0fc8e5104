using System;
using System.Collections.Generic;
using System.IO;

namespace Maintenance
{
    /// <summary>
    /// Plain "[SECTION]" / "Key=Value" text file; created on the first Write
    /// </summary>
    public class IniFile
    {
        readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int i = FindKey(lines, section, key);
            return i < 0 ? defaultValue : lines[i].Substring(lines[i].IndexOf('=') + 1);
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ReadString(section, key, null), out value) ? value : defaultValue;
        }

        public void Write(string section, string key, bool value)
        {
            Write(section, key, value.ToString());
        }

        public void Write(string section, string key, string value)
        {
            List<string> lines = ReadLines();
            int i = FindKey(lines, section, key);
            if (i >= 0)
            {
                lines[i] = key + "=" + value;
            }
            else
            {
                int s = lines.FindIndex(l => IsSection(l, section));
                if (s < 0)
                {
                    lines.Add("[" + section + "]");
                    s = lines.Count - 1;
                }
                lines.Insert(s + 1, key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        static bool IsSection(string line, string section)
        {
            return line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }

        // Index of the key's line inside its section, or -1
        static int FindKey(List<string> lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                    inSection = IsSection(line, section);
                else if (inSection && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
