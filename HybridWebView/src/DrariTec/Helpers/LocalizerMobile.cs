using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;

namespace DrariTec.Helpers
{
    /// <summary>
    /// This is an abstract class that takes care of finding all the localized messages in the specified .h header file 
    /// </summary>
    public abstract class LocalizerMobile
    {
        // folder holding the locale definition files, provided by the platform
        protected string _localeFolder;

        // mutex
        protected object _mutex = new();

        // display name and id/suffix
        protected readonly Dictionary<string, (Dictionary<string, string> map, string fileName, DateTime modDate, int maxLength)> _languageMap = new();

        // task exposed through Initializing
        protected TaskCompletionSource _initTcs = new();

        // regex to retrieve definitions of localized messages from the Strings_xx-XX.h file(s)
        // ex. IDS_STR_RETRY, "Retry"
        protected readonly Regex IDSDefinition = new Regex(@"(IDS_\w+)\s*,\s*""([^""]+)""", RegexOptions.Compiled);

        // Regex to retrieve definitions of localized messages from .xaml, .cs, .cshtml files to be used in index.html
        // to be pulled from the Strings_xx-XX.h file(s)
        // ex. IDS_NAV_WIRELESS_NETWORK
        protected readonly Regex IDSUsage = new Regex(@"\bIDS_\w+\b", RegexOptions.Compiled);

        // the root path of the UNLOCALIZED the docRoot assets/Content
        protected string DocRoot { get; set; } = string.Empty;

        // the root path of the LOCALIZED html (for the browser to use)
        protected string OutRoot { get; set; } = string.Empty;

        // the current language code (display name en-US, de-DE...)
        protected string CurLang { get; set; } = string.Empty;

        // device language
        protected string _deviceLanguage = string.Empty;

        // fallback lang
        protected readonly string _fallbackLang = "en-US";

        /// <summary>
        /// Completes when _initTcs is set. Callers await this before using localized strings.
        /// </summary>
        public Task Initializing => _initTcs.Task;

        /// <summary>
        /// The languages held in the language map
        /// </summary>
        public IEnumerable<string> Languages => _languageMap?.Keys;

        public string AppLangFile => GetPathProgData.Misc("AppLangSet.txt");
        public string SourcePath { get; protected set; }
        /// <summary>
        /// Path.Combine with a single argument returns OutRoot unchanged.
        /// </summary>
        public string LocalizedPath
        {
            get
            {
                var outRoot = OutRoot;
                return Path.Combine(outRoot);
            }
        }

        // set and get from File.ReadAllText(AppLangFile)
        protected string _setLanguage;

        // set after checking file and device
        protected string _appLanguage;

        /// <summary>
        /// A saved language choice of "dev", or no saved file at all, means follow the device
        /// language. Any other stored value is used as the app language directly.
        /// </summary>
        public LocalizerMobile()
        {
            _localeFolder = GetLocale();
            _deviceLanguage = LookUp(CultureInfo.CurrentCulture.Name);
            _setLanguage = GetLangFromFile();
            if (_setLanguage != "dev")
            {
                _appLanguage = _setLanguage;
            }
            else
            {
                _appLanguage = _deviceLanguage;
            }
        }

        /// <summary>
        /// Load in the appropriate .h file:
        /// Match the device language with the localized language files we have
        /// </summary>
        /// <returns></returns>
        protected async Task PrepareLocale()
        {
            // If no string file exists for the chosen language, it is reduced to a two-letter code
            // and mapped to a supported locale. An unknown code maps to en-US, and if that file is
            // also missing an exception is thrown.
            var hasFile = await LocaleFileExists(_appLanguage);
            if (!hasFile)
            {
                var fallback = LookUp(_appLanguage);
                hasFile = await LocaleFileExists(fallback);
                if (!hasFile)
                {
                    throw new Exception("Missing language definition file. " + fallback + ", originally tried to get " + _appLanguage);
                }
                // The fallback is only persisted when the user had picked an explicit language, so
                // "dev" keeps following the device.
                if (_setLanguage != "dev")
                {
                    File.WriteAllText(AppLangFile, fallback);
                }
                _appLanguage = fallback;
            }

            LoadAppLocale();
            Resources.Culture = CultureInfo.CurrentUICulture;

            // load in the english one as a fallback
            if (_appLanguage != _fallbackLang)
            {
                var fileName = Path.Combine(_localeFolder, "Strings_" + _fallbackLang + ".h");
                await ParseLocaleFile(fileName, _fallbackLang, DateTime.Now);
            }

            // load this one first (last load takes priority)
            var localFile = Path.Combine(_localeFolder, "Strings_" + _appLanguage + ".h");
            await ParseLocaleFile(localFile, _appLanguage, DateTime.Now);
        }

        public string GetLangFromFile()
        {
            if (File.Exists(AppLangFile))
            {
                return File.ReadAllText(AppLangFile);
            }
            else
            {
                return "dev";
            }
        }

