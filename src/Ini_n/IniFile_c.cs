using System;
using System.Collections.Generic;
using System.IO;

namespace Ini_n
{
    /// <summary>
    /// Reads and writes the keys of an INI file in managed code, as the Windows profile functions
    /// do: section and key names ignore case, values are trimmed, and a missing key reads as "".
    /// </summary>
    public class IniFile_c
    {
        public string path;

        public IniFile_c(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// Replaces the key's value, or adds the key after the last line of its section, or adds
        /// the section at the end of the file.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> righe = leggiRighe();
            int fineSezione;
            int riga = cercaChiave(righe, section, key, out fineSezione);
            if (riga >= 0)
                righe[riga] = key + "=" + value;
            else if (fineSezione >= 0)
                righe.Insert(fineSezione, key + "=" + value);
            else
            {
                righe.Add("[" + section + "]");
                righe.Add(key + "=" + value);
            }
            File.WriteAllLines(path, righe);
        }

        public string IniReadValue(string section, string key)
        {
            List<string> righe = leggiRighe();
            int fineSezione;
            int riga = cercaChiave(righe, section, key, out fineSezione);
            if (riga < 0)
                return "";
            return righe[riga].Substring(righe[riga].IndexOf('=') + 1).Trim();
        }

        private List<string> leggiRighe()
        {
            if (!File.Exists(path))
                return new List<string>();
            return new List<string>(File.ReadAllLines(path));
        }

        /// <summary>
        /// Returns the index of the key's line, or -1. fineSezione is the index after the last
        /// non-empty line of the section, or -1 when the section is missing.
        /// </summary>
        private int cercaChiave(List<string> righe, string section, string key, out int fineSezione)
        {
            fineSezione = -1;
            bool inSezione = false;
            for (int i = 0; i < righe.Count; i++)
            {
                string riga = righe[i].Trim();
                if (riga.StartsWith("["))
                {
                    inSezione = string.Equals(riga.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSezione)
                        fineSezione = i + 1;
                    continue;
                }
                if (!inSezione || riga.Length == 0)
                    continue;
                fineSezione = i + 1;
                int uguale = riga.IndexOf('=');
                if (uguale > 0 && string.Equals(riga.Substring(0, uguale).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
