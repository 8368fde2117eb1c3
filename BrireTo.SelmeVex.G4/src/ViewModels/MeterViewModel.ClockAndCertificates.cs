/*
 * Handles the meter's clock and time zone, plus a few permission checks and an upload for a meter
 * view model. Changes to the time or zone first offer to stop a running meter, then send /sdk
 * commands through Model, and call ResetDelta when they succeed. ReadMeterClock feeds both the
 * clock callback and the PC-to-meter delta. That delta uses the zone GetMeterZoneInfo reads from
 * the cached Model.SystemPropsJson, and zone ids are translated between Windows and IANA with
 * NodaTime's TZDB source. Certificate and verification-file features are gated by firmware
 * version, connection type and user permission, and the verification upload is read back to
 * confirm it.
 */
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
using BrireTo.SDK.ObviRa.Interface;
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
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        public Task SetMeterTimeZone() => SetMeterTimeZone(TimeZoneInfo.Local.Id); // the PC's time zone

        /// <summary>
        /// sets meter time zone, checking if meter is running and confirming user wants to stop.
        /// Sets MeterTimeZoneChanged property
        /// </summary>
        /// <param name="winZoneId"></param>
        /// <returns></returns>
        public async Task SetMeterTimeZone(string winZoneId)
        {
            // Set when the meter is running and the user declines to stop it, so nothing is sent.
            bool cancelTimeZone = false;

            // Cleared up front so that any path which sends nothing, or fails, leaves the flag
            // false.
            MeterTimeZoneChanged = false;

            // Only 831C meters take the zone, and only when the requested Windows id differs from
            // the one the meter already reports.
            if (!IsClosing && Is831C && MeterWinZoneId != winZoneId)
            {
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
                    // The meter takes IANA ids: for example "UTC" becomes "Etc/UTC", so the body
                    // is {"SysProperties": {"TAG_TIME_ZONE": "Etc/UTC"}}.
                    var ianaZoneId = WindowsToIanaZoneId(winZoneId);
                    var cmd = "/sdk?func=setProperties";
                    var postData = $"{{ \"SysProperties\": {{ \"TAG_TIME_ZONE\":  \"{ianaZoneId}\"  }} }}";
                    // Stopwatch ticks around each command feed the running average of command
                    // time; a zero or negative span is not counted.
                    long cmdStart = Stopwatch.GetTimestamp();

                    var response = (await Model.SendCommandAsync(cmd, "Success", Encoding.UTF8.GetBytes(postData))).Success;
                    long cmdEnd = Stopwatch.GetTimestamp();

                    if (cmdEnd - cmdStart > 0)
                        lock (_timeLock)
                        {
                            // Integer average in ticks under _timeLock: three commands summing 300
                            // ticks give 100.
                            CommandCount++;
                            CommandSum += (ulong)(cmdEnd - cmdStart);
                            CommandAverage = (ulong)(CommandSum / CommandCount);
                        }

                    // The property only takes effect once settings are latched, so this second
                    // command follows the set.
                    cmd = "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true";

                    cmdStart = Stopwatch.GetTimestamp();
                    response = (await Model.SendCommandAsync(cmd, "Success")).Success;
                    cmdEnd = Stopwatch.GetTimestamp();

                    if (cmdEnd - cmdStart > 0)
                        lock (_timeLock)
                        {
                            CommandCount++;
                            CommandSum += (ulong)(cmdEnd - cmdStart);
                            CommandAverage = (ulong)(CommandSum / CommandCount);
                        }

                    // The latch result overwrites the set result, so the flag reflects only
                    // whether the latch succeeded.
                    MeterTimeZoneChanged = response;

                    if (MeterTimeZoneChanged)
                    {
                        ResetDelta();
                        // Updates the cached properties so GetMeterZoneInfo, and thus the clock
                        // delta, uses the new zone without another property read.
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
        /// Unlike SetMeterTimeZone, this runs for any meter type and does not compare against the
        /// meter's current value; a null dateTime means the PC's current time.
        /// </summary>
        public async Task SetMeterTime(DateTime? dateTime = null)
        {
            bool cancelTime = false;

            if (!this.IsClosing)
            {
                if (StateButtons.Stop != this.meterOperationState)
                {
                    // Declining the stop prompt leaves the meter running and sends no time.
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
        /// Sets the meter clock to the given wall-clock time, or to this computer's local time when
        /// none is given; the meter counts local seconds since the epoch (as UpdateStatus reads
        /// them). Spartan models use their clock command (SetClockAsync); the full SLMs and the LxT
        /// get DateTimeEx (type 8, "seconds,microseconds"), as 025's ScheduleMonitor sets them.
        /// </summary>
        private async Task SendDateTimeToMeter(DateTime? dateTime)
        {
            // Spartan models: an explicit time is sent as whole seconds since SlmConstants.Epoch,
            // rounded; with none, the meter is asked to sync its clock itself.
            if (Model is ISpartanMeterModel meter)
            {
                var reply = dateTime is DateTime dt
                    ? await meter.SetClockAsync((int)Math.Round((dt - SlmConstants.Epoch).TotalSeconds))
                    : await meter.SyncClockAsync();
                // ResetDelta runs only on a non-null reply, so a failed set keeps the previous
                // clock-delta average.
                if (reply != null)
                    ResetDelta();
            }
            else if (Model.MeterType.IsFullSlm() || Model.MeterType.IsLegacyLxT())
            {
                // The value is split into whole seconds and microseconds: 1234567 ms gives
                // "1234,567000". Meter types matching neither branch are sent nothing.
                var ms = (long)((dateTime ?? DateTime.Now) - SlmConstants.Epoch).TotalMilliseconds;
                var response = await Model.SendCommandAsync($"/sdk?func=setproperty&tagid={(uint)PropertyTag.DateTimeEx}&type=8&index=0&value={ms / 1000},{ms % 1000 * 1000}", "Success");
                if (response?.Success == true)
                    ResetDelta();
            }
        }

        /// <summary>
        /// The meter's wall-clock time from a page status (tv_sec, local seconds since the epoch);
        /// null when the meter gives none or its clock is unset.
        /// </summary>
        private async Task<DateTime?> ReadMeterClock()
        {
            var response = await Model.SendCommandAsync("/sdk?func=getPageStatus", "Success");
            // A missing Status object gives a null status, which fails the parse below and returns
            // null.
            var status = (response.Json as JObject)?["Status"];
            // A tv_sec at or below the Y2K count is treated as an unset clock.
            if (response.Success && uint.TryParse(status?["tv_sec"]?.ToString(), out var secs) && secs > SlmConstants.Y2K_SECS_SINCE_1970)
                return DateTime.SpecifyKind(SlmConstants.Epoch.AddSeconds(secs), DateTimeKind.Unspecified);
            return null;
        }

        /// <summary>Reads the meter's clock and hands it to the callback (nothing when it cannot be read).</summary>
        public async Task GetDateTimeFromMeter(Action<DateTime> callback)
        {
            if (await ReadMeterClock() is DateTime meterTime)
                callback?.Invoke(meterTime);
        }

        /// <summary>
        /// Adds the difference between this computer's clock and the meter's (both as UTC, the
        /// meter's read in its own time zone) to the running average.
        /// </summary>
        private async Task GetPcAndMeterClockDelta()
        {
            // PcTime is taken before the meter request and is recorded even when the meter clock
            // cannot be read.
            PcTime = DateTime.Now;
            if (await ReadMeterClock() is not DateTime meterTime)
                return;
            string zoneId = "";
            int zoneHrs = 0, zoneMin = 0;
            // Only the zone id is used here; the correction hours and minutes are read but not
            // applied.
            GetMeterZoneInfo(ref zoneId, ref zoneHrs, ref zoneMin);
            // An unknown or empty meter zone id falls back to the PC's system default zone.
            var zone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
            // InZoneLeniently maps an ambiguous local time to its earlier instant and shifts a
            // skipped one forward past the gap, so the conversion never throws.
            var meterUtc = LocalDateTime.FromDateTime(meterTime).InZoneLeniently(zone).ToDateTimeUtc();
            // Positive when the PC is ahead: PC 12:00:05 UTC against meter 12:00:00 UTC gives +5
            // seconds.
            LastDelta = PcTime.ToUniversalTime() - meterUtc;
            UpdateDelta(LastDelta);
        }


        /// <summary>
        /// The four methods below set the calibration prompt's button visibility as a group, so
        /// exactly one pattern is shown at a time.
        /// </summary>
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

        /// <summary>
        /// The run buttons' state from the meter's run flags (uiRunFlags): paused, running, else
        /// stopped.
        /// </summary>
        public StateButtons GetMeterState(uint runFlags)
        {
            // Paused is tested first, so flags carrying both Paused and Running give Pause.
            var flags = (RunFlags)runFlags;
            if (flags.HasFlag(RunFlags.Paused))
                return StateButtons.Pause;
            if (flags.HasFlag(RunFlags.Running))
                return StateButtons.Run;
            return StateButtons.Stop;
        }

        /// <summary>The user has answered the calibration prompt (RaiseCalEvent), so its buttons are put away.</summary>
        private void CalResponseReceived(object sender, CalArgs e) => HideCalButtons();

        public override void ActiveTabChanged()
        {
            // Every tab change triggers a full property read from the meter.
            Model.GetAllProperties();
        }

        private void GetMeterZoneInfo(ref string tmz, ref int tmzHrs, ref int tmzMin)
        {
            var localDateTime = NodaTime.LocalDateTime.FromDateTime(DateTime.Now);
            var systemDefault = NodaTime.DateTimeZoneProviders.Tzdb.GetSystemDefault();
            localDateTime.InZoneLeniently(systemDefault);

            // With no cached properties, the ref arguments keep whatever the caller passed in.
            if (Model.SystemPropsJson != null)
            {
                // Missing tags give an empty zone and zero corrections.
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
                // An empty meter zone is replaced with the PC's TZDB default id.
                tmz = systemDefault.Id;
            }
        }

        public string IanaToWindowsZoneId(string ianaZoneId)
        {
            string windowsZoneId = null;
            // UTC aliases are matched exactly and ordinally: "Etc/GMT" gives "UTC", but "etc/gmt"
            // goes through the lookup below.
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
                // Candidates are every alias whose canonical id is the input; the input's own
                // canonical id and the input itself are then added last.
                IEnumerable<string> possibleZones = source.CanonicalIdMap
                    .Where(x => x.Value == ianaZoneId).Select(x => x.Key);
                // Append the input, as it might already be a Windows zone, but we
                // don't want to take it as the first result if it's not...
                possibleZones = source.CanonicalIdMap.ContainsKey(ianaZoneId)
                        ? possibleZones.Concat(new[] {source.CanonicalIdMap[ianaZoneId], ianaZoneId})
                        : possibleZones;
                // Territory "001" marks the default Windows entry for a zone; the match is tested
                // against that entry's first TZDB id only, and no match returns null.
                var mapZone = source.WindowsMapping.MapZones.FirstOrDefault(
                    mapZone => mapZone.Territory == "001" && possibleZones.Contains(mapZone.TzdbIds[0]));
                windowsZoneId = mapZone?.WindowsId;
            }

            return windowsZoneId;
        }

        public string WindowsToIanaZoneId(string windowsZoneId)
        {
            string ianaZoneId = null;

            // Only the exact string "UTC" short-circuits to "Etc/UTC".
            if (windowsZoneId.Equals("UTC", StringComparison.Ordinal))
            {
                ianaZoneId = "Etc/UTC";
            }

            if (string.IsNullOrEmpty(ianaZoneId))
            {
                var source = TzdbDateTimeZoneSource.Default;
                var tzdbId = default(string);
                source.WindowsMapping.PrimaryMapping.TryGetValue(windowsZoneId, out tzdbId);
                // A Windows id missing from the primary mapping gives null; a found id is
                // canonicalized before the alternate lookup.
                ianaZoneId = tzdbId != null ? source.CanonicalIdMap[tzdbId] : null;
                if (ianaZoneId != null)
                {
                    var alternateId = string.Empty;
                    // When WindowsToAltIanaMap has an entry for the canonical id, its value is
                    // sent instead.
                    ianaZoneId = WindowsToAltIanaMap.TryGetValue(ianaZoneId, out alternateId)
                        ? alternateId
                        : ianaZoneId;
                }
            }

           return ianaZoneId;
        }

        public static IPAddress DoDNSLookup(string ipAddress)
        {
            IPAddress remoteIP = null;
            try
            {
                // A literal address is returned as parsed, with no DNS query.
                if (!IPAddress.TryParse(ipAddress, out remoteIP))
                {
                    var hostEntry = Dns.GetHostEntry(ipAddress);
                    if (hostEntry.AddressList.Length > 0)
                    {
                        foreach (var host in hostEntry.AddressList)
                        {
                            // Only the first IPv4 address is taken, so a host resolving only to
                            // IPv6 gives null.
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

        private bool CanManageCertificates(string type)
        {
            // Certificate management needs firmware 4.1.0 or later and also allows USB. The
            // tooltip is set only when allowed.
            var result = CanManageCertificates(true, "4.1.0");
            if (result)
                UploadCertTip = Resources.GIDS_UPLOAD_CERT_ALLOWED_TOOLTIP;
            return result;
        }

        private bool CanUploadHttpFile()
        {
            // The HTTP file upload needs firmware 4.6.7 or later and is refused over USB.
            var result = CanManageCertificates(false, "4.6.7");
            if (result)
                UploadAdminVerificationTip = Resources.GIDS_UPLOAD_CSR_ALLOWED_TOOLTIP;
            return result;
        }

        private bool CanManageCertificates(bool allowUSB, string requiredVersion)
        {
            var canManage = false;
            if (Is831C && MeterFirmwareVersion.VersionGreaterOrEqualTo(requiredVersion))
            {
                switch (Model.Connection.ConnectionType)
                {

                    case ConnectionType.TCPIP:
                    case ConnectionType.WiFi:
                            // As a side effect, Indicators is filled from the cached status the
                            // first time this runs with none set; a missing indicators value gives
                            // zero.
                            if (Indicators == Indicator.None && Model.StatusJson != null)
                            {
                                var status = (JObject)Model.StatusJson["Status"];
                                Indicators = (Indicator)((uint?)status["indicators"] ?? 0);
                            }
                            // Over the network, management needs an https base URL and a user
                            // permission level of exactly 7. Connection types not listed here are
                            // refused.
                            if (Model.Connection.BaseUrl.Contains("https"))
                            {
                                if ((int?)UserInfo?["Perm"] == 7)
                                {
                                    canManage = true;
                                }
                            }
                            break;
                    case ConnectionType.USB:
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
            // Only checks that the file exists and is non-empty; the content is not parsed.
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
                // Proceeds only when the dialog returns true and the chosen file still exists.
                if (await DialogService.InvokeCustom(adminVerificationVM) == true && File.Exists(adminVerificationVM.FilePath))
                {
                    using (var file = File.OpenRead(adminVerificationVM.FilePath))
                    {
                        var buff = new byte[file.Length];
                        file.Read(buff, 0, buff.Length);

                        var res = await Model.Connection.Upload(adminVerificationVM.UploadPath, buff);
                        var message = Resources.GIDS_ADMIN_VERIFICATION_UPLOAD_FAILURE;

                        // The failure message stays unless the upload reports Success and the
                        // read-back check below passes.
                        if ((string)res["ResultName"] == "Success")
                        {
                            var raw = await Model.Connection.GetRawAsync(adminVerificationVM.UploadPath);
                            // The file is read back from the meter, and the upload counts only
                            // when the uploaded bytes are found at offset zero of what the meter
                            // returns.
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

    }
}
