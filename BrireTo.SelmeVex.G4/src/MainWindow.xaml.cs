/*
 * The main window's code-behind. It starts up the application's view model, turns messenger
 * notifications into tab, dialog, e-mail, file-translation and Explorer actions, and controls how
 * the application closes. The constructor takes services from the Ioc container and opens three
 * logs. Initialize then builds MainWindowViewModel, subscribes to meter-collection, file and
 * messenger events, and starts a one-second timer plus a background status thread. Closing goes in
 * order: OnClosing cancels the close, ShutdownAsync runs the confirmation gates, and
 * ExecuteTeardownAsync stops the status work, disposes the view models, saves options and calls
 * Application.Shutdown. Because _shutdownInitiated stays set, any later OnClosing lets the close
 * go ahead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Controls;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.Windows.Tools.Controls;
using Strings = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    ///   Interaction logic for MainWindow.xaml
    /// </summary>
    [SupportedOSPlatform( "windows10.0.19041" )]
    public partial class MainWindow : Window
    {
        public const int VIEW_WIDTH = 1200;
        public const int VIEW_HEIGHT = 690;
        public const int LARGE_NUMBER_OF_RECORDS = 10;
        /// <summary>
        /// Time in milliseconds that teardown waits for the cookie read. If the read takes longer,
        /// teardown shuts down without it.
        /// </summary>
        private const int AwaitCookieTimeout = 2000;

        public static string lastFilesPath;
        public static string lastLdbinFilePath;
        public static string lastSlmdlFilePath;
        public static string lastHvmFilePath;
        public static string lastXlsxFilePath;
        public static string lastSpartanFilePath;

        public static string lastSelectedMeterInDevicePanel;


        /// <summary>
        /// Makes Initialize run at most once. It is set before any other work, so a repeated call
        /// returns at once.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Static, so these three are shared by every instance. Initialize creates them and
        /// ExecuteTeardownAsync stops the timer and signals the handle.
        /// </summary>
        private static Thread? s_statusThread;
        private static System.Timers.Timer? s_statusTimer;
        private static EventWaitHandle? s_statusWaitHandle;
        private int _statusTimerCounter;
        /// <summary>
        /// Set in teardown just before the wait handle is signalled, so it is already true when the
        /// signalled thread runs again.
        /// </summary>
        private bool _closing;
        private bool _closeSilently;
        /// <summary>
        /// Set when the shutdown gates start. It is cleared again if a gate refuses, and stays true
        /// once teardown begins, so OnClosing stops cancelling the close.
        /// </summary>
        private bool _shutdownInitiated;
        private CommandLine? _cmdLine;
        private MarineMammalsProtection? _mmProtection;
        private readonly ILogProvider? _logProvider;
        private readonly ILogFile? _logGeneral;
        private readonly ILogFile? _logMeterConnections;
        private readonly ILogFile? _logCommandLine;
        private readonly IDispatcherHelper? _dispatcherHelper;
        private LDChromiumWebBrowser? _printPdfBrowser;
        private WindowPlacementHelper? _windowPlacementHelper;
        private bool _showingLostConnection;
        private bool _openingFile;
        private bool _ctrlKeyDown;
        private bool _shiftKeyDown;

        public static MainWindowViewModel MainWindowVM { get; private set; }
        public int KeyState { get; private set; }

        public static ConfigManagerViewModel? SetupManager => MainWindowViewModel.SetupManager;
        public static CalHistoryViewModel? CalHistoryManager => MainWindowViewModel.CalHistoryManager;

        // ReSharper disable once MemberCanBePrivate.Global
        public bool OpeningFile => _openingFile;

        /// <summary>
        /// Puts a GregorianCalendar on the culture and applies it to the current thread and as the
        /// default for threads created later. The culture must be writable: a read-only instance,
        /// such as one from CultureInfo.GetCultureInfo, throws InvalidOperationException when
        /// Calendar is set.
        /// </summary>
        public void SetDefaultCulture( CultureInfo culture )
        {
            culture.DateTimeFormat.Calendar = new GregorianCalendar();
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// Passes a null command line, so the designer can build the window without the startup
        /// arguments.
        /// </summary>
        [Obsolete( "For XAML design only!" )]
        public MainWindow()
            : this( null ) { }

        public MainWindow( CommandLine? cmdLine )
        {
            // StaticMainWindow is assigned before InitializeComponent, so the static reference
            // already exists while the XAML loads.
            StaticMainWindow = this;
            InitializeComponent();
            _cmdLine = cmdLine;

            _mmProtection = Ioc.Default.GetService<MarineMammalsProtection>();
            _logProvider = Ioc.Default.GetService<ILogProvider>();
            _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
            // GetService returns null for an unregistered service, and _logProvider is used here
            // without a check. ILogProvider must therefore be registered before the window is
            // built.
            _logGeneral = _logProvider.GetLog( LogType.GeneralLog );
            _logMeterConnections = _logProvider.GetLog( LogType.MeterConnectionsLog );
            _logCommandLine = _logProvider.GetLog( LogType.CommandLineLog );

            _windowPlacementHelper = new WindowPlacementHelper( _logGeneral );
        }

        /// <summary>
        /// Called once by App.OnStartup before Show(): builds the window's view model, hooks the
        /// meter collection and file-open events, fills the language menu and starts the status
        /// polling thread. A command line with errors is
        /// reported and the window closes.
        /// </summary>
        public void Initialize()
        {
            if( _initialized )
                return;
            _initialized = true;

            // The command line may be null here; the view model receives it as it is.
            MainWindowVM = new MainWindowViewModel( _cmdLine );
            DataContext = MainWindowVM;
            MainWindowVM.MeterCollection.CollectionChanged += MeterCollection_CollectionChanged;
            // A static event, so the window stays referenced by MeterViewModel for as long as the
            // handler is attached.
            MeterViewModel.TranslateAndLoadFile += TranslateAndLoadFileHandler;
            // The tab, e-mail, HLD-failure, translate and folder messages of 020, 031, 025, 004 and 008,
            // sent through either messenger.
            WeakReferenceMessenger.Default.Register<MessagePayload>( this, ProcessMessage );
            // The lambda fits the one-argument callback of this messenger to ProcessMessage's
            // two-parameter signature, with the window as the sender.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<MessagePayload>( this, m => ProcessMessage( this, m ) );

            SetupLanguageMenu();
            // With no device panel view model the ItemsSource is null, which leaves the
            // hidden-meter grid empty.
            HiddenMeters.dlgConnectionTable.ItemsSource = MainWindowVM.DevicePanelVM?.CopyOfHiddenMeterList;

            // The timer only signals; the dedicated thread does one pass over the meters per tick.
            s_statusWaitHandle = new AutoResetEvent( false );
            // AutoReset makes Elapsed fire every second on a thread-pool thread until teardown
            // calls Stop.
            s_statusTimer = new System.Timers.Timer( 1000 ) { AutoReset = true };
            s_statusTimer.Elapsed += OnTimedEvent;
            // IsBackground keeps this thread from holding the process open after
            // Application.Shutdown.
            s_statusThread = new Thread( StatusUpdateLoop ) { IsBackground = true, Name = "G4 status" };
            s_statusThread.Start();
            s_statusTimer.Start();

            // Comparing to true treats a null command line as having no errors.
            if( _cmdLine?.CommandLineParamErrors == true )
            {
                ShowCommandLineParamsError();
            }
        }

        /// <summary>
        /// Its signature matches EventHandler, so it is called directly and also subscribed to
        /// DisplaySettingsChanged. Errors are logged instead of thrown because the handler also
        /// runs from a system event.
        /// </summary>
        private void BoundMainWindowToScreen( object? sender, EventArgs? e )
        {
            try
            {
                // Apply constraints to fit within the target monitor
                _windowPlacementHelper?.FitWindowToMonitor( this );
            }
            catch( Exception ex )
            {
                _logGeneral?.Error( ex, LogLevel.Error );
            }
        }

        private void InitializeWindowBounding( object sender, RoutedEventArgs? e )
        {
            // Centring and fitting each have their own try, so a failed centring still lets the
            // window be fitted to its monitor.
            try
            {
              _windowPlacementHelper?.CenterWindowOnCursorMonitor( this );
            }
            catch( Exception ex )
            {
                _logGeneral?.Error( ex, LogLevel.Error );
            }

            BoundMainWindowToScreen( sender, e );
            // SystemEvents is static and keeps a reference to this window while the handler stays
            // attached.
            SystemEvents.DisplaySettingsChanged += BoundMainWindowToScreen;
        }

        private void MainWindowTabs_MouseDown( object sender, MouseButtonEventArgs e )
        {
            if( sender is TabControlExt )
            {
                // Only a middle-button press on a tab's header text closes the tab. A DataContext
                // that is not ILegacyCompliant reaches CloseTab as null.
                if( e.OriginalSource is TextBlock textBlock && e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed )
                {
                    CloseTab( textBlock.DataContext as ILegacyCompliant, false, false );
                }
            }
        }

        /// <summary>
        /// Decides context-menu item visibility by comparing the header with localized resource
        /// strings, so matching follows the current resource language. For example, the tooltip
        /// "C:\data\run.LDBIN" lowercases to ".ldbin" and shows the extract item. A view model that
        /// is not a file yields "" and no extension, so only the tab-line item can show. Any
        /// exception inside the try leaves the item collapsed.
        /// </summary>
        private Visibility PredicateToVisibilityConverter_Predicate( object vm, object menuItemHeader )
        {
            Visibility showItem = Visibility.Collapsed;

            string header = (string)menuItemHeader;

            try
            {
                var vmFile = vm as IFileViewModel;
                if( header == Strings.GIDS_ShowInExplorer && vmFile != null )
                {
                    showItem = Visibility.Visible;
                }
                else if( header == Strings.GIDS_extractPropertyFileFileMenuItem
                         && (
                             Path.GetExtension( vmFile?.ToolTipText ?? "" ).ToLower() == ".ldbin" || Path.GetExtension( vmFile?.ToolTipText ?? "" ).ToLower() == ".ld7") )
                {
                    showItem = Visibility.Visible;
                }
                else if(header == Strings.GIDS_ToggleTabLine)
                {
                    showItem = Visibility.Visible;
                }
            }
            catch
            {
                // ignored
            }

            return showItem;
        }

        /// <summary>
        /// ToolTipText is used as the file's full path, here and in ShowInExplorer_Click.
        /// </summary>
        private void ExtractProperties_Click( object? sender, RoutedEventArgs e )
        {
            if( sender is MenuItem menuItem )
            {
                if( menuItem.DataContext is IFileViewModel vmFile )
                {
                    ExtractProperties( vmFile.ToolTipText );
                }
            }
        }

        private void ToggleTabLine_Click( object sender, RoutedEventArgs e )
        {
            // Flips between the two layouts; any layout other than SingleLine becomes SingleLine.
            MainWindowTabs.TabItemLayout = MainWindowTabs.TabItemLayout == TabItemLayoutType.SingleLine 
                ? TabItemLayoutType.Normal 
                : TabItemLayoutType.SingleLine;
        }

        private void ShowInExplorer_Click( object? sender, RoutedEventArgs e )
        {
            if( sender is MenuItem menuItem )
            {
                if( menuItem.DataContext is IFileViewModel vmFile )
                {
                    ShowInExplorer( vmFile.ToolTipText );
                }
            }
        }

        private void ShowInExplorer( string filePath )
        {
            // /select opens the containing folder with the file highlighted. The quotes keep paths
            // with spaces whole, for example /select, "C:\My Data\a.ldbin".
            Process.Start( "explorer.exe", "/select, \"" + filePath + "\"" );
        }

        /// <summary>
        /// Rebuilds the language menu from nothing: one checkable item per Lang.Languages entry,
        /// plus a final "pc" item. An item is checked when its tag equals
        /// App.UserDefaultCulture.Name.
        /// </summary>
        private void SetupLanguageMenu()
        {
            try
            {
                var lang = App.UserDefaultCulture.Name;
                MenuItem? mi = null;

                menuLanguage.Items.Clear();
                foreach( var language in Lang.Languages )
                {
                    string path = language.Value;
                    var tag = language.Key;
                    // WPF element names cannot contain hyphens, so "en-US" becomes the name
                    // "mien_US".
                    var name = "mi" + tag.Replace( "-", "_" );

                    mi = new MenuItem
                    {
                        Header = path,
                        Name = name,
                        IsCheckable = true,
                        Tag = tag
                    };

                    if( lang == tag )
                    {
                        mi.IsChecked = true;
                    }

                    mi.Click += menuItemLanguage_Click;
                    menuLanguage.Items.Add( mi );
                }

                mi = new MenuItem
                {
                    Header = Strings.GIDS_pcSettingsLanguageToolsMenuItem,
                    Name = "mipc",
                    IsCheckable = true,
                    Tag = "pc"
                };

                if( lang == "pc" )
                {
                    mi.IsChecked = true;
                }

                mi.Click += menuItemLanguage_Click;
                menuLanguage.Items.Add( mi );
            }
            catch( Exception ex )
            {
                var exString = ex.ToFullExceptionString();
                // Failures are only logged, so an error can leave the menu partly filled.
                _logGeneral?.Write( LogLevel.Error, "Error trying to find LanguageCfg and setup of the Language Menu." + Environment.NewLine + exString, LogOutputType.Console );
            }
        }

        /// <summary>
        /// An async void bridge for the messenger callbacks. ConfigureAwait(true) keeps the
        /// continuation on the captured context. An exception escaping ProcessMessageAsync is
        /// raised there rather than returned to the sender.
        /// </summary>
        private async void ProcessMessage( object other, MessagePayload notificationMessage )
        {
          await ProcessMessageAsync( notificationMessage ).ConfigureAwait( true );
        }

        private async Task ProcessMessageAsync( MessagePayload notificationMessage )
        {
          // Notifications that match no case are ignored.
          switch( notificationMessage.Notification )
          {
            case "SwitchDisplayedMeter":
              try
              {
                if( notificationMessage.MessageObj is ILegacyCompliant vm )
                {
                  SelectTheTab( vm );
                }
              }
              catch( Exception ex )
              {
                var err = ex.Message;
              }

              break;

            case "CloseActiveTabQuietly":
            {
              // Looks up the tab by a header equal to Message and takes the first match when
              // headers repeat. When no tab matches, CloseTab receives null.
              CloseTab( MainWindowVM.MeterCollection.FirstOrDefault( vm => vm.Header == notificationMessage.Message ), true, false );
              break;
            }

            case "CloseActiveTabeWithDlg":
              CloseTab( MainWindowVM.MeterCollection.FirstOrDefault( vm => vm.Header == notificationMessage.Message ), false, false );
              break;

            case "SendEmailWithAttachment":
            {
              object notificationMessageMessageObj = notificationMessage.MessageObj;
              if( notificationMessageMessageObj is JObject jObject )
              {
                // The e-mail is sent on the UI thread without awaiting, so the message handler
                // returns at once. If no ISendEmail is registered, nothing is sent.
                _dispatcherHelper!.CheckBeginInvokeOnUi( () =>
                  {
                    ISendEmail? sendEmail = Ioc.Default.GetService<ISendEmail>();
                    sendEmail?.SendEmailWithAttachment( jObject );
                  })
                  .SafeFireAndForget();
              }
              break;
            }

            case "CloseMeterTab":
              try
              {
                if( notificationMessage.MessageObj is ILegacyCompliant vm )
                {
                  CloseTab( vm, false, true );
                }
              }
              catch( Exception ex )
              {
                Console.WriteLine( ex.Message + ex.StackTrace );
              }

              break;

            case "CloseMeterTabQuietly":
              try
              {
                if( notificationMessage.MessageObj is ILegacyCompliant vm )
                {
                  CloseTab( vm, true, false );
                }
              }
              catch( Exception ex )
              {
                Console.WriteLine( ex.Message + ex.StackTrace );
              }

              break;

            case "CloseMeterNeedAuth":
              try
              {
                if( notificationMessage.MessageObj is MeterViewModelBase vm )
                {
                  // The tab is closed before the dialog, and the message shows the view model's
                  // Header read after the close.
                  CloseTab( vm, true, false );

                  MsgBox.Show( string.Format( Strings.GIDS_USB_GONE_NEED_AUTH, vm.Header ), "",
                    MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None );
                }
              }
              catch( Exception ex )
              {
                var exString = ex.ToFullExceptionString();
              }

              break;

            case "HldConnectionFailure":
              MsgBox.Show( "G4 could not connect to " + notificationMessage.Message +
                             ", you may need to reboot the device to correct this situation.", "",
                  MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None );
              break;

            case "TranslateMeterFile":
              if( notificationMessage.MessageObj is JObject jo )
              {
                // Every key must be present. A missing key makes the cast to bool or string fail
                // or yield null, and the exception leaves ProcessMessageAsync.
                var path = ((string)jo[ "PathName" ]!);
                var openFile = (bool)jo[ "OpenFile" ]!;
                var isCommandLine = (bool)jo[ "CommandLine" ]!;
                var saveXLSXToFile = (bool)jo[ "ExportXlsx" ]!;
                var saveJSONToFile = (bool)jo[ "ExportJson" ]!;
                var saveCsvToFile = (bool)jo[ "ExportCsv" ]!;
                var saveSoundFileRecords = (bool)jo[ "ExportSoundRecords" ]!;
                await TranslateAndExportFile(
                  path, saveXLSXToFile, saveJSONToFile,
                  saveCsvToFile, saveSoundFileRecords,
                  openFile, false, false,
                  isCommandLine, "", false );
              }

              break;

            case "OpenContainingFolder":
              {
                // A null message does nothing.
                if (notificationMessage.Message != null)
                  ShowInExplorer(notificationMessage.Message);

                break;
              }
          }
        }

        private void MeterCollection_CollectionChanged( object? sender, NotifyCollectionChangedEventArgs e )
        {
                    // True when any item has a header or a nickname. The 831C flag also needs a
                    // MeterViewModel with Is831C set.
                    bool enableSyncAudCal = MainWindowVM.MeterCollection.Any( m =>
                !string.IsNullOrEmpty( m.Header ) || !string.IsNullOrEmpty( m.Nickname ) );
            bool enableSyncAudCal_831c = enableSyncAudCal &&
                MainWindowVM.MeterCollection.Any( m => m is MeterViewModel { Is831C: true } );
            bool enableHelpViewer = MainWindowVM.MeterCollection.Any( m => m is HelpManagerViewModel );

            MenuSyncAudCal.IsEnabled = enableSyncAudCal_831c;
            // Traced through the conditional, Visible results exactly when no item has a header or
            // nickname. An empty collection gives Visible; one meter with a header gives
            // Collapsed.
            MainWindowVM.HelpViewVisibility = !enableSyncAudCal
                ? Visibility.Visible
                : enableSyncAudCal || !enableHelpViewer
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }

        protected override async void OnClosing( CancelEventArgs e )
        {
            if( _shutdownInitiated )
            {
                return;
            }

            // Cancel must be set before the first await, because the close is decided when this
            // handler returns to its caller. Shutdown then continues asynchronously.
            e.Cancel = true;
            await ShutdownAsync().ConfigureAwait( true );
        }

        private async Task ShutdownAsync()
        {
            if( _shutdownInitiated )
            {
                return;
            }

            _shutdownInitiated = true;
            if( await CheckShutdownGatesAsync().ConfigureAwait( true ) )
            {
                await ExecuteTeardownAsync().ConfigureAwait( true );
            }
            else
            {
                // Cleared when a gate refuses, so a later close attempt runs the prompts again.
                _shutdownInitiated = false;
            }
        }

        /// <summary>
        /// Runs three gates in order, each only while the previous ones passed and closing is not
        /// silent. First, confirmation while downloads are running. Second, a save-spreadsheet
        /// check for each record tab. Third, a close confirmation when meters are open. A null
        /// meter collection returns false, so the window stays open. The work is synchronous and is
        /// wrapped in Task.FromResult.
        /// </summary>
        private Task<bool> CheckShutdownGatesAsync()
        {
            var meterList = MainWindowVM?.MeterCollection;
            bool shouldProceed = meterList != null;

            if( shouldProceed && !_closeSilently && MainWindowVM!.PreventClose
                && MsgBox.Show( Strings.GIDS_DownloadsInProgress, Strings.GIDS_ARE_YOU_SURE,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning,
                                MessageBoxResult.None ) != MessageBoxResult.Yes )
            {
                shouldProceed = false;
            }

            if( shouldProceed && !_closeSilently )
            {
                // ToList takes a snapshot before tabs are selected and saved. The loop does not
                // stop after a refusal, so every remaining record tab is still asked.
                foreach( var vm in meterList!.OfType<BaseViewModel>()
                            .Where( s => s.SpartanRec != null || s.HvmRec != null || s.SlmRec != null )
                            .ToList() )
                {
                    // Selects the tab before asking, so the prompt refers to the tab that is
                    // showing.
                    MainWindowTabs.SelectedItem = vm;
                    if( SaveSpreadsheetBeforeClosing( vm ) )
                    {
                        shouldProceed = false;
                    }
                }
            }

            if( shouldProceed && !_closeSilently )
            {
                if( meterList!.OfType<MeterViewModel>().Any()
                    && MsgBox.Show( Strings.GIDS_CLOSE_APPLICATION, Strings.GIDS_EXIT,
                                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                                    MessageBoxResult.None, WindowStyle.None,
                                    DontShowList.ConfirmCloseG4AndMeters )
                      != MessageBoxResult.Yes )
                {
                    // On any answer other than Yes, the stored ConfirmCloseG4AndMeters value under
                    // HideDialogs is deleted before the close is refused.
                    App.Options.DeleteSubkeyValue( "HideDialogs", "ConfirmCloseG4AndMeters" );
                    shouldProceed = false;
                }
            }

            return Task.FromResult( shouldProceed );
        }

        private async Task ExecuteTeardownAsync()
        {
            var meterList = MainWindowVM?.MeterCollection;

            // The timer is stopped first so no new ticks arrive. A null handle, when Initialize
            // never ran, throws here and is only logged.
            s_statusTimer?.Stop();
            _closing = true;
            try
            {
                s_statusWaitHandle!.Set();
            }
            catch( Exception ex )
            {
                _logGeneral?.Error( ex, LogLevel.Error );
            }

            MainWindowViewModel.DisposeSetupManager();

            if( meterList != null )
            {
                foreach( var vm in meterList.OfType<BaseViewModel>()
                            .Where( s => s.SpartanRec != null || s.HvmRec != null || s.SlmRec != null )
                            .ToList() )
                {
                    // Removing while enumerating the live collection would throw
                    // InvalidOperationException, hence the ToList snapshot. Each record tab is
                    // removed and then disposed.
                    meterList.Remove( vm );
                    vm.Dispose();
                }
            }

            // Dispose all remaining MeterViewModel instances
            if( meterList != null )
            {
                foreach( var meterVm in meterList.OfType<MeterViewModel>().ToList() )
                {
                    // Meter view models stay in the collection. Each one's audio stream is ended
                    // before it is disposed.
                    meterVm.Model.KillAudioStream( AudioStreamKillCause.UserInitiated );
                    meterVm.Dispose();
                }
            }

            DeletePreviousSessionTempFiles();
            PersistWindowSettings();
            // Writes the two current SpartanG4Options values back to the stored options.
            App.Options.Set( "Options", "NoMotionWarningPeriod", BrireTo.SDK.LorvaDex.Core.SpartanG4Options.NoMotionWarningPeriod );
            App.Options.Set( "Options", "ExcludeBumpedData", BrireTo.SDK.LorvaDex.Core.SpartanG4Options.ExcludeBumpedData );

            try
            {
                var cookieTask = BribeLio.CookieJar.GetCookies();
                // Races the cookie read against a 2000 ms delay. If the delay wins, the option is
                // left unchanged and the read is not awaited further. Example: custReportScroll
                // converting to true stores true.
                if( ( await Task.WhenAny( cookieTask, Task.Delay( AwaitCookieTimeout ) ) ) == cookieTask )
                {
                    var cookies = await cookieTask;
                    if( cookies.TryGetValue( "custReportScroll", out var val )
                        && val.Convert( out bool b ) )
                    {
                        App.Options.Set( "Options", "CustReportScroll", b );
                    }
                }
            }
            catch( Exception ex )
            {
                _logGeneral?.Error( ex, LogLevel.Error );
            }

            // Application.Shutdown closes the window again; OnClosing then sees _shutdownInitiated
            // and does not cancel.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
