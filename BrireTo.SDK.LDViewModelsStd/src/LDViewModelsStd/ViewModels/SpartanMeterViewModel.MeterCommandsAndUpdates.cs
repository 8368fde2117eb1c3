/*
 * Connects the UI of a Spartan meter view to its meter model (MyModel and Model): it parses status
 * JSON into properties, turns those properties into info panel text, forwards commands, and drives
 * firmware and options updates. Status flows from ParseJson through ExtractJsonProperty into
 * properties such as RunTime, Dose1Mode and Leq. SetDoseModeTags chooses which tags the panel
 * shows, and the TransformMetric overloads format each tag. Panel polling lives in a single
 * SerialDisposable, so each start replaces the previous subscription and each stop clears it.
 * Updates reset the shared progress state (UpdateCts, UpdateStage, UpdateMessage, UpdateBar), pick
 * a file through ChooseUpdateFile and write it, and EvaluateUpdateSuccess then clears the
 * in-progress flags.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Commands

        /// <summary>
        /// Force meter to USB DFU mode & to update firmware
        /// </summary>
        public ReactiveCommand<Unit, Unit> UpdateDfuModeCommand => _updateDfuModeCommand;

        /// <summary>
        /// Start updating the info panel
        /// </summary>
        public virtual ReactiveCommand<Unit, Unit> StartPanelUpdateCommand => _startPanelUpdateCommand;

        /// <summary>
        /// Stop updating the info panel
        /// </summary>
        public virtual ReactiveCommand<Unit, Unit> StopPanelUpdateCommand => _stopPanelUpdateCommand;

        #endregion Commands

        #region Private Methods

        /// <summary>
        /// Gets or sets whether the model should stop communicating with the device or not.
        /// </summary>
        public bool Suspended
        {
            get { return _suspended; }
            set
            {
                // The branch below runs on every set, even when the value is unchanged, so
                // assigning true twice calls StopStatusUpdates twice.
                this.RaiseAndSetIfChanged(ref _suspended, value);
                if (_suspended)
                {
                    // When MyModel is null, only the flag changes and no call reaches the device.
                    MyModel?.StopStatusUpdates();
                }
                else
                {
                    MyModel?.StartLiveDataUpdates();
                }
            }
        }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            // For example, with HeaderText "Spartan 1" this gives "SpartanMeterViewModel Spartan
            // 1".
            return $"{GetType().Name} {HeaderText}";
        }

        /// <summary>
        /// Parse jObject as if it contains a full status list (similar to base version).
        /// Necessary because the Get Status Call on Spartan meter also includes the DateTime value inside the json
        /// </summary>
        /// <param name="json">Json containing information meant to be parsed into properties</param>
        /// <returns></returns>
        public override async Task ParseJson(JObject json)
        {
            if (json != null)
            {
                // The packet is re-parsed from its text, so the lookup below works on a new
                // JObject and the caller's object is left as it was.
                var packetJobj = JObject.Parse(json.ToString());
                // The status block is looked up as "status", then "Status", and otherwise the
                // whole packet is used. For example, {"status":{"runtime":5}} yields the inner
                // object, while {"runtime":5} yields the packet itself.
                var status = packetJobj?["status"] ??
                             packetJobj?["Status"] ??
                             packetJobj;

                // A status that is an array or a plain value, such as "status":"ok", parses
                // nothing.
                if (status is JObject statusObj)
                {
                    foreach (var pair in statusObj)
                    {
                        // Each property is awaited before the next one, so the properties are
                        // applied in document order.
                        await ExtractJsonProperty(pair);
                    }
                }
            }
        }

        // Status keys, as IterateByKeyAsync matches them; no file names the clock key, so it is
        // the name of the model property it fills.
        private const string PHONE_DATE_TIME_ID = "datetime";
        private const string RUN_TIME_ID = "runtime";
        private const string DOSE1_MODE_ID = "dose1mode";
        private const string ALERT_STATE_ID = "alertstate";
        private const string DOSE1_WEIGHT_ID = "dose1weight";
        private const string DOSE1_DOSE_ID = "dose";
        private const string MEAS_LEQ_ID = "leq";

        /// <summary>
        /// Parse and extract a single Json Property
        /// </summary>
        /// <param name="pair">Property/Value pair to parse and extract</param>
        /// <returns></returns>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            // The setters run on a thread-pool thread. A value that the casts below cannot convert
            // throws, and the exception surfaces through the awaited task into ParseJson, which
            // ends its loop.
            await Task.Run(() =>
            {
                switch (pair.Key)
                {
                    case PHONE_DATE_TIME_ID:
                        string dateTimeString = (string)pair.Value;
                        IMeterModel model = MyModel;
                        // The clock string is stored on the model as received, not on this view
                        // model.
                        model.DateTime = dateTimeString;
                        break;

                    case RUN_TIME_ID:
                        this.RunTime = (int)pair.Value;
                        break;

                    case DOSE1_MODE_ID:
                        this.Dose1Mode = (int)pair.Value;
                        // This must follow the assignment above so the panel tags match the mode
                        // that just arrived.
                        SetDoseModeTags(this.Dose1Mode);
                        break;

                    case ALERT_STATE_ID:
                        this.AlertState = (int)pair.Value;
                        break;

                    case DOSE1_WEIGHT_ID:
                        this.Dose1Weight = (int)pair.Value;
                        break;

                    case DOSE1_DOSE_ID:
                        // Dose and Leq are read as float, while the other keys are read as int.
                        this.Dose = (float)pair.Value;
                        break;

                    case MEAS_LEQ_ID:
                        this.Leq = (float)pair.Value;
                        break;

                    default:
                        // Keys that are not listed above are ignored.
                        break;
                }
            });
        }

        /// <summary>
        /// Builds panel text for integer metrics. Any tag other than the two below returns an empty
        /// string.
        /// </summary>
        public string TransformMetric(string tag, int metric)
        {
            string result = string.Empty;

            switch (tag)
            {
                //"TAG_RUN_TIME"
                case "TAG_RUN_TIME":
                    // TotalHours is used so the hours are not capped at 24. For example, metric
                    // 90061 gives TotalHours 25.02, Minutes 1 and Seconds 1, which formats as
                    // "25:01:01", and the result is "Run: 25:01:01" while the meter is running.
                    TimeSpan t = System.TimeSpan.FromSeconds(metric);
                    string runTimeString = string.Format("{0:D2}:{1:D2}:{2:D2}",
                        (int)t.TotalHours,
                        t.Minutes,
                        t.Seconds);
                    result = $"{GetStateString()}: {runTimeString}";
                    break;

                // Dose Config
                case "TAG_DOS1_CONFIG":
                    // The integer is cast to the DoseConfig enum and underscores become spaces. A
                    // value with no named member prints as its digits.
                    result = ((DoseConfig)metric).ToString().Replace("_", " ");
                    break;
            }

            return result;
        }

        /// <summary>
        /// This function does a conversion from the MeterRunState enum to human readable string for the 
        /// UI tag: "Stop", "Run", or "Pause" (as seen on the product tab)
        /// </summary>
        /// <returns></returns>
        string GetStateString()
        {
            // "Stop" is the fallback for Stopped and for any other state that is not listed below.
            string runTimeState = "Stop";

            // The state is read when the text is formatted, so it reflects the current run state
            // rather than the state when the runtime value arrived.
            switch (Model.MeterRunState)
            {
                case RunState.Running:
                    runTimeState = "Run";
                    break;
                case RunState.Paused:
                    runTimeState = "Pause";
                    break;
            }

            return runTimeState;
        }

        public string TransformMetric(string tag, float metric)
        {
            string result = string.Empty;

            try
            {
                switch (tag)
                {
                    //"TAG_DOSE1_PDOSE"
                    case "TAG_DOSE1_PDOSE":
                        // Only mode 0 formats the metric, to one decimal place: 42.36 gives "P.
                        // Dose: 42.4 %". Other modes reuse the current text of _infoBlock3, or
                        // "Was Null" when the block or its value is null.
                        if (Dose1Mode == 0)
                        {
                            result = string.Format("P. Dose: {0:0.0} %", metric);

                            break;
                        }
                        else
                        {
                            result = _infoBlock3?.Value ?? "Was Null";

                        }

                        break;

                    //"TAG_DOSE1_DOSE"
                    case "TAG_DOSE1_DOSE":
                        // The format rounds to a whole number, so 99.6 gives "Dose: 100 %".
                        result = string.Format("Dose: {0:0} %", metric);
                        break;

                    //"TAG_MEAS_LEQ"
                    case "TAG_MEAS_LEQ":
                        var weight = Dose1Weight;
                        var type = -1;

                        // Only mode 1 builds Leq text, and it uses the Leq property, not the
                        // metric argument. For example, Leq 85.27 gives "<weighting string>: 85.3
                        // dB".
                        if (Dose1Mode == 1)
                        {
                            result = $"{SlmLegacy.MakeLWeightDetectorString(weight, type, "eq")}: {Leq:0.0} dB";
                        }
                        else
                        {
                            result = _infoBlock3?.Value ?? "Was Null";
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is absorbed, and the method returns whatever result held when it
                // was thrown.
                var mssg = ex.Message;
            }

            return result;
        }

        public string TransformMetric(string tag, string metric)
        {
            // Returns an empty string for every tag and value.
            string result = string.Empty;

            return result;
        }

        public IObservable<Unit> OnStartPanelUpdate()
        {
            bool showMeterDebug = ShowDebug;

            // The flag is set before the subscription exists, so it reads true even if the model
            // call below throws.
            IsPanelUpdateActive = true;

            var observable = MyModel.StartPanelUpdateRx(StatusInterval);

            // Created once, on the first start, and reused by every later start and stop.
            if (PanelSub == null)
            {
                PanelSub = new SerialDisposable { Disposable = Disposable.Empty };
            }

            // Assigning to the SerialDisposable disposes the previous subscription, so calling
            // start twice leaves only one polling stream running.
            PanelSub.Disposable = observable.Subscribe(x =>
               {
                   bool showHere = ShowDebug;

                   var response = x;
                   // Only a JsonResponse with non-null Json updates the panel. Json that is not a
                   // JObject, such as an array, sets PanelInfoJson to null.
                   if (response is JsonResponse jResp)
                   {
                       if (jResp.Json != null)
                       {
                           Model.PanelInfoJson = jResp.Json as JObject;
                       }
                   }
               },
               ex =>
               {
                   // Errors are absorbed here, so a failing stream ends without throwing to the
                   // caller, and PanelSub keeps the ended subscription until the next start or
                   // stop.
                   bool showHere = ShowDebug;
               },
               () =>
               {
                   bool showHere = ShowDebug;
               });

            // The returned sequence completes at once. The polling itself lives in PanelSub, not
            // in what the command observes.
            return
                Observable.Empty<Unit>(Unit.Default);
        }

        public IObservable<Unit> OnStopPanelUpdate()
        {
            bool showMeterDebug = ShowDebug;

            // If stop is called before any start, PanelSub is null and only the flag changes.
            IsPanelUpdateActive = false;

            if (PanelSub != null)
            {
                // Replacing the inner disposable disposes the running panel subscription.
                PanelSub.Disposable = Disposable.Empty;
            }

            return
                Observable.Empty<Unit>(Unit.Default);
        }

        protected string GetRunTime()
        {
            var time = $"Run: {RunTime:hh':'mm':'ss}";

            return time;
        }

        protected void SetAlertStateColor()
        {
            string colorResource = string.Empty;
            // Gray is the default icon. It is kept when the alert state is not 0, 1 or 2.
            var imageId = ImageId.Spartan_Gray;

            try
            {
                // Mapping: 2 gives red, 1 gives yellow and 0 gives the standard blue. Any other
                // value leaves colorResource empty, so neither the color nor the icon changes.
                switch (AlertState)
                {
                    case 2:
                        colorResource = "RedColorBrush";
                        imageId = ImageId.Spartan_Red;
                        break;

                    case 1:
                        colorResource = "YellowColorBrush";
                        imageId = ImageId.Spartan_Yellow;
                        break;

                    case 0:
                        colorResource = "StandardLightBlueBrush";
                        imageId = ImageId.Spartan;
                        break;
                }

                // An undefined connection forces the gray icon, but the color from the alert state
                // is still applied.
                if (Model.Connection.ConnectionType == ConnectionType.eUndefined)
                    imageId = ImageId.Spartan_Gray;

                if (!string.IsNullOrEmpty(colorResource))
                {
                    // When the resource dictionary is null, the current InfoPanelColor is kept.
                    InfoPanelColor = ResourceMgr.Resources?[colorResource].ToString() ?? InfoPanelColor;
                    MeterIcon = imageId;
                }
            }
            catch (Exception ex)
            {
                // A failure during the lookup is absorbed. MeterIcon is not set when the exception
                // comes from the line that sets the color.
                var exceptionMessage = ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Get the Date & Time from a Connected Meter that has its own internal clock.
        /// </summary>
        /// <returns>A task containing a Tuple of Date & Time strings</returns>
        public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
        {
            // secs and usecs are ignored. This always returns a completed task holding two empty
            // strings.
            var result = new Tuple<string, string>(string.Empty, string.Empty);

            return Task.FromResult(result);
        }

        public Task<JObject> UpdateCalHistory(bool getAll)
        {
            Task<JObject> response = MyModel.UpdateCalHistory(getAll);

            return response;
        }

        public async Task<JObject> GetSettings()
        {
            JObject response = new JObject();

            // The full property fetch must finish before MeasPropsJson and SystemPropsJson are
            // read, or they would still hold their earlier values.
            await MyModel.GetAllProperties();
            // get full props and create setup jObject

            response = new JObject
            {
                ["MeasProperties"] = MyModel.MeasPropsJson,
                ["SysProperties"] = MyModel.SystemPropsJson
            };

            return response;
        }

        public Task<JObject> UploadSettingsFile(string fullPath)
        {
            Task<JObject> response;
            // A null result covers both a missing file and unparsable JSON. Both lead to a Failure
            // object without contacting the meter.
            JObject setupObject = ReadSetupFile(fullPath);

            if (setupObject != null)
            {
                response = SetSettings(setupObject);
            }
            else
            {
                response = Task.FromResult(new JObject
                {
                    ["Result"] = "Failure",
                    ["Message"] = $"Unable to read/parse {fullPath}."
                });
            }

            return response;
        }

        public JObject ReadSetupFile(string fullPath)
        {
            JObject response = null;

            // A missing file returns null without an exception. Errors from ReadAllText, such as a
            // denied access, are outside the try and propagate.
            if (File.Exists(fullPath))
            {
                var jsonString = File.ReadAllText(fullPath);

                try
                {
                    // Malformed JSON, or JSON whose root is not an object (for example an array),
                    // throws here and leaves the response null.
                    response = JObject.Parse(jsonString);
                }
                catch
                {
                }
            }

            return response;
        }

        public Task<JObject> GetCalibrationHistory(int startRecord, int endRecord)
        {
            Task<JObject> response = MyModel.GetCalibrationHistory(startRecord, endRecord);

            return response;
        }

        /// <summary>
        /// When no argument is passed, accept is the zero value of YesNo.
        /// </summary>
        public Task<JObject> AcceptCal(YesNo accept = default)
        {
            Task<JObject> response = MyModel.AcceptCalibration(accept);

            return response;
        }

        public Task<JObject> StartCalCheck()
        {
            return MyModel.StartCalCheck();
        }

        public Task BuzzHaptics(bool longPress)
        {
            return MyModel.BuzzHaptics(longPress);
        }

        private bool _formatCmdInProgress;
        public bool FormatCmdInProgress
        {
            get => _formatCmdInProgress;
            set => this.RaiseAndSetIfChanged(ref _formatCmdInProgress, value);
        }

        public Task<JObject> GetLastCalibration()
        {
            Task<JObject> response = MyModel.GetLastCalibration();

            return response;
        }

        public Task<JObject> CalibrateMeter()
        {
            Task<JObject> response = MyModel.CalibrateMeter();

            return response;
        }

        public Task<JObject> LockMeter()
        {
            Task<JObject> response = MyModel.LockMeter();

            return response;
        }

        public Task<JObject> UnlockMeter()
        {
            Task<JObject> response = MyModel.UnlockMeter();

            return response;
        }

        public Task<JObject> RebootMeter()
        {
            // The view's Header is passed to the model along with the reboot request.
            Task<JObject> response = MyModel.RebootMeter(Header);

            return response;
        }

        public Task<JObject> GetAboutInfo()
        {
            Task<JObject> response = MyModel.GetAboutInfo();

            return response;
        }

        public Task<JObject> FormatRestore()
        {
            Task<JObject> response = MyModel.FormatRestore(Header);

            return response;
        }

        public Task<JObject> SetClock(int sinceEpoch)
        {
            Task<JObject> response = MyModel.SetClock(sinceEpoch);

            return response;
        }

        public Task<JObject> SyncClock()
        {
            // The clock value is the number of seconds between local time (DateTime.Now, not UTC)
            // and LDConstants.Epoch, rounded to the nearest second. For example, 1000.6 s becomes
            // 1001. Math.Round uses banker's rounding, so 1000.5 becomes 1000.
            var clockDiff = DateTime.Now - LDConstants.Epoch;
            var sinceEpoch = (int)Math.Round(clockDiff.TotalSeconds);

            var response = SetClock(sinceEpoch);

            return response;
        }

        public Task<JObject> AddNote(string noteText)
        {
            Task<JObject> response = MyModel.AddNote(noteText);

            return response;
        }

        public Task<JArray> GetNotes()
        {
            Task<JArray> response = MyModel.GetNotes();

            return response;
        }

        public Task<JObject> SetSettings(JObject newSettings)
        {
            Task<JObject> response = MyModel.SetSettingsToMeter(newSettings);

            return response;
        }

        public Task<JObject> StartLiveDataUpdates()
        {
            Task<JObject> response = null;

            // When the view is not active, the method returns a null task. Callers must check for
            // null before awaiting, because awaiting a null task throws.
            if (IsActive)
            {
                response = MyModel.StartLiveDataUpdates();
            }

            return response;
        }

        public Task<JObject> StartMinStatusUpdates()
        {
            Task<JObject> response = null;

            if (IsActive)
            {
                response = MyModel.StartMinStatusUpdates();
            }

            return response;
        }

        public Task<JObject> DumpLocalFile(string fileName)
        {
            Task<JObject> response = MyModel.DumpLocalFile(fileName);

            return response;
        }

        public Task<JObject> StopLiveDataUpdates()
        {
            // Unlike the start methods, stopping does not check IsActive. It makes the same model
            // call as setting Suspended to true.
            Task<JObject> response = MyModel.StopStatusUpdates();

            return response;
        }

        public async Task<JObject> SetRunStateOption(int state)
        {
            // The current run state is sent along with the requested one, so the model can decide
            // on the transition.
            return await MyModel.ChangeMeterState(state, Model.MeterRunState);
        }

        public override async Task<JObject> SetRunState(int state)
        {
            // The int is cast to RunState without a range check.
            return await MyModel.SetRunState((RunState)state);
        }

        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            // Success starts as true, so a request for the state the meter is already in counts as
            // success and still refreshes the meter mode below.
            var result = new JsonResponse { Success = true };
            var currentState = Model.MeterRunState;

            switch (state)
            {
                case RunState.Running:
                    if (state != currentState)
                    {
                        result.FromRawResponse(await Model.RunAsync());
                    }

                    break;
                case RunState.Stopped:
                    if (state != currentState)
                    {
                        result.FromRawResponse(await Model.StopAsync());
                    }

                    break;
                case RunState.Paused:
                    // Pause is sent only from Running. From Stopped or Paused, no command is sent
                    // and the result stays successful.
                    if (currentState == RunState.Running)
                    {
                        result.FromRawResponse(await Model.PauseAsync());
                    }

                    break;
            }

            // FromRawResponse can set Success to false. In that case the meter mode is not
            // refreshed.
            if (result.Success)
            {
                await MyModel.UpdateMeterMode();
            }

            return result;
        }

        public override IObservable<Unit> OnFirmwareUpdate()
        {
            // If another upgrade is already in progress, this observable completes at once. The
            // progress fields below have still been reset and the modal view shown.
            var retVal = Observable.FromAsync(() => Task.CompletedTask);

            // Each run gets a new token source, and its token is the one passed to the update.
            UpdateCts = new CancellationTokenSource();
            ResetProgress();
            UpdateStage = UpdateProgressStage.UpdatingFirmware;
            UpdateView = UpdateProgressView.Modal;
            UpdateMessage = $"{Resources.GIDS_updatingFirmware}...";
            UpdateBar = 0;

            if (!CheckIsAnyUpgradeInProgress())
            {
                // This global flag and IsUpdateInProgress are cleared in EvaluateUpdateSuccess.
                LDStateFlags.IsAnyMeterUpgrading = true;
                IsUpdateInProgress = true;

                // The last DFU path from the developer panel takes precedence. Without it, a
                // non-empty UpdateFilePath from earlier is kept, and only an empty one falls back
                // to the newest bundled firmware.
                if (!string.IsNullOrEmpty(DevPanelVM?.LastDfuFilePath))
                {
                    UpdateFilePath = DevPanelVM?.LastDfuFilePath;
                }

                if (string.IsNullOrEmpty(UpdateFilePath))
                {
                    UpdateFilePath = GetLatestFirmwareUpdateFilePath();
                }

                var ft = FileTypes.GetFileType(Model.MeterType, UpdateType.Firmware);

                // ChooseUpdateFile yields the path to use, which may differ from the suggested
                // one. The write starts only after that path is known.
                retVal = ChooseUpdateFile(ft, UpdateFilePath).ContinueWithAsync(async path =>
                {
                    UpdateFilePath = path;

                    // Only a non-null path is remembered on the developer panel.
                    if (DevPanelVM != null && UpdateFilePath != null)
                    {
                        DevPanelVM.LastDfuFilePath = UpdateFilePath;
                    }

                    await UpdateMeterAsync(UpdateFilePath, ft, UpdateCts.Token);
                }).ToObservable();
            }

            return retVal;
        }

        public override IObservable<Unit> OnOptionsUpdate()
        {
            // Unlike the firmware path, there is no check for another upgrade here, and the global
            // upgrade flag is not set.
            UpdateCts = new CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.UpdatingFirmware;
            UpdateView = UpdateProgressView.Modal;
            UpdateMessage = $"{Resources.GIDS_updatingOptions}...";
            UpdateBar = 0;

            // The suggested file is always the newest options file on the desktop, replacing any
            // earlier path.
            UpdateFilePath = GetLatestOptionsUpdateFilePath();

            var ft = FileTypes.GetFileType(Model.MeterType, UpdateType.Options);

            return ChooseUpdateFile(ft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                UpdateFilePath = path;
                await UpdateMeterAsync(UpdateFilePath, ft, UpdateCts.Token);
            }).ToObservable();
        }

        public IObservable<Unit> OnDfuModeUpdate()
        {
            UpdateCts = new CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.UpdatingFirmware;
            UpdateView = UpdateProgressView.Modal;
            UpdateMessage = $"{Resources.GIDS_updatingFirmware}...";
            UpdateBar = 0;
            // The path is cleared first, so a path left by an earlier options update is not
            // offered for the DFU write.
            UpdateFilePath = string.Empty;

            if (!string.IsNullOrEmpty(DevPanelVM?.LastDfuFilePath))
            {
                UpdateFilePath = DevPanelVM?.LastDfuFilePath;
            }

            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                UpdateFilePath = GetLatestFirmwareUpdateFilePath();
            }

            var ft = FileTypes.GetFileType(Model.MeterType, UpdateType.Firmware);

            return ChooseUpdateFile(ft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                UpdateFilePath = path;

                // Here the chosen path is stored even when it is null.
                if (DevPanelVM != null)
                {
                    DevPanelVM.LastDfuFilePath = UpdateFilePath;
                }

                await UpdateMeterInDfuModeAsync(UpdateFilePath, UpdateCts.Token);
            }).ToObservable();
        }

        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            await Task.Run(() =>
            {
                bool cancel = token.IsCancellationRequested;

                // The write runs for any file type other than the three listed, or for any type
                // when a path is given. Only those three types with an empty path reach the
                // must-select message.
                if ((uft != UpdateFileType.FW_DustLX &&
                     uft != UpdateFileType.FW_HD_BULK_UPDATE &&
                     uft != UpdateFileType.Unknown) || !string.IsNullOrEmpty(filePath))
                {
                    UpdateMessage = Resources.GIDS_M_WRITING_PACKETS;
                    // WriteToMeter2 blocks this pool thread until the write ends.
                    UpdateMeter updated = MyModel.WriteToMeter2(filePath, new Progress<ProgressEventArgs>(OnUpdateProgress), uft);

                    if (updated != null)
                    {
                        // Progress is forced to 100% before the result is marked successful,
                        // because WriteToMeter2's own result does not drive the bar to completion.
                        OnUpdateProgress(this, new ProgressEventArgs { Percent = 100 });

                        updated.Success = true;
                    }
                    else
                    {
                        // Because 0 is below 100, OnUpdateProgress replaces this message with
                        // "Updating Firmware 0%" while the stage is an updating stage.
                        OnUpdateProgress(this, new ProgressEventArgs { Percent = 0, Message = "Firmware Update Failed" });

                        // The replacement object leaves Success unset, so EvaluateUpdateSuccess
                        // takes its failure branch.
                        updated = new UpdateMeter { Message = "Update returned null" };
                    }

                    // EvaluateUpdateSuccess contains no await, so its whole body, including the
                    // flag resets, runs right here before Task.Run completes.
                    EvaluateUpdateSuccess(updated).ToObservable();
                }
                else
                {
                    // File wasn't chosen
                    UpdateMessage = Resources.GIDS_MustSelectFileBeforeUpdate;
                    UpdateBar = 0;
                }
            });

            // Runs after the background work, on the context where the await resumed.
            UpdateView = UpdateProgressView.BottomBar;
        }

        public async Task UpdateMeterInDfuModeAsync(string updateFilePath, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                var cancel = token.IsCancellationRequested;
                // Splitting the device serial on backslashes gives the parts searched below. When
                // MyModel is not an SlmL6Model, pidvid is null, and the meter is neither forced
                // into DFU mode nor waited for.
                var pidvid = (MyModel as SlmL6Model)?.UsbDeviceSerial.Split('\\');

                // The meter is forced into DFU mode only when a serial is known and either the
                // DFU product ID or the vendor ID is missing from it, the same test that makes the
                // code below wait for the DFU device. A serial with the normal product ID is forced.
                var forceToUsbDfuMode = pidvid?.Any(x => x.Contains("PID_0666")) == false ||
                                        pidvid?.Any(x => x.Contains("VID_24EB")) == false;

                if (forceToUsbDfuMode)
                {
                    UpdateStage = UpdateProgressStage.PrepForReboot;
                    UpdateMessage = Resources.GIDS_M_PREP_FOR_REBOOT;
                    UpdateView = UpdateProgressView.Modal;
                    // The method must be set before GotoDfuMode, which is what makes the meter
                    // switch modes.
                    MyModel.ForceDfuMethod = ForceDfuMode.Command2;

                    await MyModel.GotoDfuMode();

                    // A fixed 2 s pause follows the mode switch, before waiting for the DFU
                    // device.
                    await Task.Delay(2000);

                    UpdateStage = UpdateProgressStage.ReconnectMeter;
                    UpdateMessage = Resources.GIDS_M_RECONNECT_METER;
                }

                bool dfuSuccess;

                if (pidvid != null && (!pidvid.Any(x => x.Contains("PID_0666")) ||
                                       !pidvid.Any(x => x.Contains("VID_24EB"))))
                {
                    // The file is written only if the DFU device appears. Otherwise the stage
                    // stays at ReconnectMeter.
                    dfuSuccess = await MyModel.WaitForDfuDevice();

                    if (dfuSuccess)
                    {
                        // The DFU write always uses FileTypes.UsbDfuFile2, whatever file type was
                        // chosen.
                        await MyModel.WriteDfuFile(updateFilePath, FileTypes.UsbDfuFile2, new Progress<ProgressEventArgs>(OnUpdateProgress));
                    }
                }
            });

            UpdateView = UpdateProgressView.BottomBar;
        }


        public override async Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default)
        {
            await Task.Factory.StartNew(() =>
            {
                IsUpdateInProgress = true;
                UpdateMessage = $"Reading {Model.Connection?.SerialNumber} Data...";

                try
                {
                    // if the file was passed in then use it
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        var updated = MyModel.WriteToMeter2(filePath,
                            new Progress<ProgressEventArgs>(OnUpdateProgress),
                            uft);
                        if (updated != null)
                        {
                            UpdateBar = 100;
                        }
                        else
                        {
                            updated = new UpdateMeter { Message = "Update returned null" };
                        }

                        // The returned tuple is ignored. Its stage is overwritten by the Done
                        // assignment below.
                        EvaluateUpdateSuccess(updated);
                    }
                }
                catch (Exception ex)
                {
                    // The exception text is shown to the user, and the resets below still run.
                    UpdateMessage = ex.Message;
                }

                // These run on every path, so the stage always ends as Done, even after a
                // GeneralFail from EvaluateUpdateSuccess.
                IsUpdateInProgress = false;
                UpdateBar = 0;
                UpdateStage = UpdateProgressStage.Done;
            });
        }

        /// <summary>
        /// Returns the paths of the .dfu and .fwble files and the two versions read from the .txt
        /// file. The .txt path is used only to read those versions and is not returned.
        /// </summary>
        public (string, string, string, string) ExpandZippedFile(string fileName, string extractPath)
        {
            string newFile = string.Empty;
            string bleFile = string.Empty;
            string readmeFile = string.Empty;
            string version = string.Empty;
            string bleVersion = string.Empty;

            try
            {
                using (var archive = ZipFile.OpenRead(fileName))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Each entry's target path is its archive name placed under extractPath.
                        string entryNameNew = System.IO.Path.Combine(extractPath, entry.FullName);

                        // Entries that resolve outside extractPath, such as "../x.dfu", are
                        // neither recorded nor extracted.
                        if (!IsPathInsideFolder(extractPath, entryNameNew))
                        {
                            continue;
                        }

                        // If the archive holds several .dfu files, the last one wins. The same
                        // applies to .fwble and .txt files.
                        if (entry.FullName.EndsWith(".dfu", StringComparison.OrdinalIgnoreCase))
                        {
                            newFile = entryNameNew;
                        }
                        else if (entry.FullName.EndsWith(".fwble", StringComparison.OrdinalIgnoreCase))
                        {
                            bleFile = entryNameNew;
                        }
                        else if (entry.FullName.ToLower().EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            readmeFile = entryNameNew;
                        }

                        // Any existing file is deleted first, and the extraction also overwrites.
                        if (System.IO.File.Exists(entryNameNew))
                        {
                            System.IO.File.Delete(entryNameNew);
                        }

                        // A failure here, such as an entry in a subfolder that does not exist yet,
                        // ends the loop through the outer catch. The method then returns whatever
                        // it had found so far.
                        entry.ExtractToFile(entryNameNew, true);
                    }
                }

                /* If readme path is not null, then we can read contents to determine versions */
                if (!string.IsNullOrEmpty(readmeFile))
                {
                    // The firmware version is read from the first line and the BLE version from
                    // the second, each being the text after the last tab. "Version\t1.2.3" gives
                    // "1.2.3", and a line with no tab is taken whole. A file with fewer than two
                    // lines throws, the exception is absorbed, and both versions stay empty.
                    StreamReader readadder = new StreamReader(readmeFile);

                    string line = readadder.ReadLine();
                    var result = line.Substring(line.LastIndexOf("\t") + 1);

                    string mexpstr = readadder.ReadLine();
                    var mver = mexpstr.Substring(mexpstr.LastIndexOf("\t") + 1);

                    readadder.Close();
                    version = result;
                    bleVersion = mver;
                }
            }
            catch
            {
            }

            return (newFile, bleFile, version, bleVersion);
        }

        private static bool IsPathInsideFolder(string folder, string path)
        {
            // An empty folder name means the current directory.
            var baseDir = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);

            // The trailing separator stops a folder such as "C:\fw" from matching "C:\fw2\file".
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseDir += System.IO.Path.DirectorySeparatorChar;
            }

            // The comparison is ordinal, so it is case-sensitive.
            return System.IO.Path.GetFullPath(path).StartsWith(baseDir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Gets the latest Firmware update file. This version is for the Spartan family. Assumes the file is the target for BLE
        /// </summary>
        /// <returns>The latest firmware update file path.</returns>
        public override string GetLatestFirmwareUpdateFilePath()
        {
            var matches = string.Empty;
            // Searches the "Firmware" folder beside the executing assembly. GetUpdateFilePath
            // picks the file matching the "*.fw730" pattern.
            var basedir =
                System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Firmware");
            string extension = "*.fw730";

            return GetUpdateFilePath(basedir, extension);
        }

        /// <summary>
        /// Gets the latest options update file. This version is for the Spartan family
        /// </summary>
        /// <returns>The latest options update file path.</returns>
        public override string GetLatestOptionsUpdateFilePath()
        {
            var matches = string.Empty;
            // Options files are searched on the user's desktop, not in the application folder.
            var basedir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string extension = "*.op730";

            return GetUpdateFilePath(basedir, extension);
        }

        /// <summary>The meter as the last update reported it.</summary>
        public MeterInformation Instrument { get; set; }

        public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            var status = string.Empty;
            var updateResult = UpdateResult.None;
            var updateStage = UpdateProgressStage.Done;

            // There are three outcomes: success, failure with a message, or a locked meter. A null
            // result with an unlocked meter leaves the status empty, the result None and the stage
            // Done.
            if (updated != null && updated.Success)
            {
                status = Resources.GIDS_UpdateSuccess;
                updateResult = UpdateResult.Success;
                UpdateMessage = $@"{Resources.GIDS_UpdateSuccess}!";
                updateStage = UpdateProgressStage.Done;
            }
            else if (updated != null)
            {
                // The int round-trip turns UpdateUiResult into its enum name in the message, for
                // example "failed (<name>), <message>".
                var result = (int)updated.UpdateUiResult;

                status = $"failed ({(UpdateUiResult)result}), {updated?.Message}";
                updateResult = UpdateResult.Fail;
                updateStage = UpdateProgressStage.GeneralFail;
            }
            else if (MyModel.IsMeterLocked)
            {
                status = Resources.GIDS_meterIsLocked;
                updateResult = UpdateResult.Fail;
                updateStage = UpdateProgressStage.IncorrectFirmware;
            }

            // The instrument is taken from the model only the first time. Later calls reuse it.
            Instrument ??= MyModel.Instrument;
            Instrument.UpdateFlag = true;

            var serialN = Instrument.SerialNumber;
            string mt = Instrument.Name;
            string upFile = UpdateFilePath;
            string meterVer = Instrument.InfoPanelVersion;
            string prevVer = DevPanelVM?.Information.Meter.InfoPanelVersion;

            if (updateResult == UpdateResult.Success)
            {
                // Only a successful update copies the instrument information into the developer
                // panel.
                DevPanelVM?.UpdateMeterInformation(Instrument);
            }


            var s = updated.UpdateType == UpdateType.Firmware ? "FW" : "Option";

            // These resets run on every branch, clearing the global upgrade flag set in
            // OnFirmwareUpdate.
            UpdateStage = updateStage;
            UpdateBar = 0;
            LDStateFlags.IsAnyMeterUpgrading = false;
            IsUpdateInProgress = false;

            return (updateResult == UpdateResult.Success, status);
        }

        public string MungeDfuBleVersions(string dfuVersion, string bleVersion)
        {
            // For example, "1.2" and "3.4" give "1.2-3.4".
            var result = $"{dfuVersion}-{bleVersion}";
            return result;
        }
        #pragma warning disable CA1822 // Mark members as static
        public void OnUpdateProgress(ProgressEventArgs e)
        {
        }

        public override void OnUpdateProgress(object sender, ProgressEventArgs e)
        {
            bool showMeterDebug = ShowDebug;
            
            // A null e gives a null message and 0%.
            var msg = e?.Message;
            int perc = e?.Percent ?? 0;

            // Progress is shown only during these three stages. Reports in any other stage are
            // ignored.
            switch (UpdateStage)
            {
                case UpdateProgressStage.UpdatingFirmware:
                case UpdateProgressStage.ReconnectMeter:
                case UpdateProgressStage.PrepForReboot:
                    {
                        // Below 100% the caller's text is replaced by a percentage. At 100% the
                        // caller's own message is kept.
                        if (perc < 100)
                        {
                            msg = $"Updating Firmware {perc}%";
                        }

                        // UpdateMessage and UpdateBar are set on the UI thread through the
                        // IDispatcherHelper registered in SimpleIoc. msg and perc are captured as
                        // locals.
                        SimpleIoc.Default.GetInstance<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                        {
                            bool showLclMeterDebug = ShowDebug;
                            
                            UpdateMessage = msg;
                            UpdateBar = perc;
                        });

                        bool showMeterDebug1 = ShowDebug;
                    }
                    break;
            }
        }

        string OptionsToText(uint options)
        {
            var result = string.Empty;
            // Bits 0, 1 and 3 each add a line starting with "\t\n". Bit 2 and higher bits are
            // ignored. For example, options 9 (binary 1001) adds the octave band line and the
            // Bluetooth line.
            if ((options & (1u)) > 0)
                result += "\t\n" + Resources.GIDS_fullOctaveBandAnalysis;
            if ((options & (1u << 1)) > 0)
                result += "\t\n" + Resources.GIDS_eventSoundRecording;
            if ((options & (1u << 3)) > 0)
                result += "\t\n" + Resources.GIDS_NoBluetooth;
            return result;
        }

        #endregion Public Methods

        private void SetDoseModeTags(int doseMode)
        {
            // ISO shows the Leq tag and leaves the fourth slot empty. Every other mode, including
            // values with no DoseMode name, shows the two dose tags that TransformMetric(string,
            // float) formats.
            switch ((DoseMode)doseMode)
            {
                case DoseMode.ISO:
                    InfoTag3 = "TAG_MEAS_LEQ";
                    InfoTag4 = "";
                    break;
                default:
                    InfoTag3 = "TAG_DOSE1_PDOSE";
                    InfoTag4 = "TAG_DOSE1_DOSE";
                    break;
            }
        }
    }

    /// <summary>
    /// Adds a blocking update write to ISpartanMeterModel, which the view model's update methods
    /// call from background tasks.
    /// </summary>
    public static class SpartanMeterModelExtensions
    {
        /// <summary>
        /// Writes an update file to the meter, entering DFU mode first for firmware, and waits
        /// for the end. Returns an UpdateMeter for the update kind on success, null on failure.
        /// </summary>
        public static UpdateMeter WriteToMeter2(this ISpartanMeterModel model, string fileName, IProgress<ProgressEventArgs> progress, UpdateFileType uft)
        {
            // GetAwaiter().GetResult() blocks the calling thread until the write finishes. The
            // response is disposed when the method returns, after its Success has been read.
            using var response = model.WriteDfuFile(fileName, uft, progress, false).GetAwaiter().GetResult();
            // On success, the file type is mapped to its UpdateType, so EvaluateUpdateSuccess can
            // tell firmware from options.
            return response?.Success == true ? new UpdateMeter { Success = true, UpdateType = FileTypes.GetUpdateType(uft) } : null;
        }
    }
}
