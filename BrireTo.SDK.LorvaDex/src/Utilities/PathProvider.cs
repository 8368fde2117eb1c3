/*
 * Builds absolute file and folder paths under two roots, a program-data root (DefAppPath) and a
 * documents root (DefFilesPath), and usually creates the target directory as a side effect. On
 * Windows the download and configuration folders can be overridden through the Options and
 * DownloadFolder/ConfigFolder entries of the persistence manager, which is resolved lazily on
 * first use. HLD binaries and resources are located from a command-line argument, then in debug
 * runs from the LDDaemonDir environment variable, then from a fixed install location.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities;


public class PathProvider : IPathProvider
{
    /// <summary>
    /// Options and the log are held as Lazy values and resolved only when a path method first needs
    /// them, then cached in _optionsHidden and _log.
    /// </summary>
    private Lazy<IPersistenceManager> _lazyOptions;
    private readonly ILdEnvironment _ldEnvironment;
    /// <summary>
    /// Program Files path, computed on the first ProgramFiles call and reused afterwards.
    /// </summary>
    private string? _progFiles;
    Lazy<ILogProvider>? _logProviderGetter;
    private ILogFile? _log;
    private IPersistenceManager? _optionsHidden;

    public string DefAppPath { get; } = string.Empty;
    public string DefFilesPath { get; } = string.Empty;
    public string VersionedFileIndexName => "VersionedFilesIndex.json";
    protected ILogFile? Log => _log ??= _logProviderGetter?.Value?.GetLog(LogType.GeneralLog);
    protected IPersistenceManager? Options => _optionsHidden ??= _lazyOptions.Value;
    public ILdEnvironment LdEnvironment => _ldEnvironment;

    public static PathProvider GetInstance(ILogProvider logProvider, IPersistenceManager options, ILdEnvironment ldEnvironment)
    {
        return new PathProvider(new Lazy<ILogProvider>(() => logProvider), new Lazy<IPersistenceManager>(() => options), ldEnvironment);
    }

    private string _appDataPath = string.Empty;
    private string _myDocsPath = string.Empty;


    public PathProvider(Lazy<ILogProvider> logProviderGetter, Lazy<IPersistenceManager> options, ILdEnvironment ldEnvironment)
    {
        // Windows uses the machine-wide application-data and public-documents folders; other
        // platforms put both roots under the user's documents folder.
        if (ldEnvironment.IsWindows())
        {
            _appDataPath = ldEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            _myDocsPath = ldEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        }
        else
        {
            _appDataPath = ldEnvironment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            _myDocsPath = ldEnvironment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        DefAppPath = Path.Combine(_appDataPath, "PCB Lornetro", "G4");
        DefFilesPath = Path.Combine(_myDocsPath, "PCB Lornetro", "G4");
        _logProviderGetter = logProviderGetter;
        _lazyOptions = options;
        _ldEnvironment = ldEnvironment;
    }

    public PathProvider(string appDataPath, string docPath)
    {
        // This constructor leaves Log and Options null, so the download and configuration folder
        // options are never read, and empty arguments fall back to the common Windows-style
        // folders without checking the platform.
        _logProviderGetter = new Lazy<ILogProvider>(() => null);
        _lazyOptions = new Lazy<IPersistenceManager>(() => null);
        _ldEnvironment = new LdEnvironment();
        
        if (string.IsNullOrEmpty(appDataPath))
        {
            appDataPath = _ldEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            appDataPath = Path.Combine(appDataPath, "PCB Lornetro", "G4");
        }
        if (string.IsNullOrEmpty(docPath))
        {
            docPath = _ldEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            docPath = Path.Combine(docPath, "PCB Lornetro", "G4");
        }
        DefAppPath = appDataPath;
        DefFilesPath = docPath;
    }

    public string ProgDataMisc(string fileName = "")
    {
        return GetProgDataPath("Misc", fileName);
    }

    public string ProgDataData(string fileName = "")
    {
        return GetProgDataPath("Data", fileName);
    }

    public string ProgDataPath(string fileName)
    {
        return GetProgDataPath("", fileName);
    }

    public string ProgDataPcbRoot(string fileName)
    {
        // The ".." segment is resolved by GetFullPath, so with DefAppPath ending in "PCB
        // Lornetro/G4", ProgDataPcbRoot("x") returns the path ending "PCB Lornetro/x".
        return GetProgDataPath("..", fileName);
    }

    public virtual string Logs(string fileName)
    {
        // Each process gets its own log folder named after its process name under Logs.
        return GetProgDataPath(Path.Combine("Logs", _ldEnvironment.ProcessName), fileName);
    }

    public string LogsRoot(string fileName)
    {
        return GetProgDataPath("Logs", fileName);
    }

    public string Html(string fileName)
    {
        return GetProgDataPath("Html", fileName);
    }

    public string ProgramFiles(string subEntry = "")
    {
        string val;

        if (string.IsNullOrEmpty(_progFiles))
        {
            var progFiles = _ldEnvironment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            _progFiles = Path.Combine(progFiles, "PCB Lornetro", "G4");
        }

        val = _progFiles;
        if (!string.IsNullOrEmpty(subEntry))
        {
            val = Path.Combine(val, subEntry);
        }

        return val;
    }

    /// <summary>
    /// Maps a meter type to a settings subfolder, with M831C and any type not listed going to
    /// "831C", and then appends "pref" for system preferences or "settng" otherwise. For example,
    /// HVM200 with isSys set gives Settings/HVM/pref under DefAppPath. The folder is created if it
    /// is missing.
    /// </summary>
    public string GetSettingsPathByMeterType(MeterType meterType = MeterType.M831C, bool isSys = false)
    {
        var settingPrefix = isSys ? "pref" : "settng";
        var settingPath = GetProgDataPath("Settings", "");
        string folder;
        switch (meterType)
        {
            case MeterType.LxT:
            {
                folder = "LxT";
                break;
            }

            case MeterType.LxTse:
            {
                folder = "LxTSE";
                break;
            }

            case MeterType.M831:
            {
                folder = "831";
                break;
            }

            case MeterType.HVM100:
            case MeterType.HVM200:
            {
                folder = "HVM";
                break;
            }

            case MeterType.M730:
            case MeterType.M730IS:
            case MeterType.MWD730:
            {
                folder = "730";
                break;
            }

            case MeterType.M821:
            case MeterType.M721:
            case MeterType.M821SE:
            case MeterType.M721SE:
            case MeterType.Pro616:
            {
                folder = "821";
                break;
            }

            default:
            {
                folder = "831C";
                break;
            }
        }

        settingPath = Path.Combine(settingPath, folder, settingPrefix);
        if (!_ldEnvironment.FolderExists(settingPath))
        {
            _ldEnvironment.CreateDirectory(settingPath);
        }

        return settingPath;
    }

    public string LegacySetups(string fileName, MeterType meterType = MeterType.M831C)
    {
        return Path.Combine(GetSettingsPathByMeterType(meterType), fileName);
    }

    public string LegacyPrefs(string fileName, MeterType meterType = MeterType.M831C)
    {
        return Path.Combine(GetSettingsPathByMeterType(meterType, true), fileName);
    }

    /// <summary>
    /// With no filter this returns the Firmware folder itself. With a filter it returns the full
    /// name of the most recently written matching file, or the folder when nothing matches.
    /// </summary>
    public string Firmware(string filter = "")
    {
        var  firmware = GetProgDataPath("Firmware", "");
        if (!string.IsNullOrEmpty(filter))
        {
            var firmwareNames = _ldEnvironment.GetFileInfos(firmware, filter);
            if (firmwareNames.Length > 0)
            {
                firmware = firmwareNames.OrderByDescending(f => f.LastWriteTime).Select(f => f.FullName).FirstOrDefault();
            }
        }
        return firmware;
    }

    public string Docs(string fileName = "")
    {
        return GetProgDataPath("Documentation", fileName);
    }

    public string Misc(string fileName)
    {
        return GetConfigurationPath("Misc", fileName);
    }

    public string Setups(string fileName)
    {
        return GetConfigurationPath("Setups", fileName); 
    }

    public string Data(string fileName)
    {
        return GetDownloadDataPath("", fileName);
    }

    /// <summary>
    /// On Windows the configured DownloadFolder is used when GetPath accepts it; otherwise
    /// DefFilesPath is used. The directory is created and then listed to probe access. If that
    /// fails for a custom folder, the option is reset to DefFilesPath and the method calls itself
    /// once more. Because the retry uses DefFilesPath and a failure there does not retry, the
    /// recursion stops after one level.
    /// </summary>
    private string GetDownloadDataPath(string folder, string fileName)
    {
        var dataPath = DefFilesPath;
        if (_ldEnvironment?.IsWindows() ?? false)
        {
            dataPath = Options?.GetPath("Options", "DownloadFolder", DefFilesPath) ?? DefFilesPath;
        }

        var fullPathName = Path.Combine(dataPath, folder, fileName);
        var path = Path.GetDirectoryName(fullPathName);
        try
        {
            if (!_ldEnvironment.FolderExists(path))
            {
                _ldEnvironment.CreateDirectory(path);
            }
            _ldEnvironment.GetDirectories(path);
        }
        catch
        {
            if (dataPath != DefFilesPath && Options is not null)
            {
                Options.Set("Options", "DownloadFolder", DefFilesPath);
                fullPathName = GetDownloadDataPath(folder, fileName);
            }
        }
        return fullPathName;
    }

    /// <summary>
    /// ConfigFolder wins, then DownloadFolder, then DefFilesPath, and only on Windows. Unlike the
    /// download path there is no fallback here, so a failure to create the directory propagates to
    /// the caller.
    /// </summary>
    private string GetConfigurationPath(string folder, string fileName)
    {
        var configPath = DefFilesPath;
        if (_ldEnvironment?.IsWindows() ?? false)
        {
            configPath = Options?.GetPath("Options", "ConfigFolder", Options.GetPath("Options", "DownloadFolder", DefFilesPath)) ?? DefFilesPath;
        }

        var fullPathName = Path.Combine(configPath, folder, fileName);
        var path = Path.GetDirectoryName(fullPathName);

        if (!_ldEnvironment.FolderExists(path))
        {
            _ldEnvironment.CreateDirectory(path);
        }

        return fullPathName;
    }

    public string GetCefCachePath()
    {
        // "Cache" is passed as the file name, so only the CEF folder is created here and not the
        // Cache folder below it.
        return GetProgDataPath("CEF", "Cache");
    }

    /// <summary>
    /// With an empty fileName the combined path is itself the folder to create; otherwise its
    /// parent directory is created. Failures to create it are ignored, and the result is normalized
    /// through GetFullPath.
    /// </summary>
    public string GetProgDataPath(string folder, string fileName)
    {
        var progData = Path.Combine(DefAppPath, folder, fileName);
        var path = string.IsNullOrEmpty(fileName) ? progData : Path.GetDirectoryName(progData);

        try
        {
            if (!_ldEnvironment.FolderExists(path))
            {
                _ldEnvironment.CreateDirectory(path);
            }
        }
        catch
        {
        }

        return _ldEnvironment.GetFullPath(progData);
    }

    public string VersionedFileIndexPath()
    {
        // Debug runs read the versioned file index from next to the running process instead of
        // from program data.
        if (_ldEnvironment.Debug)
        {
            return Path.Combine(_ldEnvironment.ProcessLocation, VersionedFileIndexName);
        }

        return ProgDataMisc(VersionedFileIndexName);
    }

    public string OptionsFilePath()
    {
        return ProgDataMisc("Options.json");
    }

    public string Locale(string lang = "")
    {
        // The language, when given, selects a "Strings_" subfolder of the resolved locale
        // directory.
        var locale = ResolveHLDLocalePath();
        if (!string.IsNullOrEmpty(lang))
        {
            locale = Path.Combine(locale, "Strings_" + lang);
        }

        return locale;
    }

    public string GetPathToMeterData()
    {
        return Data("");
    }

    /// <summary>
    /// Precedence for the base folder: the HldPath command-line argument, then in debug runs
    /// LDDaemonDir/bin/Win32/Debug, then "PCB Lornetro/HLD" under the 32-bit Program Files folder.
    /// </summary>
    public string Hld(string fileName)
    {
        var dataPath = _ldEnvironment.GetNamedArgument(NamedCommandLineArg.HldPath);
        if (string.IsNullOrEmpty(dataPath))
        {
            if (_ldEnvironment.Debug)
            {
                var ldDaemonDir = _ldEnvironment.GetEnvironmentVariable("LDDaemonDir");
                if (!string.IsNullOrEmpty(ldDaemonDir))
                {
                    dataPath = Path.Combine(ldDaemonDir, "bin", "Win32", "Debug");
                }
            }

            if (string.IsNullOrEmpty(dataPath))
            {
                dataPath = Path.Combine(_ldEnvironment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PCB Lornetro", "HLD");
            }
        }

        dataPath = Path.Combine(dataPath, fileName);
        // The message is passed as a lambda, so the string is only built when the log writes at
        // this level.
        Log?.Write(LogLevel.DebugMedium, () => $"Hld path: {dataPath}");
        return dataPath;
    }


    public string HldResource(string fileName="")
    {
        // Same precedence as Hld: the command-line argument, then in debug runs
        // LDDaemonDir/HttpLD/Resources, then "PCB Lornetro/HLD/Resources" under the common
        // application-data folder. An empty fileName returns the folder itself.
        var resourcePath = _ldEnvironment.GetNamedArgument(NamedCommandLineArg.HldResourcePath);
        if (string.IsNullOrEmpty(resourcePath))
        {
            if (_ldEnvironment.Debug)
            {
                var ldDaemonDir = _ldEnvironment.GetEnvironmentVariable("LDDaemonDir");
                if (!string.IsNullOrEmpty(ldDaemonDir))
                {
                    resourcePath = Path.Combine(ldDaemonDir, "HttpLD", "Resources");
                }
            }
            if (string.IsNullOrEmpty(resourcePath))
            {
                resourcePath = Path.Combine(_ldEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCB Lornetro", "HLD", "Resources");
            }
        }
        resourcePath = Path.Combine(resourcePath, fileName);
        return resourcePath;
    }

    /// <summary>
    /// Starting at the HLD resource folder, checks each folder for a "locale" child and moves up
    /// one level at a time until one exists or the drive root is reached. For example,
    /// ".../HLD/Resources" checks ".../HLD/Resources/locale", then ".../HLD/locale", and so on. If
    /// none is found, the root at which the walk stopped is returned.
    /// </summary>
    public string ResolveHLDLocalePath()
    {
        var found = false;
        var localePath = HldResource();
        var path = string.Empty;
        while (!found && Path.GetPathRoot(localePath) != localePath)
        {
            path = Path.Combine(localePath, "locale");
            if (_ldEnvironment.FolderExists(path))
            {
                found = true;
            }

            localePath = Path.GetDirectoryName(localePath);
        }

        if (!found)
        {
            path = localePath;
        }

        return path;
    }
}
