using System.Diagnostics;
using DrariTec.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.IO.Compression;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;

namespace DrariTec.Maui.Platforms.Android
{
    /// <summary>
    /// Reads string tables from the app package and writes localized copies of asset files under
    /// Localized in app data.
    /// </summary>
    public class LocalizerDroid : LocalizerMobile
    {   
        public LocalizerDroid()
        {   
            OutRoot = Path.Combine(FileSystem.Current.AppDataDirectory, "Localized");
            // Loading runs without being awaited, so the language maps may still be empty when the
            // constructor returns.
            PrepareLocale().SafeFireAndForget();
        }
        
        public override string GetLocale() { return "locale"; }

        protected override Task<bool> LocaleFileExists(string language)
        {
            // For example, language "de" looks for Strings_de.h inside the locale folder of the
            // app package.
            var path = Path.Combine(_localeFolder, "Strings_" + language + ".h");
            return FileSystem.AppPackageFileExistsAsync(path);
        }

        protected override async Task ParseLocaleFile(string fileName, string lang, DateTime modDate)
        {
            try
            {
                // Each language is parsed only once, and later calls keep the first map.
                if (!_languageMap.ContainsKey(lang))
                {
                    var langMap = new Dictionary<string, string>();
                    var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
                    ParseLocaleFile(stream, langMap);

                    // maxLength is the length of the longest key, how far the writer looks past an "IDS_". An empty table makes Max
                    // throw, which is logged below, and the language is not added.
                    var maxLength = langMap.Keys.Max(str => str.Length);
                    _languageMap.Add(lang, (langMap, fileName, modDate, maxLength));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + e.StackTrace);
            }
        }

        public override string Localize(string inputFile, string outputPath)
        {
            // Nothing is written until both the app language and the fallback language are loaded.
            if (!_languageMap.ContainsKey(_appLanguage) || !_languageMap.ContainsKey(_fallbackLang))
                return null;
            // CreateDirectory also returns a directory that already exists, so existing folders
            // pass this check.
            if (Directory.CreateDirectory(Path.GetDirectoryName(outputPath)).Exists)
            {
                try
                {
                    // Result blocks the calling thread until the asset stream opens.
                    using (var inputStream = FileSystem.OpenAppPackageFileAsync(inputFile).Result)
                    {
                        Stream outFile = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                        using (StreamReader r = new StreamReader(inputStream))
                        {
                            // Both the app language and the fallback language are already in
                            // _languageMap, as checked at the start of this method.
                            using (LocalizingStreamWriter w = new LocalizingStreamWriter(outFile, _languageMap[_appLanguage].map, _languageMap[_fallbackLang].map, _languageMap[_fallbackLang].maxLength))
                            {
                                w.Write(r.ReadToEnd());
                                w.Flush();
                                w.Close();
                                r.Close();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return outputPath;
        }

        /// <summary>
        /// All assets get copied over to the cache (under Localized) once a build, this allows us to de-cache it.
        /// </summary>
        public override string GetLocalizedFilePath()
        {
            // The folder is created if missing, so callers always get an existing directory.
            var path = Path.Combine(FileSystem.Current.AppDataDirectory, "Localized", _appLanguage);
            Directory.CreateDirectory(path);
            return path;        
        }
    }
}
