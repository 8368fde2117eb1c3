/*
 * Coordinates the main window's tabs with the meter view models, the embedded browsers, a
 * background status poller and the language menu. When the tab selection changes, the tab being
 * left is paused and the tab being shown is resumed, and the device panel is told which meter to
 * highlight. Browsers get view-model objects injected into JavaScript when they initialise and are
 * disposed once their tab is gone. A timer signals a wait handle that wakes StatusUpdateLoop,
 * which polls each meter at a rate set by whether its tab is active and by its connection type.
 * Changing the language saves the culture and restarts the application.
 */
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific.Utilities;
using Newtonsoft.Json.Linq;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;

using System.Timers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Strings = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4;

public partial class MainWindow
{
    private void TabControl_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // In command-line mode the handler does nothing, so tab changes there neither pause nor
        // resume any meter.
        if (!_cmdLine.CommandLineMode)
            try
            {
                // The default is an Unconnected state with an empty header. Nothing is sent to the
                // device panel unless one of the branches below fills in a header.
                var closeSubtype = (string.Empty, MeterVisibleState.Unconnected);

                // Only the first removed item is handled.
                if (e.RemovedItems.Count > 0)
                {
                    var selection = e.RemovedItems[0];
                    if (selection is MeterViewModel meterViewModel)
                    {
                        // Pausing status here keeps StatusUpdateLoop from running fast polls for a
                        // meter whose tab is no longer shown.
                        meterViewModel.SuspendStatus = true;
                        meterViewModel.ActiveTab = false;
                        if (meterViewModel.MeterTabVM != null) meterViewModel.MeterTabVM.IsSelected = false;
                        closeSubtype = (meterViewModel.Header, MeterVisibleState.Connected);
                    }
                    else if (selection is M730MeterViewModel m730MeterViewModel)
                    {
                        // Live data is stopped before the tab is marked inactive, so an M730 in
                        // the background stops streaming.
                        m730MeterViewModel.StopLiveDataUpdates();
                        m730MeterViewModel.IsActive = false;

                        // An M730 tab being deselected because it is closing reports Unconnected. Any
                        // other M730 deselection reports Connected.
                        closeSubtype = m730MeterViewModel.IsClosing
                            ? (m730MeterViewModel.Header, MeterVisibleState.Unconnected)
                            : (m730MeterViewModel.Header, MeterVisibleState.Connected);
                    }
                    else if (selection is ConfigManagerViewModel configVm)
                    {
                        // Leaving the setup manager pauses status for the meter it was showing.
                        // The reset message uses the same EventType 3 payload that SelectTheTab
                        // sends.
                        if (SetupManager.ActiveMeter != null)
                            SetupManager.ActiveMeter.SuspendStatus = true;
                        configVm.ActiveTab = false;
                        var payload =
                            new JObject { { "EventType", 3 } };
                        WeakReferenceMessenger.Default.Send(
                            new MessagePayload("ResetMultiSelectColumn", payload));
                    }
                    else if (selection is HelpManagerViewModel && MainWindowVM.MeterCollection.Count > 0)
                    {
                        // The help view is hidden only while at least one tab is open in the
                        // collection. With an empty collection it stays as it was.
                        MainWindowVM.HelpViewVisibility = Visibility.Hidden;
                    }

                    // The header is lower-cased before the check, so any header containing
                    // "hvm100" in any letter case is never highlighted on deselection.
                    if (!string.IsNullOrEmpty(closeSubtype.Item1) &&
                        !closeSubtype.Item1.ToLower().Contains("hvm100"))
                        WeakReferenceMessenger.Default.Send(new MessagePayload(
                            "HighlightMeterInDevicePanel",
                            closeSubtype));
                }

                // Only the first added item is handled. Types other than BaseViewModel and
                // M730MeterViewModel fall through with no effect.
                if (e.AddedItems.Count > 0)
                {
                    var selection = e.AddedItems[0];
                    if (selection is not null)
                    {
                        if (selection is BaseViewModel || selection is M730MeterViewModel)
                        {
                            // Save and export items start disabled for every handled tab. Only the
                            // file-tab branch below turns them back on.
                            MenuExportToSpreadsheet.IsEnabled = false;
                            MenuExportToCSV.IsEnabled = false;
                            MenuSaveDataFile.IsEnabled = false;
                            MenuSaveDataFileAs.IsEnabled = false;

                            if (selection is BaseViewModel baseVm)
                            {
                                baseVm.ActiveTab = true;
                                // A tab with an empty header gets ActiveTab set but is not made
                                // visible, and none of the type-specific steps below run for it.
                                if (!string.IsNullOrEmpty(baseVm.Header))
                                {
                                    baseVm.TabVisibility = VisibleState.Visible;
                                    // The JSON export item is disabled only for tabs with a
                                    // header, unlike the four items above.
                                    MenuExportToJSON.IsEnabled = false;

                                    if (selection is MeterViewModel meterVm)
                                    {
                                        if (meterVm.MeterTabVM != null) meterVm.MeterTabVM.IsSelected = true;

                                        // Resetting the counter restarts StatusUpdateLoop's modulo
                                        // cycle, so the first tick after switching counts as 1.
                                        // Re-enabling the timer keeps ticks coming for the newly
                                        // active meter.
                                        _statusTimerCounter = 0;
                                        meterVm.SuspendStatus = false;
                                        if(s_statusTimer != null) s_statusTimer.Enabled = true;
                                        // A slow status read starts at once on a background task
                                        // rather than waiting for the next timer tick.
                                        Task.Factory.StartNew(() =>
                                            meterVm.PopulateStatus(
                                                StatusType.Slow,
                                                null));

                                        // All grabbers are stopped first, then only this meter's
                                        // grabbers are restarted below.
                                        SuspendScreengrabber();

                                        // The screengrabber view restarts only while the meter
                                        // manager is not maximized. The script call only runs if
                                        // restartTheGrabbing exists in the page.
                                        if (meterVm.vmScreengrabberWebView != null &&
                                            meterVm.vmScreengrabberWebView.IsBrowserInitialized &&
                                            meterVm.MeterManagerState != TileViewItemState.Maximized)
                                            meterVm.vmScreengrabberWebView.ExecuteScriptAsync(
                                                "window.restartTheGrabbing && restartTheGrabbing();");

                                        if (meterVm.HtmlBrowser != null && meterVm.HtmlBrowser.CanExecuteJavascriptInMainFrame)
                                        {
                                            meterVm.HtmlBrowser.ExecuteScriptAsync(
                                                "window.restartTheGrabbing && restartTheGrabbing();");
                                        }

                                        WeakReferenceMessenger.Default.Send(new MessagePayload(
                                            "SwitchingToMeterTab",
                                            ""));
                                        // Clearing IsClosing lets StatusUpdateLoop poll this meter
                                        // again, since that loop skips meters marked as closing.
                                        meterVm.IsClosing = false;

                                        closeSubtype = (meterVm.Header, MeterVisibleState.Selected);

                                        // The model check is an exact, case-sensitive match,
                                        // unlike the lower-case header check used on deselection.
                                        if (meterVm.ModelNumber != "HVM100")
                                            WeakReferenceMessenger.Default.Send(new MessagePayload(
                                                "HighlightMeterInDevicePanel",
                                                closeSubtype));
                                    }
                                    else if (selection is ConfigManagerViewModel configVm)
                                    {
                                        if (configVm != null)
                                        {
                                            WeakReferenceMessenger.Default.Send(new MessagePayload(
                                                "SetupManagerUpdateMeterSelection",
                                                ""));
                                            SuspendScreengrabber();
                                        }
                                    }
                                    else if (selection is CalHistoryViewModel calHistVm)
                                    {
                                        if (calHistVm != null)
                                        {
                                            // Calibration-history and audio-calibration tabs pause
                                            // status for every meter and stop all grabbers,
                                            // because no meter tab is in view.
                                            SuspendAllStatus();
                                            SuspendScreengrabber();
                                        }
                                    }
                                    else if (selection is AudCalViewModel audCalVm)
                                    {
                                        if (audCalVm != null)
                                        {
                                            SuspendAllStatus();
                                            SuspendScreengrabber();
                                        }
                                    }
                                    else if (selection is HelpManagerViewModel)
                                    {
                                        MainWindowVM.HelpViewVisibility = Visibility.Visible;
                                    }
                                    else if (e.AddedItems[0] is FftFileViewModel or XlsxFileViewModel) // new tab created via opening files will end up in this else block, we want to show the 'File Save' and related menu items
                                    {
                                        // File tabs opened from FFT or XLSX files are the only
                                        // selections that enable the save and export items,
                                        // including JSON export.
                                        MenuSaveDataFile.IsEnabled = true;
                                        MenuSaveDataFileAs.IsEnabled = true;
                                        MenuExportToSpreadsheet.IsEnabled = true;
                                        MenuExportToCSV.IsEnabled = true;
                                        MenuExportToJSON.IsEnabled = true;
                                        SuspendAllStatus();
                                        SuspendScreengrabber();
                                    }
                                }
                            }
                            else if (selection is M730MeterViewModel m730MeterVm)
                            {
                                // Resetting IsClosing means a later deselection of this tab
                                // reports Connected instead of Unconnected.
                                m730MeterVm.IsClosing = false;
                                m730MeterVm.IsActive = true;
                                m730MeterVm.TabVisibility = VisibleState.Visible;
                                closeSubtype = (m730MeterVm.Header, MeterVisibleState.Selected);
                                WeakReferenceMessenger.Default.Send(new MessagePayload(
                                    "HighlightMeterInDevicePanel",
                                    closeSubtype));

                                // Live updates are started without awaiting, so the handler
                                // returns before streaming begins.
                                m730MeterVm.StartLiveDataUpdates().SafeFireAndForget();
                            }

                            // The warning dialog shows every time a mismatched tab is selected,
                            // not just the first time.
                            if (selection is IMx21MeterViewModel { IsFirmwareFlashMismatch: true })
                            {
                                DialogService.InvokeDialog(new MessageDialogViewModel
                                {
                                    Title = Strings.GIDS_FirmwareFlashMismatchTitle ?? "",
                                    Message = Strings.GIDS_FirmwareFlashMismatchDesc + Environment.NewLine +
                                              Environment.NewLine +
                                              Strings.GIDS_FirmwareFlashMismatchMessage,
                                    Button = LDMessageBoxButton.OK,
                                    Image = LDMessageBoxImage.Warning
                                }, null);
                            }

                            // The handled view models that are also ILegacyCompliant are routed
                            // through SelectTheTab, which sets the tab control's selected index
                            // itself.
                            if (selection is ILegacyCompliant legacyTab)
                                SelectTheTab(legacyTab);
                        }
                    }
                }
            }
            catch (Exception _)
            {
            }
    }

    /// <summary>
    /// Finds the tab's position in MeterCollection and selects that index in the tab control. If no
    /// position is found, nothing changes.
    /// </summary>
    private void SelectTheTab(ILegacyCompliant tab)
    {
        // The lookup is by reference first. If the instance is not in the collection, the first
        // item with an equal header is used, so two tabs sharing a header resolve to the earlier
        // one.
        var index = MainWindowVM.MeterCollection.IndexOf(tab);
        if (index == -1)
            index = MainWindowVM.MeterCollection.ToList().FindIndex(m => m.Header == tab.Header);
        if (index != -1)
        {
            // Every tab except the setup manager resets the multi-select column before it is
            // selected.
            if (Strings.GIDS_SETUP_MANAGER != tab.Header)
            {
                var payload = new JObject { { "EventType", 3 } };
                WeakReferenceMessenger.Default.Send(new MessagePayload("ResetMultiSelectColumn", payload));
            }

            if (tab is MeterViewModel meterViewModel)
            {
                // Only meter tabs check their browser location before the index is set.
                meterViewModel.CheckBrowserLocation();
            }

            MainWindowTabs.SelectedIndex = index;
        }
    }

    private void ChromiumWebBrowser_Initialized(object sender, EventArgs e)
    {
		// Objects are injected by the data context's type. The first two checks are independent of
		// the chain after them, so one view model can receive several injected names.
		if (sender is LDChromiumWebBrowser browser && browser != null)
		{
			JavascriptBridgeBase? bridge = browser.Bridge;
			var dataContext = browser.DataContext;


			if (dataContext is TabViewModelBase vm)
                bridge.InjectObjectIntoJavascript("fileMgr", vm.FileMgr);

			if (dataContext is CalSirenMeterViewModel model)
			{
				// Each view model's Activator is activated before the view model is exposed to
				// JavaScript. For an M730 the model's activator is also activated when the model
				// implements ISpartanMeterModel.
				model.Activator.Activate();
				bridge.InjectObjectIntoJavascript("cal", model);
			}

			if (dataContext is M730MeterViewModel m730Vm)
			{
				m730Vm.Activator.Activate();
				(m730Vm.Model as ISpartanMeterModel)?.Activator.Activate();

				bridge.InjectObjectIntoJavascript("spartan", m730Vm);
			}
			else if (dataContext is SpartanFileViewModel sfVm)
			{
				// Each Spartan file page gets a new ThemeManager built from the persistence
				// manager found in the IoC container.
				bridge.InjectObjectIntoJavascript("themeManager",
					new ThemeManager(Ioc.Default.GetService<IPersistenceManager>()));
				// The rooms object is injected only when the record reports room-acoustics data,
				// so page scripts cannot assume "rooms" exists.
				if (sfVm.Record.IsRoomAcousticsAvailable())
					bridge.InjectObjectIntoJavascript("rooms",
						new RoomsFileData(sfVm.Record));

				bridge.InjectObjectIntoJavascript("file", sfVm);
			}
			else if (dataContext is CollectionTabViewModel colVm)
			{
				bridge.InjectObjectIntoJavascript("collVm", colVm);
			}
		}
    }

    private void Browser_Unloaded(object sender, RoutedEventArgs e)
    {
        // A browser is disposed only when its data context is no longer in MeterCollection. A
        // browser unloaded while its tab is still open is kept so it can be shown again.
        if ((sender is LDChromiumWebBrowser browser) && (browser != null) &&
            !MainWindowVM.MeterCollection.Contains(browser.DataContext as ILegacyCompliant))
        {
            // A Spartan file view model is disposed together with its browser, since its tab has
            // left the collection.
            if (browser.DataContext is SpartanFileViewModel ds)
                ds.Dispose();
            CleanUpBrowser(browser);
        }
    }

    /// <summary>
    /// Dev tools are closed and the Unloaded handler detached before Dispose, so this cleanup does
    /// not run a second time for the same browser.
    /// </summary>
    private void CleanUpBrowser(LDChromiumWebBrowser browser)
    {
        browser.CloseDevTools();
        browser.Unloaded -= Browser_Unloaded;
        browser.Dispose();
    }

    /// <summary>
    /// Every BaseViewModel in the collection is marked suspended, which stops StatusUpdateLoop's
    /// fast polls for all meters. Slow polls still run.
    /// </summary>
    private static void SuspendAllStatus()
    {
        foreach (var legacy in MainWindowVM.MeterCollection)
            if (legacy is BaseViewModel baseVm)
                baseVm.SuspendStatus = true;
    }

    /// <summary>
    /// Both grabber browsers of every meter are told to stop. Each call is skipped when that
    /// browser is missing or not ready for scripts.
    /// </summary>
    private static void SuspendScreengrabber()
    {
        foreach (var legacy in MainWindowVM.MeterCollection)
            if (legacy is MeterViewModel meterVm)
            {
                if (meterVm.vmScreengrabberWebView != null &&
                    meterVm.vmScreengrabberWebView.IsBrowserInitialized)
                    meterVm.vmScreengrabberWebView.ExecuteScriptAsync("stopTheGrabbing(100);");

                if (meterVm.HtmlBrowser != null && meterVm.HtmlBrowser.CanExecuteJavascriptInMainFrame)
                {
                    meterVm.HtmlBrowser.ExecuteScriptAsync("window.stopTheGrabbing && stopTheGrabbing();");
                }
            }
    }

    /// <summary>
    /// Each timer tick releases one pass of StatusUpdateLoop through the wait handle.
    /// </summary>
    private void OnTimedEvent(Object source, ElapsedEventArgs e)
    {
        s_statusWaitHandle.Set();
    }

    /// <summary>
    /// Runs until _closing is set and blocks on the wait handle between passes. _closing is checked
    /// again after waking, so a signal given during shutdown ends the loop instead of polling.
    /// </summary>
    private void StatusUpdateLoop()
    {
        while (!this._closing)
        {
            s_statusWaitHandle.WaitOne();
            if (this._closing) return;
            try
            {
                // The shared counter rises once per pass, and each meter's poll rate is derived
                // from it modulo that meter's divisor.
                _statusTimerCounter++;
                // A snapshot list is iterated, so tabs added or removed during a pass do not
                // disturb the loop.
                var meterCollection = MainWindowVM.MeterCollection.OfType<MeterViewModel>().ToList();
                foreach (var meterVM in meterCollection)
                {
                    var mod = 1;
                    if (this._closing) break;
                    if (!meterVM.IsClosing)
                    {
                        // A meter counts as active if its own tab is shown, or if the setup
                        // manager tab is shown with this meter selected.
                        var setTimer = meterVM.ActiveTab ||
                                       (SetupManager.ActiveTab && MainWindowVM.SelectedMeter == meterVM);
                        if (!setTimer)
                        {
                            // Inactive meters use LARGE_NUMBER_OF_RECORDS as the divisor, so they
                            // only match on multiples of it, and those multiples always take the
                            // slow branch.
                            mod = LARGE_NUMBER_OF_RECORDS;
                        }
                        else
                            switch (meterVM.ConnectionType)
                            {
                                // NaiSmart, Battery and GigB connections poll on every second
                                // tick. Any other connection type polls on every tick.
                                case ConnectionType.NaiSmart:
                                case ConnectionType.Battery:
                                    mod = 2;
                                    break;
                                case ConnectionType.GigB:
                                    mod = 2;
                                    break;
                                default:
                                    mod = 1;
                                    break;
                            }

                        // Example: an active NaiSmart meter has divisor 2. Counter values 1 and 3
                        // skip, and 2 and 4 run a fast poll, unless the counter is also a multiple
                        // of LARGE_NUMBER_OF_RECORDS, in which case a slow poll runs instead.
                        if (_statusTimerCounter % mod == 0)
                         {
                             if (_statusTimerCounter % LARGE_NUMBER_OF_RECORDS == 0)
                             {
                                 // Slow polls run whatever the meter's SuspendStatus or websocket
                                 // state.
                                 meterVM.PopulateStatus(StatusType.Slow, null);
                             }
                             else
                             {
                                 // Fast polls are only for an active, unsuspended meter without a
                                 // live websocket. If it had one before, a reconnect is attempted
                                 // before polling.
                                 if (!meterVM.HasConnectedWebSocket && !meterVM.SuspendStatus && setTimer)
                                 {
                                     if (meterVM.HadConnectedWebSocket)
                                     {
                                         meterVM.ConnectWebSocket();
                                     }

                                     meterVM.PopulateStatus(StatusType.Fast, null);
                                 }
                             }
                         }
                    }
                }
            }
            catch (Exception e1)
            {
                // A failure is logged and the loop keeps running, so one bad meter does not stop
                // polling for later passes.
                _logGeneral.Error(e1);
            }
        }
    }

    private void About_Click(object sender,
        RoutedEventArgs e)
    {
        new AboutDlg().ShowDialogSafe();
    }

    private void Exit_Click(object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    private void CloseActiveTab_Click(object sender,
        RoutedEventArgs e)
    {
        // A selected index of -1 means no tab is selected, so there is nothing to close.
        if (MainWindowTabs.SelectedIndex > -1)
        {
            var index = MainWindowTabs.SelectedIndex;
            // The cast uses "as", so CloseTab receives null when the selected item is not
            // ILegacyCompliant.
            var selectedTab = MainWindowTabs.Items[index] as ILegacyCompliant;
            _logGeneral.Write(LogLevel.Debug, "CloseActiveTab_Click() calling 'CloseTab()'");
            CloseTab(selectedTab, false);
        }
    }

    private void ShowTooltip_Event(object sender, ToolTipEventArgs e)
    {
        (sender as TabItemExt).ToolTip = "Test Tool Tip - Alex";
    }

    /// <summary>
    /// Every language item is cleared, then the one whose Tag equals lang is checked. If no Tag
    /// matches, the menu is left with nothing checked.
    /// </summary>
    private void UpdateLanguageMenus(string lang)
    {
        foreach (MenuItem item in menuLanguage.Items)
        {
            item.IsChecked = false;
            var itemLang = item.Tag as string;
            if (itemLang != null && itemLang == lang) item.IsChecked = true;
        }
    }

    /// <summary>
    /// Items without a string Tag are ignored.
    /// </summary>
    private void menuItemLanguage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item)
        {
            var lang = item.Tag as string;
            if (lang != null) CheckIfLangChanged(lang);
        }
    }

    private void CheckIfLangChanged(string lang)
    {
        // A stored culture that was never saved reads back as "pc", the same value that
        // SetLanguageSelection maps to the user's default culture.
        var oldLang = App.Options.Get("Options", "SelectedCulture", "pc");

        if (lang != oldLang)
        {
            // A new language takes effect only after a restart, so the user must confirm it first.
            var result = MsgBox.Show(Strings.GIDS_CHANGE_LANG_MSG, Strings.GIDS_ChangeLanguage, MessageBoxButton.YesNo, MessageBoxImage.None);
            if (MessageBoxResult.Yes == result)
            {
                // The choice is saved before the restart so the new process starts in the chosen
                // culture. The connection service is told the application is restarting before it
                // closes.
                SetLanguageSelection(lang);
                App.ConnectionService.G4Restarting();

                // Application.Restart starts a new process, and Shutdown then ends this one.
                System.Windows.Forms.Application.Restart();
                Application.Current.Shutdown();

            }
            else
            {
                // On "No" the check mark goes back to the saved language, undoing the click.
                UpdateLanguageMenus(oldLang);
            }
        }
        else
        {
            // Selecting the current language only refreshes the check marks.
            UpdateLanguageMenus(lang);
        }
    }

    private void SetLanguageSelection(string lang)
    {
        // "pc" selects App.UserDefaultCulture. Any other Tag is treated as a culture name, and the
        // CultureInfo constructor throws for a name it does not recognise, before anything is
        // saved.
        var ci = "pc" == lang ? App.UserDefaultCulture : new System.Globalization.CultureInfo(lang);
        SetDefaultCulture(ci);
        UpdateLanguageMenus(lang);
        App.Options.Set("Options", "SelectedCulture", lang);
    }
}
