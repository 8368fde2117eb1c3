using BrireTo.SDK.LDConnectionStd.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// A class for doing IRIMS ID string translations.
    /// </summary>
    /// <example>
    /// IDS_EDIT,"Edit" resolves to Bearbeiten in German.
    /// </example>
    public static class Localizer
    {
        /// <summary>
        /// Captures identifier and quoted text from a line like IDS_EDIT,"Edit". The quoted text
        /// must be non-empty and contain no quote character.
        /// </summary>
        private static readonly Regex IDSDefinition = new Regex(@"(H?IDS_\w+)\s*,\s*""([^""]+)""", RegexOptions.Compiled);

        private static readonly Regex IDSUsage = new Regex(@"\bH?IDS_\w+\b", RegexOptions.Compiled);

        private static bool _initializing = false;
        private static bool _initialized = false;
        private static object _mutex = new object();

        private static Dictionary<string, LanguageMapEntry> _languageMap = new Dictionary<string, LanguageMapEntry>();

        private static string _localeFolder;

        private static void UpdateIfNeeded()
        {
            // A file named Strings_de-DE.h gives the language key de-DE. Every file in the folder
            // is registered, and only the extension decides whether it is parsed.
            foreach (var lang in Directory.GetFiles(_localeFolder).Select(file => (file, Path.GetFileNameWithoutExtension(file).Replace("Strings_", ""), File.GetLastWriteTime(file))))
            {
                ParseLocalFile(lang.file, lang.Item2, lang.Item3);
            }
        }

        private static void ParseLocalFile(string file, string lang, DateTime modDate)
        {
            LanguageMapEntry poLookupTrans;
            // Parses when the language or file is new, or when the stored time is not later than
            // the file's write time. The stored time is DateTime.Now when the file is first seen,
            // not its write time.
            if (!_languageMap.TryGetValue(lang, out poLookupTrans) || !(poLookupTrans.Files.TryGetValue(file, out DateTime dtModDate) && dtModDate > modDate))
            {
                if (poLookupTrans == null)
                {
                    var transLookup = new Dictionary<string, string>();
                    poLookupTrans = new LanguageMapEntry
                    {
                        Translations = transLookup,
                        Files = new Dictionary<string, DateTime>() { { file, DateTime.Now } }
                    };
                    _languageMap.Add(lang, poLookupTrans);
                }
                else if (!poLookupTrans.Files.ContainsKey(file))
                {
                    poLookupTrans.Files.Add(file, DateTime.Now);
                }

                if (poLookupTrans != null)
                {
                    // Files other than .h and .help are registered in Files but never parsed.
                    switch (Path.GetExtension(file).ToLower())
                    {
                        case ".h":
                            ParseStdStringsFile(file, poLookupTrans);
                            break;
                        case ".help":
                            ParseHelpStringsFile(file, poLookupTrans);
                            break;

                    }
                }
            }
        }

        private static void ParseStdStringsFile(string file, LanguageMapEntry entry)
        {
            // Files are read as UTF-16.
            var content = File.ReadAllText(file, Encoding.Unicode);

            foreach (Match defn in IDSDefinition.Matches(content))
            {
                if (defn.Groups.Count > 2)
                {
                    string key = defn.Groups[1].Value;
                    string value = defn.Groups[2].Value;
                    // Removes the two-character sequence backslash-n, not a real newline.
                    value = value.Replace(@"\n", "");
                    // A later definition of the same key wins, including across files of one
                    // language.
                    if (!entry.Translations.ContainsKey(key))
                    {
                        entry.Translations.Add(key, value);
                    }
                    else
                    {
                        entry.Translations[key] = value;
                    }
                }
                else
                {
                    Console.Write(defn.Value);
                }
            }

            // Longest is the longest key length, or 0 when there are no keys. The writer uses it
            // to decide how much trailing text to hold.
            entry.Longest = entry.Translations.Keys.Select(k => k.Length).OrderBy(l => l).LastOrDefault();
        }

        private static void ParseHelpStringsFile(string file, LanguageMapEntry entry)
        {
            ParseStdStringsFile(file, entry);
        }

        /// <summary>
        /// Initializer for the <see cref="Localizer"/> class.
        /// </summary>
        /// <param name="localeFolder">Location of the .h or .help files.</param>
        public static void Initialize(string localeFolder)
        {
            // Ensure that we only parse once per instantiation
            lock (_mutex)
            {
                // A concurrent or repeated call returns at once, even while parsing is still
                // running, and a different folder passed later is ignored.
                if (_initializing || _initialized) return;
                _initializing = true;
            }

            _localeFolder = localeFolder;
            UpdateIfNeeded();

            lock (_mutex)
            {
                _initializing = false;
                _initialized = true;
            }
        }

        /// <summary>
        /// Localize a source stream.
        /// </summary>
        /// <param name="source"><see cref="Stream"/> to examine for IDS strings</param>
        /// <param name="lang">ISO language code</param>
        /// <returns><see cref="MemoryStream"/> containing the source stream with replaced strings</returns>
        /// <remarks>.help files should be UTF-8 regular, UTF-16 otherwise</remarks>
        public static MemoryStream Localize(Stream source, string lang)
        {
            // An unknown language falls back to en-US. en-US must have been loaded, or the
            // dictionary lookups throw.
            if (!_languageMap.ContainsKey(lang))
            {
                lang = "en-US";
            }

            // ensure target language has been loaded
            foreach (var file in _languageMap[lang].Files)
            {
                ParseLocalFile(file.Key, lang, File.GetLastWriteTime(file.Key));
            }
            // wrap the stream so we can search it
            var input = new StreamReader(source);
            var ms = new MemoryStream();
            var writer = new LocalizingStreamWriter(ms, _languageMap[lang].Translations, _languageMap["en-US"].Translations, _languageMap["en-US"].Longest);
            // ReadToEnd consumes from the current position, so this loop normally runs once.
            while (source.Position < source.Length)
            {
                var content = input.ReadToEnd();
                writer.Write(content);
            }

            writer.Flush();
            // The returned stream is positioned at its end. Callers must rewind it before reading.
            return ms;
        }

        /// <summary>
        /// Localize a string.
        /// </summary>
        /// <param name="content">string to examine for IDS strings</param>
        /// <param name="lang">ISO language code</param>
        /// <returns><see cref="MemoryStream"/> containing the source string with replaced strings</returns>
        /// <remarks>.help files should be UTF-8 regular, UTF-16 otherwise</remarks>
        public static MemoryStream Localize(string content, string lang)
        {
            // Same fallback and reload rules as the Stream overload.
            if (!_languageMap.ContainsKey(lang))
            {
                lang = "en-US";
            }

            foreach (var file in _languageMap[lang].Files)
            {
                ParseLocalFile(file.Key, lang, File.GetLastWriteTime(file.Key));
            }
            // wrap the stream so we can search it
            var ms = new MemoryStream();
            var writer = new LocalizingStreamWriter(ms, _languageMap[lang].Translations, _languageMap["en-US"].Translations, _languageMap["en-US"].Longest);
            writer.Write(content);
            writer.Flush();
            return ms;
        }
    }
}
