using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using NodaTime;
using NodaTime.TimeZones;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        /// <summary>
        /// sets meter time zone, checking if meter is running and confirming user wants to stop.
        /// Sets MeterTimeZoneChanged property
        /// </summary>
        /// <param name="winZoneId"></param>
        /// <returns></returns>
        public async Task SetMeterTimeZone(string winZoneId)
        {
            bool cancelTimeZone = false;

            MeterTimeZoneChanged = false;

            // Nothing is sent when the requested zone equals the current one, and only Is831C
            // meters take this path; MeterTimeZoneChanged stays false in both cases.
            if (!IsClosing && Is831C && MeterWinZoneId != winZoneId)
            {
                // A zone change is only sent to a stopped meter. If the user declines to stop,
                // cancelTimeZone stays true and nothing is sent.
                if (StateButtons.Stop != meterOperationState)
                {
                    cancelTimeZone = true;
                    if (MsgBox.Show(Resources.GIDS_STOP_TO_SET_TIME, Resources.GIDS_STOP,
                            MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        await MeterStopCommand();
                        cancelTimeZone = false;
                    }
                }

                if (!cancelTimeZone)
                {
                    var ianaZoneId = WindowsToIanaZoneId(winZoneId);
                    var cmd = "/sdk?func=setProperties";
                    // The zone id is inserted into the JSON body unescaped, so it must be a plain
                    // IANA id without quotes or backslashes. WindowsToIanaZoneId returns null for
                    // an unmapped Windows id, which gives an empty string here.
                    var postData = $"{{ \"SysProperties\": {{ \"TAG_TIME_ZONE\":  \"{ianaZoneId}\"  }} }}";
                    long cmdStart = Stopwatch.GetTimestamp();

                    var response = (bool)(await Model.SendCommandAsync(cmd, "Success", Encoding.UTF8.GetBytes(postData))).Success;
                    long cmdEnd = Stopwatch.GetTimestamp();

                    // Stopwatch.GetTimestamp is monotonic, so the difference is normally positive;
                    // zero-length samples are skipped so the running average is not pulled down.
                    // CommandAverage is in Stopwatch ticks, not milliseconds, e.g. ticks of 1000
                    // and 3000 give an average of 2000.
                    if (cmdEnd - cmdStart > 0)
                        lock (_timeLock)
                        {
                            CommandCount++;
                            CommandSum += (ulong)(cmdEnd - cmdStart);
                            CommandAverage = (ulong)(CommandSum / CommandCount);
                        }

                    // The zone is only written by the setProperties call; this latch commits it on
                    // the meter. Its result alone decides MeterTimeZoneChanged, so a failed
                    // setProperties followed by a successful latch still reports success.
                    cmd = "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true";

                    cmdStart = Stopwatch.GetTimestamp();
                    response = (bool)(await Model.SendCommandAsync(cmd, "Success")).Success;
                    cmdEnd = Stopwatch.GetTimestamp();

                    if (cmdEnd - cmdStart > 0)
                        lock (_timeLock)
                        {
                            CommandCount++;
                            CommandSum += (ulong)(cmdEnd - cmdStart);
                            CommandAverage = (ulong)(CommandSum / CommandCount);
                        }

                    MeterTimeZoneChanged = response;

                    if (MeterTimeZoneChanged)
                    {
                        ResetDelta();
                        // The cache is updated only after the meter accepted the change, so later
                        // reads through GetMeterZoneInfo see the new IANA id without a fresh
                        // property fetch.
                        Model.SystemPropsJson["TAG_TIME_ZONE"] = WindowsToIanaZoneId(winZoneId);
                    }

                    if (!response)
                    {
                        var errorMsg = "Error setting TimeZone on the meter.";
                        _logGeneral.Write(LogLevel.Error, errorMsg, LogOutputType.LogFile);
                    }
                }
            }
        }

        /// <summary>
        /// Same stop-before-change rule as SetMeterTime zone handling: the time is only sent once
        /// the meter is stopped, either already or after the user agrees to stop it.
        /// </summary>
        public async Task SetMeterTime(DateTime? dateTime)
        {
            bool cancelTime = false;

            if (!this.IsClosing)
            {
                if (StateButtons.Stop != this.meterOperationState)
                {
                    cancelTime = true;
                    if (MsgBox.Show(Resources.GIDS_STOP_TO_SET_TIME, Resources.GIDS_STOP, 
                            MessageBoxButton.YesNo, MessageBoxImage.Question)
                                == MessageBoxResult.Yes)
                    {
                        await this.MeterStopCommand();
                        cancelTime = false;
                    }
                }
                if (!cancelTime)
                {
                    await SendDateTimeToMeter(dateTime);
                }
            }
        }


        /// <summary>
        /// Sets the mode of the meter
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public async Task<bool> SetMeterMode(InstrumentMode mode)
        {
            bool result = false;

            // A mode change is refused while a run is pending. Otherwise ClickedReset must succeed
            // before the mode property is written.
            if (this.meterOperationState == StateButtons.RunPending)
            {
                MsgBox.Show(Resources.GIDS_CANT_CHANGE_MODE_WHILE_RUN_PENDING,
                    Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (await ClickedReset())
            {
                var cmd = $"/sdk?func=setProperty&tagid={(uint)SDK.LDCommonStd.Legacy.TagIds.TAG_MODE}&value={(int)mode}&type=int";

                var response = await Model.SendCommandAsync(cmd, "Success");
                if (response.Success)
                {
                    result = true;
                    // Mode changes are latched with data=2, whereas the time zone and cloud
                    // settings use data=1.
                    cmd = "/sdk?func=LATCHSETTINGS&data=2&marksettingschanged=true";

                    response = await Model.SendCommandAsync(cmd, "Success");
                    // If the latch fails after the mode was written, a reset is tried so the meter
                    // is not left with a half-applied mode. The warning is only shown when that
                    // reset also fails, and the method returns false either way.
                    if (!response.Success)
                    {
                        result = false;

                        if (!await MeterResetCommand())
                        {
                            MsgBox.Show(Resources.GIDS_MODE_CHANGE_NOT_FINALIZED,
                                Resources.GIDS_MESSAGE,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    MsgBox.Show(Resources.GIDS_MODE_CHANGE_CMD_FAILED,
                        Resources.GIDS_MESSAGE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Only a fully latched mode change notifies config-manager listeners. The short delay
            // gives those listeners time to react before the caller continues.
            if (result)
            {//Dirty trigger
                WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateConfigManagerFiles", this));

                await Task.Delay(200);
            }

            return result;
        }

        private void ActivateCancelButton()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = true;
        }

        private void ActivateYesNoButtons()
        {
            CalibrateShowYesButton = true;
            CalibrateShowNoButton = true;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = false;
        }

        private void ActivateOkayButton()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = true;
            CalibrateShowCancelButton = false;
        }

        private void ActivateOkayCancelButtons()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = true;
            CalibrateShowCancelButton = true;
        }

        private void HideCalButtons()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = false;
        }

        public override void ActiveTabChanged()
        {
            Model.GetAllProperties();
        }

        /// <summary>
        /// The Noda conversion result is discarded; only systemDefault is used, as the fallback id
        /// when the meter reports no zone or an empty one. tmz keeps its incoming value when
        /// SystemPropsJson is null. The hour and minute corrections default to 0 when their tags
        /// are absent.
        /// </summary>
        private void GetMeterZoneInfo(ref string tmz, ref int tmzHrs, ref int tmzMin)
        {
            var localDateTime = NodaTime.LocalDateTime.FromDateTime(DateTime.Now);
            var systemDefault = NodaTime.DateTimeZoneProviders.Tzdb.GetSystemDefault();
            localDateTime.InZoneLeniently(systemDefault);

            if (Model.SystemPropsJson != null)
            {
                tmz = Model.SystemPropsJson["TAG_TIME_ZONE"] !=  null
                    ? Model.SystemPropsJson["TAG_TIME_ZONE"].ToString()
                    : "";
                tmzHrs = Model.SystemPropsJson["TAG_TIMEZONECORRECTION_HRS"] != null
                    ? (int)Model.SystemPropsJson["TAG_TIMEZONECORRECTION_HRS"]
                    : 0;
                tmzMin = Model.SystemPropsJson["TAG_TIMEZONECORRECTION_MIN"] != null
                    ? (int)Model.SystemPropsJson["TAG_TIMEZONECORRECTION_MIN"]
                    : 0;
            }

            if (string.IsNullOrWhiteSpace(tmz))
            {
                tmz = systemDefault.Id;
            }
        }

        public string IanaToWindowsZoneId(string ianaZoneId)
        {
            string windowsZoneId = null;
            // UTC aliases are matched ordinally, so case variants such as "etc/utc" fall through
            // to the general mapping.
            if (new[] { "Etc/UTC", "Etc/UCT", "Etc/GMT", "UTC" }.Contains(ianaZoneId, StringComparer.Ordinal))
            {
                windowsZoneId = "UTC";
            }

            if (string.IsNullOrEmpty(windowsZoneId))
            {
                // The pre-generated mapping might not contain the one we need
                // (if another version of the underlying database was used to build it, for instance)
                // so we create one on the fly if necessary.
                var source = TzdbDateTimeZoneSource.Default;
                IEnumerable<string> possibleZones = source.CanonicalIdMap
                    .Where(x => x.Value == ianaZoneId).Select(x => x.Key);
                // Append the input, as it might already be a Windows zone, but we
                // don't want to take it as the first result if it's not...
                possibleZones = source.CanonicalIdMap.ContainsKey(ianaZoneId)
                        ? possibleZones.Concat(new[] {source.CanonicalIdMap[ianaZoneId], ianaZoneId})
                        : possibleZones;
                // Only territory "001", the primary mapping for each Windows zone, is considered,
                // and only its first TZDB id is compared. The result is null when no primary entry
                // matches.
                var mapZone = source.WindowsMapping.MapZones.FirstOrDefault(
                    mapZone => mapZone.TerritoryId == "001" && possibleZones.Contains(mapZone.TzdbIds[0]));
                windowsZoneId = mapZone?.WindowsId;
            }

            return windowsZoneId;
        }

        public string WindowsToIanaZoneId(string windowsZoneId)
        {
            string ianaZoneId = null;

            // Ordinal comparison: only the exact string "UTC" takes this shortcut. A null
            // windowsZoneId throws here rather than returning null.
            if (windowsZoneId.Equals("UTC", StringComparison.Ordinal))
            {
                ianaZoneId = "Etc/UTC";
            }

            if (string.IsNullOrEmpty(ianaZoneId))
            {
                var source = TzdbDateTimeZoneSource.Default;
                var tzdbId = default(string);
                source.WindowsMapping.PrimaryMapping.TryGetValue(windowsZoneId, out tzdbId);
                // PrimaryMapping ids are canonicalised first, then optionally replaced by the
                // WindowsToAltIanaMap entry, so the meter receives the alternate id when one is
                // defined.
                ianaZoneId = tzdbId != null ? source.CanonicalIdMap[tzdbId] : null;
                if (ianaZoneId != null)
                {
                    var alternateId = string.Empty;
                    ianaZoneId = WindowsToAltIanaMap.TryGetValue(ianaZoneId, out alternateId)
                        ? alternateId
                        : ianaZoneId;
                }
            }

           return ianaZoneId;
        }

        /// <summary>
        /// A literal address is returned as parsed. For a host name, only the first IPv4 address is
        /// returned. Any lookup failure, or a name with only IPv6 addresses, yields null.
        /// </summary>
        public static IPAddress DoDNSLookup(string ipAddress)
        {
            IPAddress remoteIP = null;
            try
            {
                if (!IPAddress.TryParse(ipAddress, out remoteIP))
                {
                    var hostEntry = Dns.GetHostEntry(ipAddress);
                    if (hostEntry.AddressList.Length > 0)
                    {
                        foreach (var host in hostEntry.AddressList)
                        {
                            if (host.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                remoteIP = host;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return remoteIP;
        }

        public void InterposeEncryption(string message, Action<string> callback)
        {
            JObject res;
            byte[] data = null;
            string postdata = "";
            string response = "";
            var logger = Ioc.Default.GetService<ILogProvider>();
            Connection ConnConfigure = new Connection();
            ConnConfigure.Host = SlmConstants.IPv4Localhost;
            ConnConfigure.Port = MainWindowViewModel.SetupManager.Port;
            ConnConfigure.BaseUrl = string.Format("{0}://{1}:{2}", 
                MainWindowViewModel.SetupManager.Port == SlmConstants.DefaultSecurePort ? "https" : "http", 
                SlmConstants.IPv4Localhost, 
                MainWindowViewModel.SetupManager.Port);
            ConnConfigure.ConnectionType = ConnectionType.Http;
            NewMeterModel pcMeterModel = new NewMeterModel(ConnConfigure, logger);

            // The message is expected as "...(first:second)". The text between '(' and the first
            // ':' after it becomes postdata, such as the SSID or tag name, and the text between
            // the first ':' and the next ')' becomes response, the password or JSON. For
            // "AddWifi(Home:pw1)" this gives postdata "Home" and response "pw1". A value
            // containing ':' or ')' is cut at that character.
            if (message.IndexOf('(') >= 0 )
            {
                postdata = message.Substring(message.IndexOf('(') + 1);
                if (postdata.IndexOf(':') >= 0)
                {
                    postdata = postdata.Substring(0, postdata.IndexOf(':'));
                }
            }
            if (message.IndexOf(':') >= 0)
            {
                response = message.Substring(message.IndexOf(':') + 1);
                if (response.IndexOf(')') >= 0)
                {
                    response = response.Substring(0, response.IndexOf(')'));
                }
            }

            if (message.Contains("AddWifi"))
            {
                // Only Is831C meters get the WiFi password encoded through the local service, and
                // an empty password is sent as is. SSID and password are concatenated into JSON
                // unescaped, so a quote in either breaks the body.
                if (Is831C && response != "")
                    response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                var json = "{" + "\"ssid\":\"" + postdata + "\", \"password\":\"" + response + "\"" + "}";
                data = Encoding.ASCII.GetBytes(json);
                if (Model.GetJSON("/sdk?func=AddWifi", data, "Success", out res))
                {
                    if (callback != null)
                        callback("setupNets();");
                }
                else
                {
                    if (callback != null)
                        callback("alert(\"Error adding WiFi.\");");
                }
            }
            else
            {
                if (message.Contains("SendProperty"))
                {
                    // Property sends run in the background with no callback, so the page is never
                    // told whether the password was stored.
                    _ = Task.Run(() =>
                    {
                        if (message.Contains("TAG_SFTP_PASSWORD"))
                        {
                            response = RClone.EncryptPassword(response);
                            data = Encoding.ASCII.GetBytes(response);
                            // The SFTP password uses the RClone encryption with type 0x6, while
                            // the SMTP password below is base64-encoded by the local service with
                            // type 0xC. Each tag must keep its own pairing.
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_SFTP_PASSWORD}&type={(uint)0x6}", data, "Success", out res);

                        }
                        else if (message.Contains("TAG_SMTP_PASSWORD"))
                        {
                            response = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                            data = Encoding.ASCII.GetBytes(response);
                            Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_SMTP_PASSWORD}&type={(uint)0xC}", data, "Success", out res);

                        }
                    });
                }
                else if (message.Contains("SendTestEmail"))
                {
                    JObject json = null;
                    try
                    {
                        // The test e-mail body must be a JSON object. If parsing fails, nothing is
                        // sent and no callback is made. Unlike AddWifi, callback is not
                        // null-checked on this path.
                        json = JObject.Parse(response);
                        response = (string)json["password"];
                    }
                    catch
                    {
                        json = null;
                    }

                    if (json != null)
                    {
                        if (!string.IsNullOrEmpty(response))
                        {
                            json["password"] = pcMeterModel.GetBase64String("/sdk?func=encode&b64=true", response);
                        }

                        response = json.ToString(Newtonsoft.Json.Formatting.None);
                        data = Encoding.ASCII.GetBytes(response);
                        if (Model.GetJSON("/sdk?func=sendtestemail", data, "Success", out res))
                        {
                            callback("testEmailStatus()");
                        }
                        else
                        {
                            callback("sendTestEmailFail()");
                        }
                    }
                }
            }
        }

        public Task DoCloudStorageConfigure(string message, Action<string> msgBoxCB)
        {
            // The message must be a JSON object. A missing "type" maps to value 0. An unknown type
            // leaves json null, so the authorization-failure text is shown.
            return Task.Run(async () =>
            {
                var args = JObject.Parse(message);
                var type = (CloudStorage)((int?)args["type"] ?? 0);

                var json = (string)null;
                var authMessage = Resources.GIDS_METER_AUTHORIZATION_FAILURE;

                switch (type)
                {
                    case CloudStorage.SFTP:
                        var password = (string)args["password"];
                        // The SFTP password is only encrypted when flagged as new; otherwise it is
                        // assumed to be already encrypted and is passed through. The port defaults
                        // to "22".
                        if ((bool?)args["newpassword"] ?? false)
                        { 
                            password = RClone.EncryptPassword(password); 
                        }

                        json = RClone.ConfigureSFTP((string)args["host"], (string)args["user"], password, (string)args["port"] ?? "22");
                        break;

                    case CloudStorage.DROPBOX:
                        json = await RClone.AuthorizeDropbox();
                        break;

                    case CloudStorage.GDRIVE:
                        json = RClone.ConfigureGoogleDrive();
                        break;
                }

                if (!string.IsNullOrEmpty(json))
                {
                    var data = Encoding.ASCII.GetBytes(json);
                    // The three calls run in order and stop at the first failure: set the storage
                    // type, latch it, then write the storage settings. A failure partway can leave
                    // the type changed without matching settings.
                    if (Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_CLOUD_STORAGE_TYPE}&type={(uint)TagTypes.TypeInt32}&value={(uint)type}", "Success", out args) &&
                        Model.GetJSON("/sdk?func=latchsettings&data=1&marksettingschanged=false", "Success", out args) &&
                        Model.GetJSON($"/sdk?func=setproperty&tagid={(uint)TagIds.TAG_CLOUD_STORAGE}&type={(uint)TagTypes.TypeCloudStorage}", data, "Success", out args))
                    {
                        authMessage = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(authMessage))
                {
                    msgBoxCB(authMessage);
                }
            });
        }

        private bool CanManageCertificates(string type)
        {
            var result = CanManageCertificates(true, "4.1.0");
            if (result)
                UploadCertTip = Resources.GIDS_UPLOAD_CERT_ALLOWED_TOOLTIP;
            return result;
        }

        private bool CanUploadHttpFile()
        {
            var result = CanManageCertificates(false, "4.6.7");
            if (result)
                UploadAdminVerificationTip = Resources.GIDS_UPLOAD_CSR_ALLOWED_TOOLTIP;
            return result;
        }

        /// <summary>
        /// Only Is831C meters at requiredVersion or newer qualify. Over Wired or Wifi, an https
        /// base URL and Perm 7 are both required. Over USB, only allowUSB decides. Indicators is
        /// filled from the status JSON as a side effect when it is still NONE.
        /// </summary>
        private bool CanManageCertificates(bool allowUSB, string requiredVersion)
        {
            var canManage = false;
            if (Is831C && MeterFirmwareVersion.VersionGreaterOrEqualTo(requiredVersion))
            {
                switch (Model.Connection.ConnectionType)
                {

                    case ConnectionType.Wired:
                    case ConnectionType.Wifi:
                            if (Indicators == Indicator.NONE && Model.StatusJson != null)
                            {
                                var status = (JObject)Model.StatusJson["Status"];
                                Indicators = (Indicator)((uint?)status["indicators"] ?? 0);
                            }
                            if (Model.Connection.BaseUrl.Contains("https"))
                            {
                                if ((int?)UserInfo?["Perm"] == 7)
                                {
                                    canManage = true;
                                }
                            }
                            break;
                    case ConnectionType.Usb:
                            if (allowUSB)
                            {
                                canManage = true;
                            }
                            break;
                }
            }

            return canManage;
        }

        private bool ValidatePemFile(string path)
        {
            var valid = false;
            var inFile = new FileInfo(path);
            if (inFile.Exists && inFile.Length > 0)
            {
                valid = true;
            }
            return valid;
        }

        private void UploadAdminVerificationFile()
        {
            Task.Run(async () =>
            {
                var adminVerificationVM = new AdminVerificationUploadViewModel(Model.Connection.BaseUrl);
                // The upload is counted as a success only if the server answers "Success" and the
                // file read back starts with exactly the uploaded bytes, found at offset 0.
                if (await DialogService.InvokeCustom(adminVerificationVM) == true && File.Exists(adminVerificationVM.FilePath))
                {
                    using (var file = File.OpenRead(adminVerificationVM.FilePath))
                    {
                        // A single Read may return fewer bytes than requested, and its count is
                        // not checked, so the buffer is assumed to be filled in one call.
                        var buff = new byte[file.Length];
                        file.Read(buff, 0, buff.Length);

                        var res = await Model.Connection.Upload(adminVerificationVM.UploadPath, buff);
                        var message = Resources.GIDS_ADMIN_VERIFICATION_UPLOAD_FAILURE;

                        if ((string)res["ResultName"] == "Success")
                        {
                            var raw = await Model.Connection.GetRawAsync(adminVerificationVM.UploadPath);
                            if (FindingFunctions.IndexOfBlock(raw.Data, buff) == 0)
                            {
                                message = string.Format(Resources.GIDS_ADMIN_VERIFICATION_UPLOAD_SUCCESS, Model.Connection.BaseUrl, adminVerificationVM.UploadPath);
                            }
                        }

                        MessageDialogViewModel.Show(message);
                    }
                }
            });
        }

        private void UploadCertificate(string type)
        {
            Task.Run(async () =>
            {
                // Configure open file dialog box
                var filter = Resources.GIDS_FILE_FILTER_ZIP_PEM;
                var ext = ".zip";

                var ofvm = new OpenFileDialogViewModel()
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    DefaultExt = ext,
                    Filter = filter,
                    OpenFile = true,
                    Multiselect = false,
                };

                await DialogService.InvokeFile(ofvm);
                int result = 0;

                try
                {
                    if (ofvm.Result == true)
                    {
                        var path = ofvm.FilePath;
                        result = await ProcessCertFile(type, path, false);
                        // ProcessCertFile returns 0 on success and 2 when the certificate could
                        // not be verified. After a Yes, the file is processed again with the
                        // verification override. Any other non-zero result, or a declined retry,
                        // shows the failure message. An exception leaves result at 0, so no
                        // message is shown.
                        if (result == 2)
                        {
                            var resMsgBox = await DialogService.InvokeDialog(new MessageDialogViewModel { Message = Resources.GIDS_CERT_NOT_VERIFIED, Button = LDMessageBoxButton.YesNo });
                            {
                                if (resMsgBox == LDMessageBoxResult.Yes)
                                {
                                    result = await ProcessCertFile(type, path, true);
                                }
                            }
                        }
                    }
                }
                catch { }

                if (result != 0)
                {
                    await DialogService.InvokeDialog(new MessageDialogViewModel
                    { 
                        Message = Resources.GIDS_CERT_UPLOAD_FAILED 
                    });
                }
            })
            ;
        }
    }
}
