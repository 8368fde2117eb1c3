/*
 * Releases the meter view model's resources on dispose and runs the 831C database export and copy
 * actions. Dispose marks the model as closing and detaches browser, subscription and WebSocket
 * handlers. It clears the status list on the UI thread and sends a close-down command to the
 * running process. The two database methods work only when MeterTabVM is an M831CMeterViewModel
 * and report their outcome through a "Result" field in the returned JObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using CefSharp;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels;

public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
{
    public static readonly bool HideCancelButton = true;
    public static readonly uint FileListPageSize = 500;
    public static readonly uint MinStableDeltaCount = 30;

    private static readonly Random s_randomNum = new();


    public override bool IsDisposed
    {
        get => _isDisposed;
        set => _isDisposed = value;
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // An early return still reaches the finally block, so base.Dispose runs on every call.
            if (_isDisposed) return;

            // Set before any handler is detached, so code still running during teardown can see
            // that the model is closing.
            IsClosing = true;

            if (disposing)
            {                
                // Handlers are detached before _htmlBrowser is set to null, so the browser can no
                // longer call back into this model.
                CalEvent -= CalResponseReceived;
                if (_htmlBrowser != null)
                {
                    _htmlBrowser.ConsoleMessage -= OnHtmlBrowserConsoleMessage;
                    _htmlBrowser.LoadingStateChanged -= OnHtmlBrowserLoadingStateChanged;
                    _htmlBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    _htmlBrowser = null;
                }
                if (MeterTabVM != null)
                {
                    _connectionChangedDisposible.Dispose();
                    _sessionCookieUpdatedDisposible.Dispose();
                    _userInfoChangeDisposable.Dispose();
                }

                // Handlers are removed before CloseAsync, so the socket's own close and error
                // events do not reach this model.
                if (HasConnectedWebSocket)
                {
                    Log.Debug("OnDispose(): Closing WebClient");
                    WebClient.OnClose -= Socket_OnClose;
                    WebClient.OnOpen -= Socket_OnOpen;
                    WebClient.OnError -= Socket_OnError;
                    WebClient.OnMessage -= Socket_OnMessage;
                    WebClient.CloseAsync();
                    Log.Debug("OnDispose(): WebClient.CloseAsync() - Done");

                }

                // The list is bound to the UI and is cleared on the UI thread.
                _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                {
                    MeterStatusList?.Clear();
                    MeterStatusList = null;
                });
            }

            // This step runs whether or not disposing is true; the port is marked available right
            // after the command is issued, without waiting for its reply.
            if (mHLDProcess != null)
            {
                using (Model?.SendCommandAsync("/sdk?func=closeDown&Speed=1", "Success"))
                {
                    App.MarkPortAsAvailable((ushort)Port);
                }
            }

            // Reached only if nothing above threw.
            IsDisposed = true;
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    #region Cal
    /// <summary>
    /// Any other tab type gives {"Result":"Failed"} without contacting a meter.
    /// </summary>
    public async Task<JObject> ExportToDatabase()
    {
        JObject results;
        if (MeterTabVM is M831CMeterViewModel vm)
        {
            var showDebug = MeterTabVM?.ShowDebug == true;
            results = await vm.DownloadSanitizedDatabase();
        }
        else
        {
            results = new() { ["Result"] = "Failed" };
        }

        return results;
    }
    /// <summary>
    /// Copies the database from the current 831C to a local temp file, then pushes that file to
    /// every selected meter tab along with the scheduling flag taken from sysProps.
    /// </summary>
    public async Task<JObject> CopySelectedMetersTo831C(JObject sysProps)
    {
        JObject results = new();
        if (MeterTabVM is M831CMeterViewModel vm)
        {
            var showDebug = MeterTabVM?.ShowDebug == true;

            // get a copy of the users DB from the 831C
            // Publish the users DB to all of the 831C in the selected devices list

            var localFile = GetPathProgData.ProgDataMisc("tempUsers.lddb");
            results = await vm.CopyDatabaseFromMeter(localFile);
            var schedulingEnable = (int) sysProps["TAG_SCHEDULING_ENABLE"]!;
            // Only an exact "Success" continues; any other value keeps the copy's other fields and
            // replaces only "Result".
            if ((string?) results["Result"] == "Success")
            {
                results = vm.DevPanelVM!.CopyDatabaseToSelectedMeters(SendKeyAndState, localFile, schedulingEnable, MeterTabVM!);  // copy for each selected meter tab
            }
            else
            {
                results["Result"] = "Failed - Unable to copy";
            }
        }
        else
        {
            results["Result"] = "Failed";
        }
        return results;
    }

    #endregion
}
