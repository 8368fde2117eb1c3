using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.VelmeRa.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.ViewModels.Dialogs;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.Tools.WinSpecific.Utilities;
using DynamicData;
using BrireTo.SDK.ObviRa.Models;
using Newtonsoft.Json.Linq;
using LDResources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4.Views
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class ConfigManagerView : UserControl
    {
        public ObservableCollection<ImageSource> ImageCollection = new();

        /// <summary>
        /// Mirrors the shown meter's settings. SetupManagerSelectMeterToShow maps it onto the
        /// meter's JsSettingsMount, its StatusUpdated event pushes the running state into the meter
        /// page, and ProceedIfUnsavedChanges reads Status["nMode"] from it to pick an extension for
        /// a file named "Active".
        /// </summary>
        private readonly JsonMount _currentMeterSettings;

        /// <summary>
        /// Null until the DataContext is a ConfigManagerViewModel. Most handlers dereference it
        /// with ! or without a check, so they assume the DataContext is set before the user can
        /// act.
        /// </summary>
        public ConfigManagerViewModel? viewModel { get { return DataContext as ConfigManagerViewModel; } }
        /// <summary>
        /// Port of the local server that supplies the PC-side pages and BlankScreen.html. It is
        /// read once, when the control is constructed.
        /// </summary>
        public int Port = App.SetupManagerPort;
        public double mZoom = 1;
        /// <summary>
        /// Overwritten in the constructor according to the screen DPI.
        /// </summary>
        public double sZoom = 148;
        private bool _promptForMeterReboot = false;

        /// <summary>
        /// ItemsSource of the meter dropdown. Only MeasConnectedMetersComboBox_DropDownOpened
        /// changes it: it clears the list, adds meter nicknames, then appends GIDS_selectedMeters.
        /// The sentinel therefore sits last, and a Count above 1 means at least one real meter is
        /// listed.
        /// </summary>
        private ObservableCollection<string> _meterListing = new ObservableCollection<string>();
        /// <summary>
        /// Meter whose page the right pane shows. SetupManagerSelectMeterToShow sets it and clears
        /// it when no meter is listed. While it is null, console commands are not forwarded and
        /// neither view switch builds a meter address.
        /// </summary>
        private MeterViewModel? _selectedMeterVM;
        /// <summary>
        /// Name last applied to the meter side. It lets a re-pick of the same entry skip a reload,
        /// and it is restored into the dropdown when the user declines to switch away from unsaved
        /// changes.
        /// </summary>
        private string _lastSelectedMeterName = string.Empty;
        private object _meterLastSelectedValue = "";
        /// <summary>
        /// Dropdown index that LoadSelectedMeter falls back to when the picked meter is busy
        /// downloading.
        /// </summary>
        private int _lastMeterSelected;
        /// <summary>
        /// Prefix of page console lines that carry cloud-storage settings. It is stripped before
        /// the rest is passed on.
        /// </summary>
        private const string VALIDATE_CLOUD = "ValidateCloud:";
        /// <summary>
        /// Holds the one-shot resize timer, so the timer stays referenced until its callback has
        /// run.
        /// </summary>
        private static Timer? s_delayedMethodTimer;
        /// <summary>
        /// Starts at -1, which no real index matches, so the first
        /// MeasFilesOnPcComboBox_DropDownClosed always counts as a change and loads the PC page.
        /// </summary>
        private int _filesLastSelectedIndex = -1;
        /// <summary>
        /// Name typed into NewNameDlg during a push to meters. ProceedIfUnsavedChanges reuses it
        /// instead of asking again, and each transfer button clears it before starting.
        /// </summary>
        private string _enteredName = string.Empty;
        private bool _inActiveSetup = true;
        private ILogProvider _logProvider;
        /// <summary>
        /// When false, MoveMeasPropsToPc refuses with GIDS_EMPTY_SETUP instead of copying meter
        /// settings to the PC.
        /// </summary>
        public bool Transferable { get; set; } = true;

        public ConfigManagerView()
        {
            InitializeComponent();

            // The ! assumes an ILogProvider is registered with the default Ioc container before
            // this control is built.
            var logProvider = Ioc.Default.GetService<ILogProvider>()!;

            _currentMeterSettings = new JsonMount(logProvider);
            _currentMeterSettings.StatusUpdated += CurrentMeterSettings_StatusUpdated;

            // Called with a null sender to fill _meterListing before it is bound as the dropdown's
            // ItemsSource.
            MeasConnectedMetersComboBox_DropDownOpened(null, null!);
            // 96, 120 and 144 DPI are the 100, 125 and 150 percent Windows scaling steps. Any
            // other DPI keeps the field initialiser's 148.
            int dpiX = DpiUtilities.DpiX;
            if (dpiX == 96)
                sZoom = 148;
            else if (dpiX == 120)
                sZoom = 128;
            else if (dpiX == 144)
                sZoom = 154;
            ZoomBrowserWindows();

            MeasConnectedMetersDropdown.ItemsSource = _meterListing;

            // The order of these six entries fixes what each combo index means everywhere else in
            // this class: 0 is 831C, 1 is 831, 2 is LxT, 3 is LxTse, 4 is HVM200 and 5 is HVM100.
            // GetMeterTypeFromPCCombo, SetSelectedModel and SetupManagerSelectMeterToShow all rely
            // on that order.
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelName831C + ' ' + LDResources.GIDS_SettingsInPc);
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelName831 + ' ' + LDResources.GIDS_SettingsInPc);
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelNameLxT + ' ' + LDResources.GIDS_SettingsInPc);
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelNameLxTse + ' ' + LDResources.GIDS_SettingsInPc);
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelNameHVM200 + ' ' + LDResources.GIDS_SettingsInPc);
            MeasFilesOnPcComboBox.Items.Add(SlmConstants.ModelNameHVM100 + ' ' + LDResources.GIDS_SettingsInPc);
            _logProvider = Ioc.Default.GetService<ILogProvider>()!;
            SwitchToMeasBtn.IsEnabled = false;
            // Restores the model index that LoadSelectedFileContent saved on the last run. When
            // nothing is stored, the default 1 selects the 831 entry.
            MeasFilesOnPcComboBox.SelectedIndex = App.Options.Get<int>(string.Empty, @"LastSelectedMeterType", 1);

            // Does nothing if the DataContext is not yet a ConfigManagerViewModel.
            // myPcMeasPropsWebView_IsBrowserInitializedChanged calls it again once the PC browser
            // is ready.
            SetSelectedModel();

            // Indices 4 and 5 are the HVM models, which get only the measurement page, so both
            // view-switch buttons are hidden.
            if (MeasFilesOnPcComboBox.SelectedIndex == 4 || MeasFilesOnPcComboBox.SelectedIndex == 5)
            {
                SwitchToSysBtn.Visibility = Visibility.Hidden;
                SwitchToMeasBtn.Visibility = Visibility.Hidden;
            }
            // Selects the dropdown entry that equals the meter last chosen in the device panel.
            // Items are cast to string because _meterListing holds only strings. If nothing
            // matches, the selection is left as it was.
            int j = 0;
            foreach (var blah in MeasConnectedMetersDropdown.Items)
            {
                if ((string)blah == MainWindow.lastSelectedMeterInDevicePanel)
                {
                    MeasConnectedMetersDropdown.SelectedIndex = j;
                    break;
                }
                j++;
            }
            myPcMeasPropsWebView.CleanupElement = this;
            mySlmMeasPropsWebView.CleanupElement = this;
        }

        /// <summary>
        /// Registration follows the control's visual lifetime: Loaded registers for MessagePayload
        /// and Unloaded removes it, so notifications sent while the control is unloaded are not
        /// received.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            IMessengerExtensions.Register<MessagePayload>(WeakReferenceMessenger.Default, this, ProcessMessage);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            IMessengerExtensions.Unregister<MessagePayload>(WeakReferenceMessenger.Default, this);
        }

        /// <summary>
        /// Handles four notification names; any other notification is ignored.
        /// </summary>
        private void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            var notification = notificationMessage.Notification;

            switch (notification)
            {
                case "SetupManagerUpdateMeterSelection":
                    SetConfigManagerSelection(MeasConnectedMetersDropdown);
                    break;
                case "Downloading":

                    // The message can arrive off the UI thread, so the work is marshalled before
                    // the pane and dropdown are touched. Message holds the meter nickname that
                    // DisableProps expects.
                    Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() => {
                        var o = notificationMessage.Message;
                        if (o != null)
                        {
                            DisableProps(o);
                        }
                    });
                    break;
                case "CloseMeterInDevicePanel":
                    // Reacts only when the closed meter is the one shown. The last MeterViewModel
                    // left in the collection takes its place, or the selected-meters text when
                    // there is none, and the selection logic then runs again.
                    if (notificationMessage.Message == MeasConnectedMetersDropdown.Text)
                    {
                        var vm = MainWindow.MainWindowVM.MeterCollection.LastOrDefault(x => x.GetType() == typeof(MeterViewModel)) as MeterViewModel;
                        MeasConnectedMetersDropdown.Text = vm?.Header ?? LDResources.GIDS_selectedMeters;
                        SetConfigManagerSelection(MeasConnectedMetersDropdown);
                    }
                    break;
                case "UpdateConfigManagerFiles":
                    // A null MessageObj reaches ReloadPropTab as null, which then skips both
                    // panes.
                    ReloadPropTab((notificationMessage.MessageObj as MeterViewModel)!);
                    break;
            }
        }

        /// <summary>
        /// Runs whenever the mounted settings report a new status. The status JSON text is pasted
        /// as the argument of setRunningState in the meter page. Nothing is sent while the page
        /// cannot run script or after the browser is disposed.
        /// </summary>
        private void CurrentMeterSettings_StatusUpdated(object? sender, EventArgs e)
        {
            if (mySlmMeasPropsWebView.CanExecuteJavascriptInMainFrame && !mySlmMeasPropsWebView.IsDisposed)
            {
                string script = $@"setRunningState({_currentMeterSettings.Status.ToString()})";
                mySlmMeasPropsWebView.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// True resumes the meter page's running-state polling and false pauses it.
        /// </summary>
        private void ChangeFocus(bool activateTimers)
        {
            if (activateTimers)
                mainGotFocus();
            else
                mainLostFocus();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            ZoomBrowserWindows();
        }

        /// <summary>
        /// CefSharp raises console events on its own thread, so the handling is posted to the WPF
        /// dispatcher. A PC page line updates the PC measurement or PC system state, depending on
        /// the current WhichPropertyType.
        /// </summary>
        public void PcMeasPropsConsoleMessageHandler(object sender, ConsoleMessageEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                var propsIndex = viewModel!.WhichPropertyType == PropertyType.Measurement ? PropsIndex.PcMeasProps : PropsIndex.PcSysProps;
                await ProcessConsoleMessage(e.Message, viewModel.PropertiesObjects[(int)propsIndex], propsIndex);
            }));
        }

        /// <summary>
        /// Same flow as the PC handler, but for the meter pane, which updates index 1 or 3.
        /// </summary>
        public void SlmMeasPropsConsoleMessageHandler(object sender, ConsoleMessageEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // A "Query String:" line makes the meter page start a secure session instead of
                // being parsed as a state message.
                if (e.Message.Contains("Query String:"))
                {
                    getSecureSession(mySlmMeasPropsWebView);
                }
                else
                {
                    var propsIndex = viewModel.WhichPropertyType == PropertyType.Measurement ? PropsIndex.SlmMeasProps : PropsIndex.SlmSysProps;
                    await ProcessConsoleMessage(e.Message, viewModel.PropertiesObjects[(int)propsIndex], propsIndex);
                }

                // While pushing to selected meters, the meter pane is forced to BlankScreen.html.
                // The "Blank" check stops the pane from being readdressed when the blank page
                // itself writes to the console.
                if (viewModel.ShowPushToSelected 
                    && mySlmMeasPropsWebView.Address.IndexOf("Blank") < 0)
                {
                    mySlmMeasPropsWebView.Address = $"http://{SlmConstants.IPv4Localhost}:{Port}/BlankScreen.html";
                }
            }));
        }

        /// <summary>
        /// Only acts when the meter page's address contains "ystem", which matches both "System"
        /// and "system". It shows the page's reloading overlay and reloads 200 ms later.
        /// </summary>
        private void ReloadOppositeTab(PropsIndex index)
        {
            if (mySlmMeasPropsWebView.Address.Contains("ystem") && mySlmMeasPropsWebView.IsBrowserInitialized)
            {
                mySlmMeasPropsWebView.ExecuteScriptAsync("displayReloading();setTimeout(function() {location.reload();}, 200);");
            }
        }

        /// <summary>
        /// Only the meter measurement index has a header to act on. It records the dropdown choice
        /// in the view model and in _lastSelectedMeterName, then zeroes the lost-connection counter
        /// of the meter with that nickname, if one exists.
        /// </summary>
        private void ResetConnectionCounter(PropsIndex index)
        {
            string header = "";
            if (index == PropsIndex.SlmMeasProps && MeasConnectedMetersDropdown.SelectedValue != null)
            {
                header = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
                viewModel!.setupMgrDropDownSelection = header;
                _lastSelectedMeterName = header;
            }
            if (header != "")
            {
                var meterToShow = (MeterViewModel?)MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(header)).FirstOrDefault();
                if(meterToShow != null)
                    meterToShow.lostConnectionCounter = 0;
            }
        }

        /// <summary>
        /// Asks, through the messenger, for the screen grabber of the meter shown in the meter
        /// measurement pane to be updated. Nothing is sent when no meter name is selected.
        /// </summary>
        private void restartLiveView(PropsIndex index)
        {
            string header = "";
            if (index == PropsIndex.SlmMeasProps && MeasConnectedMetersDropdown != null && MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedValue != null)
                header = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
            if (header != "")
            {
                IMessengerExtensions.Send<MessagePayload>(WeakReferenceMessenger.Default, new MessagePayload("UpdateScreengrabber", header));
            }
        }

        // enable or disable the connected meters dropdown
        private void ToggleConnListItem(string head, bool enable)
        {
            // The non-short-circuit | still gives a plain OR here. Enabling always applies, while
            // disabling happens only when the dropdown holds at most one entry.
            if (MeasConnectedMetersDropdown.Items.Count <= 1 | enable)
            {
                MeasConnectedMetersDropdown.IsEnabled = enable;
            }
        }

        // The selected meter is downloading files, so disable the text props browser until done
        private void DisableProps(string head)
        {
            // Looks up the meter by nickname and does nothing unless it is a MeterViewModel. The
            // page overlay follows DownloadingFile only when that meter is the one shown, but the
            // dropdown toggle applies whichever meter is selected.
            string selectedMeter = "";
            var meter = MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(head)).ToArray();
            if (meter.Length > 0)
            {
                if (meter[0] is MeterViewModel meterVM)
                {
                    if (MeasConnectedMetersDropdown != null && MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedValue != null)
                        selectedMeter = MeasConnectedMetersDropdown.SelectedValue.ToString()!;

                    // Script failures are logged rather than thrown, so the dropdown toggle below
                    // still runs.
                    if (selectedMeter == head)
                    {
                        string script = "";
                        if (meterVM.DownloadingFile)
                            script = "displayReloading();";
                        else
                            script = "hideReloading();";
                        try
                        {
                            mySlmMeasPropsWebView.ExecuteScriptAsync(script);
                        }
                        catch (Exception e)
                        {
                            LogFileStd.WriteLog($"Error: mySlmMeasPropsWebView.ExecuteScriptAsync('{script}') threw an exception: {e}");
                        }
                    }
                    if (!meterVM.DownloadingFile)
                    {
                        ToggleConnListItem(head, true);
                    }
                    else
                    {
                        ToggleConnListItem(head, false);
                    }
                }
            }
        }

        /// <summary>
        /// Only the meter measurement pane counts lost connections, and the selected-meters
        /// sentinel is skipped. The matching meter's counter is increased before
        /// CheckLostConnection evaluates it.
        /// </summary>
        private void LostConnection(PropsIndex index)
        {
            string header = "";
            if (index == PropsIndex.SlmMeasProps)
            {
                if (MeasConnectedMetersDropdown != null && MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedValue != null)
                    header = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
            }
            // Example: with "Meter A" selected, its lostConnectionCounter goes from 2 to 3 and
            // CheckLostConnection is then called.
            if (header != "" && header != LDResources.GIDS_selectedMeters)
            {
                var selectedMeter = MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(header)).ToArray()[0] as MeterViewModel;
                selectedMeter.lostConnectionCounter++;
                selectedMeter.CheckLostConnection();
            }
        }

        /// <summary>
        /// Chooses which panes ReloadPropTab reloads; Both reloads the meter pane and then the PC
        /// pane.
        /// </summary>
        enum WhichBrowser { Both, Meter, PC }
        /// <summary>
        /// Runs on the dispatcher. Each chosen pane has its saved states reset first. A pane that
        /// can run script shows its reloading overlay and reloads after 500 ms. A pane that cannot
        /// yet run script waits 2.5 s on a pool thread, then either forces Reload or, if script
        /// became available meanwhile, calls this method again for just that pane.
        /// </summary>
        private void ReloadPropTab(MeterViewModel meterVM, WhichBrowser which = WhichBrowser.Both)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                mySlmMeasPropsWebView.Address.Contains("ystem");
                myPcMeasPropsWebView.Address.Contains("ystem");
                if (which != WhichBrowser.PC && meterVM != null)
                {
                    ResetState(viewModel!.PropertiesObjects[1]);
                    ResetState(viewModel.PropertiesObjects[3]);

                    // The meter page is reloaded only when the meter being reloaded is the view
                    // model's ActiveMeter. Its states are reset even when it is not.
                    if (mySlmMeasPropsWebView.IsBrowserInitialized && meterVM == viewModel.ActiveMeter)
                    {
                        if (mySlmMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                            mySlmMeasPropsWebView.ExecuteScriptAsync("console.log('!Look at me'); window.displayReloading && displayReloading();setTimeout(function() {console.log('reloading again'); location.reload();}, 500);");
                        else
                        {
                            // The retry runs on the thread pool so the UI thread is not blocked
                            // during the 2.5 s wait.
                            ThreadPool.QueueUserWorkItem(a =>
                            {
                                Thread.Sleep(2500);
                                if (!mySlmMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                                    mySlmMeasPropsWebView.Reload();
                                else
                                    ReloadPropTab(meterVM, WhichBrowser.Meter);
                            });
                        }
                    }
                }
                // The PC pane is reloaded whenever the PC side is requested and meterVM is not
                // null, without the ActiveMeter check used for the meter pane.
                if (which != WhichBrowser.Meter && meterVM != null)
                {
                    ResetState(viewModel.PropertiesObjects[0]);
                    ResetState(viewModel.PropertiesObjects[2]);
                    if (myPcMeasPropsWebView.IsBrowserInitialized)
                    {
                        if (myPcMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                            myPcMeasPropsWebView.ExecuteScriptAsync("window.displayReloading && displayReloading();setTimeout(function() {location.reload();}, 500);");
                        else
                            ThreadPool.QueueUserWorkItem(a =>
                            {
                                Thread.Sleep(2500);
                                if (!myPcMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                                    myPcMeasPropsWebView.Reload();
                                else
                                    ReloadPropTab(meterVM, WhichBrowser.PC);
                            });
                    }
                }
            }));
        }

        /// <summary>
        /// After the user agrees to restart, the selected meter's system and measurement states (3
        /// and 1) go through ProceedIfUnsavedChanges, so unsaved changes can still stop the reboot.
        /// </summary>
        private void PromptRebootMeter()
        {
            Doze.Delay(100);
            if (MeasConnectedMetersDropdown.SelectedValue != null)
            {
                if (MsgBox.Show(LDResources.GIDS_RESTART_METER_NOW, LDResources.GIDS_RESTART, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    var meterName = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
                    var meterVM = (BaseViewModel)MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(meterName)).ToArray()[0];
                    if (ProceedIfUnsavedChanges(viewModel!.PropertiesObjects[3], viewModel.PropertiesObjects[1], out var name))
                    {
                        ((MeterViewModel)meterVM).ClickedReboot(); // reboot the meter, if it was changed.
                    }
                }
            }
        }

        /// <summary>
        /// Both switch buttons and both transfer buttons stay disabled for the whole transfer.
        /// Multi mode is chosen when the device panel shows its multi-select column.
        /// </summary>
        private async void ButtonClick_MoveToSlm(object sender, RoutedEventArgs e)
        {
            _enteredName = string.Empty;
            EnableConfigMgrButtons(false);
            if (viewModel.WhichPropertyType == PropertyType.System)
            {
                if (MainWindow.MainWindowVM.DevicePanelVM.IsMultiSelectColumnVisible)
                {
                    await MoveSysPropsToSlm(multi: true);
                }
                else
                {
                    await MoveSysPropsToSlm();
                }
            }
            else
            {
                if (MainWindow.MainWindowVM.DevicePanelVM.IsMultiSelectColumnVisible)
                {
                    await MoveMeasPropsToSlm(multi: true);
                }
                else
                {
                    await MoveMeasPropsToSlm();
                }
            }
            EnableConfigMgrButtons();
        }

        /// <summary>
        /// When enabling, only the button for the other view is enabled: in measurement view only
        /// SwitchToSys, in system view only SwitchToMeas. When disabling, both are turned off.
        /// </summary>
        private void EnableConfigMgrButtons(bool enable = true)
        {
            if (enable)
            {
                if (viewModel!.WhichPropertyType == PropertyType.Measurement)
                {
                    SwitchToSysBtn.IsEnabled = enable;
                    SwitchToMeasBtn.IsEnabled = false;
                }
                else
                {
                    SwitchToMeasBtn.IsEnabled = enable;
                    SwitchToSysBtn.IsEnabled = false;
                }
            }
            else
            {
                SwitchToSysBtn.IsEnabled = enable;
                SwitchToMeasBtn.IsEnabled = enable;
            }
            btnTransToMeter.IsEnabled = enable;
            // The copy-to-PC button needs a single source meter, so it stays disabled while the
            // selected-meters sentinel is chosen, whatever enable is.
            btnTransToPC.IsEnabled = LDResources.GIDS_selectedMeters == (string)MeasConnectedMetersDropdown.SelectedValue ? false : enable;
        }

        // This is part of PcToSlm. It tries to send settings to each meter selected (multi)
        private async Task MoveMeasPropsToSlm(bool multi = false)
        {
            // Only measurement pushes can set the file as active on the meter, following the
            // cbSetToActive checkbox.
            bool setToActiveChecked = cbSetToActive.IsChecked ?? false;
            await MovePropsToSlm(PropsIndex.SlmMeasProps, multi, setToActiveChecked);
        }

        // This is part of PcToSlm. It tries to send settings to each meter selected (multi)
        private async Task MoveSysPropsToSlm(bool multi = false)
        {
            await MovePropsToSlm(PropsIndex.SlmSysProps, multi, false);
        }

        // This is part of PcToSlm. It tries to send settings to each meter selected (multi) or a single meter
        private async Task MovePropsToSlm(PropsIndex propsType, bool multi = false, bool setToActive = false)
        {
            // Only meter-side indices name a push target; a PC index is reported in a dialog and
            // nothing is sent.
            if (propsType == PropsIndex.PcMeasProps || propsType == PropsIndex.PcSysProps)
            {
                MsgBox.Show("Sent incorrect PropsType: " + propsType.ToString() + ". Must send either 'PropsIndex.SlmMeasProps' or 'PropsIndex.SlmSysProps'.", "");
                return;
            }

            viewModel!.ListBoxData.Clear();
            lblStatusFooter.Text = string.Empty;
            await Task.Delay(300);
            bool userCanceled = false;
            var listOfMeters = new List<string>();

            // Multi mode takes the meters the device panel reports as selected. Single mode
            // resolves the dropdown text against either Header or Nickname and always stores the
            // Header, which is what the loop below looks up.
            if (multi)
            {
                MainWindow.MainWindowVM.DevicePanelVM.GetListOfSelectedMeters(listOfMeters);
            }
            else
            {
                if (MeasConnectedMetersDropdown.SelectedValue != null)
                {
                    var selectedMeterName = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
                    var vm = MainWindow.MainWindowVM.MeterCollection.FirstOrDefault(x =>
                        x.Header.Equals(selectedMeterName) ||
                        x.Nickname.Equals(selectedMeterName));
                    if (vm != null)
                    {
                        listOfMeters.Add(vm.Header);
                    }
                }
            }

            if (listOfMeters.Count > 0)
            {
                // Builds the suggested file name from the PC pane's file. Example: "Active.s"
                // gives "ActiveMod.s" and "Default.r" gives "DefaultMod.r", while "Test.s" stays
                // "Test.s".
                var meterFileName = viewModel.PropertiesObjects[0].FileName;
                var baseName = Path.GetFileNameWithoutExtension(meterFileName);
                var ext = Path.GetExtension(meterFileName);
                string middle = baseName == "Active" || baseName == "Default" ? "Mod" : string.Empty;
                _ = meterFileName = baseName + middle + ext;
                if (propsType == PropsIndex.SlmMeasProps)
                {
                    // Only measurement pushes ask for a name. The entered name is kept in
                    // _enteredName so that ProceedIfUnsavedChanges, called later through
                    // CanTransferSettingsFile, does not ask a second time.
                    if (!NewNameDlg.ShowDialog(meterFileName ?? "MeasProp", System.Windows.Application.Current.MainWindow!, SlmConstants.MaxSettingsFileLength, out meterFileName))
                    {
                        userCanceled = true;
                    }
                    _enteredName = meterFileName;
                }

                if (!userCanceled)
                {
                    var cr = Environment.NewLine;
                    string status = string.Empty;
                    bool allSuccess = true;
                    // Status labels are only written while the selected-meters sentinel is chosen,
                    // as UpdateStatus checks.
                    if (multi)
                    {
                        SolidColorBrush brush = (SolidColorBrush)this.FindResource("StandardLightBlueBrush") ?? new SolidColorBrush(Color.FromArgb(255, 38, 179, 247));
                        await UpdateStatus(lblStatusHeader, LDResources.GIDS_pushingSettingsToSelected + "...", false, brush, true);
                        await UpdateStatus(lblMetersConnected, "", false);
                        await UpdateStatus(lblStatusFooter, "", false);
                    }

                    var devicePanelVM = MainWindow.MainWindowVM.DevicePanelVM;
                    bool containsActive = false;
                    var selectedTabs = new List<MeterViewModel>();

                    // A meter missing from MeterCollection is rebuilt from its device panel entry,
                    // found by HeaderText. If neither source has it, First throws, the catch
                    // reports the name, and that meter is skipped while the rest go on.
                    foreach (var meterInList in listOfMeters)
                    {
                        try
                        {
                            var meterVM = (MeterViewModel?)MainWindow.MainWindowVM.MeterCollection?
                                .FirstOrDefault(x => x.Header.Equals(meterInList) || x.Nickname.Equals(meterInList));
                            if (meterVM == null)
                            {
                                var panelMeterVM = devicePanelVM.ViewModelDictionary.Values
                                    .First(x => x.HeaderText.Equals(meterInList));
                                meterVM = new MeterViewModel(panelMeterVM.Model.Connection, _logProvider, (MeterViewModelBase)panelMeterVM, false);
                            }
                            selectedTabs.Add(meterVM);
                            // containsActive becomes true if any listed meter is running while
                            // set-to-active is requested, and it stays true for the rest of the
                            // loop.
                            containsActive = (setToActive && meterVM.IsRunning) || containsActive;
                        }
                        catch
                        {
                            MsgBox.Show($"{LDResources.GIDS_couldntFindMeter}: '{meterInList}', {LDResources.GIDS_noSettingsPushed}.", LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                    if (selectedTabs.Count > 0)
                    {
                        var proceed = true;
                        // Sending a file as active stops running meters, so the user must confirm
                        // that once for the whole set. Answering No skips every meter.
                        if (containsActive)
                        {
                            var result = MsgBox.Show($"{LDResources.GIDS_pushingSettingsStopsMeter} {LDResources.GIDS_PROCEED}", LDResources.GIDS_stopMeters, MessageBoxButton.YesNo, MessageBoxImage.Question);
                            if (MessageBoxResult.No == result)
                            {
                                proceed = false;
                            }
                        }
                        if (LDResources.GIDS_selectedMeters == (string)MeasConnectedMetersDropdown.SelectedValue)
                        {
                            viewModel.ShowSettingsPushResults = true;
                        }
                        if (proceed)
                        {
                            foreach (var meterVM in selectedTabs)
                            {
                                bool meterUpdated = false;
                                // A result row is added per meter with a placeholder icon and
                                // later switched to a check or a fail icon. Meters without a
                                // MeterTabVM get no row.
                                if (meterVM.MeterTabVM != null)
                                {
                                    var xferResult = new SettingsPushResult(meterVM.MeterTabVM.Nickname ?? "", @"\Images\ShowMenu.png");
                                    viewModel.ListBoxData.Add(xferResult);
                                }
                                await Task.Delay(300);
                                // A running meter is stopped before the transfer only when
                                // set-to-active is requested.
                                if (setToActive && meterVM.IsRunning)
                                {
                                    await meterVM.MeterStopCommand();
                                }
                                try
                                {
                                    if (propsType == PropsIndex.SlmMeasProps)
                                    {
                                        string? name = null;
                                        // CanTransferSettingsFile checks the file kind against
                                        // this meter and resolves unsaved changes. When it returns
                                        // false, meterUpdated stays false.
                                        if (CanTransferSettingsFile(meterVM, ref name))
                                        {
                                            var pcsid = await myPcMeasPropsWebView.GetSessionId();
                                            var ssid = "2020";
                                            // Both session ids are passed to the view model's
                                            // transfer. Only an HVM100 meter supplies its own
                                            // page's id in place of the fixed value.
                                            if (meterVM?.Model?.IsHvm100 ?? false)
                                            {
                                                ssid = await mySlmMeasPropsWebView.GetSessionId();
                                            }

                                            meterUpdated = await viewModel.TransferAllMeasProps(
                                                setToActive,
                                                meterFileName,
                                                pcsid,
                                                ssid, meterVM);

                                            ReloadPropTab(meterVM, WhichBrowser.Meter);
                                        }

                                    }
                                    else // MoveSysPropsToSlm                                            
                                    {
                                        // The system path checks the PC system state against the
                                        // meter system state without renaming. The out value
                                        // overwrites meterFileName, which the system transfer does
                                        // not use.
                                        if (ProceedIfUnsavedChanges(viewModel.PropertiesObjects[2], viewModel.PropertiesObjects[3], out meterFileName, false))
                                        {
                                            // A model for the local host server stands in for the
                                            // PC as the source connection of the transfer.
                                            var pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)MainWindowViewModel.SetupManager.Port, null);
                                            meterUpdated = await viewModel.TransferPropertyFile(pcMeterModel.Connection, meterVM.Model.Connection,
                                                PropertyType.System, TransferDirection.ToMeter, myPcMeasPropsWebView, mySlmMeasPropsWebView,
                                                meterVM.ModelNumber);
                                            // After the system file is sent, the meter page
                                            // latches it and reloads once the latch has completed.
                                            mySlmMeasPropsWebView.ExecuteScriptAsync("LatchWhich['System'] = 1; cmdLatchSettings(true, function() { location.reload(); });");
                                            ResetState(viewModel.PropertiesObjects[3]);
                                            base.Cursor = Cursors.Arrow;
                                        }
                                    }
                                    // The row is found by the tab nickname it was created with;
                                    // its icon shows whether this meter was updated.
                                    var xfer = viewModel.ListBoxData
                                        .Where(x => x.MeterName == meterVM.MeterTabVM.Nickname)
                                        .FirstOrDefault();
                                    if (xfer != null)
                                    {
                                        allSuccess = meterUpdated;
                                        xfer.PushResult = meterUpdated ? @"\Images\IconCheck.png" : @"\Images\IconFail.png";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception from stopping, checking or transferring is
                                    // reported per meter, logged, and counted as a failure; the
                                    // loop then continues with the next meter.
                                    var msg = $"{LDResources.GIDS_failedToPushSettings}: '{meterVM.Nickname}'. {LDResources.GIDS_makeSureG4CanConnectToMeter}.";
                                    MsgBox.Show(msg, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                                    LogFileStd.WriteLog(msg + cr + $"   Exception occurred in MovePropsToSlm(): {ex.Message}");
                                    allSuccess = false;
                                }
                            }

                            // Removes trailing line breaks left in the connected-meters label by
                            // the status text.
                            lblMetersConnected.Text = lblMetersConnected.Text.TrimEnd('\r', '\n');
                            if (multi)
                            {
                                var statusBrush = allSuccess ? (SolidColorBrush)this.FindResource("GreenColorBrush") : (SolidColorBrush)this.FindResource("RedColorBrush");
                                await UpdateStatus(lblStatusFooter, $"{LDResources.GIDS_finishedPushingSettingsToSelected}.", true, statusBrush, true);
                            }
                        }
                        else
                        {
                            SetMeterSideToInitialMsg();
                        }
                    }
                }
            }
            else if (multi) // multi = true and listOfMeters.Count == 0
            {
                // Multi mode with nothing selected only shows a red header and clears the other
                // labels.
                var statusBrush = (SolidColorBrush)this.FindResource("RedColorBrush") ?? new SolidColorBrush(Color.FromArgb(255, 250, 128, 114));
                await UpdateStatus(lblStatusHeader, $"{LDResources.GIDS_noMetersSelectedForSettingsPush}", false, statusBrush, true);
                await UpdateStatus(lblMetersConnected, string.Empty, append: false, bold: false);
                await UpdateStatus(lblStatusFooter, string.Empty, append: false);
            }

            // Every multi-mode run ends by reloading the meter pane, whether or not anything was
            // sent.
            if (multi)
            {
                mySlmMeasPropsWebView.Reload();
            }
        }

        /// <summary>
        /// Writes only while the selected-meters sentinel is chosen; otherwise the call does
        /// nothing. With append false the block is cleared before the new Run is added, and
        /// ContrastTextBrush is used when no brush is given.
        /// </summary>
        private async Task UpdateStatus(TextBlock txtBlk, string msg, bool append = true, SolidColorBrush? brush = null, bool bold = false)
        {
            if (LDResources.GIDS_selectedMeters == (string)MeasConnectedMetersDropdown.SelectedValue)
            {
                if (!append) 
                {
                    txtBlk.Text = String.Empty;
                }
                Brush color = brush ?? (SolidColorBrush)this.FindResource("ContrastTextBrush");
                txtBlk.Inlines.Add(new Run(msg) { Foreground = color, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Decides from the PC pane's file name whether it fits this meter, using substring tests
        /// rather than exact extensions. &amp;&amp; binds tighter than ||, so a file containing
        /// ".r" or ".f" is refused for any HVM, or for a meter whose TAG_OPTION_FLAGS exist but
        /// have none of the masked bits set. Those two cases return false straight away. Example:
        /// "Run.r" sent to an HVM shows GIDS_NoTransferRASettings and returns false.
        /// </summary>
        private bool CanTransferSettingsFile(MeterViewModel meter, ref string? name)
        {
            bool proceed = false;
            if (viewModel.PropertiesObjects[0].FileName.Contains(".r"))
            {
                if (meter.IsHVM
                    || meter.Model.SystemPropsJson["TAG_OPTION_FLAGS"] != null
                    && ((uint)meter.Model.SystemPropsJson["TAG_OPTION_FLAGS"] & 0xa0000U) == 0U)
                {
                    MsgBox.Show(LDResources.GIDS_NoTransferRASettings, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                    return proceed;
                }
            }
            if (viewModel.PropertiesObjects[0].FileName.Contains(".f")) // FFT Table Selected
            {
                if (meter.IsHVM
                    || meter.Model.SystemPropsJson["TAG_OPTION_FLAGS"] != null
                    && ((uint)meter.Model.SystemPropsJson["TAG_OPTION_FLAGS"] & 0x100000U) == 0U)
                {
                    MsgBox.Show(LDResources.GIDS_NoTransferFFTSettings, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
                    return proceed;
                }
            }
            // A file containing ".s" on an HVM, or one containing ".h" on a non-HVM, only shows a
            // message and keeps proceed false. Otherwise ProceedIfUnsavedChanges compares the PC
            // measurement state with the meter measurement state and allows a rename. Duplicate
            // names are accepted only when the meter's model is HVM100.
            if (viewModel.PropertiesObjects[0].FileName.Contains(".s") && meter.IsHVM)    // SLMTable Selected and HVM
            {
                MsgBox.Show(LDResources.GIDS_NoTransferSLMSettings, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (viewModel.PropertiesObjects[0].FileName.Contains(".h") && !meter.IsHVM) // HVM Selected and Not an HVM
            {
                MsgBox.Show(LDResources.GIDS_NoTransferHVMSettings, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (ProceedIfUnsavedChanges(viewModel.PropertiesObjects[0], viewModel.PropertiesObjects[1], out name, true, meter.Model.ModelName == "HVM100"))
            {
                proceed = true;
            }

            return proceed;
        }

        /// <summary>
        /// Maps the PC combo index to a meter type in the entry order set up in the constructor.
        /// </summary>
        private MeterType GetMeterTypeFromPCCombo()
        {
            MeterType fromMeterType;
            int selectedIndex = MeasFilesOnPcComboBox.SelectedIndex;
            switch (selectedIndex)
            {
                case 0:
                    fromMeterType = MeterType.M831C;
                    break;
                case 1:
                    fromMeterType = MeterType.M831;
                    break;
                case 2:
                    fromMeterType = MeterType.LxT;
                    break;
                case 3:
                    fromMeterType = MeterType.LxTse;
                    break;
                case 4:
                    fromMeterType = MeterType.HVM200;
                    break;
                case 5:
                    fromMeterType = MeterType.HVM100;
                    break;
                // No selection (-1) or any unexpected index falls back to M831.
                default:
                    fromMeterType = MeterType.M831;
                    break;
            }
            return fromMeterType;
        }

        /// <summary>
        /// Same button handling as ButtonClick_MoveToSlm, but in the meter-to-PC direction and
        /// always for a single meter.
        /// </summary>
        private async void ButtonClick_MoveToPc(object sender, RoutedEventArgs e)
        {
            _enteredName = string.Empty;
            EnableConfigMgrButtons(false);
            if (PropertyType.System == viewModel.WhichPropertyType)
            {
                await MoveSysPropsToPc();
            }
            else
            {
                await MoveMeasPropsToPc();
            }
            EnableConfigMgrButtons();
        }

        /// <summary>
        /// left is the PC model and right is the meter model. Example: LxT with HVM200 gives false,
        /// HVM100 with HVM200 gives true, and M831A with M831 gives false.
        /// </summary>
        private bool CanTransfer(MeterType left, MeterType right)
        {
            bool canTransfer = true;
            // HVM types pair only with HVM types. LXT, LXTSE, SL831 and SL831C pair with anything
            // except an HVM. M831A pairs only with itself, and any other type only with the same
            // type.
            switch (left)
            {
                case MeterType.HVM100:
                case MeterType.HVM200:
                    if (MeterType.HVM200 != right && MeterType.HVM100 != right)
                    {
                        canTransfer = false;
                    }
                    break;
                case MeterType.LxT:
                case MeterType.LxTse:
                case MeterType.M831:
                case MeterType.M831C:
                    if (MeterType.HVM200 == right || MeterType.HVM100 == right)
                    {
                        canTransfer = false;
                    }
                    break;
                case MeterType.M831A:
                    if (MeterType.M831A != right)
                    {
                        canTransfer = false;
                    }
                    break;
                default:
                    if (left != right)
                    {
                        canTransfer = false;
                    }
                    break;
            }

            return canTransfer;
        }

        private async Task MoveMeasPropsToPc()
        {
            // Nothing happens when the dropdown is empty.
            if (MeasConnectedMetersDropdown.Items.Count > 0)
            {
                if (Transferable)
                {
                    // The meter is looked up by nickname only, unlike the push path, which also
                    // accepts Header.
                    var meterName = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
                    viewModel.SelectedMeterHeader = meterName;
                    var baseVM = (MeterViewModel?)MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(meterName)).FirstOrDefault();
                    if (baseVM != null)
                    {
                        var pcType = GetMeterTypeFromPCCombo();
                        var meterType = baseVM.Model.MeterType;
                        // The PC model chosen in the combo must be able to hold this meter's
                        // settings; otherwise nothing is copied.
                        if (!CanTransfer(pcType, meterType))
                        {
                            MsgBox.Show(LDResources.GIDS_SettingsNotTransMeterTypes, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
                            return;
                        }

                        // Here the meter measurement state is the source and the PC measurement
                        // state the destination. The user may rename the copy, and the chosen name
                        // is passed to the transfer.
                        if (!ProceedIfUnsavedChanges(viewModel.PropertiesObjects[1], viewModel.PropertiesObjects[0], out var name, true))
                        {
                            return;
                        }

                        // The PC side is addressed as a meter model on the local server, which
                        // becomes the destination connection.
                        var pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)MainWindowViewModel.SetupManager.Port, null);
                        await viewModel.TransferPropertyFile(baseVM.Model.Connection, pcMeterModel.Connection,
                            PropertyType.Measurement, TransferDirection.ToPc, mySlmMeasPropsWebView, myPcMeasPropsWebView, "831", name);

                        // Only the PC pane is reloaded, and both PC states are marked saved
                        // because the PC now holds the meter's file.
                        ReloadPropTab(baseVM, WhichBrowser.PC);
                        ResetState(viewModel.PropertiesObjects[0]);
                        ResetState(viewModel.PropertiesObjects[2]);
                        base.Cursor = Cursors.Arrow;
                        // Event trigger configurations are copied as a separate file, under the
                        // same name, only when the PC model is 831C.
                        if (baseVM != null && baseVM.HasEventTriggerConfigs && pcType == MeterType.M831C)
                        {
                            await baseVM.MeterTabVM.TransferFile(false, VerbatimTransferFileType.EventTriggers, viewModel.PropertiesObjects[1].FileName, name);
                        }
                        else
                        {
                            if (baseVM == null)
                                MsgBox.Show(LDResources.GIDS_partialSettingsXferFailure, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
                        }
                    }
                    else
                    {
                        MsgBox.Show(LDResources.GIDS_MeterNameNotFound, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
                else
                {
                    MsgBox.Show(LDResources.GIDS_EMPTY_SETUP, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
        }

        /// <summary>
        /// Like MoveMeasPropsToPc for system settings, but without the empty-dropdown, Transferable
        /// and not-found checks; the meter must exist under the selected nickname.
        /// </summary>
        private async Task MoveSysPropsToPc()
        {
            var meterName = MeasConnectedMetersDropdown.SelectedValue.ToString()!;
            var baseVM = (MeterViewModel)MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(meterName)).FirstOrDefault()!;
            var pcType = GetMeterTypeFromPCCombo();
            var meterType = baseVM.Model.MeterType;
            if (!CanTransfer(pcType, meterType))
            {
                MsgBox.Show(LDResources.GIDS_SettingsNotTransMeterTypes, LDResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (!ProceedIfUnsavedChanges(viewModel.PropertiesObjects[3], viewModel.PropertiesObjects[2], out var name, true))
            {
                return;
            }

            var pcMeterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, (int)MainWindowViewModel.SetupManager.Port, null);
            await viewModel.TransferPropertyFile(baseVM.Model.Connection, pcMeterModel.Connection,
                PropertyType.System, TransferDirection.ToPc, mySlmMeasPropsWebView, myPcMeasPropsWebView, "831", name);

            // The PC page refreshes through its own RefreshButton script rather than through
            // ReloadPropTab.
            myPcMeasPropsWebView.ExecuteScriptAsync("RefreshButton();");
            ResetState(viewModel.PropertiesObjects[2]);
            base.Cursor = Cursors.Arrow;

        }

        // if there are unsaved changes, let the user know they will be saved into the newly selected PropsIndex
        private bool ProceedIfUnsavedChanges(PropertyState source, PropertyState destination, out string? newName, bool canRename = false, bool duplicatesOK = false)
        {
            // newName stays null unless renaming is allowed. In that case the caller's source file
            // name is used for the duplicate check.
            newName = null;
            int cnt = 1;
            string proceedMsg = "";
            var propertyType = destination.Manager == PropertyState.ManagerType.PC ? "PC" : "Meter";
            var altPropertyType = source.Manager == PropertyState.ManagerType.PC ? "PC" : "Meter";
            // Builds a numbered list of warnings. Example: only the source changed gives "1.
            // <unsaved changes>", cnt ends at 2, the "1. " is later removed, and
            // GIDS_SETUPMGR_PROCEED is appended. If both source and destination changed, the text
            // reads "1. …", a blank line, then "2. …", and the numbers are kept.
            if (source.CurrentState == PropertyState.State.Changed)
            {
                proceedMsg += cnt + ". ";
                proceedMsg += string.Format(LDResources.GIDS_SETUPMGR_UNSAVED_CHANGES, altPropertyType, propertyType);
                cnt++;
            }
            if (destination.CurrentState == PropertyState.State.Changed)
            {
                if (cnt > 1)
                    proceedMsg += Environment.NewLine + Environment.NewLine + cnt + ". ";
                else
                    proceedMsg += cnt + ". ";
                proceedMsg += string.Format(LDResources.GIDS_SETUPMGR_UNSAVED_WILL_BE_LOST, propertyType);
                cnt++;
            }

            bool containsName = false;
            var sourceFileName = source.FileName;
            // A name ending in ".hpd" is cut by one character before it is offered or compared,
            // and _enteredName is cut the same way.
            if (sourceFileName != null && sourceFileName.EndsWith(".hpd"))
                sourceFileName = sourceFileName.Substring(0, sourceFileName.Length - 1);
    
            if ((_enteredName ?? "").EndsWith(".hpd"))
                _enteredName = _enteredName?.Substring(0, _enteredName.Length - 1);

            var cnt2 = cnt;
            var proceedMsg2 = proceedMsg;
            // cnt and proceedMsg are restored from their copies at the start of each pass, so a
            // repeated pass does not number the same warnings twice.
            do
            {
                cnt = cnt2;
                proceedMsg = proceedMsg2;
                containsName = false;
                if (canRename)
                {
                    // An unsaved "Active" file gets the extension for the meter's current mode:
                    // nMode 0 gives ".s", 1 gives ".r" and 2 gives ".f". A missing nMode counts as
                    // 0, and any other value leaves the name unchanged.
                    if (sourceFileName == "Active")
                    {
                        // Get the JSON representation of the unsaved changes and determine
                        // what mode the meter is in so this file is renamed to an appropriate
                        // extension
                        switch ((int?)_currentMeterSettings.Status["nMode"] ?? 0)
                        {
                            case 0:
                                sourceFileName += ".s";
                                break;
                            case 1:
                                sourceFileName += ".r";
                                break;
                            case 2:
                                sourceFileName += ".f";
                                break;
                            default:
                                break;
                        }
                    }
                    // The rename dialog appears only when no name was entered earlier in this
                    // transfer. Cancelling it aborts with false.
                    if (string.IsNullOrEmpty(_enteredName))
                    {
                        if (!NewNameDlg.ShowDialog(newName ?? sourceFileName ?? "SysProp.sp", System.Windows.Application.Current.MainWindow!, SlmConstants.MaxSettingsFileLength, out newName))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        newName = _enteredName;
                    }
                }
                // Exact, case-sensitive match against the destination's file list, as last
                // reported by its page.
                if (destination.FileList != null)
                {
                    for (int i = 0; i < destination.FileList.Length; i++)
                    {
                        if ((newName ?? source.FileName) == destination.FileList[i])
                        {
                            containsName = true;
                            break;
                        }
                    }
                }
                // A clash is only warned about when duplicates are not allowed; it is added as one
                // more numbered item.
                if (containsName && !duplicatesOK)
                {
                    if (cnt > 1)
                        proceedMsg += Environment.NewLine + Environment.NewLine + cnt + ". ";
                    else
                        proceedMsg += cnt + ". ";
                    proceedMsg += string.Format(LDResources.GIDS_SETUPMGR_FILE_ALREADY_EXISTS, propertyType);
                    cnt++;
                }
                // No warnings means the method returns true once the loop ends, without any
                // dialog.
                if (proceedMsg != "")
                {
                    // When there is a single warning (cnt at most 2), its "1. " prefix is removed.
                    if (cnt <= 2)
                        proceedMsg = proceedMsg.Remove(proceedMsg.IndexOf("1. "), 3);
                    proceedMsg += Environment.NewLine + Environment.NewLine + LDResources.GIDS_SETUPMGR_PROCEED;
                    // In selected-meters mode the warnings are not shown and the transfer goes
                    // ahead. In the dialog, Yes marks the source as saved and returns true.
                    if (!viewModel.ShowPushToSelected)
                    {
                        if (MsgBox.Show(proceedMsg, LDResources.GIDS_PROCEED, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            source.CurrentState = PropertyState.State.Saved;
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    return true;
                }
            } while (containsName && !duplicatesOK && canRename);
            return true;
        }

        public bool PcPropsLoaded { get; private set; }
        public bool MeterPropsLoaded { get; private set; }

        #region "--- Misc and Event Handlers ---"
        /// <summary>
        /// Rebuilds the list each time the dropdown opens, so it follows meters that were added or
        /// closed elsewhere.
        /// </summary>
        private void MeasConnectedMetersComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            _meterListing.Clear();
            // A meter is listed when its model says it should appear in the setup manager, whether
            // it is reached through IMeterViewModel or MeterViewModel.
            var meters = MainWindow.MainWindowVM.MeterCollection.Where(m => ((m as IMeterViewModel)?.Model.ShouldShowInSetupManager() ?? false) || ((m as MeterViewModel)?.Model.ShouldShowInSetupManager() ?? false)).Select(x => x.Nickname);
            if (meters != null)
                _meterListing.AddRange(meters);
            // The selected-meters sentinel always goes last; SetupManagerSelectMeterToShow relies
            // on this when it picks the final index.
            _meterListing.Add(LDResources.GIDS_selectedMeters);
        }

        private void MeasConnectedMetersComboBox_DropDownClosed(object? sender, EventArgs e)
        {
            if (sender is ComboBox cb)
                SetConfigManagerSelection(cb);
        }

        /// <summary>
        /// Applies a dropdown choice. The sentinel sets up push-to-selected mode only while the
        /// view model's ActiveTab is true; otherwise it clears the multi-select column. A real
        /// meter clears push mode and loads the meter only when it differs from
        /// _lastSelectedMeterName, while a re-pick just updates the view-switch buttons.
        /// </summary>
        private void SetConfigManagerSelection(ComboBox box)
        {
            var vm = viewModel;
            if (vm != null)
            {
                if (LDResources.GIDS_selectedMeters == (string)box.SelectedValue)
                {
                    if (vm.ActiveTab) // Only setup the "Selected Meters" option if we are in the active meters tab.
                    {
                        vm.SetToActiveChkBoxVisible = (PropertyType.System == vm.WhichPropertyType) ? false : true;
                        SetMeterSideToInitialMsg();
                        SetMultiSelectColumn();
                        vm.ShowPushToSelected = true;
                        btnTransToMeter.Visibility = Visibility.Visible;
                        _lastSelectedMeterName = LDResources.GIDS_selectedMeters;
                    }
                    else
                    {
                        ResetMultiSelectColumn(MultiSelectEvent.AllMetersSelected);
                    }
                }
                else
                {
                    ResetMultiSelectColumn(MultiSelectEvent.AllMetersSelected);
                    vm.ShowPushToSelected = false;
                    if ((string)box.SelectedValue != _lastSelectedMeterName)
                    {
                        // More than one entry means at least one real meter besides the sentinel,
                        // so the buttons are enabled.
                        if (_meterListing.Count > 1)
                            EnableConfigMgrButtons();
                        MeterPropsLoaded = false;
                        LoadSelectedMeter(box);
                    }
                    else
                    {
                        EnableStatusForSelectedMeter();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and re-posts itself otherwise; the re-posted call always uses
        /// MeasConnectedMetersDropdown. A meter that is downloading is refused and the previous
        /// index is restored.
        /// </summary>
        private void LoadSelectedMeter(ComboBox box)
        {
            if(Dispatcher.CheckAccess()) 
            {
                var cbName = box.Name;
                if (MainWindow.MainWindowVM.MeterCollection != null && MainWindow.MainWindowVM.MeterCollection.Count > 0)
                {
                    var meterToShow = MainWindow.MainWindowVM.MeterCollection.Where(x => x.Nickname.Equals(box.SelectedValue)).FirstOrDefault() as MeterViewModel;
                    if (meterToShow != null)
                        if (meterToShow.DownloadingFile)
                        {
                            MsgBox.Show(LDResources.GIDS_NA_DOWLOADING, "");
                            box.SelectedIndex = _lastMeterSelected;
                            return;
                        }
                        else
                        {
                            viewModel.setupMgrDropDownSelection = meterToShow.Nickname;
                        }
                    // Set as soon as the collection has meters, even if no meter matched, so the
                    // meter pane's load handler does not call this again.
                    MeterPropsLoaded = true;
                }
                SetupManagerSelectMeterToShow(cbName);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadSelectedMeter(MeasConnectedMetersDropdown);
                }));
            }
        }

        /// <summary>
        /// cbName tells the caller apart. The dropdown's own name restores the current choice,
        /// while any other value picks the only entry or the last meter shown.
        /// isMetersSelectedIndex true means the choice is unchanged, so the meter pane is not
        /// reloaded.
        /// </summary>
        private void SetupManagerSelectMeterToShow(string cbName = "")
        {
            var proceed = true;
            string? meterName = string.Empty;
            bool isMetersSelectedIndex = false;
            try
            {
                // The item is saved before the list is rebuilt, because rebuilding clears the list
                // and so the selection.
                var selectedItem = MeasConnectedMetersDropdown.SelectedItem;
                meterName = (string)MeasConnectedMetersDropdown.SelectedValue;
                MeasConnectedMetersComboBox_DropDownOpened(null, null!);
                if (cbName == "MeasConnectedMetersDropdown")
                {
                    if (meterName != null)
                    {
                        MeasConnectedMetersDropdown.SelectedItem = selectedItem;
                    }
                    else
                    {
                        if (MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedIndex == -1)
                        {
                            MeasConnectedMetersDropdown.SelectedIndex = 0;
                            meterName = (string)MeasConnectedMetersDropdown.SelectedValue;
                        }
                    }
                }
                else
                {
                    // With a single entry, which can only be the sentinel, that entry is selected
                    // and push mode is turned on.
                    if (MeasConnectedMetersDropdown.Items.Count == 1)
                    {
                        MeasConnectedMetersDropdown.SelectedIndex = 0;
                        meterName = (string)MeasConnectedMetersDropdown.SelectedValue;
                        if (meterName == LDResources.GIDS_selectedMeters)
                        {
                            viewModel.ShowPushToSelected = true;
                        }
                    }
                    else if (MeasConnectedMetersDropdown.Items.Count > 1)
                    {
                        // Looks for the previously shown meter among the rebuilt entries.
                        int i = 0;
                        foreach (string item in MeasConnectedMetersDropdown.Items)
                        {
                            if (item == _lastSelectedMeterName)
                            {
                                isMetersSelectedIndex = true;
                                break;
                            }
                            i++;
                        }
                        if (isMetersSelectedIndex)
                            MeasConnectedMetersDropdown.SelectedIndex = i;
                        else
                        {
                            // If the previous meter is gone, the last entry, the sentinel, is
                            // selected and the meter-side states are marked saved.
                            MeasConnectedMetersDropdown.SelectedIndex = MeasConnectedMetersDropdown.Items.Count - 1;
                            ResetState(viewModel.PropertiesObjects[1]);
                            ResetState(viewModel.PropertiesObjects[3]);
                        }
                    }
                    meterName = (string)MeasConnectedMetersDropdown.SelectedValue;
                    if (_lastSelectedMeterName == meterName)
                        isMetersSelectedIndex = true;
                }

                if (meterName == LDResources.GIDS_selectedMeters)
                {
                    SetMeterSideToInitialMsg();
                    SetMultiSelectColumn();
                    if (MeasConnectedMetersDropdown.Items.Count == 1)
                    {
                        viewModel.ShowPushToSelected = true;
                    }
                }
                else
                {
                    ResetMultiSelectColumn(MultiSelectEvent.AllMetersSelected);
                    viewModel.ShowPushToSelected = false;
                }
                EnableConfigMgrButtons();
                EnableStatusForSelectedMeter();
                // A new meter is loaded only when the choice changed. Calls with an empty cbName
                // skip the unsaved-changes prompt; others ask through SwitchIfUnsavedChanges about
                // the meter measurement pane.
                if (!isMetersSelectedIndex)
                {
                    if (MeasConnectedMetersDropdown.Items.Count > 0)
                    {
                        if (string.IsNullOrEmpty(cbName))
                            proceed = true;
                        else
                            proceed = SwitchIfUnsavedChanges(viewModel.PropertiesObjects[1]);
                        if (proceed)
                        {
                            ResetState(viewModel.PropertiesObjects[1]);
                            if (meterName != null)
                            {
                                // The index within MeterCollection is kept together with the meter
                                // and stored as SetupSelectedMeterIndex.
                                var pair = MainWindow.MainWindowVM.MeterCollection.Select((value, index) => new { value, index })
                                    .FirstOrDefault(pair => pair.value is MeterViewModel && pair.value.Nickname == meterName);
                                if (pair != null)
                                {
                                    var meter = pair.value as MeterViewModel;
                                    _selectedMeterVM = meter;
                                    MainWindow.MainWindowVM.SetupSelectedMeterIndex = pair.index;
                                    _currentMeterSettings.MapSettings(meter.JsSettingsMount);
                                    viewModel.PcSelectedModel = meter.Model.ModelName;
                                    // The PC combo follows the meter's model. The longer names are
                                    // tested first because Contains would also match the shorter
                                    // ones: "831C" contains "831" and "LxT SE" contains "LxT". A
                                    // model matching none of them leaves the combo as it was.
                                    if (meter.Model.ModelName.Contains("831C"))
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 0;
                                    }
                                    else if (meter.Model.ModelName.Contains("831"))
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 1;
                                    }
                                    else if (meter.Model.ModelName.Contains("LxT SE"))
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 3;
                                    }
                                    else if (meter.Model.ModelName.Contains("LxT"))
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 2;
                                    }
                                    else if (meter.Model.IsHvm200)
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 4;
                                    }
                                    else if (meter.Model.IsHvm100)
                                    {
                                        MeasFilesOnPcComboBox.SelectedIndex = 5;
                                    }

                                    // Called directly with null arguments so the PC page loads for
                                    // the newly chosen model without the user opening the combo.
                                    MeasFilesOnPcComboBox_DropDownClosed(this, null);
                                    viewModel.ShowPushToSelected = false;
                                }
                                if (viewModel.WhichPropertyType == PropertyType.Measurement)
                                {
                                    SwitchToMeasView();
                                }
                                else
                                {
                                    SwitchToSys_Click(null, null!);
                                }
                                _lastSelectedMeterName = meterName;
                            }
                        }
                        else
                        {
                            // Declining the switch puts the previous meter back into the dropdown.
                            MeasConnectedMetersDropdown.SelectedValue = _lastSelectedMeterName;
                        }
                    }
                    else
                    {
                        // With an empty dropdown the meter pane is blanked and both meter-side
                        // states are marked saved.
                        viewModel.ShowPushToSelected = true;
                        mySlmMeasPropsWebView.Address = "http://" + SlmConstants.IPv4Localhost + ":" + Port + "/BlankScreen.html";
                        _selectedMeterVM = null;
                        ResetState(viewModel.PropertiesObjects[1]);
                        ResetState(viewModel.PropertiesObjects[3]);
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message + exc.StackTrace);
            }
        }

        /// <summary>
        /// Only the selected meter, matched by Header or Nickname, keeps its status updates
        /// running; every other MeterViewModel gets SuspendStatus true. The loop variable hides the
        /// viewModel property, so this.viewModel refers to the view's model.
        /// </summary>
        private void EnableStatusForSelectedMeter()
        {
            var meter = (string)MeasConnectedMetersDropdown.SelectedValue;
            foreach (MeterViewModel viewModel in MainWindow.MainWindowVM.MeterCollection.OfType<MeterViewModel>())
            {
                if (meter == viewModel.Header || meter == viewModel.Nickname)
                {
                    var conn = viewModel.Model.Connection;
                    // On meters that require a login, the system view is offered only when the
                    // user's Perm byte is above 3 or the connection is a cloud one. Example: Perm
                    // 4 keeps SwitchToSys enabled, while Perm 3 forces the measurement view and
                    // disables both switch buttons.
                    if (conn.IsAuthRequired)
                    {
                        // if admin or developer
                        if (conn.LoginUserInfo != null && (byte)conn.LoginUserInfo["Perm"] > 3
                         || conn.ConnectionType == ConnectionType.Cloud)
                        {
                            if (this.viewModel.WhichPropertyType == PropertyType.Measurement)
                            {
                                SwitchToSysBtn.IsEnabled = true;
                            }
                        }
                        else
                        {
                            SwitchToMeasView();
                            SwitchToSysBtn.IsEnabled = false;
                            SwitchToMeasBtn.IsEnabled = false;
                        }
                    }
                    else
                    {
                        if (this.viewModel.WhichPropertyType == PropertyType.Measurement)
                        {
                            SwitchToSysBtn.IsEnabled = true;
                        }
                    }
                    viewModel.SuspendStatus = false;
                }
                else
                {
                    viewModel.SuspendStatus = true;
                }
            }
        }

        /// <summary>
        /// Returns JavaScript that sends an asynchronous GET to the meter's
        /// /sdk?func=startSecureSession endpoint with the password URL-escaped; its response
        /// handler is empty. Example: the password "a b&amp;c" is sent as "a%20b%26c", and a null
        /// password is sent as an empty value.
        /// </summary>
        public string getSessionString(string protocol, string ip, int port, string pass, string newLoc)
        {
            string str = "{0}://{1}:{2}/sdk?func=startSecureSession&password={3}";
            var address = string.Format(str, protocol, ip, port, Uri.EscapeDataString(pass ?? string.Empty));
            return "var xmlhttp = new XMLHttpRequest();\r\n" +
                   "\t\t\t\t\t\t\t\t\txmlhttp.onreadystatechange = function() {\r\n" +
                   "\t\t\t\t\t\t\t\t\t\tif (xmlhttp.readyState == 4 && xmlhttp.status == 200) {\r\n" +
                   "\r\n" +
                   "\t\t\t\t\t\t\t\t\t\t}\r\n" +
                   "\t\t\t\t\t\t\t\t\t}\r\n" +
                   "\t\t\t\t\t\t\t\t\txmlhttp.open('GET', '" + address + "', true);\r\n" +
                   "\t\t\t\t\t\t\t\t\txmlhttp.send();";
        }

        /// <summary>
        /// Uses MainWindow's selected meter rather than _selectedMeterVM. The default secure port
        /// selects https, and any other port http.
        /// </summary>
        private void getSecureSession(LDChromiumWebBrowser wb)
        {
            var baseVM = MainWindow.MainWindowVM.SelectedMeter;
            if (baseVM != null)
            {
                const string startingPage = "/Awesome.html";
                string newLoc = startingPage;
                // newLoc gets "/Awesome.html" plus the current page's query string, if there is
                // one. An index of 0 or -1 means there is no query string to carry over.
                int iQueryString = wb.Address.IndexOf('?');
                if (iQueryString > 0)
                {
                    if (wb.Address.Length > iQueryString)
                    {
                        newLoc += wb.Address.Substring(iQueryString);
                    }
                }

                string getSecureSession = getSessionString(
                    baseVM.Port == SlmConstants.DefaultSecurePort ? "https" : "http",
                    baseVM.IpAddress, baseVM.Port, (baseVM as MeterViewModel)?.Password, newLoc); wb.ExecuteScriptAsync(getSecureSession);
            }
        }

        /// <summary>
        /// The script only reopens and resends a page-level xmlhttp object, so it assumes one
        /// already exists in the page, such as the one created by the getSessionString script.
        /// </summary>
        public void InitEventHandler(object sender, object e, string connString)
        {
            LDChromiumWebBrowser wb = (LDChromiumWebBrowser)sender;

            string script = "xmlhttp.open('GET','" + connString + "',true); xmlhttp.send();";

            wb.ExecuteScriptAsync(script);
        }

        // check for unsaved changes, but only warn the user about changes in the meter panel, as this is what the user is switching away from
        private bool SwitchIfUnsavedChanges(PropertyState meter)
        {
            // Returns true straight away when the meter pane has no changes; otherwise the user's
            // Yes or No decides.
            string proceedMsg = "";
            if (meter.CurrentState == PropertyState.State.Changed)
            {
                proceedMsg += string.Format(LDResources.GIDS_SETUPMGR_UNSAVED_WILL_BE_LOST, "meter");
            }

            if (proceedMsg != "")
            {
                proceedMsg += Environment.NewLine + Environment.NewLine + LDResources.GIDS_SETUPMGR_SWITCH;
                if (MsgBox.Show(proceedMsg, LDResources.GIDS_PROCEED, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Marks a pane's settings as saved, so no later unsaved-changes warning is raised for it.
        /// </summary>
        private void ResetState(PropertyState propertiesManager)
        {
            propertiesManager.CurrentState = PropertyState.State.Saved;
        }

        /// <summary>
        /// A console line from a settings pane. "ValidateCloud:" lines go to the selected meter's cloud-storage
        /// set-up, "AddWifi(", "SendProperty(" and "SendTestEmail(" lines to its password encryption (their
        /// answers run in the pane that sent them); "FileName:", "FileList:", "Changed" and "Saved" set the pane's file
        /// name, its file list and its state. The page's wording for the last four is stated nowhere (README).
        /// </summary>
        private async Task ProcessConsoleMessage(string message, PropertyState state, PropsIndex propsIndex)
        {
            // Cloud setup runs only when a meter is shown; any message it raises is shown through
            // the dispatcher.
            if (message.StartsWith(VALIDATE_CLOUD))
            {
                if (_selectedMeterVM != null)
                    await _selectedMeterVM.DoCloudStorageConfigure(message.Substring(VALIDATE_CLOUD.Length),
                        text => Dispatcher.BeginInvoke(() => MsgBox.Show(text)));
            }
            else if (message.StartsWith("AddWifi(") || message.StartsWith("SendProperty(") || message.StartsWith("SendTestEmail("))
            {
                // Replies go back to the pane that sent the line: either PC index selects the PC
                // browser, and any other index the meter browser. The work runs on the thread
                // pool, and each reply script is marshalled back to the UI thread.
                var (meter, page) = (_selectedMeterVM, propsIndex is PropsIndex.PcMeasProps or PropsIndex.PcSysProps ? myPcMeasPropsWebView : mySlmMeasPropsWebView);
                if (meter != null)
                    await Task.Run(() => meter.InterposeEncryption(message, script => Dispatcher.BeginInvoke(() => page.ExecuteScriptAsync(script))));
            }
            else if (message.StartsWith("FileName:"))
            {
                // A new file name also counts as saved. A FileList: line is split on commas with
                // empty entries dropped, so "a.s,b.s," becomes two names. Lines that match no
                // prefix are logged with the pane and its current state.
                state.FileName = message.Substring("FileName:".Length);
                ResetState(state);
            }
            else if (message.StartsWith("FileList:"))
                state.FileList = message.Substring("FileList:".Length).Split(',', StringSplitOptions.RemoveEmptyEntries);
            else if (message == "Changed")
                state.CurrentState = PropertyState.State.Changed;
            else if (message == "Saved")
                ResetState(state);
            else
                LogFileStd.WriteLog($"Setup manager {propsIndex} ({state.CurrentState}): {message}");
        }

        /// <summary>
        /// Sends the mounted status once the page defines setRunningState. Failures are logged
        /// instead of thrown.
        /// </summary>
        private void SendStatusToBrowser()
        {
            try
            {
                string script = "setRunningState(" + _currentMeterSettings?.Status.ToString() + ")";
                if (mySlmMeasPropsWebView?.IsBrowserInitialized ?? false)
                {
                    if (mySlmMeasPropsWebView?.CanExecuteJavascriptInMainFrame ?? false)
                    {
                        mySlmMeasPropsWebView?.ExecuteScriptWhenReady(script, "window.setRunningState !== undefined", 10);
                    }
                }
            }
            catch (Exception exc)
            {
                LogFileStd.WriteLog(@"Status: " + exc.Message);
            }
        }

        public void mainGotFocus()
        {
            // Restarts the page's running-state polling only when it was paused, then logs to the
            // page console.
            string script = "if (PauseGetRunState == true) {" +
                "PauseGetRunState = false; " +
                "getRunningState(emptyFun, 1);" +
                "} console.log('Trying to start Timers');";

            if (mySlmMeasPropsWebView.IsBrowserInitialized)
                mySlmMeasPropsWebView.ExecuteScriptAsync(script);
        }

        public void mainLostFocus()
        {
            // Setting the page flag pauses its polling; mainGotFocus clears it again.
            string script = "PauseGetRunState = true; console.log('stop Timers');";
            if (mySlmMeasPropsWebView.IsBrowserInitialized)
                mySlmMeasPropsWebView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// After a main window resize, zooming is delayed by 100 ms through a one-shot timer, since
        /// Timeout.Infinite means the timer does not repeat, and the flag is cleared. Other size
        /// changes zoom at once. The timer callback runs on a pool thread, not the UI thread.
        /// </summary>
        private void CfgMgrWindow_SizeChanged(object sender, SizeChangedEventArgs? e)
        {
            if (MainWindow.MainWindowSizeChanged)
            {
                s_delayedMethodTimer = new System.Threading.Timer(
                    (obj) =>
                    {
                        ZoomBrowserWindows();
                    },
                    null,
                    100,
                    System.Threading.Timeout.Infinite);

                MainWindow.MainWindowSizeChanged = false;
            }
            else
            {
                ZoomBrowserWindows();
            }
        }

        private void ZoomBrowserWindows()
        {
        }
        #endregion

        #region "--- Swap PC/Active Panel ---"
        /// <summary>
        /// Copies the PC combo choice into the view model as a model name and an index. The two HVM
        /// indices also force measurement view and hide the switch buttons.
        /// </summary>
        private void SetSelectedModel()
        {
            if (viewModel != null)
            {
                var selectedValue = viewModel.ConvertSelectToMeterType(MeasFilesOnPcComboBox.SelectedIndex);
                viewModel.PcSelectedModel = TaldeFen.GetModelFromMeterType(selectedValue);
                viewModel.PcSelectedModelIndex = MeasFilesOnPcComboBox.SelectedIndex;
                switch (MeasFilesOnPcComboBox.SelectedIndex)
                {
                    case 4:
                    case 5:
                        viewModel.WhichPropertyType = PropertyType.Measurement;
                        SwitchToSysBtn.Visibility = Visibility.Hidden;
                        SwitchToMeasBtn.Visibility = Visibility.Hidden;
                        break;
                    default:
                        break;
                }
            }
        }

        private void MeasFilesOnPcComboBox_DropDownClosed(object? sender, EventArgs? e)
        {
            // The PC page is reloaded only when the index differs from the last one handled; the
            // multi-select column is refreshed either way.
            if (MeasFilesOnPcComboBox.SelectedIndex != _filesLastSelectedIndex)
            {
                PcPropsLoaded = false;
                _filesLastSelectedIndex = MeasFilesOnPcComboBox.SelectedIndex;
                if (viewModel != null)
                {
                    viewModel.PcSelectedModelIndex = MeasFilesOnPcComboBox.SelectedIndex;
                }
                LoadSelectedFileContent();
            }
            // The column payload includes the PC model type, so a new model with the sentinel
            // selected resends it.
            if (LDResources.GIDS_selectedMeters == (string)MeasConnectedMetersDropdown.SelectedValue)
            {
                SetMeterSideToInitialMsg();
                SetMultiSelectColumn();
            }
            else
            {
                ResetMultiSelectColumn(MultiSelectEvent.AllMetersSelected);
            }
        }

        /// <summary>
        /// Asks the device panel, through the messenger, to show its multi-select column for the PC
        /// model's meter type.
        /// </summary>
        private void SetMultiSelectColumn()
        {
            MeterType type = GetMeterTypeFromPCCombo();
            var payload = new Newtonsoft.Json.Linq.JObject()
            {
                { "MeterType", (int)type },
                { "EventType", (int)MultiSelectEvent.AllMetersSelected },
            };
            IMessengerExtensions.Send<MessagePayload>(WeakReferenceMessenger.Default, new MessagePayload("ShowMultiSelectColumn", payload));
        }

        /// <summary>
        /// Asks the device panel to hide or reset its multi-select column; AllMetersSelected is the
        /// only event passed here.
        /// </summary>
        private void ResetMultiSelectColumn(MultiSelectEvent multiEvent = MultiSelectEvent.AllMetersSelected)
        {
            var payload = new Newtonsoft.Json.Linq.JObject()
            {
                { "EventType", (int)multiEvent },
            };
            IMessengerExtensions.Send<MessagePayload>(WeakReferenceMessenger.Default, new MessagePayload("ResetMultiSelectColumn", payload));
        }

        /// <summary>
        /// Puts the meter side into its push-to-selected layout: a yellow header, instruction text
        /// and an empty footer. The text appears only while the sentinel is selected, because
        /// UpdateStatus checks that too. Set-to-active is offered only in measurement view, and
        /// earlier push results are hidden.
        /// </summary>
        private async void SetMeterSideToInitialMsg()
        {
            var cr = Environment.NewLine;
            var brushColor = (SolidColorBrush)this.FindResource("YellowColorBrush");
            var status = LDResources.GIDS_NotSupportedMetersMessage ?? "";
            await UpdateStatus(lblStatusHeader, status, false, brushColor);
            brushColor = (SolidColorBrush)this.FindResource("ContrastTextBrush");
            status = $"{cr}{LDResources.GIDS_metersSelectedWillHaveSettingsPushed}{cr}{cr}{LDResources.GIDS_clickTransferButtonToInitiatePush}{cr}{cr}{LDResources.GIDS_filesWillBeOverwritten}";
            await UpdateStatus(lblMetersConnected, status, false, brushColor);
            status = string.Empty;
            await UpdateStatus(lblStatusFooter, status, append: false, bold: false, brush: brushColor);
            // Push mode follows the sentinel, so this also turns it off when a real meter is
            // selected.
            bool showPush = (LDResources.GIDS_selectedMeters == (string)MeasConnectedMetersDropdown.SelectedValue);
            viewModel.ShowPushToSelected = showPush;
            viewModel.SetToActiveChkBoxVisible = (PropertyType.System == viewModel.WhichPropertyType) ? false : true;
            viewModel.ShowSettingsPushResults = false;
        }

        /// <summary>
        /// Runs on the UI thread and re-posts itself otherwise. If the PC browser cannot yet run
        /// script, nothing happens and PcPropsLoaded stays false, so the PC page's next finished
        /// load calls this again.
        /// </summary>
        private void LoadSelectedFileContent()
        {
            if(Dispatcher.CheckAccess()) 
            {
                if (myPcMeasPropsWebView != null && myPcMeasPropsWebView.IsBrowserInitialized && myPcMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                {
                    // The buttons are shown first and SetSelectedModel then hides them again for
                    // the HVM indices, so this order must be kept.
                    SwitchToSysBtn.Visibility = Visibility.Visible;
                    SwitchToMeasBtn.Visibility = Visibility.Visible;

                    // Saves the choice that the constructor restores on the next start.
                    App.Options.Set<int>(string.Empty, @"LastSelectedMeterType", MeasFilesOnPcComboBox.SelectedIndex);

                    // HVM models have no system page, so measurement view is forced before the
                    // address is chosen.
                    if (MeasFilesOnPcComboBox.SelectedIndex == 5 || MeasFilesOnPcComboBox.SelectedIndex == 4)
                    {
                        if (viewModel != null && viewModel.WhichPropertyType != PropertyType.Measurement)
                        {
                            viewModel.WhichPropertyType = PropertyType.Measurement;
                        }
                    }

                    SetSelectedModel();

                    if (viewModel.WhichPropertyType == PropertyType.Measurement)
                    {
                        SwitchToMeasView();
                    }
                    else
                    {
                        SwitchToSys_Click(null, null!);
                        if (viewModel.PcSelectedModel == "HVM200" || viewModel.PcSelectedModel == "HVM100")
                        {
                            myPcMeasPropsWebView.ExecuteScriptAsync("console.error('From G4: In the wrong place!!!!!!!!!!!') as an HVM.");
                        }
                    }
                    // Once this is set, later page loads no longer trigger a content load, until
                    // the combo changes.
                    PcPropsLoaded = true;
                }
            } else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadSelectedFileContent();
                }));
            }
        }

        /// <summary>
        /// When a PC page finishes loading and the PC content is not yet loaded, it applies the
        /// colour theme and loads the content for the chosen model. Exceptions are logged.
        /// </summary>
        private void myPcMeasPropsWebView_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading == false)
            {
                var webView = sender as LDChromiumWebBrowser;
                if (webView != null && !PcPropsLoaded)
                {
                    try
                    {
                        webView.SetHtmlColorTheme();
                        LoadSelectedFileContent();
                    }
                    catch (Exception fail)
                    {
                        LogFileStd.WriteLog("Exception occurred in myPcMeasPropsWebView_LoadingStateChanged(). " + fail.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the PC handler, but for the meter pane; it reloads the selected meter while
        /// MeterPropsLoaded is false.
        /// </summary>
        private void mySlmMeasPropsWebView_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading == false)
            {
                var webView = sender as LDChromiumWebBrowser;
                if (webView != null && !MeterPropsLoaded)
                {
                    try
                    {
                        webView.SetHtmlColorTheme();
                        LoadSelectedMeter(MeasConnectedMetersDropdown);
                    }
                    catch (Exception fail)
                    {
                        LogFileStd.WriteLog("Exception occurred in mySlmMeasPropsWebView_LoadingStateChanged(). " + fail.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Once the PC browser exists, the model is applied and the measurement page is loaded.
        /// Both calls need an initialised browser to address it.
        /// </summary>
        private void myPcMeasPropsWebView_IsBrowserInitializedChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if ((e.NewValue as bool?) ?? false)
            {
                SetSelectedModel();
                SwitchToMeasView();
            }
        }

        private void mySlmMeasPropsWebView_IsBrowserInitializedChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Switches both panes to system settings. The PC page address carries the language and the
        /// PC model name. The meter address depends on the meter: HVM meters get the StreamingData
        /// page and return early if an HVM page is already open. Non-cloud firmware below "4.0"
        /// gets index.html or Awesome.html, depending on the active meter's HLD version, and all
        /// others get SlmSetupManager.html.
        /// </summary>
        private void SwitchToSys_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel != null)
            {
                    SwitchToMeasBtn.IsEnabled = true;
                    SwitchToSysBtn.IsEnabled = false;
                    viewModel.WhichPropertyType = PropertyType.System;
                    viewModel.SetToActiveChkBoxVisible = false;

                    if (myPcMeasPropsWebView != null && myPcMeasPropsWebView.IsBrowserInitialized)
                    {
                        // Readdressing happens only after browser initialisation; before that, the
                        // address would not be loaded here.
                        myPcMeasPropsWebView.Address = "http://" + SlmConstants.IPv4Localhost + ":" + Port + "/" + Lang.Language + "/SlmSetupManager.html?tbName=SetupMgr&system&g4=true&" + viewModel.PcSelectedModel;
                    }
                    // In push mode, or with no meter shown, the meter pane is left alone.
                    if (!viewModel.ShowPushToSelected && _selectedMeterVM != null)
                    {
                        if (mySlmMeasPropsWebView != null && mySlmMeasPropsWebView.IsBrowserInitialized)
                        {
                            string address = $@"{(_selectedMeterVM.Port == SlmConstants.DefaultSecurePort ? "https" : "http")}://{_selectedMeterVM.IpAddress}:{_selectedMeterVM.Port}/" + '/' + Lang.Language;
                            if (_selectedMeterVM.IsHVM)
                            {
                                address += "/HVM/StreamingData.html?tb=6&Settings&g4=true&" + viewModel.PcSelectedModel;
                                if (mySlmMeasPropsWebView.Address.Contains("HVM"))
                                {
                                    return;
                                }
                            }
                            else if (_selectedMeterVM.ConnectionType != ConnectionType.Cloud && _selectedMeterVM.MeterFirmwareVersion.CompareTo("4.0") < 0)
                            {
                                if (viewModel.ActiveMeter?.HLDVersion?.CompareTo("2.313") < 0)
                                {
                                    address += "/index.html?system&meter&g4=true&" + viewModel.PcSelectedModel;
                                }
                                else
                                {
                                    address += "/Awesome.html?tbName=Power&system&meter&g4=true&" + viewModel.PcSelectedModel;
                                }
                            }
                            else
                            {
                                address += "/SlmSetupManager.html?tbName=Power&system&meter&g4=true&" + viewModel.PcSelectedModel;
                            }
                            // A new address is loaded only if it differs from the current one. The
                            // load and the status push that follows run through the UI dispatcher
                            // helper, so the status is sent after the page address changes.
                            if (mySlmMeasPropsWebView.Address != address)
                            {
                                Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(async () => {
                                    await mySlmMeasPropsWebView.LoadUrlAsync(address);
                                    SendStatusToBrowser();
                                });
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Switches both panes to measurement settings. The PC address depends on whether the PC
        /// model is an HVM. The meter address depends on the meter's HLD version, HVM type,
        /// connection and firmware.
        /// </summary>
        private void SwitchToMeasView()
        {
            if (viewModel != null)
            {
                viewModel.WhichPropertyType = PropertyType.Measurement;
                viewModel.SetToActiveChkBoxVisible = true;

                if (myPcMeasPropsWebView != null && myPcMeasPropsWebView.IsBrowserInitialized)
                {
                    // The local HLD process starts with the setup manager; one whose start failed is
                    // started again here, before the PC page is addressed.
                    if (viewModel.mHLDProcess == null)
                        viewModel.StartHLD();
                    // The PC page is always served over plain http from the local server on Port.
                    string address = $@"http://{SlmConstants.IPv4Localhost}:{Port}";
                    if (viewModel.PcSelectedModel == "HVM200" || viewModel.PcSelectedModel == "HVM100")
                    {
                        address += '/' + Lang.Language + "/HVM/StreamingData.html?tb=6&Settings&g4=true&" + viewModel.PcSelectedModel;
                    }
                    else
                        address += "/SlmSetupManager.html?tbName=SetupMgr&Settings&g4=true&" + viewModel.PcSelectedModel;

                    myPcMeasPropsWebView.Address = address;                    
                }

                if (!viewModel.ShowPushToSelected && _selectedMeterVM != null)
                {
                    if (mySlmMeasPropsWebView != null && mySlmMeasPropsWebView.IsBrowserInitialized)
                    {
                        var address = "";
                        // Port 80 is left out of the URL because it is the default http port.
                        if(_selectedMeterVM.Port != 80)
                        {
                            address = $@"{(_selectedMeterVM.Port == SlmConstants.DefaultSecurePort ? "https" : "http")}://{_selectedMeterVM.IpAddress}:{_selectedMeterVM.Port}" + '/' + Lang.Language;
                        }
                        else
                        {
                            address = $@"{(_selectedMeterVM.Port == SlmConstants.DefaultSecurePort ? "https" : "http")}://{_selectedMeterVM.IpAddress}/" + Lang.Language;
                        }
                        // The HLD version test comes first, so a meter below 2.313 gets index.html
                        // even when it is an HVM.
                        if (!_selectedMeterVM.HLDVersion.VersionGreaterOrEqualTo("2.313"))
                        {
                            address += "/index.html?tbName=SetupMgr&Settings&meter&g4=true&" + _selectedMeterVM.ModelNumber;
                        }
                        else if (_selectedMeterVM.IsHVM)
                        {
                            address += "/HVM/StreamingData.html?tb=6&Settings&meter&g4=true&" + _selectedMeterVM.ModelNumber;
                        }
                        else if (_selectedMeterVM.ConnectionType != ConnectionType.Cloud && _selectedMeterVM.MeterFirmwareVersion.CompareTo("4.0") < 0)
                        {
                            address += "/Awesome.html?tbName=SetupMgr&Settings&meter&g4=true&" + _selectedMeterVM.ModelNumber;
                        }
                        else
                        {
                            address += "/SlmSetupManager.html?tbName=SetupMgr&Settings&meter&g4=true&" + _selectedMeterVM.ModelNumber;
                        }
                        // Reassigning the same address would reload the page, so it is only set
                        // when it differs.
                        if (mySlmMeasPropsWebView.Address != address)
                        {
                            mySlmMeasPropsWebView.Address = address;
                        }
                    }
                }
            }
        }
        #endregion

        #region "--- SwitchView Button Click ---"
        /// <summary>
        /// Mirrors SwitchToSys_Click: the measurement button is disabled and the system button
        /// enabled before the panes are readdressed.
        /// </summary>
        private void SwitchToMeas_Click(object sender, RoutedEventArgs e)
        {
            SwitchToMeasBtn.IsEnabled = false;
            SwitchToSysBtn.IsEnabled = true;
            SwitchToMeasView();
        }

        /// <summary>
        /// Reruns meter selection as if the choice came from the dropdown, which keeps the current
        /// entry; parms is not read.
        /// </summary>
        private void RefreshSlmBrowser(Tuple<bool, string> parms)
        {
            SetupManagerSelectMeterToShow("MeasConnectedMetersDropdown");
        }

        #endregion
        /// <summary>
        /// Opens the setup manager help dialog through the dialog service, with no owner passed.
        /// </summary>
        private void btnHelpInfo_Click(object sender, RoutedEventArgs e)
        {
            var dialogViewModel = new SetupManagerHelpDialogViewModel();
            DialogService.InvokeCustom(dialogViewModel, null!);
        }
    }
}
