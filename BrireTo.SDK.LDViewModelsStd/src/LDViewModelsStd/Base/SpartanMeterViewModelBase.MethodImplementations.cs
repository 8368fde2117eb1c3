/*
 * Implements the Spartan-family meter operations for the view model. Live-data, run-state, dump
 * and measurement queries are forwarded to MyModel when it exists, and firmware update files are
 * found and chosen from an archive through SpartanZippedFirmwareUtility. Version text runs from a
 * file name through ExtractVersionPartFromFilename, then ExtractFileVersion, then the from/to and
 * direction methods, which join the DFU and BLE parts with a hyphen. Those version methods refresh
 * status or about info from the model first when the BLE or hardware version is still empty.
 * Format and reboot calls return JObjects, and a thrown exception is folded into Result and
 * Message fields.
 */
namespace BrireTo.SDK.LDViewModelsStd.Base {
    using BrireTo.SDK.LorvaDex;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LDViewModelsStd.Interface;
    using BrireTo.SDK.LDViewModelsStd.Utilities;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel {
        #region Abstract Method Implementations

        /// <summary>
        /// When the view model is not active no request is sent and the task completes with a null
        /// JObject rather than throwing.
        /// </summary>
        public virtual async Task<JObject> StartLiveDataUpdates() {
            if (IsActive)
                return await MyModel.StartLiveDataUpdates().ConfigureAwait(false);
            return null;
        }

        public virtual async Task<JObject> StartMinStatusUpdates() {
            if (IsActive)
                return await MyModel.StartMinStatusUpdates().ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Unlike the start methods this is not gated on IsActive, and a null MyModel yields a null
        /// Task, so awaiting the result directly would throw.
        /// </summary>
        public virtual Task<JObject> StopLiveDataUpdates() {
            return MyModel?.StopLiveDataUpdates();
        }

        /// <summary>
        /// The pressed button index is passed together with the meter's current run state.
        /// </summary>
        public virtual Task<JObject> SetRunStateOption(int whichButton) {
            return MyModel?.ChangeMeterState(whichButton, Model.MeterRunState);
        }

        public virtual Task<JObject> DumpLocalFile(string fileName) {
            return MyModel?.DumpLocalFile(fileName);
        }

        /// <summary>
        /// Completes at once without doing anything, and the same is true of the next two methods.
        /// </summary>
        public override Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token) {
            return Task.CompletedTask;
        }

        public virtual Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token) {
            return Task.CompletedTask;
        }

        public override Task OnShowUnbundleProgress() {
            return Task.CompletedTask;
        }

        public override async Task<ExtractedFiles> GetUpdateFileFromArchiveAsync(string filePath) {
            ExtractedFiles extracted;
            // Re-extract when no update file is cached or a different archive is chosen; for
            // example, picking the same path twice reuses Extracted and skips both extraction and
            // selection.
            var needToExtract = string.IsNullOrEmpty(Extracted.UpdateOrDfuFile) || Extracted.SelectedFilePath != filePath;
            if (needToExtract)
                extracted = await ExtractFilesFromArchive(filePath).ConfigureAwait(false);
            else
                extracted = Extracted;
            // Selection runs only after a fresh extraction, and the cached Extracted is returned
            // as it is; the Spartan SelectCorrectUpdateFile does not read the version argument.
            if (needToExtract)
                extracted = await SelectCorrectUpdateFile(extracted, Model.FirmwareVersion).ConfigureAwait(false);
            return extracted;
        }

