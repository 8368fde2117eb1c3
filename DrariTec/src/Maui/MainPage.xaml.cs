using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDViewModelsStd.Base;
using DrariTec.ViewModels;
using DrariTec.BLE;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.Utilities;
using Acr.UserDialogs;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.Maui.ListView;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using Plugin.BLE.Abstractions;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using DrariTec.Maui.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
#if ANDROID
using DrariTec.Droid;
#endif
using IDispatcher = Microsoft.Maui.Dispatching.IDispatcher;

namespace DrariTec.Maui
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        MainPageViewModel _vm;
        private readonly IUserDialogs _userDialogs;
        private bool locationAlertActive = false;
        const uint heightOfHeadings = 154;

        ProjectTabViewModel? _project;
        bool itemIsProject = false;
        bool _haveLDWifiSSID = false;
        bool _bluetoothStateChangeSetup = false;
        string OnlyActiveFile = string.Empty;
        protected bool PageActive = true;
        List<string> secureMeters = new List<string>();
        int itemIndex = -1;
        int projectId = -1;
        bool sortAscending = true;


        Microsoft.Maui.Controls.Entry? activeEditor = null;

        public MainPage(MainPageViewModel vm, IUserDialogs userDialogs)
        {
            InitializeComponent();
            AppTitleVersion.Text = AtlasSolvavexResources.MfrAndAppName + " " + AtlasSolvavexResources.AppVersion; ;
            MetersText.Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters;
            Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(this, false);

            DeviceListView.SwipeStarting += ListView_SwipeStarting;
            DeviceListView.SwipeEnded += ListView_SwipeEnded;
            DeviceListView.Swiping += ListView_Swiping;
            // With UpdateSource off, dropping an item does not reorder the bound collection
            // itself; ListView_ItemDragging passes the old and new index to the view model
            // instead.
            if (DeviceListView.DragDropController != null)
                DeviceListView.DragDropController.UpdateSource = false;
            // The presence of this file, not its content, turns on only-active mode; in that mode
            // inactive meters are forgotten at start without waiting for the result.
            OnlyActiveFile = GetPathProgData.Misc("OnlyActiveMeters.txt");

            if (vm.devicePanelViewModel != null)
            {
                vm.devicePanelViewModel.OnlyActiveMode = File.Exists(OnlyActiveFile);
                if (vm.devicePanelViewModel.OnlyActiveMode)
                {
                    vm.devicePanelViewModel.ForgetAllInactiveMeter().SafeFireAndForget();
                }
            }

            BindingContext = vm;
            _vm = vm;
            _userDialogs = userDialogs;
            ((NavigationService)_vm._navigationService).PoppedToRoot += MainPage_PoppedToRoot;

            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            // layout helper
            var height = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density - heightOfHeadings;
            DeviceListView.HeightRequest = height;
            UpdateOrientation(DeviceDisplay.MainDisplayInfo.Orientation);
            DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
            PropertyChanged += MainPage_PropertyChanged;

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                DeviceListTop.Margin = new Thickness(0, -56, 0, 0);
            }

            Ioc.Default.GetService<DialogServiceHandler>();
            // The validator hands certificate details to a Continue/Cancel alert on the main
            // thread; the alert's result decides whether the connection goes ahead.
#if ANDROID
            HttpClientFactoryAndroid.SetCertificateValidator(new CertificateValidator(async certInfo =>
            {
                return await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    return await DisplayAlert(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING_CERT_UNTRUSTED,
                        BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SSL_CERT_NOT_VERIFIED + Environment.NewLine + Environment.NewLine + certInfo,
                        BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CONTINUE, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANCEL);
                });
            }));
