/*
 * Connects a meter tab and then keeps its status current. The constructor starts InitializeAsync
 * and stores the task in Initialization. InitializeAsync copies state from the shared
 * MeterViewModelBase, reads the meter's cached status JSON, shows firmware and interface warnings,
 * and can open a secure session before locking the meter's UI. It can end the connect early by
 * setting IsClosing and clearing ContinueConnect. On 831C meters a WebSocket is opened, and each
 * status delta it pushes is merged into _lastStatus and passed to UpdateStatus. Messenger
 * notifications and connection or cookie changes from the model come in through subscribed
 * handlers that refresh the browser, the endpoint or the session.
 */
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.LDWebSockets;
using IWebSocketLogger = BrireTo.SelmeVex.LDWebSockets.IWebSocketLogger;
using BrireTo.SelmeVex.LDWebSockets.Net;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Syncfusion.Windows.Tools.Controls;
using ICommand = System.Windows.Input.ICommand;
using WebSocketCookie = BrireTo.SelmeVex.LDWebSockets.Net.Cookie;
using System.Reactive;
using System.Reactive.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {

        #region methods

        #region Initialization, Setup, Connection Related

        /// <summary>
        /// Receives MessagePayload broadcasts from the WeakReferenceMessenger registration made in
        /// InitializeAsync. It is async void, so the clock-delta await cannot be awaited by the
        /// sender, and exceptions from it are not returned to the sender.
        /// </summary>
        private async void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            // The switch matches on the Notification string exactly. Unknown notifications fall to
            // default and are ignored.
            switch (notificationMessage.Notification)
            {
                case "CallDeleteFilesDialog":
                    // Passes an empty string to CheckFileDownloadSuccess.
                    CheckFileDownloadSuccess("");
                    break;

                case "GetPcMeterTimeDelta":
                    await GetPcAndMeterClockDelta();
                    break;

                case "AudCalSyncComplete":
                    // For this notification the Message field carries the meter serial number.
                    // RefreshAudCalView compares it with this tab's number, so only the matching
                    // tab reloads.
                    var serialNumber = notificationMessage.Message;
                    RefreshAudCalView(serialNumber);
                    break;

                default:
                    break;
            }
            return;
        }

        private void RefreshAudCalView(String serialNumber)
        {
            // Check that there is a tab for the meter and if so task will manage all UI related work
            if (serialNumber == SerialNumber)
            {
                // Until the browser control has been created there is nothing to reload, and the
                // notification is dropped.
                if (HtmlBrowser != null)
                {
                    // Browser calls must run on the control's dispatcher thread. Off that thread,
                    // the method calls itself again through Dispatcher.Invoke, which blocks until
                    // the UI thread has run it, so the second call takes the CheckAccess branch.
                    if (HtmlBrowser.Dispatcher.CheckAccess())
                    {
                        if (HtmlBrowser.IsBrowserInitialized)
                        {
                            // Passing true reloads while ignoring the browser cache, so the page
                            // fetches fresh calibration data.
                            HtmlBrowser.Reload(true);
                        }
                    }
                    else
                    {
                        // Invoke is synchronous, so a caller on a worker thread waits here until
                        // the reload has been issued.
                        HtmlBrowser.Dispatcher.Invoke(() => RefreshAudCalView(serialNumber)); 
                    }
                }                
            }
        }

        /// <summary>
        /// Construction finishes before the meter is contacted. Callers that need a ready view
        /// model must await Initialization, the task started here.
        /// </summary>
        public MeterViewModel(ILDConnection conn, ILogProvider logProvider, MeterViewModelBase mvm, bool loginFirst = false) : base(conn)
        {
            _logProvider = logProvider;
            // The general log is fetched once, so _logGeneral is set before InitializeAsync runs.
            _logGeneral = _logProvider.GetLog(LogType.GeneralLog);            
            _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
            // InitializeAsync runs synchronously up to its first await. The fields it sets before
            // awaiting CancelDownloads are therefore set when the constructor returns.
            Initialization = InitializeAsync(conn, mvm, loginFirst);
        }

        protected async Task InitializeAsync(ILDConnection conn, MeterViewModelBase mvm, bool loginFirst = false)
        {
            MeterTabVM = mvm;
            // Downloads still queued on the shared file manager are cancelled before this tab
            // takes it over, so an earlier tab's transfers do not run on.
            await mvm.FileMgr.CancelDownloads();
            MeterTabVM.LoginFirst=loginFirst;
            // A login is required only when the meter asks for authentication and the link is not
            // BLE. Later this flag skips the WebSocket setup and the calibration-history load.
            IsLoginReq = mvm.IsAuthRequired && mvm.Model.Connection.ConnectionType != ConnectionType.BLE;
            ShowDebug = mvm.ShowDebug;
            ClassAndKey = mvm.ClassAndKey;

            // Both subscriptions are kept as disposables. Connection changes and session-cookie
            // refreshes reach ConnectionChanged and SessionCookieUpdated for as long as they are
            // not disposed.
            _connectionChangedDisposible = MeterTabVM.Model.ConnectionChanged.Subscribe(ConnectionChanged);
            _sessionCookieUpdatedDisposible = MeterTabVM.Model.Connection.CookieUpdated.Subscribe(SessionCookieUpdated);
            CalEvent += CalResponseReceived;

            MeterInstrumentMode = InstrumentMode.Slm;
            SerialNumber = conn.SerialNumber;
            ModelNumber = TaldeFen.GetModelFromMeterType(conn.MeterType);
            DownloadCancelled = false;
            RefreshFileListPending = false;
            InPopulateStatus = false;
            FirstStatusUpdate = true;
            CommandCount = 0;
            CommandSum = 0;
            CommandAverage = 0;
            DeltaSum = 0;
            DeltaCount = 0;
            DeltaAverage = 0;

            // The operation state starts at Initializing and the status tiles at Slow, before any
            // status has been read.
            meterOperationState = StateButtons.Initializing;
            statusTileSize = StatusType.Slow;

            sLastCommandError = string.Empty;
            CommsLatency = 0;

            previousMeterMode = "UNKNOWN";
            previousFileCount = 0;
            previousPreamp = "";
            lockMode = LockMode.Unlocked;
            lostConnectionCounter = 0;
            IsAudCalMode = false;
            runFlags_dataValid = false;
            runFlags_dataStored = false;
            runFlags_dataWait = false;
            runFlags_dataReset = false;
            runFlags_postRun = false;
            // The icons use relative pack-style URIs. They are built once here and reused for each
            // file-type display.
            _tmpFileList = new List<string>();
            _sLMicon = new BitmapImage(new Uri("..\\Images\\SlmIcon.png", UriKind.RelativeOrAbsolute));
            _fftIcon = new BitmapImage(new Uri("..\\Images\\FftIcon.png", UriKind.RelativeOrAbsolute));
            _rt60Icon = new BitmapImage(new Uri("..\\Images\\RT60Icon.png", UriKind.RelativeOrAbsolute));
            _errIcon = new BitmapImage(new Uri("..\\Images\\ErrIcon.bmp", UriKind.RelativeOrAbsolute));
            _hvmIcon = new BitmapImage(new Uri("..\\Images\\HvmIcon.png", UriKind.RelativeOrAbsolute));
            _rawIcon = new BitmapImage(new Uri("..\\Images\\RawIcon.png", UriKind.RelativeOrAbsolute));

            TabType = Core.TabType.Meter;

            // The page address has the form /SoundAdvisor/Maximus.html?g4=true&meter&<model>. For
            // a login-first connect it is replaced by the login-only page with a fixed model
            // token.
            string htmlFilename = "/SoundAdvisor/Maximus.html?g4=true&" + "meter" + "&" + ModelNumber;

            if (loginFirst)
            {
                htmlFilename = "/Tools/ldUniverseLoginOnly.html?g4=true&" + "meter" + "&" + "831c";
            }

            // BaseUrl must already be set here. ConnectionChanged later rewrites the scheme, host
            // and port part of this address.
            HtmlBrowserAddress = BaseUrl + htmlFilename;


            ILogProvider logProvider = Ioc.Default.GetService<ILogProvider>();
            JsSettingsMount = new JsonMount(logProvider);


            // Registration is keyed on this instance. ProcessMessage receives every MessagePayload
            // sent on the default messenger while the registration lasts.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            CalSettings.EnableCalibrateButton = true;
            CalSettings.EnableCalCheckButton = false;
            
            ScreengrabberZoomButtonEnabled = true;
            NaggedOnConnect = false;
            Model = mvm.Model;

            IsLxT = Model.IsLxT;
            IsLxTse = Model.IsLxTse;
            Is831 = Model.Is831;
            Is831A = Model.Is831A;
            Is831C = Model.Is831C;
            IsHVM = Model.IsHvm;
            IsHVM200 = Model.IsHvm200;
            IsHVM100 = Model.IsHvm100;
            IsDosimeter = Model.IsSpartan;

            // Only 831-family meters are treated as producing several data file types.
            IsMultiFileType = Is831;

            _userInfoChangeDisposable = MeterTabVM.UserInfoChanged.Subscribe(UpdateUserInfoHere);

            // flags starts at None. The Upgrading check further down compares against it.
            CreationTimeFlags flags = CreationTimeFlags.None;
            // Initialize the MeasDataFileList here if it hasn't been initialized yet
            if (MeasDataFileList == null)
            {
                MeasDataFileList = new ObservableCollection<DataFileInfo>();
            }
            if (MeterStatusList == null)
            {
                MeterStatusList = new ObservableCollection<SlmStatusItem>();
            }

            // A fresh token source is made for each initialization, so cancellation from a
            // previous connect does not carry over.
            _cts = new CancellationTokenSource();

            {
                try
                {
                    ContinueConnect = true;
                    string errorMsg = string.Empty;                    
                    // Each null-conditional step gives null when the view model, model or status
                    // JSON is missing. A null status skips the whole block of firmware and
                    // interface checks below.
                    JObject status = (JObject)MeterTabVM?.Model?.StatusJson?["Status"];
                    if (IsClosing == false && (status != null))
                    {                             
                        // Firmware versions report the model under different key names. The first
                        // key present wins, and an empty string is used if none is present.
                        Model.ModelName = (string)(status["model"] ?? status["Model"] ?? status["sModel"] ?? String.Empty);

                        // clearFlag is true, so CheckUpgradeStatusFlags is asked to clear the
                        // upgrade-status flag after reading it. Any message is shown immediately.
                        await DisplayUpgradeStatus(status, postMsg: true, clearFlag: true); //clearFlag: true - remove the status first
                       

                        var fwv = await GetMeterFirmwareVersion(status);
                        var ver = GetMeterMajorMinorVersion(fwv);

                        string upgradeTitle = Resources.GIDS_UPGRADE_REQUIRED;
                        // Besides building the message, this call stores _hldVersion from the
                        // status. The resource-cache prep below reads _hldVersion, so the check
                        // must come first.
                        var upgradeMessage = await CheckIfFirmwareUpgradeRequired(ver, status).ConfigureAwait(false);

                        IsBusy = true;                        
                        var cache = Ioc.Default.GetService<IRemoteResourceCache>();
                        // The cache is prepared only when a remote version is known for this base
                        // URL. IsBusy surrounds the prep so the view shows progress during the
                        // download.
                        if (cache.TryGetRemoteVersion(Model.Connection.BaseUrl, out MeterType remoteMeterType, out string meterVersion))
                        {
                            await cache.PrepResourceCacheIfNeeded(Model.Connection.BaseUrl, remoteMeterType, _hldVersion);
                        }
                        IsBusy = false;

                        if (string.IsNullOrEmpty(upgradeMessage)) //if no issues with version check for upgradeStatus
                        {
                            // This applies only when no required-upgrade message was produced. An
                            // HVM100 at version 1.33 or lower gets a recommended-upgrade notice
                            // instead. That notice is shown and the connect continues.
                            if (IsHVM100 && ver <= 1.33f) // recommend firmare 1.34 for this bug fix
                            {
                                MsgBox.Show(Resources.GIDS_UPGRADE_RECOMMENDED, Resources.GIDS_UPGRADE_RECOMM_TITLE, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }

                        // Any message here, a required upgrade, shows a warning and then ends
                        // the connect by setting IsClosing and clearing ContinueConnect.
                        if (string.IsNullOrEmpty(upgradeMessage) == false)  // No connection allowed, requred upgrade
                        {
                            MsgBox.Show(upgradeMessage, upgradeTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                            IsClosing = true;
                            ContinueConnect = false;
                            return;
                        }


                        // Close 831/831A if interface is open
                        UInt32 flc = (UInt32?)status?["uiStatusFlags"] ?? 0;
                        // This tests the UI-setting bit of the status flags. A missing
                        // uiStatusFlags reads as 0, so no prompt is shown. Answering No closes the
                        // tab. Answering Yes records that the meter's own interface is open.
                        if ((flc & (UInt32)StatusFlags.UiSettingSemaphore) > 0)
                        {
                            string msg = string.Format(Resources.GIDS_LXTUIOPEN, Model.ModelName);
                            MessageBoxResult result = MsgBox.Show(msg, Resources.GIDS_WARNING, MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);
                            if (result == MessageBoxResult.No)
                            {
                                IsClosing = true;
                                ContinueConnect = false;
                                return;
                            }
                            Model.InterfaceOpen = true;
                        }
                        // A missing nMode casts to 0. AudCal mode is derived from the same value,
                        // so both stay consistent.
                        MeterInstrumentMode = (InstrumentMode)(int)(status?["nMode"] ?? 0);
                        IsAudCalMode = InstrumentMode.AudCal == MeterInstrumentMode;

                        ModelNumber = Model.ModelName;
                        Model.MeterType = TaldeFen.GetMeterTypeFromModel(Model.ModelName);
                        // The serial number, model type and preamp are taken from the live status,
                        // replacing the values set from the connection before the status was read.
                        SerialNumber = status["sSerialNumber"]?.ToString() ?? "";
                        Model.SerialNumber = SerialNumber;
                        Model.Preamp = status["sPreamp"]?.ToString() ?? "";
                    }
                    CalSettings.EnableEditCalSettingsButton = true;
                    bool success = false;
                    // A secure session is attempted only on a UI connection with a non-blank
                    // password. A blank password instead leads to the passReq check in the next
                    // branch.
                    if (ConnectionType.UI == Model.Connection.ConnectionType &&
                        !string.IsNullOrWhiteSpace(Password))
                    {
                        JObject joSecure = null;
                        try
                        {
                            // The password is URL-encoded so characters such as & or = do not
                            // break the query string.
                            var response = await Model
                                .SendCommandAsync("/sdk?func=startSecureSession&Startup&password=" +
                                                  System.Web.HttpUtility.UrlEncode(Password), "Success");
                            success = response.Success;
                            if (success)
                            {
                                joSecure = response.Json as JObject;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMsg = ex.Message;
                        }

                        // try starting a secure session again, sometimes there is a delay in turning a cookie to a session
                        if (!success)
                        {
                            // After a first failure there are up to two more tries, each 300 ms
                            // after the last, so at most three attempts in total. A thrown
                            // exception only records its message, and the loop goes on to the next
                            // try.
                            for (int i = 0; i < 2; i++)
                            {
                                try
                                {
                                    await Task.Delay(300);
                                    var response = await Model
                                        .SendCommandAsync("/sdk?func=startSecureSession&Startup&password=" +
                                                          System.Web.HttpUtility.UrlEncode(Password), "Success");
                                    success = response.Success;
                                    if (success)
                                    {
                                        joSecure = response.Json as JObject;
                                        break;
                                    }
                                    else if (CloseAndReturn(errorMsg))
                                    {
                                        IsClosing = true;
                                        ContinueConnect = false;
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    errorMsg = ex.Message;
                                }
                            }
                        }

                        if (!success)
                        {
                            // The result text picks a localized message: a missing or incorrect
                            // password has its own text, and any other value uses the generic
                            // failure text.
                            string msg = (string)joSecure?["Result"] ?? string.Empty;
                            switch (msg)
                            {
                                case "Missing Password":
                                    msg = Resources.GIDS_passwordRequired;
                                    break;
                                case "Incorrect Password":
                                    msg = Resources.GIDS_INCORRECT_PASSWORD_ERR;
                                    break;
                                default:
                                    msg = Resources.GIDS_failedSecureSession;
                                    break;
                            }
                            // The two leading newlines set this text apart as its own paragraph
                            // when it is added to a longer message. A failed secure session does
                            // not stop the connect here; the text is shown and the connect goes on.
                            errorMsg = Environment.NewLine + Environment.NewLine + msg;
                            MsgBox.Show(msg, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        // Runs whether or not the session started. It copies the connection's
                        // session cookie into the browser's cookie jar for the base URL, so pages
                        // the browser loads send the same cookie.
                        GetSecureSession();
                    }

                    else if (status != null && ConnectionType.UI == Model.Connection.ConnectionType && string.IsNullOrWhiteSpace(Password))
                    {  
                        // A missing "passReq" value casts to null and counts as not required. Only
                        // an explicit true records and shows the password-required text.
                        if ((bool?)status["passReq"] == true)
                        {
                            errorMsg = Environment.NewLine + Environment.NewLine + Resources.GIDS_passwordRequired;
                            MsgBox.Show(Resources.GIDS_passwordRequired, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }


                    // The WebSocket is started before the UI lock command. Once a login is
                    // required, it is left to be opened after login.
                    if (!IsLoginReq)
                    {
                        SetupWebSocket();
                    }

                    // Locks the meter's own interface with a lock=true command while this tab is
                    // connected. The response is not checked.
                    await Model.SendCommandAsync("/sdk?func=lockui&lock=true", "Success");

                    //Clear Progress
                    ProgressAllFiles = 0;
                    AllFilesProgressBarLabel = "";
                    OutputFilePath = "";

                    // flags is still None here, so this block runs. It loads calibration history
                    // only for non-HVM meters that need no login, then builds the fast status
                    // list.
                    if (flags != CreationTimeFlags.Upgrading)
                    {
                        if (!Model.IsHvm && !IsLoginReq)
                            UpdateCalHistoryLog(Model);

                        EnableDataMgrButtons = true;
                        MeterManagerState = Syncfusion.Windows.Shared.TileViewItemState.Normal;

                        
                        LoadStatusList(MeterStatusList, StatusType.Fast);
                        // The first fast status fill uses the connection's cached status on a
                        // worker thread. It is not awaited, so initialization completes without
                        // waiting for it.
                        _ = Task.Run(() =>
                            PopulateStatus(StatusType.Fast, Model.Connection.CachedStatusJsonObject));

                       
                    }
                }
                catch (JsonReaderException ex)
                {
                    // A JSON parse error and any other exception both end the connect the same
                    // way: IsClosing is set and ContinueConnect is cleared.
                    ex.ToFullExceptionString();
                    IsClosing = true;
                    ContinueConnect = false;
                    return;
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    IsClosing = true;
                    ContinueConnect = false;
                    return;
                }

            }
        }

        /// <summary>
        /// Only 831C meters use the WebSocket status stream, and only one socket is started at a
        /// time through HasConnectedWebSocket.
        /// </summary>
        private void SetupWebSocket()
        {
            if (Model.Is831C && !HasConnectedWebSocket)
            {
                try
                {
                    // The connect runs on a worker thread with a new trace-level logger, which
                    // replaces the shared Log, so the caller is not blocked on the socket
                    // handshake.
                    Task.Run(() =>
                    {
                        Log = new Logger(BrireTo.SelmeVex.LDWebSockets.LogLevel.Trace);
                        ConnectWebSocket(Log);
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// The check is synchronous; the Task wrapper only lets callers await it. It returns an
        /// empty string when no upgrade is required. It also sets _hldVersion and IsINT_ET from the
        /// status as side effects.
        /// </summary>
        private Task<string> CheckIfFirmwareUpgradeRequired(float ver, JObject status)
        {

            string message = string.Empty;
            string sModel = (string)(status?["sModel"] ?? status?["Model"] ?? string.Empty);
            // As with the model name, two key spellings are tried, and a missing version becomes
            // an empty string.
            _hldVersion = (string)(status?["sHldVersion"] ?? status?["HldVersion"] ?? string.Empty);
            IsINT_ET = (bool?)status?["INT_ET"];

            // Example: version 2.29 is below 2.2999 and gets the not-supported message. Version
            // 2.30 does not. The message applies to 831, LxT or an unnamed model.
            if (ver < 2.2999f)  // No support for upgrades at this time, forced upgrade
            {
                if (sModel.StartsWith("831") || sModel.StartsWith("LxT") || String.IsNullOrWhiteSpace(sModel))
                {
                    message = Resources.GIDS_FIRMWARE_NOT_SUPPORTED;
                }                
            }

            // For an 831C, a notifID of 255 replaces any earlier message with the recovery-mode
            // text. This makes the connect stop in InitializeAsync.
            if (sModel == "831C")
            {

                if (status?["notifID"] != null)
                {
                    if ((UInt32?)status?["notifID"] == 255)
                    {
                        message = Resources.GIDS_meterInRecoveryMode;
                    }
                }
            }            
            
            return Task.FromResult(message);
        }

        /// <summary>
        /// Runs when the model's connection changes. Status handling is suspended and the socket
        /// closed while the endpoint fields are rewritten. With a null new connection the socket is
        /// still closed, and SuspendStatus stays true.
        /// </summary>
        private void ConnectionChanged(ConnectionChangedInfo info)
        {
            SuspendStatus = true;
            DisconnectWebSocket();
            var conn = info.Current;
            if (conn != null)
            {
                Protocol = conn.Protocol;
                IpAddress = conn.Host;
                Port = conn.Port;
                BaseUrl = conn.BaseUrl;
                UpdateBrowserAddress(vmScreengrabberWebView);
                var u = Regex.Replace(HtmlBrowserAddress, @"https?://[^/]+", $"{Protocol}://{IpAddress}{(Port != SlmConstants.DefaultNonSecurePort ? ":" + Port : "")}");
                if (conn.ConnectionType == ConnectionType.BLE)
                {
                    // BLE links use plain HTTP, so every "https" in the rewritten address becomes
                    // "http".
                    u = u.Replace("https", "http");
                }
                HtmlBrowserAddress = u;
                _uploadCertifcateCommand?.NotifyCanExecuteChanged();
                // Status updates resume only after the address is rewritten and the
                // certificate-upload command has rechecked CanExecute.
                SuspendStatus = false;
            }
        }

        /// <summary>
        /// A null cookie makes cookie?.Expired null, which is not false, so nothing is sent. A
        /// keepalive is sent only for a present, unexpired cookie. The call is not awaited.
        /// </summary>
        private void SessionCookieUpdated(LDCookie cookie)
        {
            if (cookie?.Expired == false && Model != null)
            {
                Model.SendCommandAsync("/sdk?func=keepalive", "Success");  //keep session alive
            }
        }

        /// <summary>
        /// Returns true only when the version query succeeds and the version string sorts at or
        /// below "2.29". For example, "2.28" and "2.29" give true, and "2.3" sorts after "2.29" and
        /// gives false.
        /// </summary>
        private Task<bool> CheckIfIntEtUpgradeRequired()
        {

            bool mustUpgrade = false;
            // Get current firmware version for meter            
            LDError result = GetIntEtVersion(out string sVersion);
            if ((result == LDError.Success) && (sVersion.CompareTo("2.29") <= 0)) // We must check for higher firmware because meters in Japan will have this number
            {
                mustUpgrade = true;
            }

            return Task.FromResult(mustUpgrade);
        }

        /// <summary>
        /// Returns the message as well as showing it. Callers can pass postMsg false to get the
        /// text without a popup.
        /// </summary>
        private async Task<string> DisplayUpgradeStatus(JObject status, bool postMsg = true, bool clearFlag = false)
        {
            string message = await CheckUpgradeStatusFlags(status, clearFlag);            

            if (postMsg && !String.IsNullOrEmpty(message))
                MsgBox.Show(message, Resources.GIDS_INFO);

            return message;
        }
                        
        /// <summary>
        /// InitializeAsync calls this after any secure-session attempt. It copies the connection's
        /// current session cookie into BribeLio's cookie jar for the base URL.
        /// </summary>
        public void GetSecureSession()
        {            
            BribeLio.CookieJar.SetSessionCookie(Model.Connection.BaseUrl, Model.Connection.SessionCookie);
        }
        #endregion

        #region WebSocket Connection

        /// <summary>
        /// Creates a trace logger only if none exists yet, then reuses it for every reconnect.
        /// </summary>
        public void ConnectWebSocket()
        {
            if (Log == null) { Log = new Logger(BrireTo.SelmeVex.LDWebSockets.LogLevel.Trace); }
            ConnectWebSocket(Log);
        }
        

        /// <summary>
        /// Returns at once while the tab is closing, so no socket is opened for a tab that is going
        /// away.
        /// </summary>
        public void ConnectWebSocket(IWebSocketLogger log)
        {
            if (IsClosing) 
                return;

            log.Debug("ConnectWebSocket(): Opening WebClient");
            string url = $"{(SlmConstants.DefaultSecurePort == Port ? "wss" : "ws")}://{IpAddress}:{Port}/websock";


            // If there is an existing connection close it down and unhook event handlers
            if (WebClient != null)
            {
                // The old socket's handlers are removed before it is closed, so its close or late
                // messages do not reach this view model after the new socket replaces it.
                WebClient.OnOpen -= Socket_OnOpen;
                WebClient.OnMessage -= Socket_OnMessage;
                WebClient.OnError -= Socket_OnError;
                WebClient.OnClose -= Socket_OnClose;
                WebClient.Close();
            }
            // Handlers are attached before Connect, so the first message, which carries sockID, is
            // not missed.
            WebClient = new WebSocket(url, log);
            WebClient.OnOpen += Socket_OnOpen;
            WebClient.OnMessage += Socket_OnMessage;
            WebClient.OnError += Socket_OnError;
            WebClient.OnClose += Socket_OnClose;
            // The HTTP session cookie's fields are copied into a WebSocket cookie. The socket then
            // joins the same authenticated session as the HTTP commands.
            if (Model.Connection.SessionCookie != null)
            {
                var cookie = new WebSocketCookie();
                cookie.Name = Model.Connection.SessionCookie.Name;
                cookie.Value = Model.Connection.SessionCookie.Value;
                cookie.Expires = Model.Connection.SessionCookie.Expires;
                cookie.HttpOnly = Model.Connection.SessionCookie.HttpOnly;
                WebClient.SetCookie(cookie);
            }
            // Connect is called on the thread that runs this method. From SetupWebSocket that is a
            // worker thread.
            WebClient.Connect();
            log.Debug("ConnectWebSocket(): WebClient.Connect() - Done");
        }

        public void DisconnectWebSocket()
        {
            if (WebClient != null)
            {
                Log?.Debug("DisconnectWebSocket(): Closing WebClient");
                // OnClose stays attached here, so Socket_OnClose still runs when the close
                // completes and then detaches itself.
                WebClient.OnOpen -= Socket_OnOpen;
                WebClient.OnMessage -= Socket_OnMessage;
                WebClient.OnError -= Socket_OnError;
                WebClient.Close();
                Log?.Debug("DisconnectWebSocket(): WebClient.Close() - Done");
            }
        }

        //WebSocket event handlers
        private void Socket_OnOpen(object sender, EventArgs e)
        {
            Log.Debug("In Socket_OnOpen event handler");
        }

        /// <summary>
        /// The first message that carries sockID completes the handshake. Later messages are status
        /// deltas, applied only while this tab is active.
        /// </summary>
        private void Socket_OnMessage(object sender, MessageEventArgs e)
        {
            try
            {
                // We are only expecting text messages from the server nothing else should ever come in
                if (e.IsText)
                {
                    // A non-JSON payload throws JsonReaderException, which is caught below. The
                    // message is then dropped and the socket stays open.
                    JObject status = JObject.Parse(e.Data);
                    int? id = (int?)status["sockID"];
                    if (id != null)
                    {
                        SockId = id.Value;
                        // After the socket id arrives, the meter is asked to stream status: every
                        // 2000 ms on a UI connection and every 1000 ms otherwise.
                        WebClient.Send($"{{\"command\": \"statuson\", \"rate\":{(ConnectionType == ConnectionType.UI ? 2000 : 1000)}}}");
                    }
                    else if (ActiveTab && status != null)
                    {
                        // A delta is merged only when both it and the last full status have a
                        // Status object. Otherwise it is ignored.
                        JObject infoNew = (JObject)status["Status"];

                        JObject info = (JObject)_lastStatus["Status"];
                        if ((infoNew != null) && (info != null))
                        {
                            // A status delta arriving through the socket resets the
                            // lost-connection counter to zero.
                            lostConnectionCounter = 0;
                            // Each key in the delta overwrites the same key in the last status.
                            // Keys absent from the delta keep their old values. Example: last
                            // {a:1,b:2} plus delta {b:3} gives {a:1,b:3}.
                            foreach (var prop in infoNew)
                            {
                                info[prop.Key] = prop.Value;
                            }

                            _lastStatus["Status"] = info; // put it back in case the other one doesn't have a Status key.
                            // UpdateStatus receives the full merged status, not the delta, so
                            // every tile sees a complete set of values.
                            UpdateStatus(StatusType.Fast, _lastStatus);
                        }
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                ex.ToFullExceptionString();
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }


        /// <summary>
        /// Errors are only logged; the socket is neither reopened nor closed here.
        /// </summary>
        private void Socket_OnError(object sender, LDWebSockets.ErrorEventArgs e)
        {
            Log.Debug("In Socket_OnError event handler");
        }

        private void Socket_OnClose(object sender, LDWebSockets.CloseEventArgs e)
        {
            Log.Debug("In Socket_OnClose event handler");
            // The handler detaches itself from WebClient, so a socket's close is handled once.
            // ConnectWebSocket attaches it again for each new socket.
            WebClient.OnClose -= (Socket_OnClose);
        }

        /// <summary>
        /// The event is raised only when a subscriber exists. With no subscriber the file request
        /// is dropped.
        /// </summary>
        protected virtual void OnTranslateAndLoadFile(DisplayFileEventArgs e)
        {
            TranslateAndLoadFile?.Invoke(this, e);
        }

        /// <summary>
        /// Has the main window translate the file, export it as asked and show it. The event
        /// arguments carry no overwrite or GPS choice, so those two are not passed on.
        /// </summary>
        public void OnTranslateAndProcessFile(string fileName, bool exportXlsx, bool forceSoundFiles, bool overwrite,
            bool skipGps = false, bool exportJson = false, bool exportCsv = false) =>
            OnTranslateAndLoadFile(new DisplayFileEventArgs
            {
                FileToTranslate = fileName, ExportToXlsx = exportXlsx, ExportToJson = exportJson, ExportToCsv = exportCsv,
                ExportSoundRecs = forceSoundFiles, DisplayXlsxFile = true
            });
        


        #endregion

        // called from RespondentSettings to trigger new reporting location for browser
        public void CheckBrowserLocation()
        {
            // The script runs only once the browser's main frame can execute JavaScript. Before
            // that the call does nothing.
            if (HtmlBrowser != null && HtmlBrowser.CanExecuteJavascriptInMainFrame)
            {
                HtmlBrowser.ExecuteScriptAsync("checkLocation();");
            }
        }

        /// <summary>
        /// Paging controls show when the last file count exceeds one page, or when the view is past
        /// page 1. Example: page size 20 and 25 files gives true. Page size 20, 10 files and page 1
        /// gives false.
        /// </summary>
        public bool ShowPagination => previousFileCount > FileListPageSize || CurrentPageNum > 1;

        #endregion


        /// <summary>
        /// Takes the same steps as DisplayUpgradeStatus but is public, so code outside this class
        /// can check and show the upgrade status for a given status object.
        /// </summary>
        async public Task<string> InformUserOfUpgradeStatus(JObject jStatus, bool postMsg = true, bool clearFlag = false)
        {
            string message = await CheckUpgradeStatusFlags(jStatus, clearFlag);

            if (postMsg && !String.IsNullOrEmpty(message))
                MsgBox.Show(message, Resources.GIDS_INFO);

            return message;
        }
    }
}
