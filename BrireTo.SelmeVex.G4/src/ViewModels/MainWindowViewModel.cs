/*
 * Acts as the main window's view model. It holds the tab list MeterCollection, which contains
 * meter, data-file and manager view models, and it reacts to string-keyed MessagePayload
 * notifications from the weak-reference messenger. Options are read from and written to the
 * persistence manager on each access. The constructor loads options and registers for messages.
 * Outside command-line mode it also starts the connection server, wires up the device panel and
 * schedules an update check. Calibration data moves along one path: an AudCalAutoSync message
 * calls SyncDatabases, which asks ShouldSyncAudCalDataBase and then calls SyncBetween, which can
 * lead to the calibration-due report. The static setup, history, help and AudCal managers are
 * created once and shared, and AddToMeterCollection keeps the first two at the top of the tab
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.G4.Views.Dialogs;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific.Utilities;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;


namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Class <c>MainWindowViewModel</c> contains all elements binding to MainWindow.xaml.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class MainWindowViewModel : ObservableObject, IOwnMeterCollection
    {
        /// <summary>
        /// These services are resolved from Ioc.Default once, when the type is first used, so the
        /// container must be configured before anything touches this class or its static members.
        /// </summary>
        private static readonly IPersistenceManager _persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
        private static readonly IDispatcherHelper _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
        private static readonly ILogProvider _logProvider = Ioc.Default.GetService<ILogProvider>();
        private static readonly IConnectionServerSupervisor _connectionServerSupervisor = Ioc.Default.GetService<IConnectionServerSupervisor>();
        /// <summary>
        /// Tab panel widths chosen by the VerticalScrollChanged message: the wider value is used
        /// while a vertical scrollbar is reported visible, the narrower one otherwise, and the
        /// narrower one is also the starting width.
        /// </summary>
        private static readonly int s_devicePanelWidth_NoScrollbar = 226;
        private static readonly int s_devicePanelWidth_Scrollbar = 242;

        //instance variables
        private readonly ManualManagement _manualManagement;
        /// <summary>
        /// These static managers are created lazily by their property getters and shared by every
        /// instance. s_setupManager is also compared by reference in AddToMeterCollection to decide
        /// tab placement.
        /// </summary>
        private static ConfigManagerViewModel s_setupManager = null;
        private static CalHistoryViewModel s_calHistoryManager = null;
        /// <summary>
        /// Assigned only in OpenAudCal, which creates the instance the first time and reuses it
        /// afterwards.
        /// </summary>
        static public AudCalViewModel AudCalManager { get; set; } = null;
        private static HelpManagerViewModel s_helpManager = null;
        /// <summary>
        /// This per-instance help view model is built in the constructor from this instance's
        /// collection. It is a separate object from the static HelpManager.
        /// </summary>
        private HelpManagerViewModel _helpManagerVM;
        private int _mainWindowWidth;

        private const string englishLanguageMenuItem = "English";
        private const string frenchLanguageMenuItem = "Français";
        private const string italianLanguageMenuItem = "Italiano";

        private Visibility _helpViewVisibility;
        private bool _enableMultiMeterOptionUpload;
        /// <summary>
        /// Records, for each meter key from MeterKeyProvider, the answer given to the AudCal sync
        /// prompt in this session. ShouldSyncAudCalDataBase reads this map so that a meter is asked
        /// only once, and SyncDatabases reads it to decide whether to offer enabling AudCal.
        /// </summary>
        private Dictionary<string, MessageBoxResult> _visitedMeters;
        /// <summary>
        /// Starts at 0, so the first tab counts as selected until SelectedIndex is assigned.
        /// </summary>
        private int _selectedIndex;
        private bool _enableAudCal;
        private bool _setupMgrButtonVisible;
        private string _processingMessage;

        /// <summary>
        /// Each of these expression-bodied properties builds a new RelayCommand on every read. This
        /// command starts the asynchronous OpenManual through SafeFireAndForget without awaiting
        /// it, so its exceptions do not reach the caller.
        /// </summary>
        public RelayCommand<ManualType> CommandOpenManual => new(mt => OpenManual(mt).SafeFireAndForget());

        /// <summary>
        /// This command only broadcasts the DiscoverMeters notification, and ProcessMessage in this
        /// class has no case for it.
        /// </summary>
        public RelayCommand DiscoverMetersCommand => new(() => WeakReferenceMessenger.Default.Send(new MessagePayload("DiscoverMeters")));

        public RelayCommand SetupManagerCommand => new(OpenSetupManager);

        public RelayCommand CalibrationHistoriesCommand => new(OpenCalHistories);

        public RelayCommand OpenAudCalCommand => new(OpenAudCal);

        public RelayCommand HelpManagerCommand => new(OpenTabForHelpPanel);


        //Instance Properties
        public ObservableCollection<ILegacyCompliant> MeterCollection { get; set; }

        /// <summary>
        /// Set to true only for the duration of an update download in CheckForUpdates, and reset to
        /// false in its finally block.
        /// </summary>
        public bool PreventClose { get; set; }

        public string ProcessingMessage
        {
            get => _processingMessage;
            set => SetProperty(ref _processingMessage, value);
        }

        /// <summary>
        /// These option properties read or write the persistence store under the "Options" section
        /// on every access, with nothing cached. When no value has been stored, each of them reads
        /// as true.
        /// </summary>
        public static bool ShowFilesForAllModes
        {
            get => _persistenceManager.Get("Options", "ShowFilesForAllModes", true);
            set => _persistenceManager.Set("Options", "ShowFilesForAllModes", value);
        }
        public static bool OpenFilesAfterDownload
        {
            get => _persistenceManager.Get("Options", "OpenFilesAfterDownload", true);
            set => _persistenceManager.Set("Options", "OpenFilesAfterDownload", value);
        }
        public static bool ExportFilesToXlsx
        {
            get => _persistenceManager.Get("Options", "ExportFilesToXlsx", true);
            set => _persistenceManager.Set("Options", "ExportFilesToXlsx", value);
        }
        public static bool ExportFilesToJson
        {
            get => _persistenceManager.Get("Options", "ExportFilesToJson", true);
            set => _persistenceManager.Set("Options", "ExportFilesToJson", value);
        }
        public static bool ShowGeneralInfoDialog
        {
            get => _persistenceManager.Get("Options", "ShowGeneralInfoDialog", true);
            set => _persistenceManager.Set("Options", "ShowGeneralInfoDialog", value);
        }

        /// <summary>
        /// Loaded in the constructor with defaults of 2 and 15, and overwritten by the
        /// SetStatusInterval and SetScanPeriod messages. Neither property writes its value back to
        /// the persistence store.
        /// </summary>
        public static int StatusInterval { get; set; }

        public static int ScanPeriod { get; set; }

        public HelpManagerViewModel HelpManagerVM
        {
            get => _helpManagerVM;
            set => SetProperty(ref _helpManagerVM, value);
        }

        public int MainWindowWidth
        {
            get => _mainWindowWidth;
            set => SetProperty(ref _mainWindowWidth, value);
        }

        public bool EnableAudCal
        {
            get => _enableAudCal;
            set => SetProperty(ref _enableAudCal, value);
        }

        public bool SetupMgrButtonVisible
        {
            get => _setupMgrButtonVisible;
            set => SetProperty(ref _setupMgrButtonVisible, value);
        }

        public Visibility HelpViewVisibility
        {
            get => _helpViewVisibility;
            set => SetProperty(ref _helpViewVisibility, value);
        }

        public bool EnableMultiMeterOptionUpload
        {
            get => _enableMultiMeterOptionUpload;
            set => SetProperty(ref _enableMultiMeterOptionUpload, value);
        }


        /// <summary>
        /// The constructor sets this to -1, meaning no selection. SelectedMeter returns null for
        /// -1, for any index outside the collection, and for an item that is not a BaseViewModel.
        /// </summary>
        public int SetupSelectedMeterIndex { get; set; }

        public BaseViewModel SelectedMeter => (SetupSelectedMeterIndex < 0 || SetupSelectedMeterIndex >= MeterCollection.Count) ? null : MeterCollection[SetupSelectedMeterIndex] as BaseViewModel;

        public IDevicePanelViewModel DevicePanelVM { get; set; }

        /// <summary>
        /// The first read builds the setup manager from the connection service, process starter and
        /// command-line app taken from the container, and every later read returns that same
        /// instance.
        /// </summary>
        public static ConfigManagerViewModel SetupManager
        {
            get
            {
                if (s_setupManager is null)
                {
                    var connServ = Ioc.Default.GetService<IConnectionService>();
                    var startProc = Ioc.Default.GetService<IStartProcess>();
                    var cmdLine = Ioc.Default.GetService<CommandLineApp>();
                    s_setupManager = new ConfigManagerViewModel(connServ, _logProvider, startProc, cmdLine);
                }
                return s_setupManager;
            }
        }

        /// <summary>
        /// The first read builds the help manager from MainWindow.MainWindowVM's collection and
        /// device panel, so MainWindow.MainWindowVM must already be set by then.
        /// </summary>
        public static HelpManagerViewModel HelpManager
        {
            get 
            {
                if (s_helpManager is null) 
                {
                    s_helpManager = new HelpManagerViewModel(MainWindow.MainWindowVM.MeterCollection, MainWindow.MainWindowVM.DevicePanelVM);
                }
                return s_helpManager;
            }
        }

        /// <summary>
        /// This method disposes the shared setup manager if one exists but does not clear
        /// s_setupManager.
        /// </summary>
        public static void DisposeSetupManager()
        {
            s_setupManager?.Dispose();
        }

        /// <summary>
        /// The constructor also creates this manager, so after any instance has been built this
        /// getter returns that existing object.
        /// </summary>
        public static CalHistoryViewModel CalHistoryManager
        {
            get
            {
                if (s_calHistoryManager is null)
                {
                    s_calHistoryManager = new CalHistoryViewModel(_dispatcherHelper);
                }
                return s_calHistoryManager;
            }
        }

        /// <summary>
        /// When the selection changes, the tab that loses it is suspended and the tab that gains it
        /// is resumed, provided they implement ISuspendable. For example, moving from 0 to 2 sets
        /// item 0 to Suspended = true before the change notification is raised, and then sets item
        /// 2 to Suspended = false.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Reassigning the current index returns early, so the current tab is not suspended
                // and resumed again.
                if (value == _selectedIndex) return;
                int previousValue = _selectedIndex;
                // The range checks cover -1 (no selection) and an index left over after tabs were
                // removed, either of which would otherwise throw on the indexer.
                if (previousValue >= 0 && previousValue < MeterCollection.Count)
                {
                    if (MeterCollection?[previousValue] is ISuspendable previousLive) previousLive.Suspended = true;
                }
                SetProperty(ref _selectedIndex, value);
                if (value >= 0 && value < MeterCollection.Count)
                {
                    if (MeterCollection?[value] is ISuspendable currentLive) currentLive.Suspended = false;
                }
            }
        }

        /// <summary>
        /// The WebBrowser used for displaying and printing PDF documents
        /// This is part of the window and need to be set.
        /// </summary>
        public ILDWebBrowser PrintPdfBrowser { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cmdLine"></param>
        public MainWindowViewModel(CommandLine cmdLine)
        {
            // The manual service is resolved here, per instance, because OpenManual depends on it.
            _manualManagement = Ioc.Default.GetService<ManualManagement>();

            // initialize fields
            _mainWindowWidth = s_devicePanelWidth_NoScrollbar;
            _visitedMeters = new Dictionary<string, MessageBoxResult>();
            MeterCollection = [];

            // HelpViewVisibility is set twice in a row, so it ends as Visible, and each assignment
            // raises its own change notification.
            HelpViewVisibility = Visibility.Hidden;
            HelpViewVisibility = Visibility.Visible;

            SetupSelectedMeterIndex = -1;

            // The cal-history manager is created eagerly here, so it exists before any tab
            // placement logic reads it.
            if (s_calHistoryManager is null) s_calHistoryManager = new CalHistoryViewModel(_dispatcherHelper);

            // Options are loaded with their defaults: AudCal off, status interval 2, scan period
            // 15, no-motion warning period 15, and exclusion of bumped data on. The last two are
            // copied into the static SpartanG4Options.
            EnableAudCal = _persistenceManager.Get("Options", "EnableAudCal", false);
            StatusInterval = _persistenceManager.Get("Options", "StatusInterval", 2);
            ScanPeriod = _persistenceManager.Get("Options", "ScanPeriod", 15);
            SpartanG4Options.NoMotionWarningPeriod = _persistenceManager.Get("Options", "NoMotionWarningPeriod", 15);
            SpartanG4Options.ExcludeBumpedData = _persistenceManager.Get("Options", "ExcludeBumpedData", true);

            // This flag is read from the "Debugging" section, not from "Options".
            EnableMultiMeterOptionUpload = _persistenceManager.Get("Debugging", nameof(EnableMultiMeterOptionUpload), false);

            // Registration is done with the weak-reference messenger, so ProcessMessage receives
            // every MessagePayload sent on Default without the messenger keeping this instance
            // alive.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            // In command-line mode none of the steps below run: no BLE prompt, no connection
            // server, no device panel, no help view model, no update check and no collection
            // synchronization. DevicePanelVM and HelpManagerVM therefore stay null in that mode.
            if (!(cmdLine.CommandLineMode))
            {
                //Check for BLE Dongle
                if (BLETools.DetectBleDongle() == BleDetectionState.Detected)
                {
                    // The prompt appears only when a dongle is detected. The ConfigBle entry in
                    // the don't-show list lets the user suppress it, and the restart notice
                    // follows only a Yes answer.
                    if (MsgBox.Show(Resources.GIDS_CONFIG_BLE_BODY,
                            Resources.GIDS_CONFIG_BLE_TITLE, MessageBoxButton.YesNo, MessageBoxImage.None,
                            MessageBoxResult.None, WindowStyle.None, DontShowList.ConfigBle) == MessageBoxResult.Yes)
                    {
                        //turn on BLE service
                        BLETools.EnableBLEOnWindows7();
                        MsgBox.Show(Resources.GIDS_RESTART_REQUIRED_BODY, Resources.GIDS_RESTART_REQUIRED);
                    }
                }

                // The connection server is started before the device panel view model is resolved
                // below.
                _connectionServerSupervisor.StartUpConnectionServer(false);
                try
                {
                    // This instance is registered as the IOwnMeterCollection owner before the
                    // device panel is resolved. Anything that reads the wrapper during that
                    // resolution therefore finds this collection.
                    var ownerWrapper = Ioc.Default.GetService<IDependencyWrapper<IOwnMeterCollection>>() as DependencyWrapper<IOwnMeterCollection>;
                    if (ownerWrapper is not null)
                        ownerWrapper.Instance = this;
                    // The device panel is also published under the name "DevPanelVM" through
                    // NamedSourceExtension.
                    DevicePanelVM = Ioc.Default.GetService<IDevicePanelViewModel>();
                    NamedSourceExtension.Add("DevPanelVM", DevicePanelVM);
                }
                catch (Exception e)
                {
                    // A failure here is only passed to ToFullExceptionString, and construction
                    // continues. DevicePanelVM may then be null, and the help view model and
                    // Spartan file tabs would receive null.
                    e.ToFullExceptionString();
                }

                // This help view model shares MeterCollection with the window, so tabs added later
                // are visible to it.
                HelpManagerVM = new HelpManagerViewModel(MeterCollection, DevicePanelVM);
                // Task.Run lets the constructor return at once. The collection synchronization
                // that follows lets other threads change MeterCollection while it is bound to the
                // UI.
                Task.Run(DelayedAutoUpdateCheck); //handle the update check to keep main window from waiting

                //add support for updating UI from other view models
                BindingOperations.EnableCollectionSynchronization(MeterCollection, new object());
            }
        }

        /// <summary>
        /// Waits 5 seconds for the UI to finish rendering, then runs the update check on the UI thread.
        /// </summary>
        private async Task DelayedAutoUpdateCheck()
        {
            // This delay runs on a thread-pool thread because the method is started with Task.Run,
            // so the UI thread is not blocked.
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(true);
            // The check is marshalled onto the UI thread because it shows message boxes. Awaiting
            // the dispatcher operation completes when AutoUpdateCheck returns its task, not when
            // the check itself finishes.
            await Application.Current.Dispatcher.BeginInvoke(new Func<Task>(AutoUpdateCheck));
        }

        /// <summary>
        /// Runs the update check with the stored update policies.
        /// </summary>
        private async Task AutoUpdateCheck()
        {
            // Each stored policy becomes a Yes or No flag. Documents and firmware default to Yes,
            // while application updates default to No.
            IPersistenceManager persistenceManager = App.Options;
            // Check for updates in background
            CheckForDocs autoUpdateDocs = persistenceManager.Get("AutoUpdate", "DocUpdatePolicy",true) ? CheckForDocs.Yes : CheckForDocs.No;
            CheckForFw autoUpdateFw = persistenceManager.Get("AutoUpdate", "FwUpdatePolicy", true) ? CheckForFw.Yes : CheckForFw.No;
            CheckForApps autoUpdateApp = persistenceManager.Get("AutoUpdate", "AppUpdatePolicy", false) ? CheckForApps.Yes : CheckForApps.No;
            await CheckForUpdates(persistenceManager, TypeOfCheck.Automatic, autoUpdateDocs
                , autoUpdateFw
                , autoUpdateApp);
        }

        /// <summary>
        /// Checks for Updates and performs updates if requested by the user
        /// </summary>
        private async Task<bool> CheckForUpdates(IPersistenceManager options, TypeOfCheck typeOfCheck
            , CheckForDocs autoUpdateDocs
            , CheckForFw autoUpdateFw
            , CheckForApps autoUpdateApp
            )
        {
            // The method returns true only when the user accepted the update and DownloadUpdates
            // reported success. A declined offer, a failed download and an exception all leave it
            // false.
            bool updateResult = false;
            AutoUpdateManager updateManager = Ioc.Default.GetService<AutoUpdateManager>();
            (bool b, AutoUpdateStage result) = await updateManager.CheckForUpdates(
                typeOfCheck,
                autoUpdateDocs,
                autoUpdateFw,
                autoUpdateApp);
            
            // b reports whether the check itself succeeded. The dialog is shown only when the
            // check succeeded and found updates.
            if (b && result.HasUpdates)
            {
                // The G4NoThanksAutoUpdate entry in the don't-show list lets the user hide this
                // offer, and any stored answer is read again in the No branch below.
                var UpdateFound = MsgBox.Show(Resources.GIDS_AutoUpdateMessage + Environment.NewLine + result.UpdateListMsg, Resources.GIDS_NewContentAvailable,
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, DontShowList.G4NoThanksAutoUpdate);
                if (UpdateFound == MessageBoxResult.Yes)
                {
                    // ShowProcGears returns an id that must be passed back to HideProcGears. The
                    // finally block does this, so the busy indicator is removed whatever happens
                    // during the download.
                    int waitId = await MainWindow.ShowProcGears(Resources.GIDS_DownloadingContent);
                    try
                    {
                        //since we'll be closing the app at the final restart, we don't want to stop that because we got other things to do.
                        PreventClose = true;
                        // DownloadUpdates fills issuesList on failure. The failure message joins
                        // the issues with a newline and a tab, placing one issue on each indented
                        // line.
                        List<string> issuesList = [];
                        if (await updateManager.DownloadUpdates(result, issuesList))
                        {
                            MsgBox.Show(Resources.GIDS_DownloadingFinished, Resources.GIDS_DownloadComplete);
                            updateResult = true;
                        }
                        else
                        {
                            MsgBox.Show(string.Format(Resources.GIDS_UpdateDownloadFailure, string.Join("\n\t", issuesList)), Resources.GIDS_ERROR);
                        }
                        
                        
                    }
                    catch(Exception ex)
                    {
                        // A download exception only reaches ToFullExceptionString, so no message
                        // box is shown and the method returns false.
                        ex.ToFullExceptionString();
                    }
                    finally
                    {
                        MainWindow.HideProcGears(waitId);
                        PreventClose = false;  // since use only used to block for final message which only occurs after download is complete.
                    }


                }
                else if (UpdateFound == MessageBoxResult.No)
                {
                    // Check to see if user previously hit "do not ask me again" button.   
                    if (options.TryGet<MessageBoxResult>("HideDialogsResults",
                            DontShowList.G4NoThanksAutoUpdate.ToString(), out var result2))
                    {
                        // Turn off application check for updates
                        if (result2 == MessageBoxResult.No)
                        {
                            // These writes turn off all three automatic update policies. They
                            // happen only when the hidden-dialog store holds No for this dialog,
                            // so the next AutoUpdateCheck passes No for documents, firmware and
                            // apps.
                            options.Set("AutoUpdate", "DocUpdatePolicy", false);
                            options.Set("AutoUpdate", "FwUpdatePolicy", false);
                            options.Set("AutoUpdate", "AppUpdatePolicy", false);
                        }
                    }
                    // Whether or not the policies were changed, the updates just offered are
                    // passed to IgnoreUpdates on every No answer.
                    updateManager.IgnoreUpdates(result);
                }
            }

            return updateResult;
        }

        /// <summary>
        /// This method disposes the device panel and discards any exception from Dispose.
        /// </summary>
        public void Close()
        {
            try
            {
                DevicePanelVM?.Dispose();
            }
            catch { /* ignored */ }
        }


        //ProcessMessage will be responsible to handle view model changes by executing commands/lambdas
        private void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            // Handling is selected by the Notification string, and unknown strings are ignored.
            // The casts on MessageObj in several cases throw if the payload has a different type.
            switch (notificationMessage.Notification)
            {
                case "SetStatusInterval":
                    MainWindowViewModel.StatusInterval = (int)notificationMessage.MessageObj;
                    break;
                case "SetScanPeriod":
                    MainWindowViewModel.ScanPeriod = (int)notificationMessage.MessageObj;
                    break;
                case "OpenDataFileSuccess":
                    // create a active file for each file opened.
                    if (notificationMessage.MessageObj is List<ILDRecord> dataFiles)
                    {
                        // Tabs are added on the UI thread. Each SpartanRecord gets a new file view
                        // model with its own audio player at volume 1, and other record types are
                        // skipped.
                        _dispatcherHelper.CheckBeginInvokeOnUi(() => {
                            foreach (ILDRecord fileObj in dataFiles)
                            {
                                if (fileObj is SpartanRecord spFile)
                                {
                                    var audioPlayer = new WindowsAudioPlayer(_persistenceManager) {Volume = 1};
                                    var embedURL = $"http://{SlmConstants.IPv4Localhost}:{SetupManager.Port}";
                                    var pathProvider = Ioc.Default.GetService<IPathProvider>();
                                    var spartanFileVm = new SpartanFileViewModel(DevicePanelVM, spFile, pathProvider, audioPlayer, embedURL);
                                    spartanFileVm.LocalizedURL = embedURL + "/" + Lang.Language + "/";
                                    // These tabs are appended directly, not through
                                    // AddToMeterCollection. As a result there is no
                                    // duplicate-header check, no placement after the manager tabs
                                    // and no SwitchDisplayedMeter message.
                                    MeterCollection.Add(spartanFileVm);
                                }
                            }
                        });
                    }
                    break;
                case "AudCalAutoSync":
                    // The sync runs on a thread-pool task with suppressEmptyReport set to true, so
                    // a sync that changed nothing shows no report.
                    if (notificationMessage.MessageObj is MeterViewModel audCalMvm)
                    {
                        //sync first in case user wants to enable this guy, the sync will get all of the latest updates first.
                        Task.Run(() => SyncDatabases(audCalMvm, true));
                    }

                    break;
                case "ShowMeterInOrgG4":
                    try
                    {
                        if (notificationMessage.MessageObj is ILegacyCompliant meterViewModel)
                        {
                            // The call to AddToMeterCollection is marshalled onto the UI thread,
                            // and AddToMeterCollection marshals its own insert as well.
                            _dispatcherHelper.CheckBeginInvokeOnUi(() => {
                                AddToMeterCollection(meterViewModel);
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        ex.ToFullExceptionString();
                    }

                    break;
                case "UpdateMeterInOrgG4":
                    try
                    {
                        if (notificationMessage.MessageObj is ILegacyCompliant modifiedVM)
                        {
                            // Unlike ShowMeterInOrgG4, this call is not marshalled onto the UI
                            // thread, so it runs on the sender's thread.
                            ModifyMeterInCollection(modifiedVM);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message is read into a local variable and not used
                        // further, so a failure here is silent.
                        string message = ex.Message;
                    }
                    break;

                case "VerticalScrollChanged":
                    var scrollVisibility = (Visibility)notificationMessage.MessageObj;
                    // The tab width is switched between the two stored widths, and any visibility
                    // other than Visible selects the narrow one.
                    MainWindowWidth = (scrollVisibility == Visibility.Visible) ? s_devicePanelWidth_Scrollbar : s_devicePanelWidth_NoScrollbar;
                    break;
                // These two cases show the payload's Message string, not MessageObj.
                case "ShowMsgBox":
                    MsgBox.Show(notificationMessage.Message, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information); 
                    break;
                case "ShowErrorMsgBox":
                    MsgBox.Show(notificationMessage.Message, Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error); 
                    break;
                // This cast throws if MessageObj is not a bool.
                case "ShowSetupManagerButton":
                    var setupMgrButtonVisible = (bool)notificationMessage.MessageObj;
                    SetupMgrButtonVisible = setupMgrButtonVisible;
                    break;
                case "JsonClientFailedToConnect":
                    // The message differs by whether a process named JalbeLix is running
                    // at this moment.
                    MsgBox.Show(Process.GetProcessesByName("JalbeLix").Any() ?
                        Resources.GIDS_FAILED_TO_CONN_TO_CONN_SERV_RUNNING : Resources.GIDS_FAILED_TO_CONN_TO_CONN_SERV_NOT_RUNNING);
                    break;
                
                // The first MeterViewModel whose current connection has the same ModelKey gets the
                // new connection. When nothing matches, nothing changes.
                case "ConnectionReplaced":
                {
                    if (notificationMessage.MessageObj is ILDConnection conn)
                    {
                        var meterViewModel = MeterCollection.FirstOrDefault(m => {
                            return m is MeterViewModel mm && mm.Model.Connection.ModelKey == conn.ModelKey;
                        }) as MeterViewModel;
                        if (meterViewModel != null) meterViewModel.Model.Connection = conn; 
                    }
                    break;
                }
                case "ShowHelpManager":
                    OpenTabForHelpPanel();
                    break;
            }
        }

        /// <summary>
        /// Add new Tab to the collection
        /// </summary>
        /// <param name="addedVm">new view model</param>
        public void AddToMeterCollection(ILegacyCompliant addedVm)
        {
            // A view model with no nickname takes its Header as the nickname, both here and in
            // ModifyMeterInCollection, so later lookups by nickname still find it.
            try
            {
                if (string.IsNullOrEmpty(addedVm.Nickname))
                {
                    addedVm.Nickname = addedVm.Header;
                }

                // The setup manager itself always goes to index 0. Any other view model is placed
                // after the setup manager and the history manager, for each of them already in the
                // collection. For example, with both present the new tab goes to index 2, and with
                // only the history tab present it goes to index 1.
                var indexToInsert = 0;
                // Duplicates are detected by Header, and the check runs before the insert below is
                // queued. The SwitchDisplayedMeter message is still sent for a duplicate, carrying
                // the new view model.
                var alreadyAdded = MeterCollection.Any(m => m.Header == addedVm.Header);
                //don't let anything come before setup manager instance if available...
                if (addedVm != s_setupManager)
                {
                    //kind of a hack to enforce only 1 settings manager at the top of the list
                    if (s_setupManager != null && MeterCollection.Contains(s_setupManager)) indexToInsert++;
                    //..or the audiometer calibration history VM
                    if (CalHistoryManager != null && MeterCollection.Contains(CalHistoryManager)) indexToInsert++;
                }

                if (!alreadyAdded)
                {
                    // If this runs off the UI thread, CheckBeginInvokeOnUi may queue the insert.
                    // The SwitchDisplayedMeter message below can then be sent before the tab
                    // exists.
                    _dispatcherHelper.CheckBeginInvokeOnUi(() => { MeterCollection.Insert(indexToInsert, addedVm); });
                }

                //force open meter tab, particularly for the audiometer because we won't always connect to the device.
                WeakReferenceMessenger.Default.Send(new MessagePayload("SwitchDisplayedMeter", addedVm));
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// This updates only the connection of an existing tab, leaving the tab itself in place.
        /// </summary>
        public void ModifyMeterInCollection(ILegacyCompliant modifiedVm)
        {
            try
            {
                if (string.IsNullOrEmpty(modifiedVm.Nickname))
                {
                    modifiedVm.Nickname = modifiedVm.Header;
                }

                for (int i = 0; i < MeterCollection.Count; i++)
                {
                    // The match compares against the incoming header with each space replaced by "
                    // - ". For example, "A B" matches a tab headed "A - B". Only the first match
                    // is changed.
                    if (MeterCollection[i].Header == modifiedVm.Header.Replace(" ", " - "))
                    {
                        var viewModel = MeterCollection[i];
                        ILDConnection connection = null;
                        // The connection is taken from the incoming view model if it is a
                        // MeterViewModelBase or a MeterViewModel, and otherwise null is assigned.
                        // If the matched tab is not a MeterViewModel, the cast below throws and
                        // the catch handles it.
                        if (modifiedVm is MeterViewModelBase mvmb)
                        {
                            connection = mvmb.Model.Connection;
                        }
                        else if (modifiedVm is MeterViewModel mvm)
                        {
                            connection = mvm.Model.Connection;
                        }
                        ((MeterViewModel)viewModel).Model.Connection = connection;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        public void CloseAll<T>() where T : ILegacyCompliant
        {
            // ToList takes a snapshot first, because CloseMeterTab removes items from
            // MeterCollection while the loop runs.
            foreach (var vm in MeterCollection.Where(x => x is T).ToList())
            {
                CloseMeterTab(null, vm);
            }
        }

        /// <summary>
        /// When lcvm is null, only the MeterTabViewIsVisible message is sent and nothing is
        /// removed, so headerStr alone closes nothing.
        /// </summary>
        public void CloseMeterTab(string headerStr, ILegacyCompliant lcvm)
        {
            // deviceHeader prefers the nickname, which is the name shown in the device panel, and
            // falls back to the header. vmHeader is always the header used in the collection.
            WeakReferenceMessenger.Default.Send(new MessagePayload("MeterTabViewIsVisible", "true"));
            // the name that would go in the DevicePane
            string deviceHeader = (lcvm != null) ? ((string.IsNullOrEmpty(lcvm.Nickname)) ? lcvm.Header : lcvm.Nickname) : headerStr;
            // the name in MeterCollection
            string vmHeader = lcvm?.Header ?? headerStr;
            if (lcvm != null)
            {
                try
                {
                    //get the actual vm that's in the meterCollection
                    var deviceTypeVm = MeterCollection.FirstOrDefault(m => m is MeterViewModel mvm && mvm.MeterTabVM == lcvm);
                    // The caller may pass a meter's inner tab view model. If so, the
                    // MeterViewModel that owns it is removed instead, because that object is the
                    // one stored in the collection.
                    if (deviceTypeVm != null)
                    {
                        lcvm = deviceTypeVm;
                    }
                    // Removal uses the synchronous UI invoke, so the tab is gone before the meter
                    // is shut down below.
                    _dispatcherHelper.CheckInvokeOnUi(() =>
                        MeterCollection?.Remove(lcvm)
                    );

                    // The audio stream is stopped first, then the meter is marked as closing, then
                    // it is disposed.
                    if(lcvm is MeterViewModel mv) {
                        mv.Model?.KillAudioStream(AudioStreamKillCause.AudioPlayerClosing);
                        mv.IsClosing = true;
                        mv.Dispose();
                    }
                    // An M730 meter stops its live data updates, and a Spartan-based model is also
                    // sent a raw "disconnect" command.
                    if(lcvm is M730MeterViewModel m730vm)
                    {
                        m730vm.IsClosing = true;
                        m730vm.StopLiveDataUpdates();
                        if(m730vm.Model is SpartanMeterModelBase meterModel)
                            meterModel.SendSpartanRawCommand("disconnect", false);
                    }
                }
                catch (Exception ex)
                {
                    string message = ex.ToFullExceptionString();
                    LogFileStd.WriteLog("Exception occurred while removing meter from MeterListing or MeterCollection. Exception: " + message);
                }
                // The device panel is told to close the entry under the nickname, and also under
                // the header when the two differ, so whichever name it used is covered.
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterInDevicePanel", deviceHeader));
                if (deviceHeader != vmHeader)
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterInDevicePanel", vmHeader));
                }

                // After every removal that had a view model, the multi-select column is reset with
                // an EventType value of 2.
                JObject returnObj = new JObject
                {
                    { "EventType", 2 }
                };
                WeakReferenceMessenger.Default.Send(new MessagePayload("ResetMultiSelectColumn", returnObj));
            }
        }
        public void RemoveFromMeterCollection(ILegacyCompliant meterVM)
        {
            // This removal is not marshalled onto the UI thread and performs none of the shutdown
            // steps of CloseMeterTab.
            MeterCollection.Remove(meterVM);
        }

        /// <summary>
        /// Opens the manual.
        /// </summary>
        /// <param name="manualType">Type of the manual.</param>
        private async Task OpenManual(ManualType manualType)
        {
            // An empty name means no local manual is known. The method then fetches documents and
            // polls again before offering a full update.
            string fileName = _manualManagement.GetManualFileName(manualType);

            if (string.IsNullOrEmpty(fileName))
            {
                // Check for updates for documents (not firmware or application) because they may not have
                // been downloaded or not downloaded in a long time.

                AutoUpdateManager updateManager = Ioc.Default.GetService<AutoUpdateManager>();
                AutoUpdateStage result = new AutoUpdateStage();
                // Only a difference of documents is requested, with firmware off. The returned
                // flag is not used, and the polling below decides what happens next.
                bool updateResult = await updateManager.DiffLocalAndRemote(CheckForDocs.Yes, CheckForFw.No, 
                result);
                // With retries at 10, the post-decrement test lets the body run 11 times, so the
                // method waits about 1.1 seconds at most before giving up.
                int retries = 10;
                do
                {
                    await Task.Delay(100);
                    fileName = _manualManagement.GetManualFileName(manualType);
                    if (!string.IsNullOrEmpty(fileName))
                        break;
                } while (retries-- > 0);
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                try
                {
                    // A known path whose file is missing triggers one more document difference,
                    // and the file is then opened without checking again.
                    if (File.Exists(fileName) == false)
                    {
                        AutoUpdateManager updateManager = Ioc.Default.GetService<AutoUpdateManager>();
                        AutoUpdateStage result = new AutoUpdateStage();
                        bool updateResult = await updateManager.DiffLocalAndRemote(CheckForDocs.Yes, CheckForFw.No, 
                            result);
                    }

                    // UseShellExecute makes the system open the file with its associated
                    // application.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = fileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
            else
            {
                //retry or continue message with options.
                var choice = MsgBox.ShowCustom(Resources.GIDS_DocumentMissing, Resources.GIDS_DocumentMissingTitle, 
                    new List<ButtonDescription>()
                    {
                        new ButtonDescription()
                            {IsDefault = true, Text = Resources.GIDS_YES,
                                Result = LDMessageBoxResult.Yes},
                        new ButtonDescription()
                            {Text = Resources.GIDS_DocumentsOnly,
                                Result = LDMessageBoxResult.No},
                        new ButtonDescription()
                            {IsCancel = true, Result = LDMessageBoxResult.Cancel, Text = Resources.GIDS_NO }
                    });
                // In the custom dialog, Yes updates documents and firmware, the Documents Only
                // button updates only documents, and No (the cancel button) stops here.
                if (choice != MessageBoxResult.Cancel)
                {
                    if (await CheckForUpdates(App.Options, TypeOfCheck.Manual, CheckForDocs.Yes, 
                            choice == MessageBoxResult.Yes ? CheckForFw.Yes : CheckForFw.No, CheckForApps.No))
                    {
                        // The method calls itself after a successful update. If the manual is
                        // still missing, the dialog appears again.
                        await OpenManual(manualType);
                    }
                    
                }
            }
        }

        public void OpenSetupManager()
        {
            // Opening a manager tab goes through AddToMeterCollection, so a second request only
            // switches to the existing tab.
            AddToMeterCollection(SetupManager);
        }
        
        private void OpenTabForHelpPanel()
        {
            // The tab uses the static HelpManager, not the per-instance HelpManagerVM.
            AddToMeterCollection(HelpManager);
            HelpViewVisibility = Visibility.Visible;
        }

        private void OpenCalHistories()
        {
            AddToMeterCollection(CalHistoryManager);
        }

        /// <summary>
        /// Reading SetupManager in the condition below creates it if needed, so in practice
        /// AudCalManager is created once and reused after that.
        /// </summary>
        public void OpenAudCal()
        {
            //Even if user doesn't have access make this guy and disable it later until password is provided.
            if (AudCalManager == null && SetupManager != null)
            {
                AudCalManager = new AudCalViewModel();
            }

            AddToMeterCollection(AudCalManager);
        }

        /// <summary>
        /// The method returns the next number to append to a header. Headers containing headerText
        /// contribute their numeric remainder, and an exact match counts as 0. For example, "X",
        /// "X3" and "Xabc" give known values {0, 3} and return 4. With no matches the result is 0.
        /// </summary>
        public int NextBuildingNumber(string headerText = "")
        {
            var knownNumbers = new List<int>();
            int count = 0; // We'll use count to keep track of the number of generated spreadsheets
            // if they give us a header begin with look for building telemetry with that header
            if (string.IsNullOrEmpty(headerText))
                headerText = Resources.GIDS_BUILDING_SPREADSHEETS;

            foreach (var vm in MeterCollection)
            {
                if (vm.Header.Contains(headerText))
                {
                    count++;
                    // Every occurrence of headerText is removed. int.TryParse accepts leading and
                    // trailing spaces, so "Name 2" with headerText "Name" yields 2.
                    string numberPart = vm.Header.Replace(headerText, "");
                    if (numberPart.Length > 0)
                    {
                        if (int.TryParse(numberPart, out var knownNumber))
                            knownNumbers.Add(knownNumber);
                    }
                    else
                    {
                        knownNumbers.Add(0);
                    }
                }
            }

            // When headers match but none has a numeric remainder, the number of matching headers
            // is returned instead.
            if (knownNumbers.Count > 0)
                count = knownNumbers.Max() + 1;

            return count;
        }

        public async Task SyncDatabases(MeterViewModel meterViewModel, bool suppressEmptyReport, bool forceSync = false)
        {
            // Only 831C meters take part. A null view model or any other model shows the
            // sync-failed message.
            if (meterViewModel is not null && meterViewModel.Is831C)
            {
                // The key combines meter type and serial number, and it is the key used in
                // _visitedMeters.
                string key = MeterKeyProvider.GetMeterKey(meterViewModel.Model.MeterType, meterViewModel.SerialNumber);
                // While AudCal is off, the user is offered to enable it for any meter not yet
                // answered in this session. A No answer is not recorded here, so the next call for
                // the same meter asks again.
                if (!EnableAudCal)
                {
                    // Ask the user before doing anything if it's the first time or they have not permanently hidden the dialog.
                    if (!_visitedMeters.ContainsKey(key))
                    {
                        // This is the one time use only dialog... do you want to sync for this audiometer... etc.
                        var syncQuestion = MsgBox.Show(Resources.GIDS_EnableAudCalPrompt, "",
                            MessageBoxButton.YesNo);
                        // A Yes answer is written to the persisted options and also set on the
                        // property, so the sync below runs right away.
                        if (syncQuestion == MessageBoxResult.Yes)
                        {
                            App.Options.Set("Options", "EnableAudCal", true);
                            EnableAudCal = true;
                        }
                    }
                }

                if (EnableAudCal)
                {
                    // The local model for the PC database is disposed when this block ends. The
                    // sync is never a backup sync, so the meter report format is used.
                    if (ShouldSyncAudCalDataBase(key, forceSync))
                    {
                        using IMeterModel pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)SetupManager.Port, null);
                        MethodResponse<AudCalSyncMetrics> result = await SyncBetween(pcMeterModel, meterViewModel.Model, false, suppressEmptyReport);
                        if (result.IsSuccess)
                        {
                            // The calibration-due report is offered only when the PC database
                            // gained or changed records and the NotifyOfCalDue option is on.
                            if (result.Data.UpdatedOnPC > 0 || result.Data.AddedOnPC > 0)
                            {
                                var showNotifications = App.Options.Get("Options", "NotifyOfCalDue", false);
                                if (showNotifications)
                                {
                                   GenerateAndDisplayCalDueReport(); 
                                }
                               
                            }    
                        }
                        
                    }
                }
            }
            else
            {
                MsgBox.Show(Resources.GIDS_SyncAudCalDataFailedMsg, Resources.GIDS_SyncAudCalDataFailed);
            }
        }

        private bool ShouldSyncAudCalDataBase(string key, bool forceSync = false)
        {

            // forceSync always wins. It skips the manufacturing check and the prompt, and it is
            // ORed into the result at the end.
            bool doSync = forceSync;
          
            // In manufacturing mode, an unforced sync is refused without asking.
            if (_persistenceManager.InManufacturing && !forceSync)
            {
                doSync = false;
                return doSync;
            }
            // Determine whether or not to do the sync.
            // First when not already on the screen we will assume it's a new audiometer and ask the user IF they wish to have
            // the PC and Audiometer data synchronized.
            if (!_visitedMeters.TryGetValue(key, out var result) && !forceSync)
            {
                // The prompt appears only for a meter not yet answered in this session. A stored
                // Yes or No for a visited meter is reused as it is.
                result = MsgBox.Show(Resources.GIDS_AUDCAL_SYNC_PROMPT, Resources.GIDS_SyncAudCalData,
                    MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, DontShowList.AudCalSyncData);
            }

            // A forced call for an unvisited meter also reaches this branch, because the variable
            // then holds its default value None. The stored choice is read, and the forceSync OR
            // then makes the result true.
            if (result == MessageBoxResult.None) // None means the dialog was hidden, so use the stored choice
            {
                doSync = App.Options.Get("Options", "AutoSyncAudCalData", false);
            }
            else if (result is MessageBoxResult.Yes or MessageBoxResult.No) // Yes && No
            {
                // Yes syncs and No does not. Any other result, such as Cancel, leaves doSync at
                // forceSync.
                doSync = (result == MessageBoxResult.Yes);
                // if the don't show box is checked, we want to use this value forever!
                if (MsgBox.Hidden(DontShowList.AudCalSyncData))
                {
                    // The answer is persisted only when the user ticked the don't-show box, so
                    // later hidden prompts return None and read this stored value.
                    App.Options.Set("Options", "AutoSyncAudCalData", doSync);
                }
                // The answer is stored, which marks the meter as asked, so this session does not
                // prompt again.
                if (!_visitedMeters.ContainsKey(key)) _visitedMeters.Add(key, result);
            }

            doSync |= forceSync;
            return doSync;
        }

        /// <summary>
        /// When opening a backup db, we reset any sync history, update any changes, then swap out to a new backup db again.
        /// This is done to not keep sync history between new backups,but keep history for the current one.
        /// </summary>
        /// <param name="fileName"></param>
        public async Task SyncWithBackup(string fileName)
        {
            // for rare users of this option, we want to just make sure the sync history is intact for the current DB.
            if (!string.IsNullOrEmpty(fileName) && fileName.ToLower() != App.Options.GetPath("Options", "AudCalDataPath", null)?.ToLower())
            {
                var query = "/sdk?func=closeDown&Speed=1";

                // An existing backup file is opened in a separate daemon on a free port and synced
                // both ways with the PC database. A new file is first created by copying the PC
                // database.
                if (File.Exists(fileName))
                {
                    var databasePort = App.GetNextAvailablePort();
                    // The daemon runs on its own port with the file as its database, and the local
                    // models below connect to it by that port. The using declarations dispose the
                    // models and the process when the block ends.
                    using var backupProcess = Ioc.Default.GetService<CommandLineApp>().LaunchLDDaemon(
                        $"-p {databasePort} -c DIRECT;0;500 -db \"{fileName}\"");
                    // The models are created by blocking on Result, because these using
                    // declarations need the finished objects.
                    using var backupMeterModel = NewMeterModel.CreateLocalHostMeterModel(_logProvider, databasePort, fileName.GetHashCode().ToString()).Result;
                    using var pcMeterModel = NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)SetupManager.Port, null).Result;
                    // The backup flag selects the backup report format in SyncBetween, which
                    // leaves out the meter's model key.
                    await SyncBetween(pcMeterModel, backupMeterModel, true);

                    // send the last command to close this database and zip it, we don't need it now. 
                    // any more changes from this point will be sent to both databases, and consequently put into zip files.
                    using (var res = backupMeterModel.CallSdk(query))
                    {
                    }
                }
                else
                {
                    // When we create a new db, we want to zip up the last database and create a backup... not started.
                    File.Copy(App.Options.GetPath("Options", "AudCalDataPath", null), fileName);
                    var databasePort = App.GetNextAvailablePort();
                    using var backupProcess = Ioc.Default.GetService<CommandLineApp>().LaunchLDDaemon(
                        $"-p {databasePort} -c DIRECT;0;500 -db \"{fileName}\"");
                    // In this branch the two models are not wrapped in using declarations, unlike
                    // the existing-file branch.
                    var backupMeterModel = NewMeterModel.CreateLocalHostMeterModel(_logProvider, databasePort, 
                        fileName.GetHashCode().ToString()).Result;
                    var pcMeterModel = NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)SetupManager.Port, null).Result;
                    // We want to reset syncMeta and syncHistory on the backupDB, we need to leave the pcDb very much alone and not affect it at all.

                    await Task.Run(async () => {
                        AudCalDataBaseSync audCalDataBaseSync = Ioc.Default.GetService<AudCalDataBaseSync>();
                        AudCalDatabaseComm pcAudCalDatabase = new AudCalDatabaseComm(pcMeterModel, App.Options);
                        AudCalDatabaseComm backupAudCalDatabase = new AudCalDatabaseComm(backupMeterModel, App.Options);
                        // UpdateSyncHistory runs with the PC database and the new copy, and the
                        // comment above states that only the copy's sync state is reset.
                        await audCalDataBaseSync.UpdateSyncHistory(pcAudCalDatabase, backupAudCalDatabase);
                        // send the last command to close this database and zip it, we don't need it now. 
                        // any more changes from this point will be sent to both databases, and consequently put into zip files.
                        using (var res = backupMeterModel.CallSdk(query))
                        {
                        }
                    });
                }
            }
        }

        private async Task<MethodResponse<AudCalSyncMetrics>> SyncBetween(IMeterModel g4Db, IMeterModel otherDb, 
            bool backup, bool suppressEmptyReport = false)
        {
            // forces the caller to do it from the UI thread which is what this is called from, that's good because the control
            // of the cursor has to come from the UI thread.
            await Task.Yield();
            // The id from ShowProcGears is released in the finally block on every exit path,
            // including the version-mismatch return and exceptions.
            int id = await MainWindow.ShowProcGears(Resources.GIDS_SYNCING_AUD_CAL_DB);
            try
            {
                AudCalDataBaseSync audCalSync = Ioc.Default.GetService<AudCalDataBaseSync>();
                AudCalDatabaseComm g4Comm = new AudCalDatabaseComm(g4Db, App.Options);
                AudCalDatabaseComm otherComm = new AudCalDatabaseComm(otherDb, App.Options);
                // A version mismatch ends the sync early with its own message. No report,
                // completion message or error box follows.
                MethodResponse<AudCalSyncMetrics> result = await audCalSync.Sync(g4Comm, otherComm);
                if (result.ErrorCode == AudCalErrorCode.VersionMismatch)
                {
                    MsgBox.Show(Resources.GIDS_AudCalDBMismatchVersion);
                    return result;
                }
                AudCalSyncMetrics syncData = result.Data;
                // Unless suppressEmptyReport is set, a report is always shown. With it set, all
                // four counts must be zero to skip the report. For example, 0/0/0/0 shows nothing
                // and sends no AudCalSyncComplete, while 1/0/0/0 shows the report.
                if (!suppressEmptyReport ||
                    syncData.AddedOnOther > 0 || syncData.UpdatedOnOther > 0 ||
                    syncData.AddedOnPC > 0 || syncData.UpdatedOnPC > 0)
                {
                    if (backup)
                    {
                        MsgBox.Show(string.Format(Resources.GIDS_SyncAudCalDataWithBackupReport, "\n", syncData.AddedOnPC, 
                            syncData.UpdatedOnPC, syncData.AddedOnOther, syncData.UpdatedOnOther),
                            Resources.GIDS_SyncAudCalDataComplete);
                    }
                    else
                    {
                        var message = string.Format(Resources.GIDS_SyncAudCalDataReport, "\n", otherComm.ModelKey, syncData.AddedOnPC,
                            syncData.UpdatedOnPC, syncData.AddedOnOther, syncData.UpdatedOnOther);
                        // The meter report's caption depends on success, and a failed sync also
                        // gets the warning box below, after the report.
                        var caption = result.IsSuccess ? Resources.GIDS_SyncAudCalDataComplete : Resources.GIDS_AudCalSyncHadErrors;
                        MsgBox.Show(message, caption);
                    }
                    // Listeners receive the other side's serial number, and only when a report was
                    // shown.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("AudCalSyncComplete", otherComm.SerialNumber));
                }
                if (!result.IsSuccess)
                {
                    MsgBox.Show(result.ErrorMessage, Resources.GIDS_AudCalSyncError, 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return result;
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
                // An exception becomes an Error response with null Data, so callers must check
                // IsSuccess before reading Data.
                return new MethodResponse<AudCalSyncMetrics>(AudCalErrorCode.Error, e.Message, null);
            }
            finally
            {
                MainWindow.HideProcGears(id);
            }
        }

        public void GenerateAndDisplayCalDueReport()
        {

            // The async lambda runs on the UI thread, but Invoke returns once the lambda reaches
            // its first await. The report and the dialog finish later, and the caller does not
            // wait for them.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                IMeterModel pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)SetupManager.Port, null);
               
                AudCalDataBaseSync audCalSync = Ioc.Default.GetService<AudCalDataBaseSync>();
                AudCalDatabaseComm pcAudCalDatabase = new AudCalDatabaseComm(pcMeterModel, App.Options);
                var calDueReport = await audCalSync.GenerateCalDueReport(pcAudCalDatabase, false);
                // The notification dialog opens only when at least one customer is due. Otherwise
                // the user is told that no audiometers are due.
                if (calDueReport.Customers.Count > 0)
                {
                    var dlg = new AudCalDueNotificationDlg()
                    {
                        DataContext = calDueReport, Owner = System.Windows.Application.Current.MainWindow
                    };
                    dlg.ShowDialogSafe();
                }
                else
                {
                    MsgBox.Show(Resources.GIDS_No_Audiometers_Due);
                }
            });
        }

        public void ShowWelcomeToG4Dialog()
        {
            //user override, don't show this dialog if the user is not interested in showing this hidden dialog again.
            try
            {
                // The dialog is skipped once the HideDialogs flag is stored as true, and any
                // exception while showing it is only passed to ToFullExceptionString.
                if (!App.Options.Get("HideDialogs", "DontShowG4Welcome", false))
                {
                    var welcomeToG4Dialog = new WelcomeToG4Dialog
                    {
                        Owner = MainWindow.StaticMainWindow
                    };
                    welcomeToG4Dialog.ShowDialogSafe();
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
        }
        public static bool ExportToCSV(string ldbinPathAndFile, bool createSubFolder = false, bool multipleFolders = false)
        {
            bool retVal = false;
            // The output goes to the source file's folder, or to a "<base name>_CSV" subfolder
            // when createSubFolder is true and multipleFolders is false. For example,
            // a/b/run.ldbin goes to a/b/run_CSV.
            var directory = Path.GetDirectoryName(ldbinPathAndFile);
            var baseName = Path.GetFileNameWithoutExtension(ldbinPathAndFile);
            var outputPath = directory;
            if (createSubFolder && !multipleFolders)
            {
                outputPath = Path.Combine(directory, baseName + "_CSV");
            }

            try
            {
                // Both the source folder and the base name are passed, so the exporter locates the
                // input from these two values.
                DrasaVex.Tools.ExportToCSV(directory, baseName, outputPath, multipleFolders);

                retVal = true;
            }
            catch (Exception ex)
            {
                // On failure the exception text is shown in a warning box and false is returned.
                // True is returned only when the export call completes.
                ex.ToFullExceptionString();
                MsgBox.Show(Resources.GIDS_errorWhileExporting + Environment.NewLine + Environment.NewLine + ex.Message
                    , Resources.GIDS_WARNING);
            }

            return retVal;
        }
    }
}
