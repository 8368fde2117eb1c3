/*
 * Computes paths for application data, configuration, downloaded data, per-meter settings and
 * firmware, and makes sure their folders exist. The static constructor fixes two roots: the app
 * root goes under common application data on Windows and under My Documents elsewhere, and the
 * files root always goes under My Documents. On Windows, the download and configuration folders
 * can be redirected by persisted options read through the lazily resolved PersistenceManager. The
 * public helpers choose a subfolder and defer to GetProgDataPath, GetConfigurationPath or
 * GetDownloadDataPath.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.IO;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// static data used across the solution
    /// </summary>
    public static class GetPathProgData462
    {
        static string appDataPath = string.Empty, myDocsPath = string.Empty;
        static IPersistenceManager _persistenceManager;

        /// <summary>
        /// The container is queried on the first read, and only on Windows. Elsewhere the value
        /// stays null unless it is assigned, and each use below is guarded by OSHelpers.IsWindows.
        /// </summary>
        public static IPersistenceManager PersistenceManager { 
            get
            {
                if (_persistenceManager == null && OSHelpers.IsWindows())
                    _persistenceManager = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetService<IPersistenceManager>();
                return _persistenceManager;
            }
            set => _persistenceManager = value;
        }

	public static readonly string ConstDefAppPath = string.Empty, ConstDefFilesPath = string.Empty;
	static GetPathProgData462()
        {
            if(OSHelpers.IsWindows())
                appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            else
                appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            myDocsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            ConstDefFilesPath = Path.Combine(myDocsPath, "PCB Lornetro", "G4");
            ConstDefAppPath = Path.Combine(appDataPath, "PCB Lornetro", "G4");
        }

        public static string Misc(string fileName) => GetConfigurationPath("Misc", fileName);

	    public static string Logs(string fileName) => GetConfigurationPath("Logs", fileName);

	    /// <summary>
	    /// Data files go directly into the download folder, with no subfolder.
	    /// </summary>
	    public static string Data(string fileName) => GetDownloadDataPath("", fileName);

	    public static string Html(string fileName) => GetConfigurationPath("Html", fileName); 

	    /// <summary>
        /// Path to saved meter configuration files.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string Setups(string fileName)=> GetConfigurationPath("Setups", fileName); 

        /// <summary>
        /// get path to meter settings by meter type  
        /// </summary>
        /// <param name="meterType"></param>
        /// <param name="isSys"></param>
        /// <returns></returns>
        public static string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false)
        {
            // Results have the form <app root>\Settings\<meter>\settng\, or \pref\ when isSys is
            // true. For example, HVM200 with isSys true gives Settings\HVM\pref\.
            string subFolder = "settng";
            if (isSys)
                subFolder = "pref";
            string meter = "";
            string path = GetProgDataPath("Settings", "");
            switch (meterType)
            {
                case MeterType.LxT:
                    meter = "LxT";
                    break;
                case MeterType.LxTse:
                    meter = "LxTSE";
                    break;
                case MeterType.M831:
                    meter = "831";
                    break;
                case MeterType.HVM100:
                case MeterType.HVM200:
                    meter = "HVM";
                    break;
                case MeterType.M730:
                case MeterType.M730IS:
                case MeterType.MWD730:
                    meter = "730";
                    break;
                case MeterType.M721:
                case MeterType.M821:
                case MeterType.M721SE:
                case MeterType.M821SE:
                case MeterType.Pro616:
                    meter = "821";
                    break;
                // Any type not listed above, including M831C, maps to the 831C folder.
                default:
                    meter = "831C";
                    break;
            }
            // Only the Settings folder is created by GetProgDataPath. The meter and settng or pref
            // subfolders are not created here.
            path = Path.Combine(path, meter, subFolder + Path.DirectorySeparatorChar);
            return path;
        }

        /// <summary>
        /// meter settings path with filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="meterType"></param>
        /// <returns></returns>
        public static string LegacySetups(string fileName, MeterType meterType = MeterType.M831C)
        {
            string path = GetSettingsPathByMeterType(meterType, false);
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// meter preferences path with filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="meterType"></param>
        /// <returns></returns>
        public static string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C)
        {
            string path = GetSettingsPathByMeterType(meterType, true);
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// get path to firmware.  With filter, the most recent
        /// file matching mask will be returned.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static string Firmware(string filter="")
        {
            string firmwarePath = GetProgDataPath("Firmware", "");

            if (!string.IsNullOrEmpty(filter))
            {
                var directory = new DirectoryInfo(firmwarePath);

                // Picks the file with the newest last-write time among those matching the wildcard
                // filter. If nothing matches, the firmware folder path itself is returned.
                var myFile = (from f in directory.GetFiles(filter)
                              orderby f.LastWriteTime descending
                              select f)
                              .FirstOrDefault();
                if (myFile != null)
                    firmwarePath = myFile.FullName;
            }
            return firmwarePath;
        }

	    private static string GetDownloadDataPath(string folder, string fileName)
	    {
		    // The folder starts as the files root. On Windows the persisted DownloadFileSaveFolder
		    // option overrides it and falls back to the files root.
		    string downloadFolder = ConstDefFilesPath;

		    if(OSHelpers.IsWindows())
                downloadFolder = PersistenceManager.GetPath("Options", "DownloadFileSaveFolder", ConstDefFilesPath);
		    

		    var path = Path.Combine(downloadFolder, folder, fileName);
		    // With an empty folder and file name, path is the download folder itself, so its
		    // parent is what gets created and probed.
		    var fullNameFolder = Path.GetDirectoryName(path);
		    try
		    {
			    if (!Directory.Exists(fullNameFolder))
			    {
				    Directory.CreateDirectory(fullNameFolder);
			    }

			    // Listing subfolders checks that the folder can be read. A failure here, or during
			    // creation, goes to the catch block.
			    Directory.GetDirectories(fullNameFolder);
		    }
		    catch
		    {
			    // configured folder is unusable, fall back to the default one
			    if (downloadFolder != GetPathProgData462.ConstDefFilesPath)
			    {
				    // The option is reset to the files root before the retry. When the retried
				    // folder equals ConstDefFilesPath, the check above is skipped, so recursion
				    // stops and that path is returned even if it still fails.
				    if(OSHelpers.IsWindows())
                        PersistenceManager.Set("Options", "DownloadFileSaveFolder", GetPathProgData462.ConstDefFilesPath);

				    path =GetDownloadDataPath(folder, fileName);
			    }
		    }
		    return path;
	    }

	    private static string GetConfigurationPath(string folder, string fileName)
	    {

		    // Configuration defaults to the files root. On Windows the ConfigurationFolder option
		    // takes precedence, with the download folder as its fallback, so GetDownloadDataPath
		    // runs, and may reset that option, even when ConfigurationFolder is set.
		    string configFolder = GetPathProgData462.ConstDefFilesPath;
		    if(OSHelpers.IsWindows())
                configFolder = PersistenceManager.GetPath("Options", "ConfigurationFolder", GetDownloadDataPath("",""));

		    var path = Path.Combine(configFolder, folder, fileName);
		    var fullNameFolder = Path.GetDirectoryName(path);
		    // Unlike the download path, a failure to create this folder is not caught and reaches
		    // the caller.
		    if (!Directory.Exists(fullNameFolder))
		    {
			    Directory.CreateDirectory(fullNameFolder);
		    }
		    return path;
	    }

	    public static string GetCefCachePath()
	    {
		    // Passing "Cache" as the file name means only <app root>\CEF is created, not the Cache
		    // folder.
		    return GetProgDataPath("CEF", "Cache");
	    }

	    private static string GetProgDataPath(string folder, string fileName)
	    {
		    var path = Path.Combine(ConstDefAppPath, folder, fileName);
		    string fullNameFolder;

		    // A non-empty fileName is treated as a file, so only its parent folder is created. An
		    // empty fileName means path itself is the folder to create.
		    if (!string.IsNullOrEmpty(fileName))
		    {
			    fullNameFolder = Path.GetDirectoryName(path);
		    }
		    else
		    {
			    fullNameFolder = path;
		    }

		    // Creation failures are swallowed, so callers can receive a path whose folder does not
		    // exist.
		    try
		    {
			    if (!Directory.Exists(fullNameFolder))
			    {
				    Directory.CreateDirectory(fullNameFolder);
			    }
		    }
		    catch {/*probably denied due to permissions*/}
		    return path;
	    }
    }
}
