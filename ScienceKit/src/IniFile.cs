/*
 * Parses an INI file into a case-insensitive dictionary on the first read, keyed by
 * "[Section]Key". Writes go through the Windows WritePrivateProfileString call and then drop the
 * dictionary, so the next read parses the file again. A file may name a parent under
 * NestedIniFile/ParentFilename. Any key missing here is looked up in that parent, whose own parent
 * is searched in turn. The typed readers use invariant formatting, and the integer readers accept
 * a 0x hex prefix.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace ScienceKit
{
    public class IniFile
    {
        private string filename;
        /// <summary>
        /// Null until the first read and again after each write; LoadFile refills it.
        /// </summary>
        private Dictionary<string, string> ini;
        /// <summary>
        /// Recreated on every load, and loads its own file only on its first read.
        /// </summary>
        private IniFile parentFile;

        public IniFile(string Filename)
        {
            filename = Filename;
        }

        // Import the external functions:
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);

        public string Filename { get { return filename; } }

        // doesn't throw if file doesn't exist. But not thread safe.
        private void LoadFile()
        {
            ini = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            if (!File.Exists(filename)) return;
            // Keys before any header are stored under "[]", so they are read with an empty
            // Section.
            string section = "[]";
            foreach (string line in File.ReadAllLines(filename))
            {
                string s = line;
                // A ';' anywhere starts a comment, including inside a value.
                int pos = s.IndexOf(';');
                if (pos >= 0) s = s.Substring(0, pos);
                s = s.Trim();
                if (s != "")
                {
                    if (s[0] == '[' && s[s.Length - 1] == ']')
                    {
                        section = s;
                    }
                    else if ((pos = s.IndexOf('=')) >= 0)
                    {
                        // A key with nothing after '=' is stored as an empty string.
                        if (pos == s.Length - 1)
                        {
                            string emptyName = section + s.Substring(0, pos).TrimEnd();
                            if (!ini.ContainsKey(emptyName)) ini.Add(emptyName, "");
                        }
                        else
                        {
                            string name = section + s.Substring(0, pos).TrimEnd();
                            if (!ini.ContainsKey(name)) ini.Add(name, s.Substring(pos + 1).Trim());// only first option wins
                        }
                    }
                }
            }
            // Nested Ini Files
            string newFilename = ReadString("NestedIniFile", "ParentFilename", "");
            if (newFilename != "")
            {
                // The parent name is resolved against this file's directory; by Path.Combine, an
                // absolute name is used as is.
                parentFile = new IniFile(Path.Combine(Path.GetDirectoryName(filename), newFilename));
            }
            else parentFile = null;
        }

        public string ReadString(string Section, string Key, string Default)
        {
            if (ini == null) LoadFile();
            string s;
            // For example, Section "Display" and Key "Width" look up "[Display]Width", ignoring
            // case. Only when the key is missing here is the parent consulted, and Default is
            // returned when neither file has it.
            string name = "[" + Section + "]" + Key;
            if (ini.TryGetValue(name, out s)) return s;
            if (parentFile != null) return parentFile.ReadString(Section, Key, Default);
            return Default;
        }

        public int ReadInt(string Section, string Key, int Default)
        {
            string value = ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture));
            // Only a lowercase "0x" prefix selects hex, so "0x1F" gives 31. Anything else goes
            // through int.Parse.
            if (value.StartsWith("0x")) return Convert.ToInt32(value, 16);
            return int.Parse(value);
        }

        public uint ReadUInt(string Section, string Key, uint Default)
        {
            string value = ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture));
            if (value.StartsWith("0x")) return Convert.ToUInt32(value, 16);
            return uint.Parse(value);
        }

        public float ReadFloat(string Section, string Key, float Default)
        {
            // Invariant parsing reads "1.5" the same way under any system locale.
            return float.Parse(ReadString(Section, Key, Default.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        }

        // replaces value if already existing
        public void WriteString(string Section, string Key, string Value)
        {
            // The write goes to this file only, never to a parent file.
            if (!WritePrivateProfileString(Section, Key, Value, filename))
                throw new Exception("Cannot write ini file.");
            // Dropping the cache makes the next read reparse the file with the new value.
            ini = null;
        }

        public void WriteInt(string Section, string Key, int Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteUInt(string Section, string Key, uint Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        public void WriteFloat(string Section, string Key, float Value)
        {
            WriteString(Section, Key, Value.ToString(CultureInfo.InvariantCulture));
        }

        public string[] GetKeysInSection(string Section)
        {
            if (ini == null) LoadFile();
            List<string> result = new List<string>();
            string name = "[" + Section + "]";
            foreach (string key in ini.Keys)
            {
                // The closing bracket in the prefix keeps Section "A" from matching keys under
                // "[AB]". Local keys come first, then parent keys not already present.
                if (key.StartsWith(name, StringComparison.InvariantCultureIgnoreCase)) result.Add(key.Substring(name.Length));
            }
            if (parentFile != null)
            {
                foreach (string key in parentFile.GetKeysInSection(Section))
                {
                    if (!result.Contains(key)) result.Add(key);
                }
            }
            return result.ToArray();
        }
    }
}
