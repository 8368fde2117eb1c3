using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.DrasaVex.Utilities;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.TeldeVex.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDUpdateManager;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using SQLitePCL;
using Splat;
using LogLevel = BrireTo.SDK.LorvaDex.Core.LogLevel;
using Syncfusion.Licensing;
using Color = System.Drawing.Color;
using JobManager = JalbeLix.JobManager;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public partial class App : Application
{
	public static string ConstDefAudioFileNamePattern;

	private static CommunityToolkit.Mvvm.DependencyInjection.Ioc s_container;
	private static IPathProvider s_pathProvider;
	private readonly ILogProvider _logProvider;
	private readonly ILogFile _generalLog;
	private readonly ILogFile _finalizeInstall;
	private readonly ILogFile _commandLineLog;
	private int counter;

	public App()
		: this(CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default)
	{
	}


	public static bool IsElevated
	{
		get
		{
			try { return System.Security.Principal.WindowsIdentity.GetCurrent().Owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid); }
			catch { return true; }
		}
	}

	public static System.Globalization.CultureInfo UserDefaultCulture { get; set; }
	public static string DefAppPath { get; set; }
	public static string DefFilesPath { get; set; }
	public static string DefConfPath { get; set; }
	public static string DefAudCalFilePath { get; set; }
	public static string DefSpartanFilePath { get; set; }
	/// <summary>Folder of the export and upgrade log files LogFile writes.</summary>
	public static string DefExportLogFilePath { get; set; }
	public static bool ShowHLD { get; set; }
	public static bool UseHLDUpgrade { get; set; }

	public static bool ShowKitCfg { get; set; }

	public static IConnectionService ConnectionService
	{
		get
		{
			return s_container.GetService<IConnectionService>();
		}
	}

	public static SDK.LorvaDex.Core.ColorTheme ThemeColor { get; set; }
	public static bool ResetSize { get; set; } = false;
	public static string LastTcpColumnSort { get; set; }
	public static string LastTcpColumnSortDir { get; set; }
	public static bool AllowSimpleDevTools { get; set; }
	public static IPersistenceManager Options
	{
		get
		{
			return s_container.GetService<IPersistenceManager>();
		}
	}

	public static bool ConnServerAsService { get; private set; }

	private CommandLine CmdLine => s_container.GetService<CommandLine>();
	public static IList<Tuple<string, string>> ExportFilesParms { get; set; } = new List<Tuple<string, string>>();

	public static ushort SetupManagerPort
	{
		get
		{
			if (s_setupManagerPort == 0)
			{
				s_setupManagerPort = s_portProvider.GetNamedPort(PortName.SetupManager);
			}

			return s_setupManagerPort;
		}
	}

	public ServiceCollection Services { get; set; }

	private void RegisterTypesWithIoc(CommunityToolkit.Mvvm.DependencyInjection.Ioc container)
	{
		Services = PrepareIocMapping(container);

		container.ConfigureServices(Services.BuildServiceProvider());
		var startProcess = container.GetService<IStartProcess>();
		startProcess.ResolveHLDLocalePath();

		if (container.GetService<IPdfBridgeCollection>() is SavePdfBridgeCollection b)
		{
			b["slmReportDir"] = new Lazy<IPDFBridge>(() =>
				new SavePDFBridge(container.GetService<IPersistenceManager>(), "slmReportDir", MainWindow));
			b["audCalReportDir"] = new Lazy<IPDFBridge>(() =>
				new SavePDFBridge(container.GetService<IPersistenceManager>(), "audCalReportDir", MainWindow));
			b["xlsxReportDir"] = new Lazy<IPDFBridge>(() =>
				new SavePDFBridge(container.GetService<IPersistenceManager>(), "xlsxReportDir", MainWindow));
		}
	}



	public static ServiceCollection PrepareIocMapping(CommunityToolkit.Mvvm.DependencyInjection.Ioc container)
	{
		var services = new ServiceCollection();
		services.AddSingleton<ILdEnvironment, LdEnvironment>();
		services.AddSingleton<IJobManager, JobManager>();
		services.RegisterLazy<IJobManager>(container);
		services.AddSingleton<IConnectionService, ConnectionService>();
		services.AddSingleton<IPersistenceManager, OptionsFileManager>();
		services.AddSingleton<IPathProvider, PathProvider>();
		services.AddSingleton<ILogProvider, LogProvider>();
		services.RegisterLazy<IPersistenceManager>(container);
		services.RegisterLazy<ILogProvider>(container);
		services.AddSingleton<KnownMeterReader>();
		services.AddSingleton<IRecycleBin, RecycleBin>();
		services.AddSingleton<IDefaultAppLauncher, DefaultAppLauncher>();
		services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
		services.AddSingleton<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>();
		services.AddSingleton<IAudioStreamFactory, AudioStreamFactory>();
		services.AddSingleton<FileManagerModel>();
		services.AddSingleton<IRepositoryProvider, RepositoryProvider>();
		services.AddSingleton<IPortProvider, PortProvider>();
		services.AddSingleton<IDataStoreProvider, DataStoreProvider>();
		services.AddSingleton<ManualManagement>();
		services.AddSingleton<AutoUpdateManager>();
		services.AddSingleton<IZipDecompressor, ZipDecompressor>();
		services.AddSingleton<IAudCalDatabaseIo, AudCalDatabaseIo>();
		services.AddSingleton<AudCalDataBaseSync>();
		services.AddSingleton<IPlatformUtilities, NullPlatformUtilities>();
		services.AddSingleton<AudioPlayer, WindowsAudioPlayer>();
		services.AddSingleton<IPlatformInfo, PlatformInfo>();
		if (IsElevated)
		{
			services.AddSingleton<IServiceControlUtility, ServiceControlUtility>();
		}
		else
		{
			services.AddSingleton<IServiceControlUtility, NonElevatedServiceControlUtility>();
		}
		services.AddSingleton<IStartProcess, StartProcess>();
		services.AddSingleton<IRemoteResourceCache, RemoteResourceCache>();
		services.AddSingleton<Localizer>();
		services.AddSingleton<CefSharp.IResourceRequestHandler, LocalResourceRequestHandler>();
		services.AddSingleton<IHandlerHelper, LocalHandlerHelper>();
		services.AddSingleton<IDispatcherHelper, DispatcherHelperEx>();
		services.AddSingleton<IHttpClientFactory, HttpClientFactoryPC>();
		services.AddSingleton<ISendEmail, SendEmailPC>();
		services.AddSingleton<IOpenPDF, OpenPDFPC>();
		services.AddSingleton<IModelFactory, ModelFactory>();
		services.AddSingleton<IUpdateManagerFactory, ManagerFactory>();
		services.AddSingleton<IPdfBridgeCollection, SavePdfBridgeCollection>();
		services.AddSingleton<IXlsxBridge, SaveXlsxBridge>();
		services.AddSingleton<IAutomatedDownloadManager, AutomatedDownloadManager>();
		services.AddSingleton<G4FileMigrator>();
		services.AddSingleton<CommandLine>();
		services.AddSingleton<CommandLineApp>();
		services.AddSingleton<MarineMammalsProtection>();
		services.AddSingleton<INotes, Notes>();
		services.AddSingleton<ICommonUtilities, CommonUtilities>();
		services.AddSingleton<IAsyncConditional, AsyncConditional>();
		services.AddSingleton<IDevicePanelViewModel, DevicePanelViewModel>();
		services.AddSingleton<IDependencyWrapper<IOwnMeterCollection>, DependencyWrapper<IOwnMeterCollection>>();

		services.AddSingleton<KeyInteractionIntercepter>(sp => new KeyInteractionIntercepter(Key.LeftAlt, Key.RightAlt));
		services.AddSingleton<IConnectionServerSupervisor, ConnectionServerSupervisor>();
		return services;
	}



	public HashSet<string> PathErrors { get; } = new HashSet<string>();

	private DispatcherTimer timer = new DispatcherTimer();
	private Task<string> _unpackingLegacyTask = Task.FromResult(string.Empty);

	public App(CommunityToolkit.Mvvm.DependencyInjection.Ioc container)
	{
		s_container = container;
		RegisterTypesWithIoc(s_container);
		s_container.GetService<IDispatcherHelper>()?.Initialize();
		// 031's view models (Spartan firmware-update progress) ask MvvmLight's SimpleIoc for it.
		GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.Register(() => s_container.GetService<IDispatcherHelper>());
		var dataStoreProvider = s_container.GetService<IDataStoreProvider>();
		var ldEnvironment = s_container.GetService<ILdEnvironment>();
		SetupInternalSystemBehaviors(dataStoreProvider, ldEnvironment);
		SetLanguage();
		s_portProvider = s_container.GetService<IPortProvider>();
		s_pathProvider = s_container.GetService<IPathProvider>();
		_logProvider = s_container.GetService<ILogProvider>();
		_generalLog = _logProvider?.GetLog(LogType.GeneralLog);
		_finalizeInstall = _logProvider?.GetLog(LogType.FinalizeInstall);
		_commandLineLog = _logProvider?.GetLog(LogType.CommandLineLog);
		_generalLog?.Write(LogLevel.DebugHigh, "App() - RegisterGlobalExceptionHandling", LogOutputType.LogFile);
		RegisterGlobalExceptionHandling();

		//Check the options file to see if we need to select a render mode.
		var renderOps = Options.Get((string)null, "render-options", string.Empty);
		if (renderOps.Contains("wpf-sw-only"))
		{
			RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
		}

		_generalLog.Write(LogLevel.DebugHigh, "App() - Register ViewModels for Views", LogOutputType.LogFile);
		Locator.CurrentMutable.RegisterLazySingleton(() => new ManagerFactory(), typeof(IUpdateManagerFactory));
		Locator.CurrentMutable.RegisterViewsForViewModels(Assembly.GetExecutingAssembly());




		DefAppPath = s_pathProvider.DefAppPath;
		DefFilesPath = s_pathProvider.Data("");

		DefAudCalFilePath = Path.Combine(DefFilesPath, "AudCal\\");
		DefSpartanFilePath = Path.Combine(DefFilesPath, "Data\\Meters");
		DefExportLogFilePath = s_pathProvider.Logs("");

		ShowHLD = false;
		ResetSize = false;


		Batteries.Init();

		WeakReferenceMessenger.Default.Register<MessagePayload>(this, HandleMessage);

		// get the column sort from options.
		_generalLog.Write(LogLevel.DebugHigh, "App() - Getting LastTcpColumnSortDir", LogOutputType.LogFile);
		LastTcpColumnSort = Options.Get((string)null, "LastTcpColSort", @"LastConnected");
		var lastTcpConnArray = LastTcpColumnSort.Split(':');
		LastTcpColumnSort = lastTcpConnArray.Length >= 1 ? lastTcpConnArray[0] : @"LastConnected";
		LastTcpColumnSortDir = lastTcpConnArray.Length >= 2 ? lastTcpConnArray[1] : @"ASC";
		_generalLog.Write(LogLevel.DebugHigh, "App() - leaving ctor", LogOutputType.LogFile);

		SyncfusionLicenseProvider.RegisterLicense(
			"SYNCFUSION_LICENSE_KEY");

	}

	private void SetupInternalSystemBehaviors(IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
	{
		try
		{
			ldEnvironment.InManufacturing = dataStoreProvider.ProgDataPath("Manufacturing.txt").Exists() ||
			                                dataStoreProvider.ProgDataPcbRoot("Manufacturing.txt").Exists();
			ldEnvironment.InEngineering = dataStoreProvider.ProgDataPath("Engineering.txt").Exists() ||
			                              dataStoreProvider.ProgDataPcbRoot("Engineering.txt").Exists();


			var engineeringTestingVersions = "Q:\\Dev\\LDUtilities\\G4 LD Utility\\TestingVersions.json";
			if (ldEnvironment.InEngineering && File.Exists(engineeringTestingVersions))
			{
				var json = JObject.Parse(File.ReadAllText(engineeringTestingVersions));
				ldEnvironment.TargetFirmwareVersions = json.ToObject<Dictionary<MeterType, string>>();
			}
		}
		catch (Exception exception)
		{
			exception.ToFullExceptionString(Int32.MaxValue);
		}
	}

	private void HandleMessage(object other, MessagePayload obj)
	{
		if (obj.Notification == "PathInSettingsInvalid")
		{
			PathErrors.Add(obj.Message);
		}
	}

	private async Task CheckDrivers()
	{
		await Task.Yield();
		const string bluetoothDriverVersion = "22.160.0.4";
		const string gpuDriverVersion = "30.0.101.1122";

		var (isBleDriverGood, bleDesc, bleVer) = await CheckDriverVersion(bluetoothDriverVersion, new Dictionary<string, string>
		{
			{ "ClassGuid", "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}" },
			{ "Manufacturer", "Intel Corporation" },
			{ "Description", "Intel(R) Wireless Bluetooth(R)" }
		});

		var (isGpuDriverGood, gpuDesc, gpuVer) = await CheckDriverVersion(gpuDriverVersion, new Dictionary<string, string>
		{
			{ "ClassGuid", "{4d36e968-e325-11ce-bfc1-08002be10318}" }, // Display Adapters
			{ "Manufacturer", "Intel Corporation" }
		});

		var parts = new List<(string Desc, string Ver, string Target, string Reason)>();

		if (!isBleDriverGood)
		{
			parts.Add((bleDesc, bleVer, bluetoothDriverVersion, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_bluetoothUpdateReason));
		}

		if (!isGpuDriverGood)
		{
			parts.Add((gpuDesc, gpuVer, gpuDriverVersion, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_gpuUpdateReason));
		}

		if (parts.Count > 0)
		{
			await Task.Yield();
			var messages = parts.Select(p => string.Format(
				BrireTo.SDK.MimeMex.Properties.Resources.GIDS_driverOutOfDateMessagePart,
				p.Desc, p.Ver, p.Target, p.Reason)
			);
			var result = MsgBox.Show(
				$"{string.Join("\n\n\n", messages)}\n\n{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_driverOutOfDateQuestion}",
				BrireTo.SDK.MimeMex.Properties.Resources.GIDS_driverOutOfDateTitle,
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning,
				MessageBoxResult.None,
				WindowStyle.None,
				DontShowList.HideHierarchyCheckDialog);
			if (Options.TryGet<DontShowList, MessageBoxResult>("HideDialogsResults", DontShowList.HideHierarchyCheckDialog, out var savedResults) && savedResults == MessageBoxResult.Yes)
			{
				// User previously clicked "Yes, and don't ask again", so use that answer
				result = savedResults;
				Options.Set("HideDialogsResults", DontShowList.HideHierarchyCheckDialog, MessageBoxResult.No); // Reset the saved answer so it doesn't carry over to the next start
			}

			if (result == MessageBoxResult.Yes)
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = "https://www.intel.com/content/www/us/en/support/intel-driver-support-assistant.html",
					UseShellExecute = true
				});
			}
		}

	}
	private async Task<(bool Result, string Description, string Version)> CheckDriverVersion(string minVersion, IReadOnlyDictionary<string, string> filters)
	{
		await Task.Yield();
		bool result = true;
		string description = string.Empty;
		string version = string.Empty;

		await Task.Run(() =>
		{
			using (var driverSearcher = new ManagementObjectSearcher(@"\root\cimv2", $@"SELECT Description,DriverVersion FROM Win32_PnPSignedDriver WHERE {string.Join(" AND ", filters.Select(p => $"{p.Key}='{p.Value}'"))}"))
			using (var bleFound = driverSearcher.Get())
			{
				try
				{
					if (bleFound.Count > 0)
					{
						if (bleFound.OfType<ManagementObject>().FirstOrDefault() is ManagementObject bleDriver)
						{
							// map the properties of the object return to our internal object
							version = bleDriver.Properties["DriverVersion"].Value.ToString();
							description = bleDriver.Properties["Description"].Value.ToString();
							result = version.VersionGreaterOrEqualTo(minVersion);
						}
					}
				}
				catch (Exception ex)
				{
					ex.ToFullExceptionString(Int32.MaxValue);
				}
			}
		});
		return (result, description, version);
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		MainWindow = new MainWindow(CmdLine);

		if (LDEnvironmentLegacy.FinalizeInstall)
		{
			FinalizeInstall().SafeFireAndForget();
			return;
		}

		// A link passed its parameters to us; hand them to the instance that is listening and quit.
		if (e.Args.Any(a => a.ToLower().Contains("-uri=")))
		{
			try
			{
				var uriArg = e.Args.FirstOrDefault(a => a.ToLower().Contains("-uri=")) ?? "";
				if (!string.IsNullOrEmpty(uriArg))
				{
					var query = uriArg.Split('?').LastOrDefault();
					if (!string.IsNullOrEmpty(query))
					{
						var pairs = query.Split('&').Select(p => p.Split('=')).ToList();
						var message = new JObject();
						foreach (var pair in pairs)
						{
							message.Add(pair[0], Uri.UnescapeDataString(pair[1]));
						}

						var pipeName = "pcbppHandler";
						var state = (int?)message["state"];
						using (var pipe = new NamedPipeClientStream(pipeName + state.GetValueOrDefault()))
						{
							pipe.Connect(1000);
							var bytes = Encoding.UTF8.GetBytes(message.ToString());
							pipe.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
							pipe.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString(Int32.MaxValue);
				_generalLog.Write(LogLevel.DebugHigh, "No G4 was listening for -uri message", LogOutputType.LogFile);
			}

			Shutdown();
			return;
		}

		SplashScreen splashScreen = null;

		_generalLog.Write(LogLevel.DebugHigh, "OnStartup() - entering OnStartup", LogOutputType.LogFile);
		_generalLog.Write(LogLevel.DebugHigh, "Command-line Args: " + string.Join(", ", e.Args), LogOutputType.LogFile);

		ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;


		// Setup call back for banner messages
		DialogViewService.InitializeDialogs(Assembly.GetExecutingAssembly(), () => MainWindow);


		var rrc = s_container.GetService<IRemoteResourceCache>();
		if (rrc != null)
			_unpackingLegacyTask = rrc.UnpackingLegacy;

		AllowSimpleDevTools = LDEnvironmentLegacy.CommandLineArgs.Contains("-easyDevTools");



		if (CmdLine.CommandLineIsActive)
		{
			ExportFilesParms = CmdLine.ProcessArgs();
		}
		else
		{
			// Give BLE warning if Windows version does not allow (but file formats are same)
			if (!WinAPI.SupportsBLE())
			{
				MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_BLE_NOT_SUPPORTED_WARNING, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None,
					WindowStyle.None, DontShowList.HideBLEUnsupportedDialog);
			}

			CheckDrivers().SafeFireAndForget();

			if (e.Args.Length != 0)
			{
				var unknownTags = e.Args.Where(a => a.StartsWith("-") && !Enum.IsDefined(typeof(CmdLineTags), a.Substring(1)));
				var unknownTagString = string.Join(", ", unknownTags);
				if (!string.IsNullOrEmpty(unknownTagString))
				{
					_commandLineLog.Write(LogLevel.Warning, "Invalid Command-line Tag(s):" + unknownTagString, LogOutputType.LogFile);
				}
			}

			var fileName = @"/images/mainlogo.png";
			var imageKey = new byte[64];
			using (var resource = GetResourceStream(new Uri(fileName, UriKind.Relative))?.Stream)
			{
				resource.Position = resource.Length - imageKey.Length;
				resource.Read(imageKey, 0, imageKey.Length);
			}

			ResourceMgr.Package = imageKey;
			splashScreen = new SplashScreen(fileName);
			splashScreen.Show(false, false);
		}

		if (e.Args.Contains("-dbconsole"))
		{
			_generalLog.Write(LogLevel.DebugHigh, "App OnStartup - calling ConsoleHelper.GetConsole().", LogOutputType.LogFile);
			try
			{
				ConsoleHelper.GetConsole();
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString(Int32.MaxValue);
				_generalLog.Error(ex);
			}
		}

		if (e.Args.Contains("-dbshowhld"))
		{
			_generalLog.Write(LogLevel.DebugHigh, "App OnStartup - setting ShowHLD to true.", LogOutputType.LogFile);
			ShowHLD = true;
		}

		if (e.Args.Contains("-hldUpgrade") || e.Args.Contains("-hldupgrade"))
			UseHLDUpgrade = true;

		if (e.Args.Contains("-showKitCfg"))
			ShowKitCfg = true;

		// verify the arguments being passed to the app (For log entry for Debugging purposes only)
		// this uses the Cmdline Enum to identify correct commandline parameters but they are not
		// used with this implementation. Note the Enum has more options than are useful but could be used in the future
		if (e.Args.Length != 0)
		{
			var invalidArgs = string.Empty;
			var cmdline = e.Args.ToList();

			for (var i = 0; i < cmdline.Count; i++)
			{
				var validArg = false;

				switch (cmdline[i])
				{
					case "-verbose":
					case "-ea":
					case "-exportAudio":
					case "-exportaudio":
					case "-ec":
					case "-exportCsv":
					case "-exportcsv":
					case "-ex":
					case "-exportXml":
					case "-exportxml":
					case "-eu":
					case "-exportUsb":
					case "-exportusb":
					case "-exportXlsx":
					case "-exportxlsx":
					case "-debug":
					case "-v":
					case "-el":
					case "xml":
					case "json":
					case "xlsx":
					case "multiple":
		            case "ldbin":
					case "-df":
					case "-dfn":
					case "-destFolder":
					case "-destfolder":
					case "-inputFile":
					case "-inputfile":
					case "-if":
					case "-dbconsole":
					case "-dbshowhld":
					case "-hld":
					case "-hldUpgrade":
					case "-hldupgrade":
					case "-showKitCfg":
					case "-testLNsRecalc":
						validArg = true;
						break;
				}

				if (!validArg)
				{
					if (!cmdline[i].Contains(@"\"))
						invalidArgs += cmdline[i] + ", ";
				}
			}

			if (!string.IsNullOrEmpty(invalidArgs))
			{
				_commandLineLog.Write(LogLevel.Warning,
					"Invalid command-line parameters were found: " + invalidArgs.TrimEnd(' ', ','),
					LogOutputType.LogFile);
			}
		}

		// Force the colors prior to initialization broadcasting.
		var themeName = Options.Get("Options", "ColorTheme",
			BrireTo.SDK.LorvaDex.Core.ColorTheme.Dark.ToString());
		ThemeColor = themeName == BrireTo.SDK.LorvaDex.Core.ColorTheme.Dark.ToString()
			? BrireTo.SDK.LorvaDex.Core.ColorTheme.Dark
			: BrireTo.SDK.LorvaDex.Core.ColorTheme.Light;

		_generalLog.Write(LogLevel.DebugHigh, $"OnStartup() - theme color = {ThemeColor}", LogOutputType.LogFile);

		if (themeName != BrireTo.SDK.LorvaDex.Core.ColorTheme.Dark.ToString())
		{
			SetColorTheme(ThemeColor);
		}

		try
		{
			var isRunning = Process.GetProcessesByName("G4").Any();
			var cachePath = isRunning ? Path.Combine(Path.GetTempPath() ?? "", $"G4_{Guid.NewGuid()}", "CefSharp", "Cache") : GetPathProgData.GetCefCachePath();
			var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var runTimeFolder = Environment.Is64BitProcess ? "win-x64" : "win-x86";
			var settings = new CefSettings
			{
#if DEBUG
				RemoteDebuggingPort = 8181,
#endif
                LogSeverity = LogSeverity.Disable,
				CachePath = cachePath
			};
			if(string.IsNullOrWhiteSpace(settings.BrowserSubprocessPath) || !File.Exists(settings.BrowserSubprocessPath))
            {
                var cefDirPath = Path.Combine(location, "runtimes", runTimeFolder, "native", "CefSharp.BrowserSubprocess.exe");

                if (Path.Exists(cefDirPath))
                {
                    settings.BrowserSubprocessPath = cefDirPath;
                }
            }

            _generalLog.Write(LogLevel.DebugHigh, $"from App: {nameof(OnStartup)}(): CachePath = [{settings.CachePath ?? string.Empty}], BrowserSubprocessPath = [{settings.BrowserSubprocessPath ?? string.Empty}]", LogOutputType.LogFile);

#if DEBUG
			settings.CefCommandLineArgs.Add("remote-allow-origins", "*");
#endif
			settings.MultiThreadedMessageLoop = false;

			// Set the proxy to whatever the user's PC is set at; meters on local, private and link-local addresses are reached directly.
			var proxyInformation = ProxyConfig.GetProxyInformation();
			switch (proxyInformation.AccessType)
			{
				case InternetOpenType.Proxy:
					settings.CefCommandLineArgs.Add("proxy-server", proxyInformation.ProxyAddress);
					settings.CefCommandLineArgs.Add("proxy-bypass-list", "<local>;10.0.0.0/8;172.16.0.0/12;192.168.0.0/16;169.254.0.0/16");
					break;
				case InternetOpenType.PreConfig:
					settings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
					settings.CefCommandLineArgs.Add("proxy-bypass-list", "<local>;10.0.0.0/8;172.16.0.0/12;192.168.0.0/16;169.254.0.0/16");
					break;
				case InternetOpenType.Direct:
				default:
					settings.CefCommandLineArgs.Add("proxy-bypass-list", "*");
					break;
			}

			var renderOps = Options.Get((string)null, "render-options", string.Empty).Split(' ');
			foreach (var renderOp in renderOps)
			{
				TestForAndSetCommandLineArg(renderOps, settings.CefCommandLineArgs, renderOp);
			}

			TestForAndSetCommandLineArg(settings.CefCommandLineArgs, "disable-gpu", "enable-gpu", value: "0", valueIfAbsent: "1");

			settings.CefCommandLineArgs.Add("unsafely-disable-devtools-self-xss-warnings");
			CefSharpSettings.ConcurrentTaskExecution = true;

			if (!Cef.IsInitialized && !Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null))
			{
				splashScreen?.Close(TimeSpan.Zero);
				throw new InvalidOperationException("Cef::Initialize() failed");
			}

			CookieJar.Initialize(Cef.GetGlobalCookieManager());
			_generalLog.Write(LogLevel.DebugHigh, "App OnStartup - Finished OnStartup()", LogOutputType.LogFile);
		}
		catch (Exception ex)
		{
			var message = ex.ToFullExceptionString(Int32.MaxValue);
			var exceptionMessage = $"App OnStartup - Exception initializing CefSharp.{Environment.NewLine} Message: {message}";
			_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
			Shutdown();
		}

		if (Cef.IsInitialized)
		{
			FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
				new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo
					.CurrentCulture.IetfLanguageTag)));

			ResourceMgr.Resources = Current.Resources;

			_generalLog.Write(LogLevel.DebugHigh, "OnStartup() - calling  base.OnStartup", LogOutputType.LogFile);
			base.OnStartup(e);

			_generalLog.Write(LogLevel.DebugHigh, "OnStartup() - leaving OnStartup", LogOutputType.LogFile);

			(MainWindow as MainWindow)?.Initialize();
			MainWindow?.Show();

			//Start the Cef MessageLoop on the UI thread, just better to schedule it to be done after everything else loads.
			timer.Interval = TimeSpan.FromMilliseconds(16); // Frequency of update
			timer.Tick += UiThreadTimerTick;
			timer.Start();

			// close the splashscreen after a second to let other things spool up.
			Task.Delay(1000).ContinueWithAsync(() =>
			{
				splashScreen?.Close(TimeSpan.FromSeconds(0));
			}).SafeFireAndForget();
		}
	}

	private void UiThreadTimerTick(object sender, EventArgs e)
	{
		if (MainWindow is MainWindow && !Tools.WinSpecific.Utilities.FileDialogExtensions.FileDialogOpen)
		{
			Cef.DoMessageLoopWork();
			return;
        }

		counter++;

		if (counter > 30)
			counter = 0;
	}

	private async Task FinalizeInstall()
	{
		try
		{
			var ldEnvironment = s_container.GetService<ILdEnvironment>();
			var dataStoreProvider = s_container.GetService<IDataStoreProvider>();
			var optionsFileMigrator =
				new OptionsFileManager(dataStoreProvider, ldEnvironment);
			var optionsVersion = optionsFileMigrator.OptionsFileVersion;

			try
			{
				if (!optionsVersion.VersionGreaterOrEqualTo("4.6.5"))
				{
					_finalizeInstall.Write(LogLevel.DebugHigh, "Migrating options from pre-4.6.5 to current version",
						LogOutputType.LogFile);
					_finalizeInstall.Write(LogLevel.DebugHigh, "App() - Migrating registry keys", LogOutputType.LogFile);
					MigrateRegistryKeys();
					_finalizeInstall.Write(LogLevel.DebugHigh, "App() - Setting new folder names", LogOutputType.LogFile);
					SetNewFolderNames();
					_finalizeInstall.Write(LogLevel.DebugHigh, "App() - Initializing folders", LogOutputType.LogFile);
					InitializeFolders();

					// Setup options for the connection server.
					var regAccess = new RegistryAccess();
					if (regAccess.InManufacturing)
					{
						regAccess.Set("Options", "ConnServerAsService", false);
						regAccess.Set("Options", "AutoDownloadAsService", false);
					}
					else
					{
						// RM-152084 - Users should expect their auto downloads to continue running in the background even though no instance of G4 is currently open
						regAccess.Set("Options", "ConnServerAsService", true);
						regAccess.Set("Options", "AutoDownloadAsService", true);
					}

					Options.Set("Options", "FirstCheck", true);

					OptionsFileManager.Clone(regAccess, dataStoreProvider, ldEnvironment); //This is to write the new standardized options file.

					var usersFolder = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? string.Empty;
					var publicDocFolder = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)) ?? string.Empty;
					var legacyLocation = Options.GetPath("Options", "ConfigurationFolder", string.Empty);
					if (!string.IsNullOrEmpty(legacyLocation))
					{
						if (!legacyLocation.Contains(usersFolder) || legacyLocation.Contains(publicDocFolder))
						{
							Options.Set("Options", "ConfigFolder", legacyLocation);
						}
						else
						{
							Options.Set("Options", "ConfigFolder", GetPathProgData.ConstDefFilesPath);
						}
					}
					var legacyDownload = Options.GetPath("Options", "DownloadFileSaveFolder", string.Empty);
					if (!string.IsNullOrEmpty(legacyDownload))
					{
						if (!legacyDownload.Contains(usersFolder) || legacyDownload.Contains(publicDocFolder))
						{
							Options.Set("Options", "DownloadFolder", legacyDownload);
						}
					}

					//Move old Settings format Files to new .Ldx files
					var fileMigrator = s_container.GetService<G4FileMigrator>();
					fileMigrator.MigrateFromMyDocumentsWhereNeeded();

				}
				if (Options.TryGet<JObject>("Options", "Metrics", out var legacyMetricList) && legacyMetricList != null)
				{
					foreach (var metric in legacyMetricList)
					{
						if (((string) metric.Value)?.ToLower() == "lpeak")
						{
							Options.Set("Options/Metrics", metric.Key, "Lpk");
						}
					}
				}

				// Migration to force users to find the new modes.
				if (Options.Get("HideDialogs", DontShowList.HideFolderDialogs, false))
				{
					Options.Set("HideDialogs", DontShowList.HideFolderDialogs, false);
				}
			}
			catch (Exception exception)
			{
				var msg = exception.ToFullExceptionString(Int32.MaxValue);
				_finalizeInstall.Write(LogLevel.DebugHigh, () => $"Error occurred while migrating from pre-4.6.5 options: {msg}", LogOutputType.LogFile);
			}
			finally
			{
				_finalizeInstall.Write(LogLevel.DebugHigh, "Finished migrating from pre-4.6.5 options", LogOutputType.LogFile);
			}

			EnsureProperPermissions();

			try
			{
				if (!optionsVersion.VersionGreaterOrEqualTo("4.7.0"))
				{
					_finalizeInstall.Write(LogLevel.DebugHigh,
						"Migrating options from pre-4.7 to current",
						LogOutputType.LogFile);
					AutoDownloadServiceConfig.MigrateDefaults(Options);
					// need to write a min version to release to help determine this invocation order
					Options.Set((string)null, "Version", "4.7.0");
				}
			}
			catch (Exception exception)
			{
				var msg = exception.ToFullExceptionString(Int32.MaxValue);
				_finalizeInstall.Write(LogLevel.DebugHigh, () => $"Error occurred while migrating from pre-4.7 options: {msg}", LogOutputType.LogFile);
			}
			finally
			{
				_finalizeInstall.Write(LogLevel.DebugHigh, "Finished migrating from pre-4.7 options", LogOutputType.LogFile);
			}

			try
			{
				_finalizeInstall.Write(LogLevel.DebugHigh,
					"Making sure docs and firmware files are easily findable by users...", LogOutputType.LogFile);
				var fileMigrator = s_container.GetService<G4FileMigrator>();
				var pathProvider = s_container.GetService<IPathProvider>();
				fileMigrator?.CreateBiDirectionalLinksForFolders(pathProvider?.ProgramFiles("Firmware"),
					pathProvider?.Firmware());
				fileMigrator?.CreateBiDirectionalLinksForFolders(pathProvider?.ProgramFiles("Documentation"),
					pathProvider?.Docs());
			}
			catch (Exception exception)
			{
				exception.ToFullExceptionString(Int32.MaxValue);
				_finalizeInstall.Write(LogLevel.DebugHigh,
					() => $"Error occurred while creating symlinks between old and new locations.", LogOutputType.LogFile);
			}
			finally
			{
				_finalizeInstall.Write(LogLevel.DebugHigh, "Finished creating symlnks between old and new locations.", LogOutputType.LogFile);
			}

			try
			{
				_finalizeInstall.Write(LogLevel.DebugHigh,
					"Migrating known meter list and its predecessors to the current version.",
					LogOutputType.LogFile);
				using (var converter = new SDK.LDConnectionStd.Utilities.KnownMeterManager(
					        s_container.GetService<IPersistenceManager>(),
					        s_container.GetService<IDataStoreProvider>(), s_container.GetService<ILogProvider>()))
				{
					converter.Convert();
				}
			}
			catch (Exception e)
			{
				var msg = e.ToFullExceptionString(Int32.MaxValue);
				_finalizeInstall.Write(LogLevel.DebugHigh, () => $"Error occurred while migrating known meters: {msg}", LogOutputType.LogFile);
			}
			finally
			{
				_finalizeInstall.Write(LogLevel.DebugHigh, "Finished migrating known meters.", LogOutputType.LogFile);
			}

			try
			{
				_finalizeInstall.Write(LogLevel.DebugHigh,
					"Generating property files.",
					LogOutputType.LogFile);
				var setupManager = MainWindowViewModel.SetupManager;
				using (var client = new HttpClient())
				{
					var root = Path.Combine(GetPathProgData.ConstDefAppPath, "Settings");
					await client.GetAsync(setupManager.BaseUrl +
					                      $"/sdk?func=generatedefaults&slm=true&root={HttpUtility.UrlEncode(root.Replace('\\', '/'))}");
					foreach (var inst in Directory.GetDirectories(root))
					{
						foreach (var model in Directory.GetDirectories(inst))
						{
							foreach (var file in Directory.GetFiles(model, "Default.*"))
							{
								file.GrantAccessToFile();
							}
						}
					}

					root = s_pathProvider.Setups("");
					await client.GetAsync(setupManager.BaseUrl +
					                      $"/sdk?func=generatedefaults&dos=true&x21=true&root={HttpUtility.UrlEncode(root.Replace('\\', '/'))}");
					var spartan = Path.Combine(root, "spartan", "Default.sps");
					var x21 = Path.Combine(root, "X21", "Default.sls");
					spartan.GrantAccessToFile();
					x21.GrantAccessToFile();
				}
			}
			catch (Exception exception)
			{
				var msg = exception.ToFullExceptionString(Int32.MaxValue);
				_finalizeInstall.Write(LogLevel.DebugHigh, () => $"Error occurred while generating property files: {msg}", LogOutputType.LogFile);
			}
			finally
			{
				_finalizeInstall.Write(LogLevel.DebugHigh, "Finished generating property files.", LogOutputType.LogFile);
			}
		}
		catch (Exception e)
		{
			var msg = e.ToFullExceptionString(Int32.MaxValue);
			_finalizeInstall.Write(LogLevel.DebugHigh, () => "Error during finalize install " + msg,
				LogOutputType.LogFile);
		}
		finally
		{
			Shutdown();
		}
	}

	private void EnsureProperPermissions()
	{
		_finalizeInstall.Write(LogLevel.DebugHigh, "Ensuring proper permissions on files", LogOutputType.LogFile);
		try
		{
			var pathProvider = s_container.GetService<IPathProvider>();

			// grant all users the permissions to read/write the file
			GetPathProgData.ProgDataMisc("Options.json").GrantAccessToFile();
			GetPathProgData.ProgDataData("AudCal.ldaud").GrantAccessToFile();
			GetPathProgData.ProgDataMisc("FileIndex.lddb").GrantAccessToFile();

			// Make sure logs available for all users
			foreach (var log in Enum.GetNames(typeof(LogType)))
			{
				GetPathProgData.Logs(log + ".txt").GrantAccessToFile();
			}

			// Make sure some misc files are available to all users
			GetPathProgData.Misc("adlConfig.json").GrantAccessToFile();
			GetPathProgData.Misc("knownmeterlist.json").GrantAccessToFile();
			GetPathProgData.Misc("projectList.json").GrantAccessToFile();
		}
		catch (Exception x)
		{
			var msg = x.ToFullExceptionString(Int32.MaxValue);
			_finalizeInstall.Write(LogLevel.DebugHigh,
				() => $"Error occured while setting permissions on files {msg}",
				LogOutputType.LogFile);
		}
		finally
		{
			_finalizeInstall.Write(LogLevel.DebugHigh, "Finished ensuring proper permissions on files", LogOutputType.LogFile);
		}
	}

	private void SetLanguage()
	{
		var currentCulture = Options.Get("Options", "SelectedCulture", "pc");
		currentCulture = string.IsNullOrEmpty(currentCulture) ? "pc" : currentCulture;
		UserDefaultCulture = System.Globalization.CultureInfo.CurrentCulture.Clone() as System.Globalization.CultureInfo;
		var culture = UserDefaultCulture;
		if (currentCulture == "pc")
		{
			currentCulture = UserDefaultCulture.Name;
		}
		else
		{
			culture = new System.Globalization.CultureInfo(currentCulture);
		}

		SetDefaultCulture(culture);
		Lang.Language = currentCulture;
	}

	private void SetDefaultCulture(System.Globalization.CultureInfo culture)
	{
		// Make the calendar gregorian instead of whatever the local ones might be.
		culture.DateTimeFormat.Calendar = new System.Globalization.GregorianCalendar();
		System.Globalization.CultureInfo.CurrentCulture = culture;
		System.Globalization.CultureInfo.CurrentUICulture = culture;
		System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
		System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
	}


	private static ushort s_setupManagerPort = 0;
	private static IPortProvider s_portProvider = null;

	private static void TestForAndSetCommandLineArg(IEnumerable<string> cliArgs, Dictionary<string, string> settings, string name, string whatToSet = null, string value = "1",
		string valueIfAbsent = null)
	{
		// Override default set values based on command line arguments if necessary
		if (name.Contains('='))
		{
			var bookended = name.Split('=');
			whatToSet = whatToSet ?? bookended.FirstOrDefault();
			value = bookended.LastOrDefault();
		}
		else
		{
			whatToSet = whatToSet ?? name;
		}

		if (!cliArgs.Contains(name))
		{
			value = valueIfAbsent;
		}
		else if (settings.ContainsKey(whatToSet))
		{
			settings.Remove(whatToSet);
		}

		// Set the chrome browser arg if needed.
		if (!string.IsNullOrEmpty(value) && !settings.ContainsKey(whatToSet))
			settings.Add(whatToSet, value);
	}

	private static void TestForAndSetCommandLineArg(Dictionary<string, string> settings, string name, string whatToSet = null, string value = "1",
		string valueIfAbsent = null)
	{
		TestForAndSetCommandLineArg(LDEnvironmentLegacy.CommandLineArgs, settings, name, whatToSet, value, valueIfAbsent);
	}


	//Port for the Connection server to use to identify the other instance.
	/// <summary>
	/// Called after a file of this type was exported (not on the command line). Which definition
	/// file a type leaves behind, and when it may go, no file here states, so nothing is removed.
	/// </summary>
	public static void CheckAndRemoveDefFile(ExportFileType fileType)
	{
	}

	public static ushort GetNextAvailablePort()
	{
		return s_portProvider.GetNextAvailablePort();
	}

	public static void MarkPortAsAvailable(ushort port)
	{
		s_portProvider.ReturnPort(port);
	}

	public void SetColorTheme(SDK.LorvaDex.Core.ColorTheme color)
	{
		_generalLog.Write(LogLevel.DebugHigh, "SetColorTheme() - entering SetColorTheme", LogOutputType.LogFile);

		try
		{
			Current.Resources.MergedDictionaries.Clear();

			var colorRes = (LoadComponent(new Uri(color == SDK.LorvaDex.Core.ColorTheme.Dark ? "/Skins/Dark/DarkResources.xaml" : "/Skins/Light/LightResources.xaml",
				UriKind.Relative)) as ResourceDictionary)!;
			Current.Resources.MergedDictionaries.Add(colorRes);

			var brushRes = (LoadComponent(new Uri("/Skins/Styles/BrushResources.xaml",
				UriKind.Relative)) as ResourceDictionary)!;
			Current.Resources.MergedDictionaries.Add(brushRes);

			var styleRes = (LoadComponent(new Uri("/Skins/Styles/StyleResources.xaml",
				UriKind.Relative)) as ResourceDictionary)!;
			Current.Resources.MergedDictionaries.Add(styleRes);
		}
		catch (Exception ex)
		{
			ex.ToFullExceptionString(Int32.MaxValue);
			_generalLog.Error(ex);
		}
	}

	private void MigrateRegistryKeys()
	{
		try
		{
			if (Options.Get((string)null, "RegKeysMigrated", false))
			{
				return;
			}

			var registry = new RegistryAccess();
			var legacyKeyBasePath = registry.KeyBasePath;
			var newKeyBasePath = registry.KeyBasePath.Replace("G4", "SlmUtility-G4");
			var legacyBase = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(newKeyBasePath);
			if (legacyBase != null)
			{
				var newBase = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(legacyKeyBasePath);
				if (newBase != null)
					legacyBase.CopySubKey(newBase);
			}

			var legacyPath = registry.KeyBasePath.Replace(@"G4\", "");
			registry.DeleteAllSubkeys("SlmUtility-G4", legacyPath);
			registry.Set((string)null, "RegKeysMigrated", true);
		}
		catch (Exception e)
		{
			var msg = e.ToFullExceptionString(Int32.MaxValue);
			var exceptionMessage = $"App: Exception occurred in MigrateRegistryKeys().{Environment.NewLine}" +
			                       $"Exception: {msg}";
			_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
		}
	}

	private void SetNewFolderNames()
	{
		try
		{
			var oldPath =
				Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
				@"\PCB Lornetro\SlmUtility-G4\";
			var newPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
			              @"\PCB Lornetro\G4\";
			CreateNewFolders(oldPath, newPath);

			oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			          @"\PCB Lornetro\SlmUtility-G4\mnt";
			newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			          @"\PCB Lornetro\G4\Settings\831";
			CreateNewFolders(oldPath, newPath);
			oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			          @"\PCB Lornetro\SlmUtility-G4\Logs";
			newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			          @"\PCB Lornetro\G4\Logs";
			CreateNewFolders(oldPath, newPath);

			oldPath = Options.GetPath("Options", "DownloadFileSaveFolder", DefFilesPath).ToString();
			if (oldPath.Contains("SlmUtility-G4"))
			{
				newPath = oldPath.Replace("SlmUtility-G4", "G4");
				Options.Set("Options", "DownloadFileSaveFolder", newPath);
				CreateNewFolders(oldPath, newPath);
			}

			Options.DeleteSubkeyValue("Options", "XlsxFileSaveFolder");
			Options.DeleteSubkeyValue("Options", "SpecifyDownloadSubfolder");
		}
		catch (Exception e)
		{
			var msg = e.ToFullExceptionString(Int32.MaxValue);
			var exceptionMessage = $"App: Exception occurred in SetNewFolderNames().{Environment.NewLine}" +
			                       $"Exception: {msg}";
			_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
		}
	}

	private void CreateNewFolders(string oldPath, string newPath)
	{
		if (!Directory.Exists(newPath))
		{
			if (Directory.Exists(oldPath))
			{
				Directory.Move(oldPath, newPath);
			}
			else
			{
				Directory.CreateDirectory(newPath);
			}
		}
	}

	private void InitializeFolders()
	{
		try
		{
			_generalLog.Write(LogLevel.DebugHigh, "InitializeFolders() - Defining Paths", LogOutputType.LogFile);

			// Get DefFilesPath from the options, if it exists.  Otherwise, use default location.
			DefFilesPath = Options.GetPath("Options", "DownloadFileSaveFolder", DefFilesPath).ToString();

			// Remove LDBin or LDBIN, if > 4.0
			if (DefFilesPath.ToLower().Contains("ldbin"))
			{
				DefFilesPath = DefFilesPath.Remove(DefFilesPath.ToLower().IndexOf("ldbin"));
				Options.Set("Options", "DownloadFileSaveFolder", DefFilesPath);
			}
			CmdLine.CmdLineInputFolder = Options.GetPath("Options", "DefaultAudioInputFolder", CmdLine.DefCmdLineInputFolder);
			CmdLine.CmdLineOutputFolder = Options.GetPath("Options", "DefaultAudioSaveFolder", CmdLine.DefCmdLineOutputFolder);

			var folders = new List<string>
			{
				DefAppPath,
				DefFilesPath,
			};

			_generalLog.Write(LogLevel.DebugHigh, "InitializeFolders() - Creating Folders", LogOutputType.LogFile);

			foreach (var folder in folders)
			{
				try
				{
					Directory.CreateDirectory(folder);
				}
				catch (Exception e)
				{
					var msg = e.ToFullExceptionString(Int32.MaxValue);
					var exceptionMessage = $"App: Exception occurred in InitializeFolders() CreateDirectory.{Environment.NewLine}" +
					                       $"Exception: {msg}";
					_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
				}
			}
		}
		catch (Exception e)
		{
			var msg = e.ToFullExceptionString(Int32.MaxValue);
			var exceptionMessage = $"App: Exception occurred in InitializeFolders().{Environment.NewLine}" +
			                       $"Exception: {msg}";
			_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
		}

		_generalLog.Write(LogLevel.DebugHigh, "InitializeFolders() - Finished", LogOutputType.LogFile);
	}

  	private void RegisterGlobalExceptionHandling()
	{
		try
		{
			// this will crash instantly if the executable is not elevated and the event source doesn't exist
			if (!EventLog.SourceExists("G4UnhandledException"))
			{
				var logMessage = @"Calling EventLog.CreateEventSource() to create the G4EventLog";
				_generalLog.Write(LogLevel.DebugHigh, logMessage, LogOutputType.LogFile);
				//This calls is the one that will fail if it's not elevated or can't create the event log.

				EventLog.CreateEventSource("G4UnhandledException", "G4EventLog");
			}
		}
		catch (Exception ex)
		{
			var msg = ex.ToFullExceptionString(Int32.MaxValue);
			var exceptionMessage = @"Exception calling EventLog.CreateEventSource()" + Environment.NewLine +
			                       $"Exception: {msg}";
			_generalLog.Write(LogLevel.DebugHigh, exceptionMessage, LogOutputType.LogFile);
		}

		// handle WPF main thread dispatch exceptions
		DispatcherUnhandledException += App_DispatcherUnhandledException;

		// handle AppDomain UnhandledException event
		AppDomain.CurrentDomain.UnhandledException += (s, e) =>
		{
			if (e.ExceptionObject is AggregateException aggregateException)
			{
				var flatExceptions = aggregateException.Flatten();
				LogUnhandledException(flatExceptions, "AppDomain.CurrentDomain.UnobservedTaskException");
			}
			else
			{
				var ex = (Exception)e.ExceptionObject;
				LogUnhandledException(ex, "AppDomain.CurrentDomain.UnhandledException");
			}
		};

		// handle dispatcher thread exceptions
		Current.DispatcherUnhandledException += (s, e) => { LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException"); };

		// handle UnobservedTaskException
		TaskScheduler.UnobservedTaskException += (s, e) =>
		{
			e.SetObserved();
			var flatExceptions = e.Exception.Flatten();
			LogUnhandledException(flatExceptions, "TaskScheduler.UnobservedTaskException");
		};
	}

	private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		e.Handled = true;
		LogUnhandledException(e.Exception, "Application.DispatcherUnhandledException");
	}

	private void LogUnhandledException(Exception ex, string @event)
	{
		try
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendLine($"An application error occurred. Please contact BrireTo with the following information: ");
			sb.Append(@event);
			sb.Append(ex.ToFullExceptionString(Int32.MaxValue));
			var errorMessage = sb.ToString();

			_generalLog.Write(LogLevel.DebugHigh, errorMessage, LogOutputType.LogFile);

			if (EventLog.SourceExists("G4UnhandledException"))
			{
				var customLog = new EventLog("G4EventLog")
				{
					Source = "G4UnhandledException"
				};

				customLog.WriteEntry(errorMessage, EventLogEntryType.Error);
			}
		}
		catch (Exception logException)
		{
			logException.ToFullExceptionString(Int32.MaxValue);
		}
	}

	protected override void OnExit(ExitEventArgs e)
	{
		try
		{
			timer.Tick -= UiThreadTimerTick;
			timer.Stop();
			var cefDone = new TaskCompletionSource();
			Task.WhenAny(Task.WhenAll(_unpackingLegacyTask, cefDone.Task),
				Task.Delay(TimeSpan.FromSeconds(60))).ContinueWithAsync(() =>
			{
				if (!_unpackingLegacyTask.IsCompleted || !cefDone.Task.IsCompleted)
				{
					_generalLog.Write(LogLevel.Error, "Out of time, killing the process");
					Process.GetCurrentProcess().Kill();
				}
			}).SafeFireAndForget();

			if (Cef.IsInitialized)
			{
				Cef.Shutdown();
			}

			_unpackingLegacyTask.Wait();
			cefDone.SetResult();
		}
		catch (Exception exception)
		{
			exception.ToFullExceptionString(Int32.MaxValue);
		}

		base.OnExit(e);
	}
}
