using LDStrings = BrireTo.SDK.MimeMex;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	/// <summary>
	/// This class is responsible for loading localized string resources (ex. Strings_es-mx.txt) and providing them to callers.
	/// </summary>
	public class Localizer
	{
		private readonly IDataStoreProvider _dataStoreProvider;
		public Task Initialized { get; private set; }

		#region Singleton Members
		/// <summary>
		/// Returns a direct lookup entry for the specified language (en-us, zh-cn, etc).
		/// </summary>
		public LanguageMapEntry this[string lang] => _languageMap[lang];

		private Dictionary<string, LanguageMapEntry> _languageMap = new Dictionary<string, LanguageMapEntry>();
		#endregion

		#region Constructors
		/// <summary>
		/// Instantiates a new instance of the localizer class.
		/// </summary>
		public Localizer(IDataStoreProvider dataStoreProvider)
        {
			_dataStoreProvider = dataStoreProvider;
			var initTasks = new List<Task>();
			// Each locale store is loaded once at startup, then reloaded whenever Changed fires.
			// Initialized completes when all of the first loads have finished.
			foreach (var dataStore in _dataStoreProvider.Locales())
            {
                initTasks.Add(Local_Changed(dataStore));
				dataStore.Changed += Local_Changed;
				dataStore.StartMonitoring();
			}
			this.Initialized = Task.WhenAll(initTasks);
		}

        private async Task Local_Changed(IDataStore dataStore)
        {
			await Task.Yield();
			// The locale is whatever follows "Strings_" in the file name, so Strings_es-mx.txt
			// gives es-mx.
			var localeName = Path.GetFileNameWithoutExtension(dataStore.FullPath).Substring("Strings_".Length);
			this.ParseLocalFile(dataStore, localeName);
		}
		#endregion

		#region API Methods
		/// <summary>
		/// An unknown language falls back to en-us. Both lookups need an en-us entry to be loaded,
		/// or the indexer throws.
		/// </summary>
		public MemoryStream Localize(TextReader source, string lang)
        {
			lang = lang.ToLower();
			if (!_languageMap.ContainsKey(lang))
                lang = "en-us";

            MemoryStream mem = new MemoryStream();
            // The en-us Longest value limits how far past an "IDS_" the writer looks before it
            // writes text out.
            var writer = new LocalizingStreamWriter(mem, _languageMap[lang].Translations, _languageMap["en-us"].Translations, _languageMap["en-us"].Longest);
            // Copy content of source file into LocalizingStreamWriter so stream is localized
            var content = source.ReadToEnd();
            writer.Write(content);
            writer.Flush();
            return mem;
        }
        public MemoryStream Localize(string content, string lang)
        {
            using (StringReader reader = new StringReader(content))
                return this.Localize(reader, lang);
        }

        public MemoryStream Localize(Stream content, string lang)
        {
            MemoryStream ret = null;
            try
            {
                using (StreamReader reader = new StreamReader(content))
                    ret = this.Localize(reader, lang);
            }
            catch (Exception e)
            {
            }
            return ret;
        }

		public bool LocaleFileUpdatedAfter(string lang, DateTime dateTime)
        {
			var ret = false;
			if (_languageMap.TryGetValue(lang, out var le))
				ret = le.Files.Any(kvp => kvp.Value.LastWriteTime > dateTime);
			return ret;
		}
		#endregion

		#region Private / Protected Methods
		/// <summary>
		/// This method will attempt to parse a caller specified resource file containing UK English and a translation.
		/// 
		/// Format of file:
		/// <Text in UK English>|<Translation in current culture>
		/// 
		/// Example Input:
		/// "Colour"|"Colour"
		/// "Color hue"|"Color tono"
		/// "Colour temperature"|"Colour temperatura"
		/// </summary>
		/// <param name="file">Culture file, ex. SourceFolder/Strings_es-mx.txt</param>
		/// <param name="lang">Culture name, ex. es-mx</param>
		private void ParseLocalFile(IDataStore file, string lang)
		{
			// Changes for a locale run on worker threads, so access to the map is serialised here.
			// Files are keyed by lowercase full path, so loading the same file again does not add
			// a duplicate.
			lock (_languageMap)
			{
                lang = lang.ToLower();
                _languageMap.TryGetValue(lang, out var entry);
				if (entry == null)
				{
					entry = new LanguageMapEntry()
					{
						Translations = new Dictionary<string, string>(),
                        Files = new Dictionary<string, IDataStore>()
                        {
							{ file.FullPath.ToLower(), file}
                        }
					};
					_languageMap.Add(lang, entry);
				}
				else
				{
					if (!entry.Files.ContainsKey(file.FullPath.ToLower()))
						entry.Files.Add(file.FullPath.ToLower(), file);
				}
				entry.ParseLocalFile(file);
			}
		}
		#endregion
	}
    /// <summary>
    /// Buffers the text it is given and replaces IDS_, HIDS_ and GIDS_ tokens with their
    /// translations as it writes. Flush must be called, or the tail that is still buffered is lost.
    /// </summary>
    public class LocalizingStreamWriter : StreamWriter
    {
        private int _longest;
        private Dictionary<string, string> _lookup;
        private Dictionary<string, string> _fallback;
        private StringBuilder _sb = new StringBuilder();
        private static readonly Regex s_idsUsage = new Regex(@"\b(G|H)?IDS_\w+\b", RegexOptions.Compiled);

        public LocalizingStreamWriter(Stream stream, Dictionary<string, string> lookup, Dictionary<string, string> fallback, int longest)
            : base(stream)
        {
            _longest = longest;
            _lookup = lookup;
            _fallback = fallback;
        }
        public override void Write(string value)
        {
            // Append incoming Write data to string builder
            _sb.Append(value);
            // Holding text back lets a token that is split across Write calls still match as a
            // single word.
            value = _sb.ToString();

            // Check for string which may be candidate for localization
            int issIndex = value.LastIndexOf("IDS_");
            if (issIndex != -1)
            {
                // Index out to the longest localized string entry in the strings_xx-xx.txt file
                // When we find 'IDS_' there may be some remaining characters that are part of the previously 
                // written text which was is pain text not to be localized. Similarily there may be incomplete 
                // characters following 'IDS_' which could be confused with a string to be localized.
                issIndex += _longest;

                // This greatly improves performance / memory
                if (issIndex > value.Length)
                    issIndex = value.Length;
                // A token that runs to the end of the text may continue in the next Write, so it
                // is held whole.
                var open = Regex.Match(value, @"\w+\z", RegexOptions.RightToLeft);
                if (open.Success && open.Index < issIndex) issIndex = open.Index;

                string sub = value.Substring(0, issIndex);

                MatchCollection matches = s_idsUsage.Matches(sub);
                // Append this string 
                int runningIndex = 0;
                if (matches.Count > 0)
                {
                    // Replace all IDS_ strings with localization
                    foreach (Match match in matches)
                    {
                        string value2write = string.Empty;
                        // A GIDS_ token comes from the compiled resources. Any other token tries
                        // the language table and then en-us, and becomes empty if neither has it.
                        if (match.Value[0] == 'G')
                        {
                            value2write = LDStrings.Properties.Resources.ResourceManager.GetString(match.Value);
                        }
                        else
                        {
                            if (TryGetIdsString(_lookup, match.Value, out var ltext))
                                value2write = ltext;
                            else if (TryGetIdsString(_fallback, match.Value, out var ftext))
                                value2write = ftext;
                        }
                        base.Write(value.Substring(runningIndex, match.Index - runningIndex));
                        base.Write(value2write);
                        runningIndex = match.Index + match.Length;
                    }
                    base.Write(sub.Substring(runningIndex));
                }
                else
                {
                    base.Write(sub);
                }
                _sb.Clear();
                _sb.Append(value.Substring(issIndex));
            }
        }

        private bool TryGetIdsString(Dictionary<string, string> dictionary, string key, out string text)
        {
            var ret = true;
            // A key is also tried under its "IDS_NOLOC_" form. Every "IDS_" in the key is
            // replaced.
            var noloc = key.Replace("IDS_", "IDS_NOLOC_");
            if (dictionary.TryGetValue(key, out string value))
                text = value;
            else if (dictionary.TryGetValue(noloc, out string value2))
                text = value2;
            else
            {
                text = string.Empty;
                ret = false;
            }
            return ret;
        }

        public override void Flush()
        {
            var tail = _sb.ToString();
            _sb.Clear();
            base.Write(s_idsUsage.Replace(tail, m => m.Value[0] == 'G' ? LDStrings.Properties.Resources.ResourceManager.GetString(m.Value)
                : TryGetIdsString(_lookup, m.Value, out var ltext) ? ltext : TryGetIdsString(_fallback, m.Value, out var ftext) ? ftext : string.Empty));
            base.Flush();
        }
    }
}
