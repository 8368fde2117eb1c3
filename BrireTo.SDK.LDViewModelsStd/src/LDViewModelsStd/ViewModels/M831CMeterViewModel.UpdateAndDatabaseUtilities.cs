/*
 * Supports updates and the meter database for an 831C meter view model. An update archive is
 * extracted and the right file picked, keeping the earlier result while the same archive stays
 * selected. Versions are read from file names and checked against a fixed threshold version to
 * allow or refuse a change. A separate flow uploads IntEt firmware after clearing any unfinished
 * upload or error state left on the meter, and pushes each stage to Container. Database helpers
 * pick a local file, send it to the meter, create users, and download a sanitized copy. StopComms
 * and StartComms share two fields so that only the polling that was running gets restarted.
 */
using System;
using System.IO;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using IZippedFirmwareFile = BrireTo.SDK.LDViewModelsStd.Interface.IZippedFirmwareFile;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
{
    #region Update Utilities

    /// <summary>
    /// Extraction and file selection both run only when nothing is cached in Extracted or a
    /// different archive path is given; otherwise the earlier Extracted result is returned as it
    /// is, with no new selection against the current firmware version.
    /// </summary>
    public override async Task<ExtractedFiles> GetUpdateFileFromArchiveAsync(string filePath)
    {
        var needToExtract = string.IsNullOrEmpty(Extracted.UpdateOrDfuFile) ||
                            Extracted.SelectedFilePath != filePath;
        // extract archive to version-named subfolder and parse out files there
        var extractedFiles = needToExtract
            ? await ExtractFilesFromArchive(filePath).ConfigureAwait(false)
            : Extracted;
        // The following step will be different per product (4206A vs 831C)
        extractedFiles = needToExtract ? await SelectCorrectUpdateFile(extractedFiles, Model.FirmwareVersion).ConfigureAwait(false) : extractedFiles;
        return extractedFiles;
    }
    public override async Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath = null)
    {
        IZippedFirmwareFile fwUtility = new M831CZippedFirmwareUtility(this);
        return await fwUtility.ExtractFirmwareUpdateFiles(filePath, extractPath).ConfigureAwait(false);
    }

    /// <summary>
    /// Selects against the meter's current firmware version, as reported by Model.FirmwareVersion.
    /// </summary>
    public override Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted)
    {
        return SelectCorrectUpdateFile(extracted, Model.FirmwareVersion);
    }
    /// <summary>
    /// A new M831CZippedFirmwareUtility is built on this view model for each call, so the utility
    /// holds no state from one selection to the next.
    /// </summary>
    public override async Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted, string currVersion)
    {
        IZippedFirmwareFile fwUtility = new M831CZippedFirmwareUtility(this);
        return await fwUtility.GetUpdateFileAsync(extracted, currVersion).ConfigureAwait(false);
    }

    public override string GetLatestFirmwareUpdateFilePath()
    {
        return GetPathProgData.Firmware("*.fw831c");
    }

    /// <summary>
    /// The search starts in the user's Desktop folder and matches only the .op831c extension.
    /// </summary>
    public override string GetLatestOptionsUpdateFilePath()
    {
        var defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var filespec = "*.op831c";
        return GetUpdateFilePath(defaultFolder, filespec);
    }

    public override Task<string> ExtractVersionPartFromFilename(string filePath)
    {
        var returnValue = string.Empty;
        try
        {
            var filename = Path.GetFileNameWithoutExtension(filePath);
            var index = filename.IndexOf(value: "_v", StringComparison.OrdinalIgnoreCase);
            returnValue = 0 <= index && index + 2 < filename.Length ? filename[(index + 2)..] : filename;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return Task.FromResult(returnValue);
    }

    /// <summary>
    /// Returns the current firmware version, the file's version and a formatted "from … to …"
    /// message. Both versions go through ExtractFileVersion, so each becomes four dotted parts. An
    /// exception leaves any part not yet set empty.
    /// </summary>
    public override async Task<(string, string, string)> GetFromToVersionString(string filePath, string firmwareVersion)
    {
        var returnTuple = (string.Empty, string.Empty, string.Empty);
        try
        {
            var versionString = await ExtractVersionPartFromFilename(filePath);
            var (toMajor, toMinor, toBuild, toDebug) = await ExtractFileVersion(versionString);
            var (major, minor, build, debug) = await ExtractFileVersion(firmwareVersion);
            returnTuple.Item1 = $"{major}.{minor}.{build}.{debug}";
            returnTuple.Item2 = $"{toMajor}.{toMinor}.{toBuild}.{toDebug}";
            returnTuple.Item3 = string.Format(Resources.GIDS_fromVersionToVersion, returnTuple.Item1, returnTuple.Item2);
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return returnTuple;
    }

    /// <summary>
    /// Item2 stays empty for an allowed upgrade. The other outcomes carry a message for the user.
    /// </summary>
    public override async Task<(UpdateDirection, string)> GetUpdateDirection(string toVersion, string fromVersion)

    {
        var result = (UpdateDirection.SameVersion, string.Empty);

        var fromToVersionString = string.Format(Resources.GIDS_fromVersionToVersion, fromVersion, toVersion);
        const string thresholdVersion = "3.0.6.0"; // last version allowing a downgrade
        var cr = Environment.NewLine;

        // Each switch case is chosen by how toVersion compares with fromVersion. The later checks
        // compare each of the two versions with the threshold in the same way.
        var vcompare = await VersionGreaterLessOrEqualTo(toVersion, fromVersion);
        switch (vcompare)
        {
            case VerCompare.Less:
                result.Item1 = UpdateDirection.Downgrade;
                result.Item2 = string.Format(Resources.GIDS_downgradingFirmware, fromToVersionString) + cr + cr +
                               Resources.GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST;
                var fileCompare = await VersionGreaterLessOrEqualTo(toVersion, thresholdVersion);
                var firmCompare = await VersionGreaterLessOrEqualTo(fromVersion, thresholdVersion);
                if (VerCompare.Greater != fileCompare && VerCompare.Greater == firmCompare)
                {
                    result.Item1 = UpdateDirection.Invalid;
                    result.Item2 = string.Format(Resources.GIDS_theresNoGoingBack, thresholdVersion);
                }

                break;
            case VerCompare.Equal:
                result.Item1 = UpdateDirection.SameVersion;
                result.Item2 = string.Format(Resources.GIDS_sameVersionFirmware, fromToVersionString);
                break;
            case VerCompare.Greater:
                result.Item1 = UpdateDirection.Good;
                fileCompare = await VersionGreaterLessOrEqualTo(toVersion, thresholdVersion);
                firmCompare = await VersionGreaterLessOrEqualTo(fromVersion, thresholdVersion);
                if (VerCompare.Greater == fileCompare && VerCompare.Greater != firmCompare)
                {
                    result.Item1 = UpdateDirection.InvalidDowngrade;
                    result.Item2 = string.Format(Resources.GIDS_invalidFirmwareDowngrade, thresholdVersion);
                }

                break;
        }

        return result;
    }

    /// <summary>
    /// Progress events only change the message and bar during the three upload stages. Events in
    /// every other stage are ignored. At 100 percent or more, the message switches to "Upload
    /// Complete".
    /// </summary>
    public override void OnUpdateProgress(object sender, ProgressEventArgs e)
    {
        switch (UpdateStage)
        {
            case UpdateProgressStage.UploadFw:
            case UpdateProgressStage.UploadOp:
            case UpdateProgressStage.UploadInt:
                var percent = e.Percent;
                var message = percent < 100 ? $"Uploading Firmware - {percent}%" : "Upload Complete";
                UpdateMessage = message;
                UpdateBar = percent;
                break;
        }
    }

    #endregion

    /// <summary>
    /// An empty or null path from the picker counts as a cancel, and nothing is sent to the meter.
    /// </summary>
    public async Task<JObject> UploadDatabase()
    {
        var filePath = await DevPanelVM.PickDatabaseFileToCopy();
        return string.IsNullOrEmpty(filePath)
            ? new JObject { ["Result"] = "Canceled" }
            : await CopyDatabaseToMeter(filePath);
    }

    public async Task<JObject> CopyDatabaseToMeter(string filePath)
    {
        return await MyModel.CopyDatabaseToMeter(filePath);
    }

    /// <summary>
    /// The result stays "Failed" unless the query reports success. Then it becomes the response
    /// JSON.
    /// </summary>
    public async Task<JObject> CrudUser(JObject userInfo, string cmd)
    {
        var result = new JObject { ["Result"] = "Failed" };
        using var resp = await new UsersDbAccess(Model.Connection)
            .UsersTable.DbTools.SendQuery(cmd: cmd, content: userInfo);
        if (resp?.Success == true)
        {
            // When the meter reports no admin accounts and this call creates a user with Perm 7,
            // the session logs in as that new user. The login result does not affect what is
            // returned.
            if (1 == HasNoAdminAccounts
                && "createUser" == cmd
                && 7 == (int)userInfo["Perm"])
            {
                var bundle = new JObject();
                var cred = new JObject
                {
                    ["User"] = userInfo["User"],
                    ["Pass"] = userInfo["Pass"]
                };

                bundle["UserInfo"] = userInfo;
                bundle["cred"] = cred;

                await TryLogin(bundle);
            }
            result = resp.Json as JObject;
        }

        return result;
    }

    /// <summary>
    /// Returns "Canceled" unless the file dialog reports a true result. An exception during the
    /// copy is turned into "Failure".
    /// </summary>
    public async Task<JObject> DownloadSanitizedDatabase()
    {
        var setupsDir = new DirectoryInfo(DevPanelVM?.DataStoreProvider.GetPathToSetups("831c"));
        var result = new JObject { ["Result"] = "Canceled" };
        var viewModel = new FileDialogViewModel(false)
        {
            Filter = "Accounts/Schedule Database|*.lddb"
        };
        // The setups folder is created if needed so the dialog can open in it.
        if (false == setupsDir.Exists)
            setupsDir.Create();
        viewModel.InitialDirectory = setupsDir.FullName;
        await DialogService.InvokeFile(viewModel);

        if (viewModel.Result == true)
        {
            try
            {
                result = await CopyDatabaseFromMeter(viewModel.FilePath);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                result["Result"] = "Failure";
            }
        }

        return result;
    }

    public async Task<JObject> CopyDatabaseFromMeter(string filePath)
    {
        var result = new JObject { ["Result"] = "Failure, database didn't sanitize!" };
        // Any older file is deleted first, so the later existence and size check reflects only
        // this download.
        if (File.Exists(filePath))
            File.Delete(filePath);
        // The file is transferred only after this command succeeds. If the command fails, the
        // "didn't sanitize" failure is returned.
        using var resp = await Model.Connection.GetJsonAsync("sdk?func=sendcommand&id=1397965890");
        if (resp?.Success == true) // It's important for the database to be uninitialized when it is downloaded
        {
            // It will be uninitialized, so don't bother doing so
            await TransferFile(false, VerbatimTransferFileType.RawDbFile, "sanitized.lddb", filePath);
            // Success requires the file to exist and to be longer than zero bytes.
            result["Result"] = File.Exists(filePath) && new FileInfo(filePath).Length > 0 ? "Success" : "Failure, database didn't download!";
        }

        return result;
    }

    public override async Task<JsonResponse> MeterFormatCommand()
    {
        return await Model?.FormatAsync();
    }

    public override Task SetUpdateAvailability()
    {
        var isOtherTypes = UpdateKind.Firmware == InProgressUpdateKind || UpdateKind.Options == InProgressUpdateKind;

        // Firmware updates stay possible while another meter updates, as long as that update is
        // neither Firmware nor Options. For example, with an IntEt update running elsewhere and
        // this meter online and idle, firmware is still available.
        IsFirmwareUpdateAvailable =
            IsOnline && !IsUpdateInProgress && (!IsAnyMeterUpdateInProgress || !isOtherTypes);

        // Options and IntEt availability exclude each other through Model.IsIntEt. Both need no
        // update running on any meter.
        IsOptionsUpdateAvailable =
            IsOnline && !Model.IsIntEt && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;

        IsIntEtUpdateAvailable =
            IsOnline && Model.IsIntEt && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;

        return Task.CompletedTask;
    }

    /// <summary>
    /// The stage is pushed to Container after each change so the container sees every step.
    /// UploadComplete is set whether or not the upload succeeded.
    /// </summary>
    protected async Task<JsonResponse> UpdateMeterIntEtAsync(string fileName, CancellationToken token)
    {
        var uft = UpdateFileType.IntEtFirmware;
        var flags = 0;

        JsonResponse result;
        try
        {
            await CleanupUnfinishedUpload("et").ConfigureAwait(false);
            // Any unfinished "et" upload or error state is cleared first, and then the file is
            // sent with flags 0.
            result = await MyModel.UpdateMeterAsync(fileName, uft, token, flags).ConfigureAwait(false);
            UpdateStage = UpdateProgressStage.UploadComplete;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            if (result?.Success == true)
            {
                UpdateSucceeded = true;
                UpdateView = UpdateProgressView.Progress;
                UpdateStage = UpdateProgressStage.Extracting;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                UnbundleProgressVisibility = false;
                UnbundleProgressMessage = Resources.GIDS_extracting;
                // Each of the two fixed ten-second waits honours the token. A cancel there throws,
                // and the catch below turns it into a failed response.
                await Task.Delay(10000, token).ConfigureAwait(false);
                UpdateView = UpdateProgressView.SlimVert;
                UpdateStage = UpdateProgressStage.Success;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                ResultMessage = Resources.GIDS_upgradeSuccessful + Environment.NewLine + Environment.NewLine +
                                Resources.GIDS_waitForIntEtToRestart;
                await Task.Delay(10000, token).ConfigureAwait(false);
                // After success the stage is set to UploadOp, and Container marks this meter
                // offline while it restarts.
                UpdateStage = UpdateProgressStage.UploadOp;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                await Container.SetToOffline(this, true).ConfigureAwait(false);
            }
            else
            {
                // failed, clear progress
                UpdateView = UpdateProgressView.SlimVert;
                UpdateStage = UpdateProgressStage.Failed;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                // Only this specific error code from the response switches ResultMessage to the
                // cancelled text. Other failures leave ResultMessage as it was.
                if (result != null && -2147266535 == (int)result.Error)
                    ResultMessage = Resources.GIDS_updateCancelled;
            }
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a response with Success false and
            // the full exception text.
            var msg = ex.ToFullExceptionString();
            result = new JsonResponse
            {
                Success = false,
                ErrorMsg = msg
            };
        }
        return result;
    }

    /// <summary>
    /// Checks upload status, then update status, for the given kind. Each polling loop makes up to
    /// nine attempts: responseTries runs 1 to 9 and stops when it reaches 10, with a one-second
    /// pause after each failed attempt. The status object is read under either "Status" or
    /// "status".
    /// </summary>
    private async Task<JsonResponse> CleanupUnfinishedUpload(string utype, string reason = "abort")
    {
        var responseTries = 1;
        JsonResponse result;
        JToken json;

        // Check if an upload of firmware has been started, but not been completed, because if so we need to issue the EndUpload verb with abort..
        bool goodResponse;
        do
        {
            using (result = await Model.GetUploadStatusAsync(utype))
            {
                goodResponse = result?.Success == true;
                json = goodResponse ? result?.Json?["Status"] ?? result?.Json?["status"] : null;
                if (!goodResponse)
                    await Task.Delay(1000);
            }
            if (goodResponse) break;
        } while (++responseTries < 10);

        if (json is JObject status)
            try
            {
                // {"status":{"name":"","size":0,"received":0,"useUpload":false}}
                var name = status["name"]?.ToString();
                // A missing size or received value counts as 0. For example, name "a.fw" with size
                // 5000 and received 1200 triggers EndUploadAsync, while an empty name never does.
                var size = (int)(status["size"] ?? 0);
                var received = (int)(status["received"] ?? 0);
                if (!string.IsNullOrEmpty(name) && size != received)
                    // Abort to prevent partial file transmissions (which result in a file not found error when next attempting to update meter)
                    // docs: param is "abort" or "finish", but for compatibility with old device protocol,
                    // if "finish" then empty the buffer if the file has not yet been received in full
                    await Model.EndUploadAsync(reason);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

        // Unlock the download as well, just in case the user had more to say beyond their last upload command..
        responseTries = 1;
        // The json variable is reused here. If all nine attempts fail it stays null, and no error
        // clearing follows.
        do
        {
            using (result = await Model.GetUpdateStatusAsync(utype))
            {
                goodResponse = result?.Success == true;
                json = goodResponse ? result?.Json?["Status"] ?? result?.Json?["status"] : null;
                if (!goodResponse)
                    await Task.Delay(1000);
            }
            if (goodResponse) break;
        } while (++responseTries < 10);

        // only issue the Clear Error verb if any error exists, by evaluating the entire status object
        // via string comparision  since currently any set property causes a "!{}" string representation..
        if (json is JObject updateStatus && updateStatus.ToString() != "{}")
        {
            // The flags are cleared with this fixed mask, retried in the same nine-attempt
            // pattern.
            uint mask = 0x3C000000;
            // clear errors forcefully (otherwise fw will not perform an update)
            responseTries = 1;
            do
            {
                using (var cleared = await Model.ClearErrorFlagsAsync(mask))
                {
                    goodResponse = cleared?.Success == true;
                    if (!goodResponse)
                        await Task.Delay(1000);
                }
                if (goodResponse) break;
            } while (++responseTries < 10);
        }

        return result;
    }

    /// <summary>
    /// The two commands are created lazily on first access and then reused.
    /// </summary>
    private ReactiveCommand<MessagePayload, Unit> _cancelUpdateCommand;
    private ReactiveCommand<MessagePayload, Unit> _attemptProcessReboot;
    /// <summary>
    /// StopComms records these flags and StartComms reads them, so StartComms should follow a
    /// StopComms call.
    /// </summary>
    private bool _panelWasActive;
    private bool _statusWasActive;

    /// <summary>
    /// Cancels the running update: sets CancelUpdate, which the upload and unbundling loops read,
    /// and cancels UpdateCts, whose token the update methods were given.
    /// </summary>
    public ReactiveCommand<MessagePayload, Unit> CancelUpdateCommand => _cancelUpdateCommand ??= ReactiveCommand.Create<MessagePayload>(_ =>
    {
        CancelUpdate = true;
        UpdateCts?.Cancel();
    });

    /// <summary>
    /// Runs the reboot-only process (DoStandardUpdateWithUI): the meter is taken offline and
    /// awaited while it cycles power.
    /// </summary>
    public ReactiveCommand<MessagePayload, Unit> AttemptProcessReboot => _attemptProcessReboot ??= ReactiveCommand.CreateFromTask<MessagePayload>(_ => DoStandardUpdateWithUI());

    /// <summary>
    /// Clears the cancel flag an earlier update left set, so it does not stop the next one. A
    /// running update keeps its flag.
    /// </summary>
    private Task ResetDeviceViewModel()
    {
        if (!IsUpdateInProgress)
        {
            CancelUpdate = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the panel and status polling, remembering which of them ran, and waits settleMs so
    /// requests already sent can finish before the update traffic starts.
    /// </summary>
    private async Task StopComms(int settleMs)
    {
        (_panelWasActive, _statusWasActive) = (IsPanelUpdateActive, IsStatusUpdateActive);
        // The snapshot is taken before these stop calls so that it records the state from before
        // the stop.
        OnStopPanelUpdate();
        OnStopStatusUpdate();
        await Task.Delay(settleMs).ConfigureAwait(false);
    }

    /// <summary>
    /// Restarts the polling StopComms stopped; what was not running stays off.
    /// </summary>
    private Task StartComms()
    {
        if (_panelWasActive)
        {
            OnStartPanelUpdate();
        }
        if (_statusWasActive)
        {
            OnStartStatusUpdate();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Logs in with bundle["cred"] (User and Pass). On success the connection takes
    /// bundle["UserInfo"] as the logged-in user, which UserInfo follows.
    /// </summary>
    private async Task<bool> TryLogin(JObject bundle)
    {
        using var response = await Model.SendLoginCredentials((JObject)bundle["cred"]).ConfigureAwait(false);
        if (response?.Success != true)
        {
            return false;
        }
        Model.Connection.LoginUserInfo = (JObject)bundle["UserInfo"];
        return true;
    }
}
