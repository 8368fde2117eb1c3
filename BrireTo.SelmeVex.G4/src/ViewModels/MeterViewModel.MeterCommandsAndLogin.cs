/*
 * Connects the meter window's view model to its meter model and embedded web page, with login
 * steps, command calls, data-file selection and download progress. Calls from the page go to the
 * meter model, or to the 831C tab view model when that tab is active, and most page calls return a
 * JObject. Other windows learn of changes through WeakReferenceMessenger payloads. UpdateCookies
 * copies the browser's session cookie into the model's connection, then restarts status, the web
 * socket, clock sync and the file list.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Controls;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Windows;
using BrireTo.Tools;
using BrireTo.Tools.WinSpecific.Utilities;
using NodaTime;
using System.Diagnostics;
using BrireTo.SelmeVex.G4.Dialogs;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// ViewModel for the main Meter UI window.  This class is responsible for handling all the logic given events from the MeterControl UI.
    /// </summary>
    public partial class MeterViewModel : BaseViewModel,IAsyncInitialization, IHtmlViewLayout
    {


        public async Task ClickedRestoreHVM100(string code, string serial, Action<bool> callback)
        {
            // The callback gets false before the command is sent and true only once the await
            // finishes without an exception, so a caller can show a busy state in between.
            callback?.Invoke(false);
            await Model.SendCommandAsync($"/sdk?func=restoreoptions&code={code}&serial={serial}", "Success");
            callback?.Invoke(true);
        }


        public bool CheckIfAutoStoreEnabled()
        {
            var res = false;

            if (Model is IMeterProperties meterProp)
            {
                // A missing SystemPropsJson or TAG_AUTO_STORE token reads as 0, so auto-store
                // counts as enabled only when the setting is exactly 2.
                var setting = (int?)meterProp.SystemPropsJson?.SelectToken("TAG_AUTO_STORE",false) ?? 0;
                res = 2 == setting;
            }

            return res;
        }


        public bool CheckForUnsavedData()
        {
            // Auto-store being on is itself treated as unsaved data, so the model's IsDataUnsaved
            // flag is read only when auto-store is off.
            bool unsavedData = CheckIfAutoStoreEnabled();
            if (!unsavedData)
            {
                if (Model is IMeterModel model)
                {
                    unsavedData = model.IsDataUnsaved;
                }
            }

            return unsavedData;
        }
        

        private static long IpToInt(string ipOrHostName)
        {
            if (!IPAddress.TryParse(ipOrHostName, out var ip))
            {
                // A host name resolves through DNS and the first returned address is used; an
                // empty result throws rather than returning a value.
                var hostAddresses = Dns.GetHostAddresses(ipOrHostName);
                if (hostAddresses.Length != 0)
                {
                    ip = hostAddresses[0];
                }
                else
                {
                    throw new ArgumentException("ipOrHostName does not resolve to a usable endpoint.");
                }
            }

            var addressBytes = ip.GetAddressBytes();
            var hostOrder = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(addressBytes, 0));
            return (uint)hostOrder; //converting int to uint allows for proper if statement comparison refactoring
        }

        public string GetErrorFromJson(JObject json)
        {
            // The text is kept in sLastCommandError as well as returned; for Result "Fail" and
            // Message "Busy" it becomes "Fail.  Busy", and a missing token adds nothing to the
            // text.
            sLastCommandError = (string)json.SelectToken(@"Result", false);
            sLastCommandError += @".  " + (string)json.SelectToken(@"Message", false);
            return sLastCommandError;
        }

        public async Task<bool> MeterResetCommand()
        {
            var res = await Model?.ResetAsync();
            return res.Success;
        }

        public async Task MeterRunCommand()
        {
            await Model?.RunAsync();
        }

        public async Task MeterStopCommand()
        {
            await Model?.StopAsync();
        }

        public async Task MeterStoreCommand()
        {
            try
            {
                // A failed store is shown to the user in a message box with the exception text
                // instead of being passed on to the caller.
                await Model.StoreAsync();
            }
            catch (Exception ex)
            {
                MsgBox.Show(Resources.GIDS_ERROR_STORING_FILE_ON_METER + ex.Message, "Error Storing", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        

        public async Task<bool> MeterPauseCommand()
        {
            var res = await Model?.PauseAsync();
            return res.Success;
        }

        public InstrumentMode GetInstrumentMode()
        {
            return MeterInstrumentMode;
        }

        public void RefreshDataFileList()
        {
            // Only HVM meters refresh here. The pending flag, disabled data-manager buttons and
            // suspended status stay set until the listing work or UpdateCookies clears them.
            if (IsHVM)
            {
                RefreshFileListPending = true;
                EnableDataMgrButtons = false;
                try
                {
                    SuspendStatus = true;
                    // The listing runs on a background task that is not awaited, so the catch
                    // covers only starting the task and not errors inside GetDataFileListing.
                    Task.Factory.StartNew(() => GetDataFileListing());
                }
                catch(Exception ex)
                {
                    _logGeneral?.Error(ex);
                }
            }
        }

        public async Task<JObject> UpdateCookies()
        {
            // Reads the cookies CefSharp holds for BaseUrl, including HTTP-only ones, so the
            // session set by the page login can be reused by the model's own requests.
            var cookieList = await Cef.GetGlobalCookieManager()
                .VisitUrlCookiesAsync(BaseUrl, true);
            foreach (var cookie in cookieList)
            {
                if (cookie.Name == "sessionid")
                {
                    Model.Connection.SessionCookie = new BrireTo.SDK.LorvaDex.Core.LDCookie()
                    {
                        Name = cookie.Name,
                        Value = cookie.Value,
                        Expires = cookie.Expires ?? DateTime.Now.AddSeconds(900),
                        HttpOnly = cookie.HttpOnly
                    };
                    GetSecureSession();
                }
            }

            // These steps run whether or not a sessionid cookie was found.
            SuspendStatus = false;
            SetupWebSocket();
            await GetPcAndMeterClockDelta();
            RefreshDataFileList();

            if (Is831C && IsAudCalMode)
            {
                // Only an 831C in audio calibration mode asks listeners to start the automatic
                // sync.
                WeakReferenceMessenger.Default.Send(new MessagePayload("AudCalAutoSync", this));
            }

            return new JObject() { ["Result"] = "Success" };
        }


        private void SendKeyAndState(string key, string state, bool results)
        {
            // e.g. window.CopyStatus.postStart(key(string), state(stringified json))
            // e.g. window.CopyStatus.postResults(key(string), results(string))
            // if not results state should be stringified json
            string func = results ? "postResults" : "postStart";
            // For a start message the state JSON is passed as is; for results the text is passed
            // as a quoted JSON string.
            string data = results ? Newtonsoft.Json.JsonConvert.SerializeObject(state) : state;
            // The key is placed inside double quotes without escaping; for example key "k1" with
            // results "done" gives window.CopyStatus.postResults("k1","done");.
            string script = $"window.CopyStatus.{func}(\"{key}\",{data});";
            HtmlBrowser.ExecuteScriptAsync(script);
        }

        public JObject CrudUserToAll(JObject data)
        {
            var res = new JObject();

            // Only the 831C tab can apply user changes to several meters; other tabs get an empty
            // object back.
            if (MeterTabVM is M831CMeterViewModel vm)
            {
                var verbose = MeterTabVM?.ShowDebug ?? false;
                string cmd = (string)data["cmd"];
                // userInfo arrives as JSON text and is parsed here, and SendKeyAndState is handed
                // on so each meter's start and result can be posted back to the page.
                JObject newUser = JObject.Parse((string)data["userInfo"]);
                res = vm.DevPanelVM.CrudUserToSelectedMeters(SendKeyAndState, newUser, cmd);
            }
            return res;
        }


        public void UpdateUserInfoHere(JObject info)
        {
            UserInfo = info;

            // The selection-update message is sent on the UI thread after UserInfo has already
            // been stored.
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                WeakReferenceMessenger.Default.Send(new MessagePayload(@"SetupManagerUpdateMeterSelection"));
            });
        }

        public Task<JObject> UpdateUserInfo(JObject info)
        {
            UpdateUserInfoHere(info);
            // The info is stored locally first and then passed to the 831C tab.
            return (MeterTabVM as M831CMeterViewModel)?.UpdateUserInfo(info);
        }

        public async Task<JObject> GetJson(string value)
        {
            // The response is disposed after the JSON is read, and the result is null when there
            // is no response or its JSON is not an object; ConfigureAwait(false) lets the code
            // after the await run off the UI thread.
            using var resp = await MeterTabVM.Model.Connection.GetJsonAsync(value).ConfigureAwait(false);
            return resp?.Json as JObject;
        }


        public bool AutoDownload()
        {
            return MeterTabVM.AutoDownload.IsAutoDownloadOn(MeterTabVM.Container.AutoDownloadDefault);
        }

        public Task<JObject> ShowMultiColumn(int eventType)
        {
            // The meter type goes as its integer value, and the three wrappers below send event
            // types 1, 2 and 3.
            var msg = new JObject()
            {
                [nameof(MeterType)] = (int) MeterTabVM.Model.MeterType,
                ["EventType"] = eventType,
            };
            WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMultiSelectColumn", msg));
            return Task.FromResult(new JObject());
        }

        public Task<JObject> ShowMulti()
        {
          return ShowMultiColumn(1);
        }

        public Task<JObject> ShowMultiNoAcct()
        {
            return ShowMultiColumn(2);
        }

        public Task<JObject> ShowMultiSetting()
        {
            return ShowMultiColumn(3);
        }

        public Task<JObject> LoginAll(JObject info)
        {
            // The login is carried out by the tab's container for every meter of this tab's meter
            // type.
            return MeterTabVM?.Container?.LoginAll(info, MeterTabVM.Model.MeterType);
        }

        public Task<JObject> HideMulti()
        {
            var msg1 = new JObject()
            {
                ["EventType"] = 2 // HIDE, the value TabViewModelBase.HideMulti sends
            };
            WeakReferenceMessenger.Default.Send(new MessagePayload("ResetMultiSelectColumn", msg1));
            return Task.FromResult(new JObject());
        }

        public async Task<JObject> CloseAndWaitForReconnect()
        {
            if (MeterTabVM is M831CMeterViewModel m831)
            {
                // Waits half a second before watching for the security disconnect; the same result
                // text is returned for every tab type.
                await Task.Delay(500);
                await m831?.WaitForSecurityDisconnect();
            }

            return new JObject() { ["Result"] = @"Should Close and Wait for Reboot" };
        }

        public Task<JObject> CloseTabQuietlyIfAuthRequired()
        {
            // UserInfo is cleared even when the tab stays open.
            UserInfo = null;
            // Closing follows the tab's own closing message; a meter that needs no login keeps its tab.
            if (MeterTabVM?.IsAuthRequired == true)
            {
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Header));
            }
            return Task.FromResult(new JObject());
        }


        #region dev panel access
        public async Task<JObject> GetJsonMeterProperties()
        {
            // Properties are fetched only if needed, then both property sets are returned together
            // for the dev panel.
            await GetMeterProperties();
            return new JObject { ["SysProperties"] = Model.SystemPropsJson, ["MeasProperties"] = Model.MeasPropsJson };
        }
        #endregion


        #region login states

        public async Task<JObject> CancelLogin()
        {
            // The tab view models hold no login state of their own to cancel.
            var result = new JObject();
            // A signed-in user with a Perm value above 2 gets the C# controls shown.
            if (UserInfo is not null && (int)UserInfo["Perm"] > 2)
            {
                CSharpVisible = true;
            }

            // When the tab does not require login first, the browser is sent to the main meter
            // page on BaseUrl.
            if(!MeterTabVM.LoginFirst)
            {
                string target = "/SoundAdvisor/Maximus.html?g4=true&meter&831c";
                HtmlBrowserAddress = BaseUrl + target;
            }
            return result;
        }

        public Task<JObject> GoLogin()
        {
            ShowLoginOnly();
            return Task.FromResult(new JObject());
        }

        

        public Task<JObject> ShowHelpManager()
        {
            WeakReferenceMessenger.Default.Send(new MessagePayload(Messages.ShowHelpManager));
            return Task.FromResult(new JObject());
        }
        #endregion


        public async Task<JObject> LoginComplete(JObject loginCreds)
        {
            // The 831C tab keeps the signed-in user's credentials on its connection.
            var res = await ((MeterTabVM as M831CMeterViewModel)?.UpdateUserInfo(loginCreds) ?? Task.FromResult(new JObject()));

            // The calibration history log is updated after the user info, whatever the tab type.
            UpdateCalHistoryLog(Model);

            return res;
        }


        public async Task GetMeterProperties()
        {
            try
            {
                // Properties are reloaded when either property set is missing or the model's
                // refresh flag is non-zero; otherwise the cached JSON is kept.
                var redo = (Model.SystemPropsJson is null || Model.MeasPropsJson is null) ||
                           (int) Model.flagRefreshSettings != 0;

                if (redo)
                {
                    await Model?.GetAllProperties();
                }
            }
            catch (Exception ex)
            {
                _logGeneral?.Error(ex);
            }
        }

       
        #region data file features(download, delete, markdelete, markundelete, setatten,settuning

        public void SelectAllFiles()
        {
            // A null list makes the comparison false, so nothing is selected and no exception is
            // raised.
            for (int i = 0; i < MeasDataFileList?.Count; i++)
            {
                MeasDataFileList[i].IsSelected = true;
            }
        }

        public void DeselectAllFiles()
        {
            for (int i = 0; i < MeasDataFileList?.Count; i++)
            {
                MeasDataFileList[i].IsSelected = false;
            }
        }
        private string CalculateBitRateAndTimeRemaining(long startingTime, long bytesDownloaded, long totalBytesToDownload)
        {
            var result = "";
            var endTime = Stopwatch.GetTimestamp();
            // Stopwatch ticks are turned into seconds by dividing by Stopwatch.Frequency.
            var elapsedTime = (endTime - startingTime) * (1.0 / Stopwatch.Frequency);
            double fractionCompleteRaw = bytesDownloaded / (double)totalBytesToDownload * 100;
            double fractionComplete = fractionCompleteRaw > 100 ? 100 : fractionCompleteRaw;
            // This is bytes per second, divided by 1000 only for display; for example 5,000,000 of
            // 20,000,000 bytes in 10 s gives 500,000, 25% complete, 00:00:30 remaining and 500
            // kBps.
            int kBytesPerSecond = (int)(bytesDownloaded / elapsedTime);
            // While the rate is still zero the result stays empty, and an empty line is written to
            // the console.
            if (kBytesPerSecond > 0)
            {
                var timeSpan = TimeSpan.FromSeconds((totalBytesToDownload - bytesDownloaded) / (double)kBytesPerSecond);
                var timeLeft = timeSpan.ToString(@"hh\:mm\:ss");
                result = $"Overall: {fractionComplete:F0}% complete, Time Remaining: {timeLeft}  [{kBytesPerSecond / 1000} kBps]";
            }
            // send result to terminal
            ConsoleHelper.WriteLine(result);
            return result;
        }
        #endregion
    }
}