        public override async Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath) {
            // A new utility is built for each call and given this view model.
            IZippedFirmwareFile firmwareFile = new SpartanZippedFirmwareUtility(this);
            var extracted = await firmwareFile.ExtractFirmwareUpdateFiles(filePath, extractPath).ConfigureAwait(false);
            return extracted;
        }

        public override async Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted, string currVersion) {
            IZippedFirmwareFile firmwareFile = new SpartanZippedFirmwareUtility(this);
            return await firmwareFile.GetUpdateFileAsync(extracted).ConfigureAwait(false);
        }

        public string MungeDfuBleVersions(string dfuVersion, string bleVersion) {
            // Each part is trimmed, then leading and trailing hyphens are stripped, so ("1.200 ",
            // " 3.004") gives "1.200-3.004", ("1.200", null) gives "1.200", and two nulls give an
            // empty string.
            return $"{dfuVersion?.Trim()}-{bleVersion?.Trim()}".Trim(new[] { '-' });

        }

        public (string Dfu, string Ble) UnMungeDfuBleVersions(string version) {
            // A hyphen at index 0 counts as no separator, so "-3.4" becomes dfu "-3.4" with an
            // empty ble, "1.2-" gives an empty ble, and "1.2-3.4-5" gives ble "3.4-5"; a null
            // version throws.
            var separatorIndex = version.IndexOf('-');
            var dfu = 0 < separatorIndex ? version.Substring(0, separatorIndex) : version;
            var ble = 0 < separatorIndex && separatorIndex + 1 < version.Length ? version.Substring(separatorIndex + 1) : string.Empty;
            return (dfu, ble);
        }

        public override Task<string> ExtractVersionPartFromFilename(string filePath) {
            var version = string.Empty;
            try {
                version = Path.GetFileNameWithoutExtension(filePath);
                // The version starts after the first "_v" in either case, for example
                // "meter_v1.2_3.4.bin" becomes "1.2_3.4" and then "1.2-3.4"; with no "_v", or
                // nothing after it, the whole name is kept.
                var index = version.IndexOf("_v", StringComparison.OrdinalIgnoreCase);
                version = 0 <= index && index + 2 < version.Length ? version.Substring(index + 2) : version;
                version = version.Replace('_', '-');
            }
            catch (Exception ex) {
                _ = ex.ToFullExceptionString();
            }
            return Task.FromResult(version);
        }

        public override async Task<(int Major, int Minor, int Build, int Debug)> ExtractFileVersion(string version) {
            var major = 0;
            var minor = 0;
            var build = 0;
            var debug = 0;
            // A null or empty version returns all zeros.
            if (!string.IsNullOrEmpty(version)) {
                // Text holding a slash, backslash or underscore is treated as a file path and
                // reduced to its version part first.
                var isFile = -1 < version?.IndexOfAny(new[] { '\\', '/', '_' });
                if (isFile) {
                    version = await ExtractVersionPartFromFilename(version);
                    version = version.Replace(",", ".");
                }

                version = System.Text.RegularExpressions.Regex.Replace(version, @"[^\d]", ".");
                var separatorIndex = version.IndexOf('-');
                var dfuVer = 0 < separatorIndex ? version.Substring(0, separatorIndex) : version;
                version = dfuVer;
                IList<string> parts = new List<string>(version.Split(new[] { '.' }));
                // TryParse sets its output to 0 on failure, so an empty part produced by adjacent
                // non-digits reads as 0, and parts past the fourth are ignored.
                if (1 <= parts.Count)
                    int.TryParse(parts[0], out major);
                if (2 <= parts.Count)
                    int.TryParse(parts[1], out minor);
                if (3 <= parts.Count)
                    int.TryParse(parts[2], out build);
                if (4 <= parts.Count)
                    int.TryParse(parts[3], out debug);
            }
            return (major, minor, build, debug);
        }

        public override async Task<(string FromVersion, string ToVersion, string FullVersion)> GetFromToVersionString(string filePath, string firmwareVersion) {
            var result = (CurrentVersion: string.Empty, FirmwareVersion: string.Empty, MessageString: string.Empty);
            try {
                // The current BLE version is needed below, so a full status refresh is done when
                // the model does not have it yet.
                if (string.IsNullOrEmpty(MyModel?.BleFwVersion))
                    await RefreshStatus(StatusInfo.Full).ConfigureAwait(false);

                var toVersionString = await ExtractVersionPartFromFilename(filePath).ConfigureAwait(false);
                var separatorIndex = toVersionString.IndexOf('-');
                // Here a hyphen at index 0 does count as the separator, unlike in
                // UnMungeDfuBleVersions.
                var dfuToVersion = 0 <= separatorIndex ? toVersionString.Substring(0, separatorIndex) : toVersionString;
                var bleToVersion = 0 <= separatorIndex && separatorIndex + 1 < toVersionString.Length ? toVersionString.Substring(separatorIndex + 1) : string.Empty;
                var (dfuToMajor, dfuToMinor, dfuToBuild, _) = await ExtractFileVersion(dfuToVersion).ConfigureAwait(false);
                IList<string> bleParts = new List<string>(bleToVersion.Split(new[] { '-' }));
                // About info is loaded when the hardware version is empty, and this happens before
                // UseLegacyBleFile is evaluated.
                if (string.IsNullOrEmpty(MyModel?.HardwareVersion))
                    await GetAboutInfo();
                UseLegacyBle = UseLegacyBleFile();
                // A BLE part such as "3.4-5.6" yields "3.4" when the legacy BLE file is used and
                // "5.6" otherwise; a BLE part with no hyphen is kept as it is.
                bleToVersion = 1 < bleParts.Count ? UseLegacyBle ? bleParts[0] : bleParts[1] : bleToVersion;
                var (bleToMajor, bleToMinor, _, _) = await ExtractFileVersion(bleToVersion).ConfigureAwait(false);
                // Minors are padded to three digits and the build is appended only when above
                // zero, so (1, 2, 0) gives "1.002" and (1, 2, 5) gives "1.002.005".
                dfuToVersion = $"{dfuToMajor}.{dfuToMinor:000}";
                dfuToVersion += 0 < dfuToBuild ? $".{dfuToBuild:000}" : "";
                bleToVersion = $"{bleToMajor}.{bleToMinor:000}";

                var (dfuFromMajor, dfuFromMinor, dfuFromBuild, _) = await ExtractFileVersion(Model?.FirmwareVersion).ConfigureAwait(false);
                var (bleFromMajor, bleFromMinor, _, _) = await ExtractFileVersion(MyModel?.BleFwVersion).ConfigureAwait(false);
                var dfuFromVersion = $"{dfuFromMajor}.{dfuFromMinor:000}";
                dfuFromVersion += 0 < dfuFromBuild ? $".{dfuFromBuild:000}" : "";
                var bleFromVersion = $"{bleFromMajor}.{bleFromMinor:000}";
                // If the target BLE is lower than the current one, IsBleDowngrade is set and the
                // current BLE is shown as the target instead.
                var bleUpOrSame = await VersionGreaterOrEqualTo(bleToVersion, bleFromVersion);
                IsBleDowngrade = !bleUpOrSame;
                bleToVersion = IsBleDowngrade ? bleFromVersion : bleToVersion;
                // The BLE half is left out when BLE is disabled, except on 730 meters.
                result.CurrentVersion = IsBleDisabled && !Model.MeterType.Is730() ? dfuFromVersion : MungeDfuBleVersions(dfuFromVersion, bleFromVersion);
                result.FirmwareVersion = IsBleDisabled && !Model.MeterType.Is730() ? dfuToVersion : MungeDfuBleVersions(dfuToVersion, bleToVersion);

                var format = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_fromVersionToVersion;
                // The resource format receives the current version as {0} and the target as {1}.
                result.MessageString = string.Format(format, result.CurrentVersion, result.FirmwareVersion) ?? "";
            }
            catch (Exception ex) {
                _ = ex.ToFullExceptionString();
            }
            return result;
        }

        public override async Task<(UpdateDirection Direction, string LogMessage)> GetUpdateDirection(string toVersion, string fromVersion) {
            // The direction defaults to Upgrade with an empty message, and this is what is
            // returned if anything throws.
            var result = (IsUp: UpdateDirection.Upgrade, Message: string.Empty);
            try {
                if (string.IsNullOrEmpty(MyModel.BleFwVersion))
                    await RefreshStatus(StatusInfo.Full).ConfigureAwait(false);

                var separatorIndex = toVersion.IndexOf('-');
                var dfuToVersion = 0 <= separatorIndex ? toVersion.Substring(0, separatorIndex) : toVersion;
                // A side with no BLE part falls back to the model's BLE version.
                var bleToVersion = 0 <= separatorIndex && separatorIndex + 1 < toVersion.Length ? toVersion.Substring(separatorIndex + 1) : MyModel?.BleFwVersion;
                separatorIndex = fromVersion.IndexOf('-');
                var dfuFromVersion = 0 <= separatorIndex ? fromVersion.Substring(0, separatorIndex) : fromVersion;
                var bleFromVersion = 0 <= separatorIndex && separatorIndex + 1 < fromVersion.Length ? fromVersion.Substring(separatorIndex + 1) : MyModel?.BleFwVersion;
                var bleCompare = await VersionGreaterLessOrEqualTo(bleToVersion, bleFromVersion).ConfigureAwait(false);
                // A lower target BLE is clamped to the current one, so the BLE comparison below is
                // only Same or Greater and never makes the result a downgrade.
                bleToVersion = VerCompare.Less == bleCompare ? bleFromVersion : bleToVersion;
                var dfu = await VersionGreaterLessOrEqualTo(dfuToVersion, dfuFromVersion).ConfigureAwait(false);
                // When BLE is disabled on a non-730 meter, BLE is treated as unchanged.
                var ble = IsBleDisabled && !Model.MeterType.Is730() ? VerCompare.Same : await VersionGreaterLessOrEqualTo(bleToVersion, bleFromVersion).ConfigureAwait(false);
                // The DFU comparison decides the direction, and BLE only breaks a tie: DFU same
                // with a higher BLE counts as Upgrade, while a lower DFU stays Downgrade whatever
                // the BLE is.
                result.IsUp = VerCompare.Greater == dfu ? UpdateDirection.Upgrade
                            : dfu == VerCompare.Less ? UpdateDirection.Downgrade : UpdateDirection.SameVersion;
                if (UpdateDirection.SameVersion == result.IsUp && VerCompare.Greater == ble)
                    result.IsUp = UpdateDirection.Upgrade;

                var versionToShow = IsBleDisabled && !Model.MeterType.Is730() ? dfuToVersion : MungeDfuBleVersions(dfuToVersion, bleToVersion);
                switch (result.IsUp) {
                case UpdateDirection.Downgrade:
                    result.Message = string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_selectedFirmwareOlderThanCurrent, versionToShow);
                    break;
                case UpdateDirection.SameVersion:
                    result.Message = string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_selectedFirmwareSameAsCurrent, versionToShow);
                    break;
                default:
                    result.Message = string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_reallyWantToUpgradeFirmware, versionToShow);
                    break;
                }
            }
            catch (Exception ex) {
                _ = ex.ToFullExceptionString();
            }
            return result;
        }

        public override async Task<JObject> MeterFormatRestoreAsync() {
            JObject result = new();
            try {
                // The response is disposed at the end of the block.
                using var resp = await Model.FormatRestoreAsync().ConfigureAwait(false);
                // On success the response JSON is returned, which is null if it is not a JObject;
                // an unsuccessful response without an exception returns an empty JObject.
                if (resp?.Success == true)
                    result = resp.Json as JObject;
            }
            catch (Exception ex) {
                var msg = ex.ToFullExceptionString();
                // An exception turns the result into an object with "Result" and "Message" fields.
                result["Result"] = "Failed: Exception";
                result["Message"] = msg ?? "";
            }

            return result;
        }

        public override async Task<JObject> MeterRebootAsync() {
            JObject result = new();
            try {
                // Follows the same result and error pattern as MeterFormatRestoreAsync.
                using var resp = await Model.RebootAsync().ConfigureAwait(false);
                if (resp?.Success == true)
                    result = resp.Json as JObject;
            }
            catch (Exception ex) {
                var msg = ex.ToFullExceptionString();
                result["Result"] = "Failed: Exception";
                result["Message"] = msg ?? "";
            }

            return result;
        }

        public override string GetMetricTypeLabel(int metricType) {
            // Only 0 maps to the dose label; any other value, negative ones included, maps to the
            // LAeq label.
            return metricType switch {
                0 => "% (Dose)",
                _ => "dB (LAeq)",
            };
        }
        #endregion

        public JArray GetAvailableTimeHistOptions() {
            JArray result = new JArray();
            var theType = Model.MeterType;
            // Only the SpartanTimeHistoryPeriod values supported for this meter type and firmware
            // version are returned, each as a text/value pair.
            var tuple = AttributeSupportExtensions.GetEnumValuesFor<SpartanTimeHistoryPeriod>(theType, Model.FirmwareVersion);
            foreach (var item in tuple) {
                result.Add(new JObject { ["text"] = item.Item1, ["value"] = item.Item2 });
            }
            return result;
        }

        public override Task SetUpdateAvailability() {
            // A firmware update elsewhere blocks this meter's firmware update only when the
            // in-progress kind is Bootloader, Firmware or Update.
            var anyMeterFirmwareUpdating = UpdateKind.Bootloader == InProgressUpdateKind || UpdateKind.Firmware == InProgressUpdateKind || UpdateKind.Update == InProgressUpdateKind;
            IsFirmwareUpdateAvailable = IsOnline && !Model.IsBleConnection && !IsUpdateInProgress && (!IsAnyMeterUpdateInProgress || !anyMeterFirmwareUpdating);
            // Options updates are stricter: any meter update in progress blocks them.
            IsOptionsUpdateAvailable = IsOnline && !Model.IsBleConnection && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
            IsIntEtUpdateAvailable = false;
            return Task.CompletedTask;
        }

        public Task<JArray> GetUnderrangeValues() {
            // Returns a null Task when MyModel is null, as do the three getters that follow.
            return MyModel?.GetUnderrangeValues();
        }

        public Task<JArray> GetNoiseFloorValues() {
            return MyModel?.GetNoiseFloorValues();
        }

        public Task<JArray> GetPeakOverload() {
            return MyModel?.GetPeakOverload();
        }

        public Task<JArray> GetNumTHRecs() {
            return MyModel?.GetNumTHRecs();
        }

        public virtual Task<JArray> GetSupportedMicrophones() {
            return Task.FromResult(new JArray());
        }

        /// <summary>
        /// The default true makes GetFromToVersionString take the first BLE segment.
        /// </summary>
        protected virtual bool UseLegacyBleFile() {
            return true;
        }

        protected virtual bool HaveSdCardError() {
            return false;
        }

        protected virtual void SetDoseModeTags(int doseMode) {
            // Dose, and any value not matching a listed mode, gets the dose tags; Leq sets one Leq
            // tag and clears tag 4.
            switch ((DoseMode)doseMode) {
            case DoseMode.Dose:
            default:
                InfoTag3 = "TAG_DOSE1_PDOSE";
                InfoTag4 = "TAG_DOSE1_DOSE";
                break;
            case DoseMode.Leq:
                InfoTag3 = "TAG_MEAS_LEQ";
                InfoTag4 = "";
                break;
            }
        }

        protected virtual string GetPDoseOrLeq(string tag, float pdose, float leq) {
            string result = string.Empty;
            switch (tag) {
            case "TAG_DOSE1_PDOSE":
                // When Dose1Mode is 0 this gives text such as "P. Dose: 12.3 %" for 12.345;
                // otherwise it falls back to the info block 3 value, or "Was Null".
                result = 0 == Dose1Mode ? $"P. Dose: {pdose:0.0} %" : _infoBlock3?.Value ?? "Was Null";
                break;
            case "TAG_MEAS_LEQ":
                var wt = Dose1Weight;
                var det = -1;
                // Produces the Leq text only in Dose1Mode 1 and falls back the same way otherwise;
                // an unknown tag returns an empty string.
                result = 1 == Dose1Mode ? $"{SlmLegacy.MakeLWeightDetectorString(wt, det, "eq")}: {leq:0.0} dB" : _infoBlock3?.Value ?? "Was Null";
                break;
            }
            return result;
        }

        public virtual Task UpdateMeterRunStateChange() {
            // Copies the model's run-state change values into the view model as ints.
            MeterRunStateChange1 = (int)Model.MeterRunStateChange1;
            MeterRunStateChange2 = (int)Model.MeterRunStateChange2;
            return Task.CompletedTask;
        }

        protected virtual string GetStateString() {
            var state = "Stop";
            // Any state other than Running or Paused reads as "Stop".
            switch (Model.MeterRunState) {
            case RunState.Running:
                state = "Run";
                break; // Run
            case RunState.Paused:
                state = "Pause";
                break; // Pause
            }
            return state;
        }

        protected virtual string GetRunTime() {
            // The quoted colons are literals, so 1 h 2 min 3 s renders as "Run: 01:02:03".
            return $"Run: {RunTime:hh\':\'mm\':\'ss}";
        }

        protected virtual string OptionsToText(uint options) {
            var sb = new System.Text.StringBuilder();
            var values = (SpartanOption[])Enum.GetValues(typeof(SpartanOption));
            foreach (var value in values) {
                // An option is listed when any of its bits is set in options, one tab-indented
                // line each; a zero-valued option is never listed.
                if (0 < (options & (uint)value))
                    sb.AppendLine($"\t{value.GetDisplayString()}");
            }
            return sb.ToString();
        }
#region Virtual Async Methods

        /// <summary>
        /// Returns an empty JsonResponse without updating anything.
        /// </summary>
        protected virtual Task<JsonResponse> UpdateMeterFirmwareAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token) {
            return Task.FromResult(new JsonResponse());
        }

        #endregion
    }
}
