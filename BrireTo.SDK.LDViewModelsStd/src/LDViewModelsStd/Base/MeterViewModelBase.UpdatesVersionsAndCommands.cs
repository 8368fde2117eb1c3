/*
 * Drives a meter view model's update, status and command work: it polls or refreshes meter status
 * into Model.StatusJson, picks and unpacks update files, turns version strings into numbers,
 * compares them, reports update progress and runs basic meter commands. Status polling keeps one
 * live subscription in StatusSub, which OnStartStatusUpdate replaces and OnStopStatusUpdate
 * empties. ParseJson walks a status object and passes each entry to ExtractJsonProperty, the hook
 * that derived meters fill in. Version text, bare or inside a file name, is cut by
 * ExtractVersionPartFromFilename, split on non-digits and compared part by part. Many members are
 * virtual defaults that return empty results for derived meters to replace.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using Newtonsoft.Json.Linq;
using Properties = BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel, IUseUpdateMeterDialog, IUpdateProgress, IVersionSupport, ICommonMeterCommand, IAgencySupport, IHasStatus
    {
		
		#region Public Methods

        /// <summary>
        /// Sets the firmware tooltip from three cases: update available; not available on
        /// agency-approved firmware; otherwise disabled. It then hands back the availability flag
        /// as a finished task.
        /// </summary>
        public virtual Task<bool> FirmwareUpdateAvailableChanged()
        {
            FirmwareUpdateTooltip = FirmwareUpdateAvailable
                ? MimeMex.Properties.Resources.GIDS_upgradeFirmwareTooltip
                : IsFirmwareAgencyApproved
                    ? MimeMex.Properties.Resources.GIDS_FwUpdateNoAvailableOnAgencyApproved
                    : MimeMex.Properties.Resources.GIDS_upgradeFirmwareDisabledTooltip;
            return Task.FromResult(FirmwareUpdateAvailable);
        }

        /// <summary>
        /// Same pattern as the firmware case, with only two tooltips, because options have no
        /// agency-approval case.
        /// </summary>
        public virtual Task<bool> OptionsUpdateAvailableChanged()
        {
            OptionsUpdateTooltip = OptionsUpdateAvailable
                ? MimeMex.Properties.Resources.GIDS_uploadOptionsTooltip
                : MimeMex.Properties.Resources.GIDS_uploadOptionsDisabledTooltip;
            return Task.FromResult(OptionsUpdateAvailable);
        }

        /// <summary>
        /// Both OnStartStatusUpdate and the one-argument RefreshStatus read this function name when
        /// they are called, so a change only affects calls made after it.
        /// </summary>
        public virtual Task SetStatusUpdateFunc()
        {
            Model.StatusUpdateFunc = "getPageStatus";
            return Task.CompletedTask;
        }

        public virtual IObservable<Unit> OnStartStatusUpdate()
        {
            IsStatusUpdateActive = true;

            // The polling stream is requested from the model with the current function name and
            // interval. Neither value is read again until the next start.
            var updateRx = Model.StartStatusUpdateRx(Model.StatusUpdateFunc, StatusInterval);
            // The SerialDisposable is created once and then reused. Assigning its Disposable
            // disposes the previous subscription, so calling start twice leaves a single polling
            // subscription.
            if (StatusSub is null)
            {
                StatusSub = new SerialDisposable { Disposable = Disposable.Empty };
            }

            StatusSub.Disposable = updateRx
                .Subscribe(x =>
                {
                    // Only successful replies carrying a JSON object overwrite StatusJson. Failed
                    // or non-object replies keep the last stored status.
                    if (x?.Success == true && x.Json is JObject json)
                    {
                        Model.StatusJson = json;
                    }
                }, ex =>
                {
                }, () =>
                {
                });

            // The polling lives in StatusSub, not in the returned stream. A caller subscribing to
            // this result just gets an immediate completion.
            return Observable.Empty<Unit>();
        }

        public virtual IObservable<Unit> OnStopStatusUpdate()
        {
            IsStatusUpdateActive = false;
            if (StatusSub is not null)
            {
                // Swapping in an empty disposable ends the polling subscription but keeps the
                // holder, so a later start can reuse it.
                StatusSub.Disposable = Disposable.Empty;
            }
            return Observable.Empty<Unit>();
        }

        public virtual IObservable<RawResponse> OnStartUnbundleUpdate()
        {
            return Observable.Return(new RawResponse());
        }

        public virtual IObservable<Unit> OnStopUnbundleUpdate()
        {
            return Observable.Empty<Unit>();
        }

        /// <summary>
        /// One-shot status read with the model's current function name; see the two-argument
        /// overload for how the result is stored.
        /// </summary>
        public virtual Task<JsonResponse> RefreshStatus(StatusInfo type)
        {
            return RefreshStatus(Model.StatusUpdateFunc, type);
        }

        public virtual async Task<JsonResponse> RefreshStatus(string func, StatusInfo type)
        {
            JsonResponse jsonResponse = await Model.RefreshStatus(func, type);
            // A successful reply with non-null Json updates StatusJson. Because of the as cast, a
            // reply whose Json is not an object sets StatusJson to null.
            if (jsonResponse?.Success == true && jsonResponse.Json is not null)
            {
                Model.StatusJson = jsonResponse.Json as JObject;
            }
            return jsonResponse;
        }

        public virtual async Task ParseJson(JObject json)
        {
            try
            {
                if (json is not null)
                {
                    // Re-parsing the text builds a separate JObject, so the walk below works on
                    // its own copy of the input.
                    JObject jsonObj = JObject.Parse(json.ToString());
                    // Looks for a "status" property, then "Status", else uses the whole object.
                    // For example, {"status":{"a":1}} and {"a":1} both lead to the single entry
                    // "a". A status value that is not an object (a string or array) leads to no
                    // entries.
                    JToken status = jsonObj?.Property("status")?.Value ?? jsonObj?.Property("Status")?.Value ?? jsonObj;
                    if (status is JObject statusObj)
                    {
                        foreach (KeyValuePair<string, JToken> entry in statusObj)
                        {
                            // Entries are awaited one after another in document order, so a
                            // derived ExtractJsonProperty can rely on earlier keys already being
                            // applied.
                            await ExtractJsonProperty(entry);
                        }
                    }
                }
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                // Parse and extraction errors end the walk without reaching the caller. Entries
                // handled before the error keep their effect.
                ex.ToFullExceptionString();
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Base hook for one status entry; it does nothing here, so a meter that does not override
        /// it ignores all status keys.
        /// </summary>
        public virtual Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies one live reading given as a key/value pair; the base hands it to ExtractJsonProperty.
        /// </summary>
        public virtual Task IterateByKeyAsync(KeyValuePair<string, JToken> pair)
        {
            return ExtractJsonProperty(pair);
        }

        /// <summary>
        /// Forwards to the two-argument overload with 0 as the second value.
        /// </summary>
        public virtual Task SetTimeProperties(uint seconds)
        {
            return SetTimeProperties(seconds, 0);
        }

        /// <summary>
        /// The base returns a new empty response and does no run-state change. The following update
        /// hooks are also no-ops here.
        /// </summary>
        public virtual Task<JsonResponse> SetRunStateForUpdateAsync()
        {
            return Task.FromResult(new JsonResponse());
        }

        public virtual Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        public virtual Task OnUpdateStageChanged()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnShowUnbundleProgress()
        {
            return Task.CompletedTask;
        }

        public virtual Task ShowPostUploadProgress()
        {
            return Task.CompletedTask;
        }

        public virtual async Task<string> ChooseUpdateFile(UpdateFileType uft, string filePath)
        {
            // Empty string is the result for a cancelled dialog, a false dialog result or a
            // missing container.
            string result = string.Empty;
            (string defExt, string filter) = FileTypes.GetFileFilter(uft);

            // A null path becomes empty so the Directory.Exists check below gets a string.
            filePath = filePath ?? string.Empty;

            // An existing folder is used as the start folder as is; any other path starts in its
            // parent folder. For example, a full file path opens the dialog in that file's folder.
            string initDir = Directory.Exists(filePath) ? filePath : Path.GetDirectoryName(filePath);
            OpenFileDialogViewModel dialog = new OpenFileDialogViewModel
            {
                InitialDirectory = initDir,
                DefaultExt = defExt,
                Filter = filter,
                Multiselect = false
            };

            // Without a container, a null dialog result is awaited, so the method falls through
            // and returns the empty string.
            dialog = await ( Container?.ShowOpenFileDialog(dialog) ?? Task.FromResult<OpenFileDialogViewModel>(null) );
            if (dialog?.Result == true)
            {
                result = dialog.FileName;
            }

            return result;
        }

        /// <summary>
        /// The base starts the firmware, options and IntEt searches in the user's Documents folder;
        /// each can be overridden separately.
        /// </summary>
        public virtual string GetLatestFirmwareUpdateFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public virtual string GetLatestOptionsUpdateFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public virtual string GetLatestIntEtUpdateFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Returns the full path of the most recently written file in initialPath that matches the
        /// search pattern, only looking in that folder. With no match the input path comes back
        /// unchanged; a missing or invalid folder throws, is caught, and also returns it unchanged.
        /// </summary>
        public virtual string GetUpdateFilePath(string initialPath, string filter)
        {
            string resultPath = initialPath;
            try
            {
                DirectoryInfo info = new DirectoryInfo(initialPath);
                FileInfo[] files = info.GetFiles(filter);

                if (files.Length > 0)
                {
                    // Sorting by LastWriteTime descending makes First the newest file. For
                    // example, of a.bin written Monday and b.bin written Tuesday, b.bin wins.
                    resultPath = files.OrderByDescending(f => f.LastWriteTime).First().FullName;
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return resultPath;
        }

        public virtual Task<ExtractedFiles> GetUpdateFileFromArchiveAsync(string filePath)
        {
            return ExtractFilesFromArchive(filePath);
        }

        public virtual Task<ExtractedFiles> ExtractFilesFromArchive(string filePath)
        {
            // The folder name is "T" plus a 12-hour hhmmss time; for example, 1:05:09 PM gives
            // T010509 under the temp folder.
            string extractPath = Path.Combine(Path.GetTempPath(), $"T{DateTime.Now:hhmmss}");
            return ExtractFilesFromArchive(filePath, extractPath);
        }

        public virtual Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath)
        {
            // The base does no extraction and returns the type's default value; derived meters
            // supply the real unpacking.
            return Task.FromResult(default(ExtractedFiles));
        }

        public virtual Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted)
        {
            // Uses the model's current firmware version as the reference when choosing among the
            // extracted files.
            return SelectCorrectUpdateFile(extracted, Model.FirmwareVersion);
        }

        public virtual Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted, string currVersion)
        {
            return Task.FromResult(default(ExtractedFiles));
        }

        public virtual Task<string> ExtractVersionPartFromFilename(string filePath)
        {
            string part = string.Empty;
            try
            {
                part = Path.GetFileNameWithoutExtension(filePath);
                // Cuts the name after the first "-" when it comes before "_v", then after "_v".
                // Example: "meter-fw_v1_2_3.bin" becomes "fw_v1_2_3" from the dash; idx_B is
                // then measured again on this shorter string, giving "1_2_3". Each cut is skipped
                // when the marker is the last character.
                int idx_A = part.IndexOf("-", StringComparison.OrdinalIgnoreCase);
                int idx_B = part.IndexOf("_v", StringComparison.OrdinalIgnoreCase);
                part = (0 <= idx_A && (0 > idx_B || idx_A < idx_B) && (idx_A + 1) < part.Length) ? part.Substring(idx_A + 1) : part;
                idx_B = part.IndexOf("_v", StringComparison.OrdinalIgnoreCase);
                part = (0 <= idx_B && (idx_B + 2) < part.Length) ? part.Substring(idx_B + 2) : part;
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return Task.FromResult(part);
        }

        /// <summary>
        /// Reads up to four numbers as major, minor, build and debug; missing or unparsable parts
        /// stay 0. For example, "meter-fw_v1_2_3.bin" is cut to "1_2_3", becomes "1.2.3", and gives
        /// (1, 2, 3, 0).
        /// </summary>
        public virtual async Task<(int Major, int Minor, int Build, int Debug)> ExtractFileVersion(string version)
        {
            int major = 0, minor = 0, build = 0, debug = 0;

            // The file-name cut runs only when a path or name separator is present. A plain
            // "1.2.3" goes straight to the split.
            if (version.IndexOfAny(new[] { '\\', '/', '-', '_' }) > -1)
            {
                version = await ExtractVersionPartFromFilename(version);
                version = version.Replace("_", ".").Replace(",", ".");
            }

            // get rid of anything that isn't a digit
            version = Regex.Replace(version, @"[^\d]", @".");

            // Each non-digit has become a dot, so a leading letter leaves an empty first part. For
            // example, "V1.2" becomes ".1.2" and gives (0, 1, 2, 0), because TryParse writes 0 on
            // failure.
            System.Collections.Generic.IList<string> split = new System.Collections.Generic.List<string>(version.Split('.'));
            if (1 <= split.Count)
            {
                int.TryParse(split[0], out major);
            }

            if (2 <= split.Count)
            {
                int.TryParse(split[1], out minor);
            }

            if (3 <= split.Count)
            {
                int.TryParse(split[2], out build);
            }

            if (4 <= split.Count)
            {
                int.TryParse(split[3], out debug);
            }

            return (Major: major, Minor: minor, Build: build, Debug: debug);
        }

        /// <summary>
        /// Reads a meter version in one of two layouts and falls back to ExtractFileVersion when
        /// neither parses. With four or more parts, the parts are taken in order. With two or three
        /// parts, the first three digits of the second part become minor, build and debug.
        /// </summary>
        public virtual async Task<(int Major, int Minor, int Build, int Debug)> ExtractMeterVersion(string version)
        {
            bool succeeded = false;
            int major = 0, minor = 0, build = 0, debug = 0;

            if (version.IndexOfAny(new[] { '\\', '/', '-', '_' }) > -1)
            {
                version = await ExtractVersionPartFromFilename(version);
                version = version.Replace("_", ".").Replace(",", ".");
            }

            // get rid of anything that isn't a digit
            version = Regex.Replace(version, @"[^\d]", @".");

            System.Collections.Generic.IList<string> split = new System.Collections.Generic.List<string>(version.Split('.'));
            try
            {
                // A single part such as "5" only sets major and counts as success, giving (5, 0,
                // 0, 0).
                if (1 <= split.Count)
                {
                    succeeded = int.TryParse(split[0], out major);
                }

                // Any part that fails to parse, such as an empty one from two adjacent separators,
                // clears succeeded and sends the whole string to the fallback.
                if (4 <= split.Count)
                {
                    succeeded &= int.TryParse(split[1], out minor);
                    succeeded &= int.TryParse(split[2], out build);
                    succeeded &= int.TryParse(split[3], out debug);
                }
                else if (2 <= split.Count)
                {
                    // Example of the packed layout: "2.345" gives (2, 3, 4, 5). With three parts,
                    // "2.345.7" also gives (2, 3, 4, 5), since only the second part is read. A
                    // second part shorter than three characters makes Substring throw, which the
                    // catch turns into failure.
                    succeeded &= int.TryParse(split[1].Substring(0, 1), out minor);
                    succeeded &= int.TryParse(split[1].Substring(1, 1), out build);
                    succeeded &= int.TryParse(split[1].Substring(2, 1), out debug);
                }
            }
            catch
            {
                succeeded = false;
            }

            // The fallback gets the already dotted string, so it splits it directly. For example,
            // "2.3" fails the packed read and comes back as (2, 3, 0, 0).
            if (!succeeded)
            {
                (major, minor, build, debug) = await ExtractFileVersion(version);
            }

            return (Major: major, Minor: minor, Build: build, Debug: debug);
        }

        public virtual async Task<string> ComposeComparableVersionString(string version)
        {
            (int major, int minor, int build, int debug) = await ExtractFileVersion(version);
            return await ComposeComparableVersionString(major, minor, build, debug);
        }

        public virtual Task<string> ComposeComparableVersionString(int major, int minor, int build, int debug)
        {
            // Major is written as is and minor is padded to three digits; build and debug are
            // appended, padded, only when positive. For example, (1, 2, 3, 0) gives "1.002.003"
            // and (10, 0, 0, 0) gives "10.000".
            string toDevice = $"{major}.{minor:000}";
            if (0 < build)
            {
                toDevice += $".{build:000}";
            }
            if (0 < debug)
            {
                toDevice += $".{debug:000}";
            }
            return Task.FromResult(toDevice);
        }

        public virtual Task<(string FromVersion, string ToVersion, string FullVersion)> GetFromToVersionString(string filePath)
        {
            return GetFromToVersionString(filePath, Model.FirmwareVersion);
        }

        /// <summary>
        /// The base gives three empty strings. The direction hook below always reports an upgrade
        /// with no log message until a derived meter overrides them.
        /// </summary>
        public virtual Task<(string FromVersion, string ToVersion, string FullVersion)> GetFromToVersionString(string filePath, string firmwareVersion)
        {
            return Task.FromResult((FromVersion: string.Empty, ToVersion: string.Empty, FullVersion: string.Empty));
        }

        public virtual Task<(UpdateDirection Direction, string LogMessage)> GetUpdateDirection(string toVersion, string fromVersion)
        {
            return Task.FromResult((Direction: UpdateDirection.Upgrade, LogMessage: string.Empty));
        }

        public virtual async Task<bool> VersionGreaterOrEqualTo(int newMajor, int newMinor, int newBuild, int newDebug, int baseMajor, int baseMinor, int baseBuild, int baseDebug)
        {
            // True for Greater or Same. Less, and Invalid from a comparison that threw, give
            // false.
            VerCompare test = await VersionGreaterLessOrEqualTo(newMajor, newMinor, newBuild, newDebug, baseMajor, baseMinor, baseBuild, baseDebug);

            return VerCompare.Greater == test || VerCompare.Same == test;
        }

        public virtual async Task<bool> VersionGreaterOrEqualTo(string newVersion, string baseVersion)
        {
            VerCompare test = await VersionGreaterLessOrEqualTo(newVersion, baseVersion);

            return VerCompare.Greater == test || VerCompare.Same == test;
        }

        public virtual Task<VerCompare> VersionGreaterLessOrEqualTo(int newMajor, int newMinor, int newBuild, int newDebug, int baseMajor, int baseMinor, int baseBuild, int baseDebug)
        {
            // The numbers are turned into text so the string-array comparison below handles both
            // entry points.
            string[] v1 = { $"{newMajor}", $"{newMinor}", $"{newBuild}", $"{newDebug}" };
            string[] v2 = { $"{baseMajor}", $"{baseMinor}", $"{baseBuild}", $"{baseDebug}" };

            return VersionGreaterLessOrEqualTo(v1, v2);
        }

        public virtual async Task<VerCompare> VersionGreaterLessOrEqualTo(string newVersion, string baseVersion)
        {
            // This set adds the comma to the separators used elsewhere, so "1,2" is also cut as a
            // file name before splitting.
            char[] checkCars = new char[] { '\\', '/', '-', '_', ',' };
            if (newVersion.IndexOfAny(checkCars) > -1)
            {
                newVersion = await ExtractVersionPartFromFilename(newVersion);
            }

            if (baseVersion.IndexOfAny(checkCars) > -1)
            {
                baseVersion = await ExtractVersionPartFromFilename(baseVersion);
            }

            // get rid of anything that isn't a digit
            newVersion = Regex.Replace(newVersion, @"[^\d]", @".");
            baseVersion = Regex.Replace(baseVersion, @"[^\d]", @".");

            // Empty entries are dropped, so dots from runs of non-digits do not create empty
            // parts. For example, "fw_v2_1" is cut to "2_1" and becomes ["2","1"]; against "2.0.9"
            // it compares as Greater, because 1 > 0 at the second part.
            string[] newSplit = newVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
            string[] baseSplit = baseVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);

            return await VersionGreaterLessOrEqualTo(newSplit, baseSplit);
        }

        /// <summary>
        /// Compares part by part, and the first difference decides. Parts that fail to parse count
        /// as 0, and the local names major and minor hold the new and base parts at each position.
        /// Invalid is returned only if an exception occurs, for example with a null array.
        /// </summary>
        public virtual Task<VerCompare> VersionGreaterLessOrEqualTo(string[] v1, string[] v2)
        {
            VerCompare result = VerCompare.Invalid;
            bool resolved = false;
            try
            {
                for (int index = 0; !resolved && index < v1.Length && index < v2.Length; index++)
                {
                    int.TryParse(v1[index], out int major);
                    int.TryParse(v2[index], out int minor);

                    if (major != minor)
                    {
                        result = (major > minor) ? VerCompare.Greater : VerCompare.Less;
                        resolved = true;
                    }
                }

                if (!resolved && v1.Length != v2.Length)
                {
                    if (v1.Length > v2.Length)
                    {
                        for (int index = v2.Length; !resolved && index < v1.Length; index++)
                        {
                            int.TryParse(v1[index], out int major);
                            if (0 < major)
                            {
                                result = VerCompare.Greater;
                                resolved = true;
                            }
                        }
                    }

                    if (!resolved)
                    {
                        for (int index = v1.Length; !resolved && index < v2.Length; index++)
                        {
                            int.TryParse(v2[index], out int minor);
                            if (0 < minor)
                            {
                                result = VerCompare.Less;
                                resolved = true;
                            }
                        }
                    }
                }

                // Equal parts with no positive extra parts, including two empty arrays, count as
                // Same.
                if (!resolved)
                {
                    result = VerCompare.Same;
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Returns every update and unbundle progress field to its starting value, including the
        /// offline flag and the stage and view.
        /// </summary>
        public virtual void ResetProgress()
        {
            HasGoneOffline = false;
            UpdateStage = default;
            UpdateView = default;
            UpdateBar = 0;
            UpdateMessage = string.Empty;
            UpdateProgressSpeed = 0;
            UnbundleProgressBar = 0;
            UnbundleProgressSpeed = 0;
            UnbundleProgressMessage = string.Empty;
            ResultMessage = string.Empty;
        }

        public virtual void OnUpdateProgress(object sender, ProgressEventArgs e)
        {
            // The text chosen depends on the current UpdateStage, so the stage must be set before
            // progress events for that stage arrive.
            int progress = e.Percent;

            string progressMessage;
            string completedMessage;
            switch (UpdateStage)
            {
                case UpdateProgressStage.UpdatingFirmware:
                    progressMessage = (progress == 0)
                        ? MimeMex.Properties.Resources.GIDS_WaitingForCompletion
                        : $"{MimeMex.Properties.Resources.GIDS_InstallingFirmware} - {progress}%";
                    completedMessage = (MimeMex.Properties.Resources.GIDS_FinishingInstall ?? "");
                    break;

                case UpdateProgressStage.UpdatingBle:
                    // Without a valid BLE part in the extracted files, the finishing text is shown
                    // at any percent.
                    progressMessage = !Extracted.BleValid
                        ? (MimeMex.Properties.Resources.GIDS_FinishingInstall ?? "")
                        : (progress == 0)
                            ? MimeMex.Properties.Resources.GIDS_WaitingForCompletion
                            : $"{MimeMex.Properties.Resources.GIDS_UpdatingBLE} - {progress}%";
                    completedMessage = (MimeMex.Properties.Resources.GIDS_FinishingInstall ?? "");
                    break;

                case UpdateProgressStage.Completed:
                    progressMessage = MimeMex.Properties.Resources.GIDS_updateComplete ?? "";
                    completedMessage = MimeMex.Properties.Resources.GIDS_updateComplete ?? "";
                    break;

                // Upload and every stage not listed, such as Error or Finished, use the upload
                // text.
                case UpdateProgressStage.Upload:
                default:
                    progressMessage = $"{MimeMex.Properties.Resources.GIDS_UploadingFirmware} - {progress}%";
                    completedMessage = (MimeMex.Properties.Resources.GIDS_UploadComplete ?? "");
                    break;
            }

            // At 100 or more the stage's completion text replaces the percent text. For example,
            // firmware at 0 shows waiting, at 40 shows installing at 40%, and at 100 shows
            // finishing install.
            string updateMessage = progress < 100 ? progressMessage : completedMessage;
            UpdateMessage = updateMessage;
            UpdateBar = progress;
            // The bar and message are updated first, then the same sender and event are passed on
            // to UpdateProgress subscribers.
            UpdateProgress?.Invoke(sender, e);
        }

        #endregion  // Public Methods

        #region Public Members

        /// <summary>
        /// Only the five stopped, stored, reset, record-done and idle states allow an update; any
        /// other run state returns false.
        /// </summary>
        public virtual bool CheckValidUpdateRunState()
        {
            switch (Model.MeterRunState)
            {
                case RunState.Stopped:
                case RunState.StopStored:
                case RunState.StopReset:
                case RunState.RecordDone:
                case RunState.Idle:
                    return true;
            }
            return false;
        }

        public bool CheckIsAnyUpgradeInProgress()
        {
            // The shared flag covers all meters; the warning is shown when it is set, and the flag
            // is read again for the return value.
            if (LDStateFlags.IsAnyMeterUpgrading)
            {
                ShowWarningMessageAsync(MimeMex.Properties.Resources.GIDS_INFO, MimeMex.Properties.Resources.GIDS_onlyOneUpgrade, LDMessageBoxButton.OK);
            }
            return LDStateFlags.IsAnyMeterUpgrading;
        }

        public virtual Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits the full limit first, then asks whether the last download stamp is newer than the
        /// limit. With a 5 s limit called at t=0, a stamp at t=2 is 3 s old at t=5 and gives true;
        /// a stamp at t=-1 is 6 s old and gives false.
        /// </summary>
        public virtual async Task<bool> CheckIsDownloadingTimeStamp()
        {
            await Task.Delay(LAST_DOWNLOADED_TIME_LIMIT);
            return DateTime.Now - LastDownloadTimeStamp < LAST_DOWNLOADED_TIME_LIMIT;
        }

        public virtual IObservable<int> StartStageTimeout()
        {
            return StartStageTimeout(TimeSpan.FromSeconds(60));
        }

        public virtual IObservable<int> StartStageTimeout(int seconds)
        {
            return StartStageTimeout(TimeSpan.FromSeconds(seconds));
        }

        public virtual IObservable<int> StartStageTimeout(TimeSpan timeout)
        {
            // The ticker is set when this is called, not on subscribe, and fractional seconds are
            // dropped (2.7 s gives 2). Nothing here counts it down.
            StageTicker = (int) timeout.TotalSeconds;
            // Each subscription starts its own one-second interval emitting 0, 1, 2 and so on. It
            // runs until a tick finds StageTicker at 0 or below, for example after
            // StopUpdateTimeout, so the stream ends on the tick after the ticker drops.
            IObservable<int> result = Observable.Defer(() => Observable.Interval(TimeSpan.FromSeconds(1))
                .Select(i => (int)i)
                .TakeWhile(_ => 0 < StageTicker));
            return result;
        }

        public virtual IObservable<int> StartUpdateBarTimeout()
        {
            return StartUpdateBarTimeout(TimeSpan.FromSeconds(5));
        }

        public virtual IObservable<int> StartUpdateBarTimeout(int seconds)
        {
            return StartUpdateBarTimeout(TimeSpan.FromSeconds(seconds));
        }

        public virtual IObservable<int> StartUpdateBarTimeout(TimeSpan timeout)
        {
            // Same scheme as the stage timeout, but driven by UpdateBarTicker, with a 5 s default.
            UpdateBarTicker = (int)timeout.TotalSeconds;
            IObservable<int> result = Observable.Defer(() => Observable.Interval(TimeSpan.FromSeconds(1))
                .Select(i => (int)i)
                .TakeWhile(_ => 0 < UpdateBarTicker));
            return result;
        }

        /// <summary>
        /// Ends the running stage or bar timeout: both tickers drop to 0 and the timeout
        /// subscription is replaced by an empty one, so no timeout fires against the next stage.
        /// </summary>
        public virtual Task StopUpdateTimeout()
        {
            StageTicker = 0;
            UpdateBarTicker = 0;
            if (UpdateTimeoutSub != null)
            {
                UpdateTimeoutSub.Disposable = Disposable.Empty;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves the update to the error stage and tells the container, which then checks its
        /// updating meters.
        /// </summary>
        protected virtual async Task MarkUpdateStageErrorAsync()
        {
            UpdateStage = UpdateProgressStage.Error;
            if (Container != null)
            {
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shows an update failure: the stage moves to Error, the message is shown in a dialog,
        /// then the container checks its updating meters (as the Spartan override does).
        /// </summary>
        protected virtual async Task ShowUpdateError(string output)
        {
            // The message is set before the stage change, so the view shows the error text even
            // when no container is present to show the dialog.
            UpdateMessage = Properties.Resources.GIDS_ERROR;
            await MarkUpdateStageErrorAsync().ConfigureAwait(false);
            if (Container == null)
            {
                return;
            }
            // The title includes the model key; with no model, it ends right after the colon.
            var messageDialog = new MessageDialogViewModel
            {
                Title = $"Error Updating Meter: {Model?.ModelKey}",
                Message = output,
                Button = LDMessageBoxButton.OK,
                Image = LDMessageBoxImage.Error
            };
            await Container.ShowMessageDialog(messageDialog).ConfigureAwait(false);
            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
        }

        #region Meter Command Methods (ICommonMeterCommand)

        /// <summary>
        /// Runs one meter command and gives its JSON: the reply's object on success, an empty
        /// object on failure, and Result/Message set when the command throws.
        /// </summary>
        protected static async Task<JObject> CommandToJObject(Func<Task<JsonResponse?>> command)
        {
            var result = new JObject();
            try
            {
                // A null response, as the command methods return when there is no Model, leaves
                // the empty object in place.
                using var response = await command().ConfigureAwait(false);
                if (response?.Success == true && response.Json is JObject json)
                {
                    result = json;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the command become Result and Message keys instead of reaching
                // the caller.
                result["Result"] = "Failed: Exception";
                result["Message"] = ex.ToFullExceptionString() ?? "";
            }
            return result;
        }

        /// <summary>
        /// Each command comes in three forms: the raw call, which is null without a Model; an Async
        /// form that turns the reply into a JObject; and a blocking form that waits on that task.
        /// </summary>
        public virtual async Task<JsonResponse?> MeterRunCommand() => Model == null ? null : await Model.RunAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterRunAsync() => CommandToJObject(MeterRunCommand);
        public JObject MeterRun() => MeterRunAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterPauseCommand() => Model == null ? null : await Model.PauseAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterPauseAsync() => CommandToJObject(MeterPauseCommand);
        public JObject MeterPause() => MeterPauseAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterStopCommand() => Model == null ? null : await Model.StopAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterStopAsync() => CommandToJObject(MeterStopCommand);
        public JObject MeterStop() => MeterStopAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterStoreCommand() => Model == null ? null : await Model.StoreAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterStoreAsync() => CommandToJObject(MeterStoreCommand);
        public JObject MeterStore() => MeterStoreAsync().GetAwaiter().GetResult();

        /// <summary>
        /// This overload passes a file name to the store call; the lambda captures it so the shared
        /// wrapper can still take a parameterless command.
        /// </summary>
        public virtual async Task<JsonResponse?> MeterStoreCommand(string fileName) => Model == null ? null : await Model.StoreAsync(fileName).ConfigureAwait(false);
        public virtual Task<JObject> MeterStoreAsync(string fileName) => CommandToJObject(() => MeterStoreCommand(fileName));
        public JObject MeterStore(string fileName) => MeterStoreAsync(fileName).GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterResetCommand() => Model == null ? null : await Model.ResetAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterResetAsync() => CommandToJObject(MeterResetCommand);
        public JObject MeterReset() => MeterResetAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterRestoreCommand() => Model == null ? null : await Model.RestoreAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterRestoreAsync() => CommandToJObject(MeterRestoreCommand);
        public JObject MeterRestore() => MeterRestoreAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterFormatCommand() => Model == null ? null : await Model.FormatAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterFormatAsync() => CommandToJObject(MeterFormatCommand);
        public JObject MeterFormat() => MeterFormatAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterFormatRestoreCommand() => Model == null ? null : await Model.FormatRestoreAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterFormatRestoreAsync() => CommandToJObject(MeterFormatRestoreCommand);
        public JObject MeterFormatRestore() => MeterFormatRestoreAsync().GetAwaiter().GetResult();

        public virtual async Task<JsonResponse?> MeterRebootCommand() => Model == null ? null : await Model.RebootAsync().ConfigureAwait(false);
        public virtual Task<JObject> MeterRebootAsync() => CommandToJObject(MeterRebootCommand);
        public JObject MeterReboot() => MeterRebootAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Derived meters judge their own updates. The base reports success with no message and
        /// moves an update it tracks to Finished once the meter is back online.
        /// </summary>
        public virtual Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            // A null update or a meter still on an offline connection leaves both stages
            // untouched. The result is still success with an empty message.
            if (updated?.UpdateViewModel == this && Model?.Connection is not OfflineConnection)
            {
                UpdateStage = UpdateProgressStage.Finished;
                updated.UpdateStage = UpdateStage;
            }
            return Task.FromResult((true, string.Empty));
        }

        #endregion Meter Command Methods

        #endregion  // Public Members
    }
}
