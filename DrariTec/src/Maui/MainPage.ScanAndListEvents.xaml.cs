/*
 * Keeps BLE scanning going while the main page is visible and warns the user when Bluetooth or
 * location is off. OnAppearing sets PageActive and checks the Bluetooth state, which may mean
 * waiting for the first state event. It then clears the selected device, resumes the connection
 * service and starts RescanLoop, which polls every five seconds until OnDisappearing clears
 * PageActive. Each alert offers to open the matching system settings. The remaining handlers
 * rename, sort and hide entries in the device panel, tracking the nickname being edited through
 * itemIndex and activeEditor.
 */
using Acr.UserDialogs;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.Utilities;
using DrariTec.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace DrariTec.Maui
{
    public partial class MainPage : ContentPage
    {
        #region Local Methods
        private async Task CheckBluetooth()
        {
            // If the adapter reports Unknown, this await lasts until the first StateChanged event,
            // so the rest of OnAppearing waits with it.
            var state = await GetBluetoothState(CrossBluetoothLE.Current);
            if (state == BluetoothState.Off)
            {
                ShowDisabledBluetoothAlert();
            }

            // OnAppearing calls this on every appearance, so the flag keeps the StateChanged
            // handler from being added again, which would show one alert per extra subscription.
            if (!_bluetoothStateChangeSetup)
            {
                _bluetoothStateChangeSetup = true;

                CrossBluetoothLE.Current.StateChanged += (o, e) =>
                {
                    if (e.NewState == BluetoothState.Off)
                    {
                        ShowDisabledBluetoothAlert();
                    }
                };
            }
        }
        /// <summary>
        /// Waits eight seconds on a background task, then on the UI thread asks the BLE monitor
        /// whether location is enabled and shows the alert if it is not; the resulting task is not
        /// awaited.
        /// </summary>
        void DelayedCheckLocationServices()
        {
            Task.Run(async () => // must await in the background
            {
                await Task.Delay(8000);
                await Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                {
                    _vm.mobileConnService.BleMonitor.IsLocationEnabled().ContinueWithAsync(enabled =>
                    {
                        if (!enabled)
                            ShowDisabledLocationAlert();
                    }).SafeFireAndForget();
                });
            });
        }
        /// <summary>
        /// A known state completes the task at once; otherwise a one-shot handler completes it with
        /// the first reported state.
        /// </summary>
        private Task<BluetoothState> GetBluetoothState(IBluetoothLE ble)
        {
            var tcs = new TaskCompletionSource<BluetoothState>();
            if (ble.State != BluetoothState.Unknown)
                tcs.SetResult(ble.State);
            else
            {
                EventHandler<BluetoothStateChangedArgs> handler = null;
                handler = (o, e) =>
                {
                    // Removing the handler before SetResult stops a later event from calling
                    // SetResult on a task that is already complete, which would throw.
                    CrossBluetoothLE.Current.StateChanged -= handler;
                    tcs.SetResult(e.NewState);
                };

                CrossBluetoothLE.Current.StateChanged += handler;
            }

            return tcs.Task;
        }

        /// <summary>
        /// Being async void, callers continue without waiting for the dialog; choosing the settings
        /// button opens wireless settings through the connectivity service.
        /// </summary>
        private async void ShowDisabledBluetoothAlert()
        {

            if (await DisplayAlert(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_BluetoothDisabled, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_BluetoothRequiredBLE, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_settings, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANCEL))
            {
                Ioc.Default.GetService<ILDCheckConnectivity>().OpenWirelessDataSettings();
            }
        }

        private async void ShowDisabledLocationAlert()
        {
            // The flag stops a second location alert from opening while one is already shown; it
            // is cleared once the dialog closes, whichever button was chosen.
            if (!locationAlertActive)
            {
                locationAlertActive = true;
                if (await DisplayAlert(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LocationDisabled, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LocationRequiredBLE, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_settings, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANCEL))
                {
                    Ioc.Default.GetService<ILDCheckConnectivity>().OpenLocationSettings();
                }
                locationAlertActive = false;
            }

        }
        #endregion
        #region Protected Methods
        protected override async void OnAppearing()
        {
            PageActive = true;
            // Passes true in portrait, where height exceeds width.
            SetSafeArea(Height > Width);
            await CheckBluetooth();
            if (_vm != null && _vm.devicePanelViewModel != null)
            {
                _vm.devicePanelViewModel.ClearSelectedDevice();
                _vm.mobileConnService.Pause = false;
                _vm.mobileConnService.RefreshConnections();
            }
            MetersText.Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters;
            // Not awaited, so the loop runs in parallel and ends on its own once PageActive turns
            // false.
            RescanLoop();
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseBrowsers"));
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            PageActive = false;
            base.OnDisappearing();
        }

        protected async Task RescanLoop()
        {
            // PageActive is checked again after each delay, so the loop stops within one
            // five-second wait after the page disappears.
            while (PageActive)
            {
                await Task.Delay(5000);
                if (_vm != null && _vm.mobileConnService != null && _vm.mobileConnService.BleMonitor != null)
                {  // restart continuous scan if its stopped because of dialog
                    // A refresh happens only when the adapter is not scanning, for example after a
                    // dialog has stopped a continuous scan.
                    if (!_vm.mobileConnService.BleMonitor.Adapter.IsScanning && PageActive)
                    {
                        _vm.mobileConnService.RefreshConnections();
                        System.Console.WriteLine("Refreshing Connection on MainPage!");
                    }
                }
            }
        }
        #endregion

        #region Events
        void OnNicknameEntryCompleted(object sender, EventArgs e)
        {
            // Reuses the unfocus path; because that path resets itemIndex to -1, whichever event
            // fires second finds nothing pending and does nothing.
            NicknameEntry_Unfocused(sender, null);
        }
        void NicknameEntry_Unfocused(object sender, FocusEventArgs? e = null)
        {
            // An itemIndex of -1 means no rename is pending; otherwise the entry text is saved as
            // the nickname, editing is closed and the device is renamed by its Id.
            if ( itemIndex >= 0)
            {
                var item = _vm.devicePanelViewModel.FlatTabHeaderList[itemIndex];
                item.Nickname = (sender as InputView).Text;
                item.IsHeaderTextEditable = false;
                _vm.devicePanelViewModel.RenameDevice(item.Id, item.Nickname);
            }
            itemIndex = -1;
        }

        void NicknameEntry_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible")
            {
                var editor = sender as Entry;
                if (editor != null && editor.IsVisible)
                {
                    try
                    {
                        if (editor != null)
                        {
                            // Get the TabViewModelBase from the binding context
                            var viewModel = editor.BindingContext as TabViewModelBase;
                            if (viewModel != null)
                            {
                                // Prefills the entry with the nickname, falling back to the header
                                // text when the nickname is null or empty.
                                editor.Text = string.IsNullOrEmpty(viewModel.Nickname) ? viewModel.HeaderText : viewModel.Nickname;
                            }
                        }
                        activeEditor = editor;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Nickname Property Changed exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    }
                }
            }
        }

        void SortMeters_Tapped(object sender, EventArgs e)
        {
            // Sorts the first tab header using the current direction, then flips the flag. For
            // example, if sortAscending is true, this tap sorts ascending, the flag becomes false
            // and the descending icon is shown for the next tap.
            var meters = _vm.devicePanelViewModel.TabHeaderList[0];
            Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(async () => await meters.SortItems(sortAscending));
            sortAscending = !sortAscending;
            if (sortAscending)
                SortMetersIcon.Source = "sort_ascending_wf.png";
            else
                SortMetersIcon.Source = "sort_descending_wf.png";
        }

        void OnEditNicknameClicked(object sender, EventArgs e)
        {
            // Editing a nickname is handled by Rename, and the entry's commit handlers above
            // finish it.
            Rename();
        }

        void OnHideMeterClicked(object sender, EventArgs e)
        {
            // Hiding the meter is handled entirely by Hide.
            Hide();
        }

        #endregion

    }
}
