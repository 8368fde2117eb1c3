/*
 * Code-behind for an options dialog: it loads stored settings into its controls and its view
 * model, checks the path fields, and writes everything back when the user saves. The constructor
 * reads the persistence manager straight into named controls. A one-time activation callback binds
 * view-model properties and loads more settings into the view model. Save checks paths, calls the
 * view model's SaveChanges, stores control values, updates application-wide and command-line
 * state, reapplies each device's auto-download settings, then shows a restart notice and closes.
 * Cancel writes back five view-model flags captured at activation, and the other handlers browse,
 * reset defaults or reveal hidden views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Properties = BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SelmeVex.G4.ViewModels.Dialogs;
using Microsoft.Win32;
using ReactiveUI;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Syncfusion.Windows.Shared;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SelmeVex.G4.Converters;
using Syncfusion.Windows.Tools.Controls;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;
/// <summary>
/// Interaction logic for G4OptionsDialog.xaml.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class G4OptionsDialog : IViewFor<G4OptionsDialogViewModel> {
   #region Private Fields
   /// <summary>
   /// Holds the theme that was loaded. Save compares the selected radio button against it, so the
   /// stored theme is written and applied only when the choice differs; the field is then updated
   /// to the new theme.
   /// </summary>
   private ColorTheme _orgColorTheme;
   private readonly IPersistenceManager _cache;
   private readonly IPathProvider _pathProvider;
   /// <summary>
   /// These five fields are a snapshot taken in the activation callback, so btnCancel_Click can
   /// write the original values back into the view model.
   /// </summary>
   private bool _orgExportToXlsxValue;
   private bool _orgExportToJsonValue;
   private bool _orgExportToCsvValue;
   private bool _orgExportSoundRecordsValue;
   private bool _orgSendFilesToRecycleBin;
   /// <summary>
   /// Command-line settings. The constructor uses its current folders and pattern as fallbacks when
   /// nothing is stored. Save and the restore handlers write to it directly, and the command-line
   /// browse buttons start from its default folders.
   /// </summary>
   private readonly CommandLine _cmdLine;
   /// <summary>
   /// Resolved at the end of the constructor. Save uses it to apply or clear auto-download settings
   /// for each device entry.
   /// </summary>
   private readonly IDevicePanelViewModel _devicePanelViewModel;
   #endregion Private Fields
   #region Dependency Properties
   /// <summary>
   /// Backs the ViewModel property, so the view model is stored in the WPF property system rather
   /// than in a plain field.
   /// </summary>
   public static readonly DependencyProperty ViewModelProperty =
      DependencyProperty.Register("ViewModel", typeof(G4OptionsDialogViewModel), typeof(G4OptionsDialog));
   #endregion Dependency Properties
   /// <summary>
   /// Passes a null command line to the main constructor.
   /// </summary>
   [Obsolete("For XAML design only!")]
   public G4OptionsDialog()
      : this(null) {}
   /// <summary>
   /// InitializeComponent must run first, because every named control filled below exists only
   /// after it. The services come from the default Ioc container.
   /// </summary>
   public G4OptionsDialog(CommandLine cmdLine) {
      InitializeComponent();
      _cache = Ioc.Default.GetService<IPersistenceManager>();
      _pathProvider = Ioc.Default.GetService<IPathProvider>();

      _cmdLine = cmdLine;

      // adding this as a variable so that it can be disposed after the first firing. to avoid memory leaks...
      IDisposable whenActivatedSub = null;
      whenActivatedSub = this.WhenActivated(d => {
         try {
            // DataContext must already hold a G4OptionsDialogViewModel when the window activates.
            // A failed cast is caught below and passed to ToFullExceptionString.
            ViewModel = (G4OptionsDialogViewModel)DataContext;

            // Lets the view model close this window by invoking the delegate.
            ViewModel.RequestClose = Close;

            // General Tab Options
            this.OneWayBind(ViewModel, vm => vm.StatusIntervalText, v => v.tbkStatusInterval.Text);
            // Only the two-way Bind calls and the command and interaction registrations are added
            // to d. The OneWayBind results are not added.
            this.OneWayBind(ViewModel, vm => vm.StatusIntervalOptions, v => v.cboStatusInterval.ItemsSource);
            this.Bind(ViewModel, vm => vm.StatusIntervalSelectedItem, v => v.cboStatusInterval.SelectedItem)
               .DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.StatusintervalToolTip, v => v.cboStatusInterval.ToolTip);

            this.OneWayBind(ViewModel, vm => vm.ScanPeriodText, v => v.tbkScanPeriod.Text);
            this.OneWayBind(ViewModel, vm => vm.ScanPeriodOptions, v => v.cboScanPeriod.ItemsSource);
            this.Bind(ViewModel, vm => vm.ScanPeriodSelectedItem, v => v.cboScanPeriod.SelectedItem)
               .DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.ScanPeriodToolTip, v => v.cboScanPeriod.ToolTip);

            this.OneWayBind(ViewModel, vm => vm.IsEnableBleVisible, v => v.enableBle.Visibility);
            this.BindCommand(ViewModel, vm => vm.EnableBleCommand, v => v.enableBle)
               .DisposeWith(d);
            // The view model supplies the message text as input. The handler answers true only
            // when the user picks Yes in the warning box.
            ViewModel.ConfirmEnableBle.RegisterHandler(context => {
               var result = MsgBox.Show(context.Input, Properties.Resources.GIDS_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Warning);
               context.SetOutput(result == MessageBoxResult.Yes);
            }).DisposeWith(d);
            this.Bind(ViewModel, vm => vm.IsUseSecureCommChecked, v => v.useSecureComm.IsChecked)
               .DisposeWith(d);

            this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.btnCancel)
               .DisposeWith(d);

            // The handler formats the exception and then answers with Unit.Default, so whoever
            // raised the interaction gets a completed result.
            SharedInteractions.UnhandledException.RegisterHandler(context => {
               var ex = context.Input;
               ex?.ToFullExceptionString();

               context.SetOutput(Unit.Default);
            }).DisposeWith(d);

            whenActivatedSub.DisposeWith(d); // This will make the subscription fire only once. This prevents leaks.

            // The snapshot is taken after the bindings are set up and before any user edit. Cancel
            // restores exactly these five values.
            _orgExportToXlsxValue = ViewModel.ExportToXlsxOnDownload;
            _orgExportToJsonValue = ViewModel.ExportToJsonOnDownload;
            _orgExportToCsvValue = ViewModel.ExportToCsvOnDownload;
            _orgExportSoundRecordsValue = ViewModel.ExportSoundRecordsOnDownload;
            _orgSendFilesToRecycleBin = ViewModel.SendFilesToRecycleBin;
         }
         catch (Exception ex) {
            ex.ToFullExceptionString();
         }

         // These loads sit outside the try block, so they still run if the binding block threw.
         // Each Get supplies the default returned when the key is absent.
         ViewModel.GroupMetrics = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.GroupMetrics, false);
         ViewModel.PinMetrics = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.PinMetrics, false);
         // The Original and current properties are both set from the same stored value, so they
         // start out equal.
         ViewModel.OriginalConnServerAsService = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.ConnServerAsService, defVal: true);
         ViewModel.ConnServerAsService = ViewModel.OriginalConnServerAsService;
         ViewModel.OriginalAutoDownloadAsService = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.AutoDownloadAsService, defVal: true);
         ViewModel.AutoDownloadAsService = ViewModel.OriginalAutoDownloadAsService;
         // Metric keys under "Options/Metrics" are the enum members' ToString names, so renaming
         // an enum member changes which stored key is read.
         ViewModel.SlmMetric = _cache.Get<string>("Options/Metrics", InstrumentMode.Slm.ToString(), "Leq");
         ViewModel.FftMetric = _cache.Get<string>("Options/Metrics", InstrumentMode.Fft.ToString(), "Leq");
         ViewModel.RaMetric = _cache.Get<string>("Options/Metrics", InstrumentMode.RT60.ToString(), "Leq");

         ViewModel.VibrationMetric = _cache.Get<string>("Options/Metrics", OperatingMode.Vibration.ToString(), "AeqΣ");
         ViewModel.HandArmMetric = _cache.Get<string>("Options/Metrics", OperatingMode.HandArm.ToString(), "AeqΣ");
         ViewModel.WholeBodyMetric = _cache.Get<string>("Options/Metrics", OperatingMode.WholeBody.ToString(), "AeqΣ");
         // X21 has no enum member and is keyed by a literal string.
         ViewModel.X21Metric = _cache.Get<string>("Options/Metrics", "X21", "LAeq");

         // Read with a null section and an empty-string default.
         ViewModel.RenderOptions = _cache.Get<string>(null, "render-options", "");

         ViewModel.AllowMultiClientStreaming = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.AllowMultiClientStreaming, false);

         ViewModel.UseCmdLineFileNames = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.UseCmdLineFileNames, false);

         // Update policies are stored in a separate "AutoUpdate" section under literal key names.
         ViewModel.AutoUpdateDocs = _cache.Get<bool>("AutoUpdate", "DocUpdatePolicy", defVal: true);
         ViewModel.AutoUpdateFw = _cache.Get<bool>("AutoUpdate", "FwUpdatePolicy", defVal: true);
         ViewModel.AutoUpdateApp = _cache.Get<bool>("AutoUpdate", "AppUpdatePolicy", defVal: false);
         ViewModel.RetainOldFw = _cache.Get<bool>("AutoUpdate", "RetainOldFw", defVal: true);

         ViewModel.SyncOnTimeOfDay = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.SyncOnTimeOfDay, defVal: false);
         ViewModel.SyncMeterTime = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.SyncMeterTime, defVal: false);
         ViewModel.PushNicknameToUserField = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.PushNicknameToUserField, defVal: false);
         // The sync time is stored as total minutes and split into two parts. For example, 135
         // gives 135 % 60 = 15 minutes and 135 / 60 = 2 hours; the store is read once for each
         // part.
         ViewModel.SyncTimeMinutes = _cache.Get<int>(IniSectionKeys.Options, IniSectionKeys.SyncTimeTotalMinutes, 0) % 60;
         ViewModel.SyncTimeHours = _cache.Get<int>(IniSectionKeys.Options, IniSectionKeys.SyncTimeTotalMinutes, 0) / 60;
         ViewModel.UserField = _cache.Get<int>(IniSectionKeys.Options, IniSectionKeys.NicknameUserField, 0);
      });
      // From here on, values go straight into controls rather than through the view model, and
      // this happens during construction, before activation. The port is shown as text.
      tbStartingPort.Text = _cache.Get<ushort>(IniSectionKeys.Options, IniSectionKeys.StartingPort, defVal: PortProvider.DefaultBasePort).ToString();
      // The download folder defaults to App.DefFilesPath. The config folder defaults to the text
      // just put into tbFileSaveLocation, so these two lines must stay in this order.
      tbFileSaveLocation.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.DownloadFolder, defVal: App.DefFilesPath).ToString();
      tbMiscFileSaveLocation.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.ConfigFolder, defVal: tbFileSaveLocation.Text).ToString();

      // The amplify flag lives under the audio player dialog's section, not under Options.
      bool bChecked = _cache.Get<bool>(IniSectionKeys.AudioPlayerDialog, IniSectionKeys.AmplifySoundRecord, defVal: true);
      cbAmplifySoundRecord.IsChecked = bChecked;

      bool bMarineMammalChecked = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.UnderwaterMammalProtection, false);
      cbEnableMarineMammalProtection.IsChecked = bMarineMammalChecked;

      // Only an exact match with ColorTheme.Dark.ToString() selects Dark. Any other stored value
      // selects Light.
      string colorTheme = _cache.Get<string>(IniSectionKeys.Options, "ColorTheme", defVal: "Dark");

      //Audit Settings
      EnableAudCal.IsChecked = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.EnableAudCal, defVal: false);
      // The audit settings are loaded straight into their controls. Save writes them back under
      // the same keys.
      AutoOpenAudCalTab.IsChecked = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.AutoOpenAudCalTab, defVal: false);
      AutoSyncAudCalData.IsChecked = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.AutoSyncAudCalData, defVal: true);
      TrimRecords.IsChecked = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.TrimMeterDB, defVal: false);
      TrimThreshold.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.TrimOlderThan, "");
      NotifyAudCalDue.IsChecked = _cache.Get<bool>(IniSectionKeys.Options, "NotifyOfCalDue", defVal: false);
      NotifyWindow.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.NotificationWindow, "");
      // The fallback is whatever text the control already holds at this point.
      AudCalDBPath.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.AudCalDataPath, AudCalDBPath.Text);

      if(colorTheme == ColorTheme.Dark.ToString()) {
         rbDarkColorTheme.IsChecked = true;
         rbLightColorTheme.IsChecked = false;
         _orgColorTheme = ColorTheme.Dark;
      }
      else {
         rbDarkColorTheme.IsChecked = false;
         rbLightColorTheme.IsChecked = true;
         _orgColorTheme = ColorTheme.Light;
      }

      // Despite the variable's name, it holds the AutoSpectrogramScaling flag, so true means
      // automatic scaling. That branch leaves the min and max boxes disabled with their current
      // text.
      bool bscalemanual = _cache.Get<bool>(IniSectionKeys.Options, IniSectionKeys.AutoSpectrogramScaling, defVal: true);

      if(bscalemanual) {
         // After this sequence the automatic button ends checked and the manual button ends
         // unchecked.
         rbScaleManually.IsChecked = true;
         rbScaleAutomatically.IsChecked = true;
         rbScaleManually.IsChecked = false;
         tbOptionMaxVal.IsEnabled = false;
         tbOptionMinVal.IsEnabled = false;
      }
      else {
         // Stored min and max are loaded only when scaling is manual. Empty stored strings fall
         // back to 100 and 0 below.
         var maxvalue = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.SpectrogramMaxScale, defVal: "100");
         var minvalue = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.SpectrogramMinScale, defVal: "0");

         tbOptionMaxVal.Text = string.IsNullOrEmpty(maxvalue) ? "100" : maxvalue;
         tbOptionMinVal.Text = string.IsNullOrEmpty(minvalue) ? "0" : minvalue;
         rbScaleAutomatically.IsChecked = true;
         rbScaleManually.IsChecked = true;
         rbScaleAutomatically.IsChecked = false;
         tbOptionMaxVal.IsEnabled = true;
         tbOptionMinVal.IsEnabled = true;
      }

      // The spectrogram scaling controls are made visible in every case.
      SpectraSEP.Visibility = Visibility.Visible;
      SpectraTB.Visibility = Visibility.Visible;
      rbScaleAutomatically.Visibility = Visibility.Visible;
      SpectraSP.Visibility = Visibility.Visible;

      // cmdline options
      tbAudioFileNameTemplate.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.DefaultAudioSaveFileName, _cmdLine.CmdLineFileNamePattern);
      // Removes every ".##" and "_##" sequence from the template. For example, "Run.##" becomes
      // "Run".
      tbAudioFileNameTemplate.Text = tbAudioFileNameTemplate.Text.Replace(".##", "").Replace("_##", "");
      tbAudioInFolder.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.DefaultAudioInputFolder, _cmdLine.CmdLineInputFolder);
      tbAudioOutFolder.Text = _cache.Get<string>(IniSectionKeys.Options, IniSectionKeys.DefaultAudioSaveFolder, _cmdLine.CmdLineOutputFolder);

      // The dump path is stored in the Debug section and defaults to empty.
      tbDumpFilePath.Text = _cache.Get<string>(IniSectionKeys.Debug, IniSectionKeys.DumpPath, string.Empty);

      // These two values come from the static SpartanG4Options rather than the persistence
      // manager, and Save writes them back there.
      tbNoMotionWarningPeriod.Text = SpartanG4Options.NoMotionWarningPeriod.ToString();
      EnableExcludeBumpedData.IsChecked = SpartanG4Options.ExcludeBumpedData;

      _devicePanelViewModel = Ioc.Default.GetService<IDevicePanelViewModel>();
   }
   #region Overrides & Event Handlers
   /// <summary>
   /// HasFlag with the combined value needs both Control and Shift held; extra modifiers still
   /// pass. L toggles ShowLogging and D toggles ShowDebugging. The base handler runs for every key
   /// either way.
   /// </summary>
   protected override void OnPreviewKeyDown(KeyEventArgs e) {
      if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift)) {
         if(e.Key == Key.L) {
            ViewModel.ShowLogging = !ViewModel.ShowLogging;
         }
         else if (e.Key == Key.D) {
            ViewModel.ShowDebugging = !ViewModel.ShowDebugging;
         }
      }
      base.OnPreviewKeyDown(e);
   }
   /// <summary>
   /// Validation is queued through the dispatcher, so it runs after loading finishes and can show
   /// the path error box as the dialog opens. The tab panel's template menu button, found by its
   /// part name, is then hidden.
   /// </summary>
   private void Window_Loaded(object sender, RoutedEventArgs e) {
      Dispatcher.BeginInvoke(() => { ValidateSettings(); });
      if (Syncfusion.Windows.Shared.VisualUtils.FindDescendant(sender as System.Windows.Media.Visual, typeof(TabPanelAdv)) is TabPanelAdv tabPanel &&
          tabPanel.Template.FindName("PART_MenuButton", tabPanel) is Button menuButton) {
         menuButton.Visibility = Visibility.Collapsed;
      }
   }
   /// <summary>
   /// The dialog closes only when every check passes. A failed check leaves it open with the user's
   /// edits intact.
   /// </summary>
   private void btnSave_Click(object sender, RoutedEventArgs e) {
      bool validated = ValidateSettings();
      // The AudCal path may be blank. When it is not blank, its parent directory must already
      // exist, or the save is refused.
      if(validated && !string.IsNullOrEmpty(AudCalDBPath.Text) && !Directory.Exists(Path.GetDirectoryName(AudCalDBPath.Text))) {
         MsgBox.Show(Properties.Resources.GIDS_AudCalDBLocationWarning, Properties.Resources.GIDS_INVALID_PATH);
         validated = false;
      }
      if (validated) {
         try {
            // save info to see if things need to change...
            ViewModel.SaveChanges();

            // The folders get a trailing slash before they are stored and before DefFilesPath is
            // set from them.
            tbFileSaveLocation.Text = tbFileSaveLocation.Text.AppendTrailingSlash();
            tbMiscFileSaveLocation.Text = tbMiscFileSaveLocation.Text.AppendTrailingSlash();
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.DownloadFolder, tbFileSaveLocation.Text);
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.ConfigFolder, tbMiscFileSaveLocation.Text);
            // The port is stored as the raw text typed by the user.
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.StartingPort, tbStartingPort.Text);

            // specifically to avoid restart...
            App.DefFilesPath = tbFileSaveLocation.Text;
            // Directory.CreateDirectory does not fail when the folder already exists, so these
            // calls can run on every save.
            Directory.CreateDirectory(Path.Combine(App.DefFilesPath, "Meters"));
            Directory.CreateDirectory(Path.Combine(App.DefFilesPath, "Projects"));

            _cache.Set(IniSectionKeys.AudioPlayerDialog, IniSectionKeys.AmplifySoundRecord, cbAmplifySoundRecord.IsChecked.Value);
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.UnderwaterMammalProtection, cbEnableMarineMammalProtection.IsChecked.Value);
            _cache.Set(IniSectionKeys.Debug, IniSectionKeys.DumpPath, tbDumpFilePath.Text?.Trim() ?? string.Empty);

            // Manual scaling stores the flag plus the min and max text. Automatic scaling stores
            // only the flag, so earlier min and max values stay in the store.
            if(rbScaleManually.IsChecked.Value) {
               _cache.Set(IniSectionKeys.Options, IniSectionKeys.AutoSpectrogramScaling, false);
               _cache.Set(IniSectionKeys.Options, IniSectionKeys.SpectrogramMaxScale, tbOptionMaxVal.Text);
               _cache.Set(IniSectionKeys.Options, IniSectionKeys.SpectrogramMinScale, tbOptionMinVal.Text);
            }
            else {
               _cache.Set(IniSectionKeys.Options, IniSectionKeys.AutoSpectrogramScaling, true);
            }
            var app = Application.Current as App;
            // The theme is written and applied through App.SetColorTheme only when it differs from
            // the last applied one. The field is updated first and then passed to the app.
            if(rbDarkColorTheme.IsChecked.GetValueOrDefault()) {
               if(_orgColorTheme != ColorTheme.Dark) {
                  _cache.Set(IniSectionKeys.Options, "ColorTheme", ColorTheme.Dark.ToString());
                  _orgColorTheme = ColorTheme.Dark;
                  app.SetColorTheme(_orgColorTheme);
               }
            }
            else {
               if(_orgColorTheme != ColorTheme.Light) {
                  _cache.Set(IniSectionKeys.Options, "ColorTheme", ColorTheme.Light.ToString());
                  _orgColorTheme = ColorTheme.Light;
                  app.SetColorTheme(_orgColorTheme);
               }
            }
            // A value that does not parse falls back to 15. For example, "30" sets 30 and "abc"
            // sets 15.
            if(int.TryParse(tbNoMotionWarningPeriod.Text, out int value)) {
               SpartanG4Options.NoMotionWarningPeriod = value;
            }
            else {
               SpartanG4Options.NoMotionWarningPeriod = 15;
            }
            // An indeterminate (null) check state counts as true here.
            SpartanG4Options.ExcludeBumpedData = EnableExcludeBumpedData.IsChecked.GetValueOrDefault(true);

            // Each command-line value is both stored and pushed into the command-line object, so
            // the running session uses it as well.
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.DefaultAudioSaveFileName, tbAudioFileNameTemplate.Text);
            _cmdLine.CmdLineFileNamePattern = tbAudioFileNameTemplate.Text;
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.DefaultAudioInputFolder, tbAudioInFolder.Text);
            _cmdLine.CmdLineInputFolder = tbAudioInFolder.Text;
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.DefaultAudioSaveFolder, tbAudioOutFolder.Text);
            _cmdLine.CmdLineOutputFolder = tbAudioOutFolder.Text;

            // Audit settings
            
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.EnableAudCal, EnableAudCal.IsChecked.GetValueOrDefault());
            // The main window's view model is updated too, so the AudCal setting takes effect in
            // this session.
            MainWindow.MainWindowVM.EnableAudCal = EnableAudCal.IsChecked.GetValueOrDefault();
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.AutoOpenAudCalTab, AutoOpenAudCalTab.IsChecked.GetValueOrDefault());
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.AutoSyncAudCalData, AutoSyncAudCalData.IsChecked.GetValueOrDefault());
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.TrimMeterDB, TrimRecords.IsChecked.GetValueOrDefault());
            // Only a parseable integer is stored, and it is written back normalized, so "007" is
            // stored as "7". Empty or non-numeric text deletes the key, and the constructor then
            // falls back to "".
            if(!string.IsNullOrEmpty(TrimThreshold.Text) && int.TryParse(TrimThreshold.Text, out int trimThreshold)) {
               _cache.Set(IniSectionKeys.Options,IniSectionKeys.TrimOlderThan, trimThreshold.ToString());
            }
            else {
               _cache.DeleteSubkeyValue(IniSectionKeys.Options, IniSectionKeys.TrimOlderThan);
            }
            _cache.Set(IniSectionKeys.Options, "NotifyOfCalDue", NotifyAudCalDue.IsChecked.GetValueOrDefault());
            // Same rule as the trim threshold: a valid integer is stored, anything else removes
            // the key.
            if(!string.IsNullOrEmpty(NotifyWindow.Text) && int.TryParse(NotifyWindow.Text, out int notifyWindow)) {
               _cache.Set(IniSectionKeys.Options, IniSectionKeys.NotificationWindow, notifyWindow.ToString());
            }
            else {
               _cache.DeleteSubkeyValue(IniSectionKeys.Options, IniSectionKeys.NotificationWindow);
            }
            _cache.Set(IniSectionKeys.Options, IniSectionKeys.AudCalDataPath, AudCalDBPath.Text);

            // Auto Download
            var toRestart = ViewModel.Source.GetEntries()
               .Join(ViewModel.AutoDownloadConfigs,
                  entry => entry.Id,
                  c => c.Id,
                  (entry, c) => (entry, c))
               .Where(p => p.c != null)
               .ToList();

            // toRestart is an inner join on Id, so it pairs each device entry with the configured
            // entries that share its Id. toDisable is every other device that still has a download
            // trigger other than ManualOnly, or still deletes stale files.
            var toDisable = ViewModel.Source.GetEntries()
               .Except(toRestart.Select(p => p.entry))
               .Where(entry => entry.AutoDownload != DownloadEvent.ManualOnly || entry.DeleteStaleFiles)
               .ToList();
            
            // The calls are not awaited, so Save goes on to notify and close while they may still
            // be running. Devices without a config are reset to ManualOnly with stale-file
            // deletion off.
            foreach(var pair in toRestart) {
               _devicePanelViewModel.SetAutoDownload(pair.entry.Id, pair.c.DownloadFileTrigger, pair.c.DeleteStaleFiles).SafeFireAndForget();
            }
            foreach(var entry in toDisable) {
               _devicePanelViewModel.SetAutoDownload(entry.Id, DownloadEvent.ManualOnly, false).SafeFireAndForget();
            }
         }
         catch (Exception exception)
         {
            // After this message, the publish, the restart notice and Close below still run.
            MsgBox.Show($"Exception occurred while writing G4 Options to Registry: [{exception}]");
         }
         // The XLSX export flag is broadcast through the weak messenger whenever validation
         // passed, even if writing the settings threw.
         WeakReferenceMessenger.Default.Send(new MessagePayload("G4OptionXlsxCheckboxChanged", ViewModel.ExportToXlsxOnDownload));

         // specifically to prevent restart in save
         MsgBox.Show(Properties.Resources.GIDS_OPTIONS_SETTINGS_NEED_RESTART, Properties.Resources.GIDS_INFO, MessageBoxButton.OK,MessageBoxImage.Information);
         Close(); // only close the dialog if all validation succeeds
      }
   }
   /// <summary>
   /// Tells the connection service a restart is coming, starts a new process through the WinForms
   /// restart call, then shuts down the WPF application.
   /// </summary>
   private static void RestartG4() {
      App.ConnectionService.G4Restarting();
      System.Windows.Forms.Application.Restart();
      Application.Current.Shutdown();
   }
   /// <summary>
   /// Mapped-drive paths are converted and written back into the text boxes before each check.
   /// Failures are gathered by label, and one message lists them as "label: value" lines. The
   /// method returns true only when no field failed.
   /// </summary>
   private bool ValidateSettings() {
      var hasError = false;
      var stFieldsWithErrors = new Dictionary<string, string>();

      // The second argument to ValidateAsPath is blankIsAllowed (see its named use in
      // BrowseAudCalDBPath_Click), so these three fields may be left empty.
      tbFileSaveLocation.Text = tbFileSaveLocation.Text.ConvertMappedDrivePaths();
      if(!tbFileSaveLocation.Text.ValidateAsPath(false, true)) {
         stFieldsWithErrors.Add(Properties.Resources.GIDS_downloadLdbinFileSaveLocation, tbFileSaveLocation.Text);
      }
      tbMiscFileSaveLocation.Text = tbMiscFileSaveLocation.Text.ConvertMappedDrivePaths();
      if(!tbMiscFileSaveLocation.Text.ValidateAsPath(false, true)) {
         stFieldsWithErrors.Add(Properties.Resources.GIDS_ConfigurationFolderLabel, tbMiscFileSaveLocation.Text);
      }
      // The AudCal path is also trimmed. Save's directory check relies on this cleaned text.
      AudCalDBPath.Text = AudCalDBPath.Text.ConvertMappedDrivePaths().Trim();
      if(!AudCalDBPath.Text.ValidateAsPath(false, true)) {
         stFieldsWithErrors.Add(Properties.Resources.GIDS_AudCalDBPathText, AudCalDBPath.Text);
      }

      // The audio folders use the method's default blank rule. An empty value is reported with a
      // "cannot be blank" note instead of the raw text.
      tbAudioInFolder.Text = tbAudioInFolder.Text.ConvertMappedDrivePaths();
      if(!tbAudioInFolder.Text.ValidateAsPath(false)) {
         if(string.IsNullOrEmpty(tbAudioInFolder.Text)) {
            stFieldsWithErrors.Add(Properties.Resources.GIDS_defaultInputPathLdbinFiles, $"\"\"{Environment.NewLine}    {Properties.Resources.GIDS_pathCannotBeBlank}");
         } else {
            stFieldsWithErrors.Add(Properties.Resources.GIDS_defaultInputPathLdbinFiles, tbAudioInFolder.Text);
         }
      }
      tbAudioOutFolder.Text = tbAudioOutFolder.Text.ConvertMappedDrivePaths();
      if(!tbAudioOutFolder.Text.ValidateAsPath(false)) {
         if(string.IsNullOrEmpty(tbAudioOutFolder.Text)) {
            stFieldsWithErrors.Add(Properties.Resources.GIDS_defaultExportOutputPath,
                                   $"\"\"{Environment.NewLine}    {Properties.Resources.GIDS_pathCannotBeBlank}");
         }
         else {
            stFieldsWithErrors.Add(Properties.Resources.GIDS_defaultExportOutputPath, tbAudioOutFolder.Text);
         }
      }
      if(stFieldsWithErrors.Any()) {
         MsgBox.Show($"{string.Format(Properties.Resources.GIDS_PATH_VALIDATION_FAILURE, string.Join(Environment.NewLine, stFieldsWithErrors.Select(p => p.Key + ": " + p.Value)))}");
         hasError = true;
      }
      return (!hasError);
   }
   /// <summary>
   /// Only the five snapshot values are restored. Nothing is written to the store, and any other
   /// edits made through the bindings are not reverted.
   /// </summary>
   private void btnCancel_Click(object sender, RoutedEventArgs e) {
      ViewModel.ExportToXlsxOnDownload = _orgExportToXlsxValue;
      ViewModel.ExportToJsonOnDownload = _orgExportToJsonValue;
      ViewModel.ExportToCsvOnDownload = _orgExportToCsvValue;
      ViewModel.ExportSoundRecordsOnDownload = _orgExportSoundRecordsValue;
      ViewModel.SendFilesToRecycleBin = _orgSendFilesToRecycleBin;
      Close();
   }
   /// <summary>
   /// These browse handlers open the dialog at the field's current text and replace the text only
   /// when a folder was chosen.
   /// </summary>
   private void btnBrowseFileSave_Click(object sender, RoutedEventArgs e) {
      if(BrowseFolders(tbFileSaveLocation.Text, out var sFolderSelected)) {
         tbFileSaveLocation.Text = sFolderSelected;
      }
   }
   private void btnBrowseMiscFileSave_Click(object sender, RoutedEventArgs e) {
      if(BrowseFolders(tbMiscFileSaveLocation.Text, out var sFolderSelected)) {
         tbMiscFileSaveLocation.Text = sFolderSelected;
      }
   }
   private void btnCmdLineBrowseLdbin_Click(object sender, RoutedEventArgs e) {
      // The command-line browse buttons always start at the default folder, not at the current
      // field value.
      if(BrowseFolders(_cmdLine.DefCmdLineInputFolder, out string sFolderSelected)) {
         tbAudioInFolder.Text = sFolderSelected;
      }
   }
   private void btnBrowseAudioFolder_Click(object sender, RoutedEventArgs e) {
      if(BrowseFolders(_cmdLine.DefCmdLineOutputFolder, out string sFolderSelected)) {
         tbAudioOutFolder.Text = sFolderSelected;
      }
   }
   private void btnDumpPathBrowse_Click(object sender, RoutedEventArgs e) {
      if(BrowseFolders(tbDumpFilePath.Text, out var sFolderSelected)) {
         tbDumpFilePath.Text = sFolderSelected;
      }
   }
   /// <summary>
   /// A blank path is refused. A missing folder is created, then opened through the shell, which
   /// shows it in the file manager. Failures are reported rather than thrown.
   /// </summary>
   private void btnDumpPathOpen_Click(object sender, RoutedEventArgs e) {
      var folderPath = tbDumpFilePath.Text;
      if(string.IsNullOrWhiteSpace(folderPath)) {
         MsgBox.Show("Please select a dump file save path first.", Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
         return;
      }

      folderPath = folderPath.ConvertMappedDrivePaths();
      try {
         if(!Directory.Exists(folderPath)) {
            Directory.CreateDirectory(folderPath);
         }
         System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
            FileName = folderPath,
            UseShellExecute = true
         });
      }
      catch(Exception ex) {
         ex.ToFullExceptionString();
         MsgBox.Show($"Unable to open folder:{Environment.NewLine}{ex.Message}", Properties.Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
      }
   }

   private void btnIncrementDumpCount_Click(object sender, RoutedEventArgs e) {
      try {
         // Wraps from 99 back to 0: for example, 5 becomes 6 and 99 becomes 0.
         var nextValue = (_cache.Get<int>(IniSectionKeys.Debug, IniSectionKeys.DumpCount, 0) + 1) % 100;
         _cache.Set(IniSectionKeys.Debug, IniSectionKeys.DumpCount, nextValue);
         MsgBox.Show($"DumpCount updated to {nextValue}.", Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
      }
      catch(Exception ex) {
         ex.ToFullExceptionString();
         MsgBox.Show($"Unable to update DumpCount.{Environment.NewLine}{ex.Message}", Properties.Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
      }
   }

   /// <summary>
   /// Returns true only when a non-empty folder was picked, and that path has been converted from
   /// any mapped drive. On cancel or exception, path stays empty and the result is false.
   /// </summary>
   private bool BrowseFolders(string selectedPath, out string path) {
      var retVal = false;
      path = string.Empty;
      try {
         var _dlgOpen = new OpenFolderDialog {
            InitialDirectory = selectedPath
         };
         if(_dlgOpen.ShowDialogSafe(this) == true) {
            path = _dlgOpen.FolderName;
         }
      }
      catch(Exception ex) {
         ex.ToFullExceptionString();
      }

      if(!string.IsNullOrEmpty(path)) {
         path = path.ConvertMappedDrivePaths();
         retVal = true;
      }
      return retVal;
   }
   /// <summary>
   /// The App paths change at once, not only the text boxes. The stored settings change only if the
   /// user then saves.
   /// </summary>
   private void btnRestore_Click(object sender, RoutedEventArgs e) {
      App.DefAppPath = GetPathProgData.ConstDefAppPath;
      App.DefFilesPath = GetPathProgData.ConstDefFilesPath;
      tbFileSaveLocation.Text = App.DefFilesPath;
      tbMiscFileSaveLocation.Text = App.DefFilesPath;
      ViewModel.SendFilesToRecycleBin = true;
      ViewModel.UseCmdLineFileNames = false;
   }
   /// <summary>
   /// The command-line object is reset immediately as well as the text boxes, so Cancel does not
   /// undo this part.
   /// </summary>
   private void btnRestoreCmdLine_Click(object sender, RoutedEventArgs e) {
      _cmdLine.CmdLineInputFolder = _cmdLine.DefCmdLineInputFolder;
      tbAudioInFolder.Text = _cmdLine.DefCmdLineInputFolder;
      _cmdLine.CmdLineOutputFolder = _cmdLine.DefCmdLineOutputFolder;
      tbAudioOutFolder.Text = _cmdLine.DefCmdLineOutputFolder ;
      _cmdLine.CmdLineFileNamePattern = _cmdLine.DefCmdLineFileNamePattern;
      tbAudioFileNameTemplate.Text = _cmdLine.DefCmdLineFileNamePattern;
   }
   private void btnRestoreCom_Click(object sender, RoutedEventArgs e) {
      tbStartingPort.Text = PortProvider.DefaultBasePort.ToString();
   }

   private void tbLdbinFileName_PreviewTextInput(object sender, TextCompositionEventArgs e) {
      // Marking the event handled blocks typed text that contains any character the filter
      // rejects.
      e.Handled = !FileNameTextAllowed(e.Text);
   }

   /// <summary>
   /// The pattern matches any run of characters outside letters, digits, underscore, dot, dollar
   /// and space. Null returns false; an empty string has no match and returns true. For example,
   /// "rec_1.wav" is allowed, while "a-b" is rejected because of the hyphen.
   /// </summary>
   public static bool FileNameTextAllowed(string text) {
      var allowed = false;
      if (text != null) {
         var regex = new Regex("[^A-Za-z0-9_.$ ]+"); //regex that matches disallowed text
         allowed = !regex.IsMatch(text);
      }
      return allowed;
   }

   /// <summary>
   /// Choosing manual scaling enables the min and max boxes and makes them focusable. Choosing
   /// automatic below does the reverse.
   /// </summary>
   private void rbScaleManually_Click(object sender, RoutedEventArgs e) {
      if(rbScaleManually.IsChecked.Value) {
         tbOptionMaxVal.IsEnabled = true;
         tbOptionMinVal.IsEnabled = true;
         tbOptionMaxVal.Focusable = true;
         tbOptionMinVal.Focusable = true;
      }
   }

   private void rbScaleAutomatically_Click(object sender, RoutedEventArgs e) {
      if(rbScaleAutomatically.IsChecked.Value) {
         tbOptionMaxVal.IsEnabled = false;
         tbOptionMinVal.IsEnabled = false;
         tbOptionMaxVal.Focusable = false;
         tbOptionMinVal.Focusable = false;
      }
   }

   /// <summary>
   /// Deletes every stored "HideDialogs" subkey, then disables the button so it cannot be pressed
   /// again in this session.
   /// </summary>
   private void btnClearNoShowDialogs_Click(object sender, RoutedEventArgs e) {
      _cache.DeleteAllSubkeys("HideDialogs", string.Empty);
      btnClearNoShowDialogs.IsEnabled = false;
   }

   /// <summary>
   /// Sets the reset flag and stores a 1200 by 690 window size.
   /// </summary>
   private void btnClearSize_Click(object sender, RoutedEventArgs e) {
      App.ResetSize = true;
      _cache.Set(IniSectionKeys.Position, IniSectionKeys.Width, 1200);
      _cache.Set(IniSectionKeys.Position, IniSectionKeys.Height, 690);
   }

   private void MenuImportAuditDatabase_Click(object sender, RoutedEventArgs e) {
      MainWindow.ImportAuditDatabase();
   }

   /// <summary>
   /// If the current text is not a valid non-blank path, the stored path is used as the starting
   /// point. OverwritePrompt is off, so an existing file can be picked without a warning.
   /// </summary>
   private void BrowseAudCalDBPath_Click(object sender, RoutedEventArgs e) {
      var location = AudCalDBPath.Text;
      if (!location.ValidateAsPath(notify: false, blankIsAllowed: false)) {
         location = _cache.GetPath(IniSectionKeys.Options, IniSectionKeys.AudCalDataPath, "");
      }
      var cmnDlg = new SaveFileDialog {
         FileName = Path.GetFileName(location),
         Title = Properties.Resources.GIDS_AudCalSetDBLocation,
         Filter = "AudCal Data File (*.ldaud)|*.ldaud",
         DefaultExt = "*.ldaud",
         AddExtension = true,
         OverwritePrompt = false
      };

      if(!string.IsNullOrEmpty(location)) {
         cmnDlg.InitialDirectory = Path.GetDirectoryName(location);
      }
      if(cmnDlg.ShowDialogSafe(this) == true) {
         AudCalDBPath.Text = cmnDlg.FileName;
      }
   }

   private void SyncWithBackup(object sender, RoutedEventArgs e) {
      PickBackFileAndSync();
   }
   /// <summary>
   /// A save dialog without an overwrite prompt picks the backup file, starting in the path
   /// provider's data folder. The chosen file goes to the main window view model's SyncWithBackup.
   /// </summary>
   public void PickBackFileAndSync() {
      var cmnDlg = new SaveFileDialog {
         Title = Properties.Resources.GIDS_AudCalSelectBackupToSync,
         Filter = "AudCal Data File (*.ldaud)|*.ldaud",
         InitialDirectory = _pathProvider.ProgDataData(""),
         DefaultExt = "*.ldaud",
         AddExtension = true,
         OverwritePrompt = false
      };
      if(cmnDlg.ShowDialogSafe(this) == true) {
         MainWindow.MainWindowVM.SyncWithBackup(cmnDlg.FileName);
      }
   }
   #endregion Overrides & Event Handlers
   #region Properties

   public G4OptionsDialogViewModel ViewModel {
      get { return (G4OptionsDialogViewModel)GetValue(ViewModelProperty); }
      set { SetValue(ViewModelProperty, value); }
   }

   /// <summary>
   /// The untyped IViewFor property casts to the concrete view-model type, so assigning any other
   /// type throws.
   /// </summary>
   object IViewFor.ViewModel {
      get { return ViewModel; }
      set { ViewModel = (G4OptionsDialogViewModel)value; }
   }
   #endregion Properties

   /// <summary>
   /// The clicked element's DataContext is the row entry. The dialog's view model is read from
   /// DataContext rather than from the ViewModel property.
   /// </summary>
   private void RemoveAutoDownloadEntry_Click(object sender, RoutedEventArgs e) {
      if(sender is FrameworkElement fe) {
         if(fe.DataContext is IndividualAutoDownloadCase entry) {
            if(DataContext is G4OptionsDialogViewModel vm) {
               vm.AutoDownloadConfigs.Remove(entry);
            }
         }
      }
   }

   private void AddAutoDownloadEntry_Click(object sender, RoutedEventArgs e) {
      if(DataContext is G4OptionsDialogViewModel vm) {
         // Adds a default-constructed entry for the user to fill in.
         vm.AutoDownloadConfigs.Add(new());
      }
   }

   private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e) {
      // Each mouse press increments the counter. How the view model uses it is up to the view
      // model.
      ViewModel.ShowAutoDeleteMagic++;
   }

   /// <summary>
   /// This counter is never reset while the dialog is open.
   /// </summary>
   private int _optionsClickCounter = 0;

   private void OptionsMiscTab_MouseDown(object sender, MouseButtonEventArgs e) {
      // The pre-increment makes the sixth press (6 > 5) and every later press turn on
      // AllowSimpleDevTools.
      if (++_optionsClickCounter > 5) {
         App.AllowSimpleDevTools = true;
      }
   }

   private void RefreshOldFiles_Click(object sender, RoutedEventArgs e) {
      // On Yes, the displayed metric settings are applied first. The file index is then rebuilt on
      // the thread pool, and the done message appears after the rebuild finishes.
      if(MsgBox.Show(Properties.Resources.GIDS_REFRESH_FILE_METRICS_WARNING, Properties.Resources.GIDS_REFRESH_FILE_METRICS_TITLE, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
         ViewModel.SetDisplayedMetricSettings();
         Task.Run(async () => {
            await Ioc.Default.GetService<FileManagerModel>().RefreshIndex();
            MsgBox.Show(Properties.Resources.GIDS_REFRESH_FILE_METRICS_DONE, Properties.Resources.GIDS_REFRESH_FILE_METRICS_DONE_TITLE);
         });
      }
   }
   private void OpenLogFolder_Click(object sender, RoutedEventArgs e) {
      // Opens the file explorer at the logs root, or with an empty argument if the provider
      // returns null.
      System.Diagnostics.Process.Start("explorer.exe", _pathProvider.LogsRoot("") ?? "");
   }
   /// <summary>
   /// Attempt to resolve why the initial USB detection might fail
   /// </summary>
   private void ResetUsbDetection_Click(object sender, RoutedEventArgs e) {
      // Hands the reset over entirely to the connection service resolved from the container.
      Ioc.Default.GetService<IConnectionService>().ResetUsbDetection();
   }
}
