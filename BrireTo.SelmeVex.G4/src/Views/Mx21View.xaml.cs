/*
 * Embeds an external viewer process window in this control, but only while the meter view model is
 * online over USB and its CSharpVisible flag is true. On activation, reactive subscriptions to
 * CSharpVisible and to IsOnline/IsUsbConnection create, show, hide or destroy a NativeWindowHost,
 * which takes turns with FillerText inside HostContainer. Before a host is built, the viewer
 * version is compared with the meter firmware version, and the user's answer is kept in
 * _mismatchHandled until the connection state changes. Host creation and teardown run on the
 * dispatcher thread, and an unexpected exit of the hosted process rebuilds the host up to a crash
 * limit. Separate handlers inject view models into Chromium browsers on load and dispose them on
 * unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using ReactiveUI;

namespace BrireTo.SelmeVex.G4.Views
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public partial class Mx21View : UserControl, IViewFor<Mx21MeterViewModel>
    {
        /// <summary>
        /// The live native host, or null while FillerText occupies HostContainer instead.
        /// </summary>
        NativeWindowHost? _host;
        /// <summary>
        /// Counts unexpected exits of the hosted process; nothing in this class resets it.
        /// </summary>
        int _crashCount = 0;
        /// <summary>
        /// Null means the version check has not run for the current connection state; true lets
        /// hosts be created; false (user declined) makes CreateNativeHost do nothing.
        /// </summary>
        bool? _mismatchHandled;

        public Mx21MeterViewModel? ViewModel
        {
            get => DataContext as Mx21MeterViewModel;
            set => DataContext = value;
        }

        object? IViewFor.ViewModel
        {
            get => DataContext;
            set => DataContext = value;
        }

        public Mx21View()
        {
            InitializeComponent();

            // ReactiveUI runs OnActivated each time the view activates and disposes the returned
            // subscriptions when it deactivates.
            this.WhenActivated(OnActivated);
        }

        IEnumerable<IDisposable> OnActivated()
        {
            // WhenAnyValue emits the current values on subscribe, so both handlers also run once
            // right away.
            List<IDisposable> activations =
            new()
            {
                ViewModel.WhenAnyValue(vm => vm.CSharpVisible).Subscribe(CSharpVisibleChanged),
                ViewModel.WhenAnyValue(vm => vm.IsOnline, vm => vm.IsUsbConnection).Subscribe(t=>
                {
                    OnIsOnlineChanged(t.Item1, t.Item2);
                })
            };
            return activations;
        }
        void OnIsOnlineChanged(bool isConnected, bool isUsbConnection)
        {
            // Clearing the stored answer makes the next host creation repeat the version check, so
            // a reconnect can prompt again.
            _mismatchHandled = null;
            // For example, online over USB with CSharpVisible false creates nothing;
            // CSharpVisibleChanged builds the host once the flag turns true.
            if (isConnected && isUsbConnection)
            {
                if (ViewModel.CSharpVisible)
                    CreateNativeHost(ViewModel.CSharpVisible);
            }
            else
            {
                FillerText.Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewNeedsUsbConnection;
                DestroyNativeHost();
            }
        }
        private void CSharpVisibleChanged(bool isVisible)
        {
            // A host is built only when none exists and it should be shown; otherwise the existing
            // host, if any, is shown or hidden (Hidden keeps its layout space).
            if (_host is null && isVisible)
                CreateNativeHost(isVisible);
            else
            {
                // The local copy keeps the queued lambda on the host that existed now, even if
                // _host is cleared before the lambda runs.
                var host = _host;
                host?.Dispatcher.BeginInvoke((Action)(() => host.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden));
                _host?.Show(isVisible);
            }
        }
        private void Browser_Unloaded(object sender, RoutedEventArgs e)
        {
            // The browser and its SpartanFileViewModel are disposed only when its data context is
            // no longer in MeterCollection, so an unload while the meter is still listed leaves
            // the browser alive.
            if (sender is not LDChromiumWebBrowser browser)
                return;
            if (!MainWindow.MainWindowVM.MeterCollection.Contains((browser.DataContext as ILegacyCompliant)!))
            {
                if (browser.DataContext is SpartanFileViewModel spartanFileViewModel)
                    spartanFileViewModel.Dispose();
                browser.CloseDevTools();
                browser.Dispose();
            }
        }
        private void spartanBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is LDChromiumWebBrowser browser)
            {
                // Tab view models are exposed to page script as "fileMgr", and meter view models
                // as "spartan" after the view model and its model are activated.
                var bridge = ((CefBridge)browser.Bridge);
                var dataContext = browser.DataContext;

                if (dataContext is TabViewModelBase spartanMeterViewModelBase)
                    bridge.InjectObjectIntoJavascript("fileMgr", spartanMeterViewModelBase.FileMgr);

                if (dataContext is IMx21MeterViewModel spartanMeterViewModel)
                {
                    spartanMeterViewModel.Activator.Activate();

                    if (spartanMeterViewModel.Model is ISpartanMeterModel model)
                        model.Activator.Activate();

                    bridge.InjectObjectIntoJavascript("spartan", spartanMeterViewModel);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag starts false, so loading builds no host until something sets it true and
            // CSharpVisibleChanged reacts.
            ViewModel.CSharpVisible = false;
            ViewModel.Activator.Activate();
        }
        /// <summary>
        /// If we already told user, we won't here.  This is expected on UC close/open on same model.
        /// </summary>
        bool InformUserIfMismatched(string viewerVersion, string firmwareVersion)
        {
            // Starts from the stored answer, or true when no check has run yet.
            bool continueLoading = _mismatchHandled ?? true;
            if (_mismatchHandled is null)
            {
                // Keeps the first "digits.digit" match, e.g. "2.4.1" and "2.4.9" both become "2.4"
                // and do not prompt, while "2.5.0" against "2.4.9" does; no match yields an empty
                // string.
                Regex rx = new("\\d+\\.\\d");
                viewerVersion = rx.Match(viewerVersion).Value;
                firmwareVersion = rx.Match(firmwareVersion).Value;

                if (viewerVersion != firmwareVersion)
                {
                    string text = String.Empty;
                    string fillerText = String.Empty;
                    // If the viewer is newer, the filler text asks for a firmware update to the
                    // viewer's version; otherwise the other update text is used.
                    if (viewerVersion.VersionGreaterOrEqualTo(firmwareVersion))
                    {
                        text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewerMismatchFwOlder;
                        fillerText = String.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewerMismatchUpdateFw, viewerVersion);
                    }
                    else
                    {
                        text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewerMismatchFwNewer;
                        fillerText = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewerMismatchUpdateG4;
                    }

                    // Yes continues loading; any other answer shows the update hint and blocks
                    // hosts until the connection state changes.
                    if (MsgBox.Show(text, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RemoteViewerMismatchTitle, MessageBoxButton.YesNo, dontShow: BrireTo.SDK.LDDialogServiceStd.DontShowList.Does_CouldntRetrieveHistory) == MessageBoxResult.Yes)
                        continueLoading = true;
                    else
                    {
                        FillerText.Text = fillerText;
                        continueLoading = false;
                    }
                    _mismatchHandled = continueLoading;
                }
                else
                    _mismatchHandled = continueLoading = true;
            }
            return continueLoading;
        }
        private void CreateNativeHost(bool isVisible)
        {
            // A call from another thread queues itself on the UI thread with the same argument.
            if (Dispatcher.CheckAccess())
            {
                // Conditions are re-checked here because a queued call can run after the state
                // changed.
                if (ViewModel.IsOnline && (_mismatchHandled ?? true) && ViewModel.IsUsbConnection)
                {
                    try
                    {
                        IStartProcess start = Ioc.Default.GetService<IStartProcess>();

                        if (start.CanLaunchPoseidonViewer)
                        {
                            string viewerVersion = start.GetPoseidonRemoteViewVersion();
                            if (InformUserIfMismatched(viewerVersion, ViewModel.FwVer))
                            {
                                // FillerText is removed first so the container holds either the
                                // filler or the host, never both; DestroyNativeHost puts it back.
                                HostContainer.Children.Remove(FillerText);
                                var jobManager = Ioc.Default.GetService<IJobManager>();
                                var logger = Ioc.Default.GetService<ILogProvider>();
                                _host = new NativeWindowHost(start, jobManager, logger);
                                _host.ProcessClosedUnexpectedly += _host_ProcessClosedUnexpectedly;
                                HostContainer.Children.Add(_host);
                                _host.Show(isVisible);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures in service lookup or host creation are only written to the
                        // console, leaving the filler text shown.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke((Action<bool>)CreateNativeHost, new object[] { isVisible });
            }
        }
        private void _host_ProcessClosedUnexpectedly(object? sender, EventArgs e)
        {
            ProcessClosedUnexpectedlyHandler();
        }
        private void ProcessClosedUnexpectedlyHandler()
        {
            if (Dispatcher.CheckAccess())
            {
                // For example, crashes one to four each destroy and rebuild the host; the fifth,
                // and any after it, shows the crash message and leaves the filler text instead.
                _crashCount++;

                DestroyNativeHost();

                if (_crashCount < 5)
                {
                    CreateNativeHost(ViewModel.CSharpVisible);
                }
                else
                {
                    MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ScreenGrabberCrashing);

                    FillerText.Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ScreenGrabberCrashing;
                }
            }
            else
            {
                Dispatcher.BeginInvoke((Action)ProcessClosedUnexpectedlyHandler, new object[] { });
            }
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            DestroyNativeHost();
        }
        private void DestroyNativeHost()
        {
            if (Dispatcher.CheckAccess())
            {
                if (_host is not null)
                {
                    // Teardown order: dispose, unhook the crash handler, swap the filler back in,
                    // then clear the field so CSharpVisibleChanged can build again.
                    _host.Dispose();
                    _host.ProcessClosedUnexpectedly -= _host_ProcessClosedUnexpectedly;
                    HostContainer.Children.Remove(_host);
                    HostContainer.Children.Add(FillerText);
                    _host = null;
                }
            }
            else
            {
                Dispatcher.BeginInvoke((Action)DestroyNativeHost);
            }
        }
    }
}