        public void LoadAppLocale()
        {
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo(_appLanguage);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message + ex.StackTrace);
                // If the app language is not a valid culture, the current language is used
                // instead. An empty CurLang gives the invariant culture.
                CultureInfo.CurrentUICulture = new CultureInfo(CurLang);
            }
        }

        /// <summary>
        /// Initialize the localizer class
        /// </summary>
        /// <param name="docRoot">The root path of the unlocalized/source document</param>
        /// <param name="outputRoot">The root path of the localized/output document</param>
        /// <param name="devLanguage">The device language, English if none is given</param>
        public void InitLocalizer(string docRoot = null, string outputRoot = null, string devLanguage = null)
        {
            if (string.IsNullOrEmpty(docRoot))
            {
                // this isn't correct for Android..
                docRoot = Path.Combine(Path.GetTempPath(), "Content");
            }
            if (string.IsNullOrEmpty(outputRoot))
            {
                outputRoot = GetLocalizedFilePath();
            }
            DocRoot = docRoot;
            OutRoot = outputRoot;

            // either device or english
            _deviceLanguage = devLanguage ?? _fallbackLang;
            Resources.Culture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// Flip to another language and rebuild the localized template
        /// </summary>
        /// <param name="lang"></param>
        public void SetCurrentLanguage(string lang)
        {
            // The raw choice, including "dev", is saved before it is resolved, so the next start
            // still follows the device.
            File.WriteAllText(AppLangFile, lang);
            if (lang == "dev")
            {
                lang = _deviceLanguage;
            }

            // update to show the new language
            if (_appLanguage != lang)
            {
                _appLanguage = lang;
                // rebuild with new locale strings
                PrepareLocale().SafeFireAndForget(false, null);
            }
        }

        /// <summary>
        /// Convert the two character language string to the one we are using in language map
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        public string LookUp(string lang)
        {
            // The code is padded to at least two characters and cut to the first two. For example,
            // "de-AT" gives "de", which maps to "de-DE", and "x" gives "x ", which falls back to
            // en-US.
            lang = lang.PadRight(2).Substring(0, 2);        //ensure at least two
            switch (lang)
            {
                // our language definitions aren't right here..
                case "fr":
                    lang = "fr-FR";
                    break;
                case "it":
                    lang = "it-IT";
                    break;
                case "de":
                    lang = "de-DE";
                    break;
                case "es":
                    lang = "es-ES";
                    break;
                case "ru":
                    lang = "ru-RU";
                    break;
                case "pt":
                    // Portuguese maps to the Brazilian file and Chinese to zh-CN.
                    lang = "pt-BR";
                    break;
                case "zh":
                    lang = "zh-CN";
                    break;
                case "fi":
                    lang = "fi-FI";
                    break;
                case "sk":
                    lang = "sk-SK";
                    break;
                case "ko":
                    lang = "ko-KR";
                    break;
                case "en":
                    lang = "en-US";
                    break;

                default:
                    lang = _fallbackLang;
                    break;
            }
            return lang;
        }

        public string GetCurrentLanguage() => this.CurLang;

        #region private

        /// <summary>
        /// Load in the .h file to get a map.  The first definition of a key wins.
        /// </summary>
        protected void ParseLocaleFile(Stream file, Dictionary<string, string> langMap)
        {
            using (StreamReader strean = new StreamReader(file))
            {
                string content = strean.ReadToEnd();
                // Matches IDS_NAME, "text" pairs. An empty quoted value does not match the pattern
                // and is skipped.
                foreach (Match match in IDSDefinition.Matches(content))
                {
                    if (match.Groups.Count > 2)
                    {
                        string key = match.Groups[1].Value;
                        string value = match.Groups[2].Value;
                        // A literal backslash-n sequence is removed, not turned into a line break.
                        value = value.Replace("\\n", ""); // '\'+'n' break lines Not applicable in MAUI
                        // Duplicate keys in a single stream are ignored, so the first definition
                        // wins.
                        if (!langMap.ContainsKey(key))
                        {
                            langMap.Add(key, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the current build date from the InformationalVersion field.
        /// We append a semver type string to the end of this currently: "1.0.0+build20190610092708"
        /// </summary>
        public DateTime GetBuildDate() => GetBuildDate(System.Reflection.Assembly.GetExecutingAssembly());

        private DateTime GetBuildDate(System.Reflection.Assembly assembly)
        {
            var attribute = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            if (attribute?.InformationalVersion != null)
            {
                var value = attribute.InformationalVersion;
                var index = value.IndexOf("+build");
                // The build stamp must follow "+build" as exactly 14 digits. For example,
                // "1.0.0+build20190610092708" gives 2019-06-10 09:27:08. Anything else returns
                // DateTime.MinValue.
                if (index > 0)
                {
                    value = value.Substring(index + "+build".Length);
                    if (DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.CurrentCulture,
                                               DateTimeStyles.None, out DateTime result))
                    {
                        return result;
                    }
                }
            }
            return default;
        }

        public string GetDeviceLanguage() => _deviceLanguage;

        protected abstract Task<bool> LocaleFileExists(string language);

        protected abstract Task ParseLocaleFile(string fileName, string lang, DateTime modDate);

        public abstract string Localize(string inputPathFile, string outputPathFile);

        public abstract string GetLocalizedFilePath();

        public abstract string GetLocale();

        #endregion private
    }
}
