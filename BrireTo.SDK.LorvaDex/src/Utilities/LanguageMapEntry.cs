/*
 * Loads string tables into Translations from files that pair IDS_ or HIDS_ identifiers with quoted
 * text. The file is read as UTF-8 and, if no IDS_ appears, read again as ASCII. Each match sets or
 * overwrites its key, so later definitions win across files. Longest records the length of the
 * longest key, and ParseLocalFile sends .h and .help files to the same parser and ignores any
 * other extension.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Utilities

{
    public class LanguageMapEntry
    {
        /// <summary>
        /// Must be assigned before parsing, because the parser adds to this dictionary and never
        /// creates it.
        /// </summary>
        public Dictionary<string, string> Translations { get; set; }
        public Dictionary<string, IDataStore> Files { get; set; }
        public int Longest { get; set; }

        /// <summary>
        /// Captures an identifier starting with IDS_ or HIDS_, then a comma and a double-quoted
        /// string with no embedded quotes. Example: IDS_OK, "OK" gives key IDS_OK and value OK.
        /// </summary>
        private static readonly Regex s_idsDefinition = new Regex(@"(H?IDS_\w+)\s*,\s*""([^""]+)""", RegexOptions.Compiled);

        public void ParseStdStringsFile(IDataStore file)
        {
            string text = null;
            using (var stream = file.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
            using (var sr = new System.IO.StreamReader(stream, Encoding.UTF8))
            {
                text = sr.ReadToEnd();
                if (!text.Contains("IDS_"))
                {
                    text = null;
                }
            }

            if (null == text)
            {
                using (var stream = file.GetStream(System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var sr = new System.IO.StreamReader(stream, Encoding.ASCII))
                {
                    text = sr.ReadToEnd();
                    if (!text.Contains("IDS_"))
                    {
                        text = null;
                    }
                }
            }

            if (text is not null)
            {
                var matches = s_idsDefinition.Matches(text);
                for (var i = 0; i < matches.Count; i++)
                {
                    var m = matches[i];

                    if (m.Groups.Count > 2)
                    {
                        string key = m.Groups[1].Value;
                        string val = m.Groups[2].Value;
                        // Removes the two-character backslash-n escape sequence, not actual
                        // newline characters.
                        val = val.Replace("\\n", "");
                        if (!Translations.ContainsKey(key))
                        {
                            Translations.Add(key, val);
                        }
                        else
                        {
                            Translations[key] = val;
                        }
                    }
                    else
                    {
                        Console.Write(m.Value ?? "");
                    }
                }
            }
            // Length of the longest key, 0 when there are none, measured over all keys, including
            // those loaded from earlier files.
            Longest = Translations.Keys.Select(k => k.Length).OrderBy(l => l).LastOrDefault();
        }

        public void ParseHelpStringsFile(IDataStore file) => ParseStdStringsFile(file);

        public void ParseLocalFile(IDataStore file)
        {
            // The extension is lowercased first, so .H and .HELP also match.
            string extension = System.IO.Path.GetExtension(file.FullPath).ToLower();
            switch (extension)
            {
                case ".h":
                    ParseStdStringsFile(file);
                    break;
                case ".help":
                    ParseHelpStringsFile(file);
                    break;
                default:
                    break;
            }
        }
    }
}
