/*
 * Loads per-language string tables from the app package and rewrites text files with localized
 * strings. The constructor sets the output root and starts PrepareLocale without awaiting it, so
 * tables may still be loading when the object is first used. ParseLocaleFile stores each language
 * once as a tuple of map, file name, modification date and longest key length. Localize copies an
 * input file through a LocalizingStreamWriter built from the app-language and fallback tables.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.Helpers;

namespace DrariTec.Maui.Platforms.iOS
{
    public class Localizer_iOS : LocalizerMobile
    {
        int DEBUG_resourcesCount = 0;
        public Localizer_iOS()
        {
            OutRoot = Path.Combine(FileSystem.CacheDirectory, "localized");
            PrepareLocale().SafeFireAndForget();
            DEBUG_resourcesCount = 0;
        }

        public override string GetLocale()
        {
            return "";
        }

        protected async override Task<bool> LocaleFileExists(string language)
        {
            // For language "de" this looks for Strings_de.h inside _localeFolder in the app
            // package.
            string targetFile = Path.Combine(_localeFolder, "Strings_" + language + ".h");
            return await FileSystem.AppPackageFileExistsAsync(targetFile);
        }

        protected async override Task ParseLocaleFile(string fileName, string lang, DateTime modDate)
        {
            try
            {
                // A language already in _languageMap is never parsed again, whatever date is
                // passed.
                if (!_languageMap.ContainsKey(lang))
                {
                    var langMap = new Dictionary<string, string>();
                    var file = await FileSystem.OpenAppPackageFileAsync(fileName);
                    ParseLocaleFile(file, langMap);
                    // The longest key length is kept as Item4 of the tuple. For an empty file Max
                    // throws, the catch logs it, and the language stays unloaded.
                    int longest = langMap.Keys.Max(str => str.Length);
                    _languageMap.Add(lang, (langMap, fileName, modDate, longest));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPTION: Localizer_iOS.cs: ParseLocaleFile() Message = " + ex.Message + ex.StackTrace);
                LdDebug.WriteLine("EXCEPTION: Message = " + ex.Message);
            }
        }

        public override string GetLocalizedFilePath()
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls
            // return the same AppData/Localized/<app language> path.
            string AppDataDirectory = Path.Combine(FileSystem.Current.AppDataDirectory, "Localized", _appLanguage);
            Directory.CreateDirectory(AppDataDirectory);

            return AppDataDirectory;
        }

        public override string Localize(string inputPathFile, string outputPathFile)
        {
            // Nothing is written until both the app language and the fallback language are loaded.
            if (!_languageMap.ContainsKey(_appLanguage) || !_languageMap.ContainsKey(_fallbackLang))
                return null;
            try
            {
                // fix for i875358
                if (!outputPathFile.Contains("-"))
                {
                    // Replace changes every "en" in the path, e.g. "/out/en/page.html" becomes
                    // "/out/en-US/page.html"; a path that already holds any hyphen is left alone.
                    outputPathFile = outputPathFile.Replace("en", "en-US");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(outputPathFile));
                // FileMode.Create truncates an existing output file, and FileShare.Read lets other
                // readers open it while it is being written.
                Stream fileStream = new FileStream(outputPathFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                using (StreamReader fileReader = new StreamReader(inputPathFile))
                {
                    // Both the app language and the fallback language are already parsed, as
                    // checked at the start of this method.
                    using (StreamWriter fileWriter = new LocalizingStreamWriter(fileStream, _languageMap[_appLanguage].Item1, _languageMap[_fallbackLang].Item1, _languageMap[_fallbackLang].Item4))
                    {
                        fileWriter.Write(fileReader.ReadToEnd());
                        fileWriter.Flush();
                        fileWriter.Close();
                        fileReader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPTION: Localizer_iOS.cs: Localize() Message = " + ex.Message + ex.StackTrace);
                LdDebug.WriteLine("EXCEPTION: Message = " + ex.Message);
            }
            // On an exception the method still returns the output path, including any en-US
            // rewrite, even if nothing or only part was written.
            return outputPathFile;
        }

        public bool AssetFileExists(string assetPath)
        {
            return true;
        }

        public static void ListAssets(string path = null)
        {
            string nl = System.Environment.NewLine;

            try
            {
                System.Diagnostics.Debug.WriteLine(nl + nl + nl + ">>>>>>>>>>>>>>>> FILES FOUND: <<<<<<<<<<<<<<<");

                System.Diagnostics.Debug.WriteLine(">>>>> Path: " + path);
                // Only files inside the direct subfolders of path are printed; files directly in
                // path and deeper levels are not. With the default null path this call throws, and
                // only the error and end lines appear.
                var allDirs = Directory.EnumerateDirectories(path);
                System.Diagnostics.Debug.WriteLine($">>>>> Number of Directories Found: {allDirs.Count()}");

                foreach (var dir in allDirs)
                {
                    System.Diagnostics.Debug.WriteLine(">>>>> DIR: " + dir + nl);
                    var allFiles = Directory.GetFiles(dir);
                    foreach (var file in allFiles)
                    {
                        System.Diagnostics.Debug.WriteLine(">>>>> FILE: " + Path.GetFileName(file));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(">>>>> EXCEPTION: Error accessing assets: " + ex.Message);
            }

            System.Diagnostics.Debug.WriteLine(">>>>>>>>>>>>>>>> END FILE LISTING <<<<<<<<<<<<<<<");
        }

    }
}