#endif

            var udpMonitor = Ioc.Default.GetService<UdpMonitor>();
            if (udpMonitor != null)
                udpMonitor.UnsupportedDeviceDetected += UnsuportedDeviceDetected;
        }

        /// <summary>
        /// Each serial number is recorded before the UI work is queued, so repeated detection
        /// events for the same unsupported meter raise the alert at most once per page instance.
        /// </summary>
        private async void UnsuportedDeviceDetected(object sender, ConnectionEventArgs e)
        {
            if (e.Type == ConnectionEvent.SecureMode && !secureMeters.Contains(e.Connection.SerialNumber))
            {
                secureMeters.Add(e.Connection.SerialNumber);
                await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var secureMeterGuid = await _vm.devicePanelViewModel.AddUnsupportedDevice(e.Connection);
                    // The alert is shown only when the device was actually added, as signalled by
                    // a non-null id.
                    if (secureMeterGuid != null)
                        await ((MainPageViewModel)_vm).DialogServiceHandler.ShowAlert(new AlertModel()
                        {
                            Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_info,
                            Message1 = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_can_not_connect1,
                            Message2 = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_can_not_connect2 + e.Connection.ModelKey +
                                BrireTo.SDK.MimeMex.Properties.Resources.GIDS_can_not_connect3,
                            Button1Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_okay,
                            KeyModel = MetaMessageKey.Info
                        });

                });
            }
           
        }

        private void ListView_ItemDragging(object sender, ItemDraggingEventArgs e)
        {
            if (e.DataItem is MeterViewModelBase && e.Action == Syncfusion.Maui.ListView.DragAction.Drop)
            {
                _vm.devicePanelViewModel.UpdateMetersLists(e.OldIndex, e.NewIndex);
            }
        }

        void OnMainDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            UpdateOrientation(e.DisplayInfo.Orientation);
        }

        private void UpdateOrientation(DisplayOrientation orientation)
        {
            var height = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density - heightOfHeadings;
            DeviceListView.HeightRequest = height;
        }
        /// <summary>
        /// When the reported insets do not match the current orientation, top/left and bottom/right
        /// are swapped so the padding follows the screen as it is now; a zero top inset is raised
        /// to 10.
        /// </summary>
        private void SetSafeArea(bool isPortrait)
        {
            var insets = On<iOS>().SafeAreaInsets();
            if (insets.Top > 0 || insets.Left > 0)
            {
                // In portrait the top inset is expected to be the larger one and in landscape the
                // left; a mismatch means the insets still belong to the previous orientation.
                if ((isPortrait && (insets.Top < insets.Left)) || (!isPortrait && (insets.Top > insets.Left)))
                {
                    var top = insets.Top;
                    var bottom = insets.Bottom;

                    insets.Top = insets.Left;
                    insets.Bottom = insets.Right;
                    insets.Left = top;
                    insets.Right = bottom;
                }

                if (insets.Top == 0)
                    insets.Top = 10;

                Padding = insets;
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            SetSafeArea(width < height);
            base.OnSizeAllocated(width, height);
        }

        void MainPage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SafeAreaInsets")
            {
                SetSafeArea(Width < Height);
            }
        }

        /// <summary>
        /// Returning to the root page clears the selection and resumes connection polling, which
        /// was paused when a meter was opened.
        /// </summary>
        private void MainPage_PoppedToRoot(object sender, NavigationEventArgs e)
        {
            _vm.devicePanelViewModel.ClearSelectedDevice();
            _vm.mobileConnService.Pause = false;
            _vm.mobileConnService.RefreshConnections();
        }


        private void ProcessMessage(object obj, MessagePayload notificationMessage)
        {
            switch (notificationMessage.Notification)
            {
                case "EndHeaderTextEdit":
                    EndHeaderTextEdit(notificationMessage);
                    break;

                case "CloseActiveTabeWithDlg":
                case "CloseActiveTabQuietly":
                    Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                    {
                        if (_vm.devicePanelViewModel.SelectedDevice != null)
                            _vm.devicePanelViewModel.SelectedDevice.IsActive = false;
                        ((NavigationService)_vm._navigationService).GoHome();
                    });
                    break;

                case "CloseMeterTabQuietly":
                    // Only a tab that is still active is closed, so repeated close messages for
                    // the same tab do nothing.
                    if (notificationMessage.MessageObj is ITabViewModel vm && vm.IsActive)
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            ((NavigationService)_vm._navigationService).GoHome();
                            vm.IsActive = false;
                        });
                    }
                    break;

                case "CloseMeterTab":
                    // The lost-connection alert is shown only while a page is actually on the
                    // navigation stack; after the alert the app goes home and the tab is marked
                    // inactive.
                    if (notificationMessage.MessageObj is ITabViewModel tvm && tvm.IsActive && ((NavigationService)_vm._navigationService).CurrentPageKey != null)
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(async () =>
                        {
                            await DisplayAlert(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO, string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOST_CONNECTION ?? "", ((ILegacyCompliant)tvm).Nickname), BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OKAY);
                            ((NavigationService)_vm._navigationService).GoHome();
                            tvm.IsActive = false;
                        });
                    }

                    break;
                case "SendEmailWithAttachment":
                    if (notificationMessage.MessageObj is JObject info)
                    {
                        Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            var sendEmail = Ioc.Default.GetService<ISendEmail>();
                            sendEmail?.SendEmailWithAttachment(info);
                        });
                    }
                    break;
                case "ShowMsgBox":
                    Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(async () =>
                    {
                        await DisplayAlert(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO, notificationMessage.Message, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OKAY, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANCEL);
                    });
                    break;
                // Sleep only pauses polling; Resume clears the selection, restarts polling and
                // rescans, like a return to the root page.
                case "Sleep":
                    _vm.mobileConnService.Pause = true;
                    break;

                case "Resume":
                    if (_vm != null && _vm.devicePanelViewModel != null)
                    {
                        _vm.devicePanelViewModel.ClearSelectedDevice();
                        _vm.mobileConnService.Pause = false;
                        _vm.mobileConnService.RefreshConnections();
                    }
                    RescanLoop();
                    break;
            }
        }

        /// <summary>
        /// A bool payload ends the edit and applies the editor text only when true; otherwise a
        /// non-null Message is taken as the new name. Either way the editor reference is dropped so
        /// a later message cannot rename the same item again.
        /// </summary>
        private void EndHeaderTextEdit(MessagePayload notificationMessage)
        {
            if (activeEditor != null)
            {
                // get the binding from the xeditor in the external node (in UI)
                if (activeEditor.BindingContext is TabViewModelBase bindTab)
                {
                    if (notificationMessage.MessageObj is bool confirm)
                    {
                        bindTab.IsHeaderTextEditable = false;
                        if (confirm)
                        {
                            _vm.devicePanelViewModel.RenameItem(bindTab, activeEditor.Text);
                        }
                        activeEditor = null;
                    }
                    else if (notificationMessage.Message != null)
                    {
                        bindTab.IsHeaderTextEditable = false;
                        _vm.devicePanelViewModel.RenameItem(bindTab, notificationMessage.Message);
                        activeEditor = null;
                    }
                }
            }
        }

        void MeterList_ItemTapped(object? sender, Syncfusion.Maui.ListView.ItemTappedEventArgs e)
        {
            var vm = (IMeterViewModel)e.DataItem;
            ProcessTappedItem(vm);
        }

        void MeterList_ItemDoubleTapped(object? sender, ItemDoubleTappedEventArgs e)
        {
            var vm = (IMeterViewModel)e.DataItem;
            ProcessTappedItem(vm);   // called twice if we allow both
        }

        void ProcessTappedItem(IMeterViewModel tab)
        {
            // The open attempt runs off the UI thread and retries up to 10 times, pausing 300 ms
            // after each failed pass, so a meter that is slow to report gets about three seconds
            // before the user is told it could not connect.
            Task.Run(async () =>
            {
                int timeout = 10;
                bool openMeter = false;
                bool pausedHere = false;
                while (!openMeter && timeout-- > 0)
                {
                    // A meter counts as openable only once its model reports a serial number; a
                    // null model or null serial leaves openMeter false and the loop retries.
                    openMeter = ((IMeter)tab.Model)?.SerialNumber != null;
                    if (tab.IsConnected)
                    {
                        // Pausing the connection service while a connected meter is being opened
                        // keeps the background refresh from running against the same meter during
                        // the status request.
                        _vm.mobileConnService.Pause = true;
                        pausedHere = true;
                    }

                    if (tab is M831CMeterViewModel slmC)
                    {
                        if (tab.IsOnline)
                        {
                            // User prompts are switched on only for the duration of this status
                            // request, so an untrusted-certificate question can appear while the
                            // user is actively opening the meter; the finally block turns them off
                            // again even if the request throws or is cancelled.
#if ANDROID
                            HttpClientFactoryAndroid.EnableUserPrompts(true);
#endif
                            var cts = new CancellationTokenSource();
                            // The status request is cancelled after 10 seconds, so each retry pass
                            // of this loop can take up to that long before the 300 ms delay.
                            cts.CancelAfter(10000);
                            try
                            {
                                using (var resp = await slmC.Model.RefreshStatus(StatusInfo.All, cts.Token).ConfigureAwait(false))
                                {
                                    if (resp?.Success == true)
                                    {
                                        if (resp.Json != null)
                                        {
                                            slmC.Model.StatusJson = resp.Json as JObject;
                                        }
                                    }
                                    else
                                    {
                                        // A failed or missing response cancels the serial-number
                                        // check above, so an 831C is opened only after a
                                        // successful status refresh.
                                        openMeter = false;  // this wasn't a good connection, try again
                                        Console.WriteLine($"{DateTime.Now}  MainPage.xaml.cs; ProcessTappedItem(); Bad response from 831C: {resp?.Json?.ToString()}");
                                    }
                                }
                            }
                            finally
                            {
#if ANDROID
                                HttpClientFactoryAndroid.EnableUserPrompts(false);
#endif
                            }
                        }
                        // Page selection goes by firmware and auth first, then by instrument mode;
                        // an auth-required connection gets the newer page even when the firmware
                        // version is not yet known.
                        if (slmC.Model.FirmwareVersion.VersionGreaterOrEqualTo(4, 1, 0) ||
                                slmC.Model.Connection.IsAuthRequired)   // in case of uncertain connection status
                        {
                            slmC.Location = "SoundAdvisor/Maximus.html?meter&831C&atlas=true";
                        }
                        else if (slmC.MeterMode == InstrumentMode.AudCal)
                        {
                            slmC.Location = "AUDit/Cochlea.html?meter&831C";
                        }
                        else
                        {
                            slmC.Location = "Awesome.html?meter&831C";
                        }
                    }

                    if (!openMeter)
                        await Task.Delay(300);
                };

                // Selecting the device and marking it active happens only after a successful pass;
                // on failure the user gets one alert, with an extra hint when the connection uses
                // https.
                if (openMeter)
                {
                    _vm.devicePanelViewModel.SelectedDevice = tab;
                    tab.IsActive = true;
                }
                else
                {
                    if (pausedHere)
                        _vm.mobileConnService.Pause = false;
                    var msg = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_UNABLE_TO_CONNECT;
                    if (tab.Model.Connection.Protocol.Contains("https"))
                        msg += "\n" + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ENSURE_HTTPS_WITH_SELF_SIGNED_CERT_ALLOWED;
                    await _userDialogs.AlertAsync(msg, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING,
                        BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OKAY);
                }
            });
        }

        void AddDeviceTapped(object sender, EventArgs args)
        {
            if (args is TappedEventArgs tapps)
            {
                if (tapps.Parameter is ITabViewModel tabv)
                {
                    if (tabv.HeaderText == BrireTo.SDK.MimeMex.Properties.Resources.GIDS_projects)
                    {
                        _vm.devicePanelViewModel.AddNewProject(null);
                    }
                    else
                    {
                        _vm._navigationService.NavigateTo("AddMeterPage", _vm.devicePanelViewModel);
                    }
                }
                else
                    _vm._navigationService.NavigateTo("AddMeterPage", _vm.devicePanelViewModel);
            }
        }

        void ShowChangeStateTapped(object? sender, EventArgs e)
        {
            if (e is TappedEventArgs tapps)
            {
                if (tapps.Parameter is MeterViewModelBase vm)
                {
                    // The state menu stays closed while the run state is None, which is also
                    // the state set while a change is pending, so it cannot be opened twice for
                    // one request.
                    if (vm.Model.MeterRunState != RunState.None)
                    {
                        // An offline meter can still have an open menu closed, but cannot have one
                        // opened.
                        if (vm.IsOnline || vm.MeterStateChangeVisible)
                        {
                            vm.MeterStateChangeVisible = !vm.MeterStateChangeVisible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The run state is set to None before the request so the state-change control stays
        /// hidden until the meter reports its new state; curState is passed on because the model no
        /// longer holds it.
        /// </summary>
        void ChangeStateTappedShared(MeterViewModelBase vm, int option)
        {
            vm.MeterStateChangeVisible = false;
            var curState = vm.Model.MeterRunState;
            vm.Model.MeterRunState = RunState.None;  // waiting for state change
            Task.Run(async () =>
            {
                await vm.Model.ChangeMeterState(option, curState);
                // A BLE connection to this meter type is dropped once the state change finishes,
                // so the link is not held open after the command.
                if (vm.Model is ISpartanMeterModel spartan && spartan.Connection is BLEConnection ble)
                {
                    await ble.Disconnect();
                }
            });
        }

        void ChangeStateTapped1(object sender, EventArgs e)
        {
            if (e is TappedEventArgs tapps)
            {
                if (tapps.Parameter is MeterViewModelBase vm)
                {
                    ChangeStateTappedShared(vm, 1);
                }
            }
        }

        void ChangeStateTapped2(object sender, EventArgs e)
        {
            if (e is TappedEventArgs tapps)
            {
                if (tapps.Parameter is MeterViewModelBase vm)
                {
                    ChangeStateTappedShared(vm, 2);
                }
            }
        }


        void Info_OnTapped(object sender, EventArgs e)
        {
            if (e is TappedEventArgs tapps)
            {
                if (tapps.Parameter is MeterViewModelBase vm)
                {
                    if (vm.EnableUnsupportedInfo)
                    {
                        vm.DisplayUnsupported = !vm.DisplayUnsupported;
                    }
                    else
                    {
                        vm.IsInfoPanelVisible = !vm.IsInfoPanelVisible;
                    }
                }
            }
        }

        void CloseMeterStateChangeTapped(object sender, EventArgs e)
        {
            if (e is TappedEventArgs tapps)
            {
                if (tapps.Parameter is MeterViewModelBase vm)
                {
                    vm.MeterStateChangeVisible = false;
                }
            }
        }

        void RefreshListTapped(object sender, EventArgs e)
        {
            // The refresh icon is hidden for four seconds as a busy cue and to discourage repeated
            // taps, then restored on the UI thread.
            RefreshIcon.Source = "";
            Task.Run(async () =>
            {
                await Task.Delay(4000);
                await Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                {
                    RefreshIcon.Source = "refresh.png";
                });
            });
            if (_vm.devicePanelViewModel.RefreshCommand.CanExecute(new object()))
                _vm.devicePanelViewModel.RefreshCommand.Execute(new object());

            // The location alert appears only when location services are reported off.
            _vm.mobileConnService.BleMonitor.IsLocationEnabled().ContinueWithAsync(enabled =>
            {
                if (!enabled)
                    ShowDisabledLocationAlert();
            }, true).SafeFireAndForget();

            CheckBluetooth().SafeFireAndForget();
        }

        void AppSettingsTapped(object sender, EventArgs e)
        {
            _vm._navigationService.NavigateTo("SettingsPage", _vm.devicePanelViewModel, App.Localizer);
        }

        /// <summary>
        /// itemIndex is -1 until a swipe has ended, so a rename or hide without a completed swipe
        /// changes nothing.
        /// </summary>
        void Rename()
        {
            DeviceListView.ResetSwipeItem(false);
            if (itemIndex >= 0)
                _vm.devicePanelViewModel.FlatTabHeaderList[itemIndex].IsHeaderTextEditable = true;
        }

        /// <summary>
        /// For a project the project object captured at swipe end is removed; for a meter the list
        /// index is used.
        /// </summary>
        void Hide()
        {
            if (itemIndex >= 0)
            {
                if (itemIsProject)
                {
                    _vm.devicePanelViewModel.RemoveProject(_project);
                }
                else
                {
                    _vm.devicePanelViewModel.HideMeter(itemIndex);
                }
            }
            DeviceListView.ResetSwipeItem(false);
        }

        private void ListView_SwipeStarting(object? sender, SwipeStartingEventArgs e)
        {
            if (e.DataItem is not MeterViewModelBase && e.DataItem is not ProjectTabViewModel)
                e.Cancel = true;   // section headers should not swipe
            // Clearing the stored index at swipe start keeps a cancelled or unfinished swipe from
            // acting on the item of the previous swipe.
            itemIndex = -1;
            projectId = -1;
        }

        private void ListView_SwipeEnded(object? sender, Syncfusion.Maui.ListView.SwipeEndedEventArgs e)
        {
            if (e.DataItem is ProjectTabViewModel project)
            {
                itemIsProject = true;
                projectId = project.Id;
                _project = project;
            }
            else
            {
                itemIsProject = false;
                _project = null;
            }
            itemIndex = e.Index;
        }

        private void ListView_Swiping(object? sender, SwipingEventArgs e)
        {
            // Adjust the swipe offset (70) as per your requirement.
            if (e.Index == 1 && e.Offset > 70)
            {
                e.Handled = true;
            }
        }
    }
}
