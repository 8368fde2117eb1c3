/*
 * Gathers process-wide SDK settings, mostly parsed from the command line, and wraps operating
 * system, environment and file system queries behind ILdEnvironment. Construction first splits the
 * raw arguments into tokens, then pulls out named arguments with their values, then sets flags
 * from the remaining tokens. A named value falls back to that argument's default string when it is
 * absent. Drive-letter paths on unmapped drives can be rewritten to network paths through an
 * optional helper. LDEnvironmentLegacy exposes the same values statically through one instance
 * resolved from the default service container.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LdEnvironment : ILdEnvironment
    {
        /// <summary>
        /// May be null, in which case mapped drive paths are never converted.
        /// </summary>
        private readonly IFileSystemHelper? _fileSystemHelper;
        public bool InManufacturing { get; set; } = false;
        public bool InEngineering { get; set; }

        public string[] CommandLineArgs { get; private set; }

        public bool Debug { get; private set; }
        public bool LoadLocal { get; private set; }

        public string ConnectionServiceName { get => this.GetNamedArgument(NamedCommandLineArg.ConnectionServerName); }
        public string AutomationServiceName { get => this.GetNamedArgument(NamedCommandLineArg.AutomationServerName); }

        public bool FinalizeInstall { get; private set; }

        public bool SkipPreBoot { get; private set; }
        public bool ShowRecalcSection { get; internal set; }
        public ServiceToggle EnableConnService { get; internal set; }
        public ServiceToggle EnableAutomationService { get; internal set; }

        public bool AllowPoleAutoDownload { get; internal set; }

        /// <summary>
        /// This default stays when the named argument is missing or its value does not parse as an
        /// unsigned integer.
        /// </summary>
        public uint FileUploadRetries { get; private set; } = 5;
        public uint FileUploadBlockSize { get; private set; } = 51200;

        public Dictionary<MeterType, string> TargetFirmwareVersions { get; set; } = [];

        /// <summary>
        /// Falls back to "UnitTesting" when no entry assembly name is available.
        /// </summary>
        public string ProcessName { get; } = Assembly.GetEntryAssembly()?.GetName()?.Name ?? "UnitTesting";
        public string ProcessLocation { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location ?? "UnitTestingLocation");

        public DateTime Now => DateTime.Now;
        
        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// Uses the process's own arguments, whose first element is the executable path. That token
        /// ends up among the extra tokens unless it matches an argument name.
        /// </summary>
        public LdEnvironment(IFileSystemHelper? fileSystemHelper) : this(fileSystemHelper, Environment.GetCommandLineArgs()){}

        public LdEnvironment(IFileSystemHelper? fileSystemHelper, string[]? args)
        {
            this.InitCommandLineArgs(args);
            _fileSystemHelper = fileSystemHelper;
            // Also writes a static on HvmRecord, so every construction touches shared state.
            Legacy.HvmRecord.AppVersion = BuildConstants.BuildVersion;
        }
        /// <summary>
        /// With no arguments, every flag is false, the toggles keep their defaults and named values
        /// come from their defaults.
        /// </summary>
        public LdEnvironment() : this(null, null) { }

        private Dictionary<NamedCommandLineArg, string> _namedArguments = new Dictionary<NamedCommandLineArg, string>();

        private void InitCommandLineArgs(string[]? args)
        {
            this.CleanCommandLineArgs(args);
            this.ParseCommandLineArgs();
        }
        private void ParseCommandLineArgs()
        {
            // Named arguments must be parsed first, because the service names used in the enable
            // and disable switches below come from them.
            var extraArgs = this.ParseNamedArguments();
            if (this.GetNamedArgument(NamedCommandLineArg.FileUploadRetries, out uint fileUploadRetries))
                this.FileUploadRetries = fileUploadRetries;
            if (this.GetNamedArgument(NamedCommandLineArg.FileUploadBlockSize, out uint fileUploadBlockSize))
                this.FileUploadBlockSize = fileUploadBlockSize;
            // Extra tokens are lower-cased, so each literal is lowered before comparing. Matching
            // is therefore case-insensitive but exact, with no prefix matching.
            this.SkipPreBoot = extraArgs.Contains("--skipPreboot".ToLower());
            this.ShowRecalcSection = extraArgs.Contains("-testLNsRecalc".ToLower());
            this.AllowPoleAutoDownload = extraArgs.Contains("--testAutoDownloadFromPole".ToLower());
            this.Debug = extraArgs.Contains("-debug");
            this.LoadLocal = extraArgs.Contains("-loadlocal");
            this.FinalizeInstall = extraArgs.Contains("--finalizeinstall");

            // If both switches appear, disable wins; if neither appears, the toggle keeps its
            // default. For example, a connection service name of "Svc" is matched by
            // "--disablesvc".
            if (extraArgs.Contains("--disable" + this.ConnectionServiceName.ToLower()))
                this.EnableConnService = ServiceToggle.Disable;
            else if (extraArgs.Contains("--enable" + this.ConnectionServiceName.ToLower()))
                this.EnableConnService = ServiceToggle.Enable;

            if (extraArgs.Contains("--disable" + this.AutomationServiceName.ToLower()))
                this.EnableAutomationService = ServiceToggle.Disable;
            else if (extraArgs.Contains("--enable" + this.AutomationServiceName.ToLower()))
                this.EnableAutomationService = ServiceToggle.Enable;
        }
        /// <summary>
        /// A recognised name takes the next token as its value. A repeated name keeps its first
        /// value, and the token that follows it is still consumed rather than counted as an
        /// extra argument.
        /// </summary>
        private List<string> ParseNamedArguments()
        {
            bool valueOnNext = false;
            List<string> extraArgs = new List<string>();
            NamedCommandLineArg currentNamedArg = NamedCommandLineArg.Unknown;
            Dictionary<string, NamedCommandLineArg> namedArgLookup = new Dictionary<string, NamedCommandLineArg>();
            // Every enum value, Unknown included, is keyed by its lower-cased display string.
            // Dictionary.Add throws if two values share a string.
            foreach (var val in Enum.GetValues(typeof(NamedCommandLineArg)))
                namedArgLookup.Add(((NamedCommandLineArg)val).GetDisplayString().ToLower(), (NamedCommandLineArg)val);

            // A value token is taken verbatim and never tested as a name, and a name given as the
            // last token records nothing. For example, with NAME a known name, [NAME, 5, -Debug]
            // stores 5 and returns [-debug].
            foreach (var arg in this.CommandLineArgs)
            {
                if (valueOnNext)
                {
                    this._namedArguments.TryAdd(currentNamedArg, arg);
                    valueOnNext = false;

                }
                else if (namedArgLookup.TryGetValue(arg.ToLower(), out currentNamedArg))
                    valueOnNext = true;
                else
                    extraArgs.Add(arg.ToLower());
            }
            return extraArgs;
        }

        private void CleanCommandLineArgs(string[]? args)
        {
            // Joining and then splitting also breaks tokens at embedded " -", commas and quotes.
            // For example, ["app.exe", "-debug -loadlocal", "\"a,b\""] becomes app.exe, -debug,
            // -loadlocal, a, b.
            if (args is not null)
                this.CommandLineArgs = string.Join("|", args)
                    .Replace(" -", "|-")
                    .Split(['|', ',', '"'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Trim()).ToArray();
            else
                this.CommandLineArgs = Array.Empty<string>();
        }

        public string ConvertMappedDrivePaths(string path)
        {
            // Only drive-letter roots are considered; a path starting with a backslash, such as a
            // UNC path, is returned unchanged.
            if (Path.IsPathRooted(path) && !path.StartsWith(@"\"))
            {
                string root = Path.GetPathRoot(path);
                string rootLowered = root.ToLower();
                // A root that is a current logical drive needs no change. Otherwise the helper is
                // asked for the network path behind the drive letter, for example "z" for
                // "Z:\data", and a non-empty answer replaces the root text.
                if (_fileSystemHelper is not null && !Environment.GetLogicalDrives().Any(d => d.ToLower() == rootLowered))
                {
                    var networkPath = _fileSystemHelper.GetMappedDrivePath(rootLowered.Substring(0, 1));
                    if (!string.IsNullOrEmpty(networkPath))
                        path = path.Replace(root, networkPath);
                }
            }
            return path;
        }

        public string GetNamedArgument(NamedCommandLineArg argName)
        {
            // A missing name falls back to the enum's default string for that argument.
            if (!this._namedArguments.TryGetValue(argName, out var result))
                result = argName.GetDefaultValueString();
            return result;
        }
        public bool GetNamedArgument(NamedCommandLineArg argName, out int value)
        {
            if (!this._namedArguments.TryGetValue(argName, out var result))
                result = argName.GetDefaultValueString();
            return int.TryParse(result, out value);
        }
        /// <summary>
        /// Returns false when the given or default value does not parse. For example, "-1" fails,
        /// so FileUploadRetries keeps 5.
        /// </summary>
        public bool GetNamedArgument(NamedCommandLineArg argName, out uint value)
        {
            if (!this._namedArguments.TryGetValue(argName, out var result))
                result = argName.GetDefaultValueString();
            return uint.TryParse(result, out value);
        }
        public bool IsWindows() => OSHelpers.IsWindows();
        public bool IsMacOS() => OSHelpers.IsMacOS();
        public bool IsLinux() => OSHelpers.IsLinux();
        public bool IsWindows10OrGreater() => OSHelpers.IsWindows10OrGreater();
        public (string, int, int, int) GetOSVersion() => OSHelpers.GetOSVersion();
        
        public bool Is64BitOs => Environment.Is64BitOperatingSystem;
        
        public bool Is64BitProcess => Environment.Is64BitProcess;

        public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

        public string? GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

        public bool FolderExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);

        /// <summary>
        /// filter is a file-name pattern such as "*.txt", and only the top directory is searched.
        /// </summary>
        public FileInfo[] GetFileInfos(string path, string filter)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            return dirInfo.GetFiles(filter);
        }
        public string GetFullPath(string path) => Path.GetFullPath(path);
    }

    public static class LDEnvironmentLegacy
    {
        /// <summary>
        /// Resolved once, when the class is first used, so Ioc.Default must already hold an
        /// ILdEnvironment by then; later registrations are not seen.
        /// </summary>
        private static ILdEnvironment s_instance = Ioc.Default.GetService<ILdEnvironment>()!;
        public static bool Debug => s_instance.Debug;
        public static string ConnectionServiceName => s_instance.ConnectionServiceName;
        public static string AutomationServiceName => s_instance.AutomationServiceName;
        public static bool FinalizeInstall => s_instance.FinalizeInstall;
        public static bool ShowRecalcSection => s_instance.ShowRecalcSection;
        public static uint FileUploadRetries => s_instance.FileUploadRetries;
        public static uint FileUploadBlockSize => s_instance.FileUploadBlockSize;
        public static string[] CommandLineArgs => s_instance.CommandLineArgs;
        public static bool InManufacturing => s_instance.InManufacturing;
        public static bool SkipPreBoot => s_instance.SkipPreBoot;
        public static ServiceToggle EnableConnService => s_instance.EnableConnService;      
        public static ServiceToggle EnableAutomationService => s_instance.EnableAutomationService;

        /// <summary>
        /// A string extension that routes through the shared instance.
        /// </summary>
        public static string? ConvertMappedDrivePaths(this string path) => s_instance.ConvertMappedDrivePaths(path);
    }
}
