/*
 * Implements the M831C meter model on top of the M831A model. It turns status JSON from the meter
 * into reactive properties such as core state, indicator flags and notification data. It also
 * polls status on a timer, copies users, triggers, schedules and alerts from a local SQLite file
 * to the meter, uploads update files block by block with resend and retry handling, and sends
 * fixed SDK commands for pause, store, restore, format, reboot and file deletion. Instances are
 * built through FactoryCreateAsync, which returns the model only after base initialization and
 * InitializeAsync finish. InitializeAsync registers activation pipelines that react to CoreState,
 * IndicatorFlags and Indicator2Flags. IndicatorFlags is also the shared gate that file listing and
 * downloads check before touching the meter's storage.
 */
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.ObviRa.Entities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// Adds reactive status properties, database copying, update upload and file commands to the
    /// M831A model. Status values only reach these properties through ExtractJsonProperty, and
    /// derived state only follows once the activation pipelines from OnActivated are subscribed.
    /// </summary>
    public class M831CMeterModel : M831AMeterModel, I831CMeterModel, IUseUpdateMeter, IMeterHasSD2Flash, IIndicatorFlagSupport, INotifyFlagSupport, ISupportInfoPanelUpdate, IUseCoreState
    {
        #region Fields

        /// <summary>
        /// Task started by the constructor and exposed through Initialization;
        /// FactoryInitializeAsync awaits it before handing out the instance.
        /// </summary>
        private Task _initialization;
        private bool _isDisposed;
        /// <summary>
        /// Raw bit field from the "indicators" status key. It is decoded as Indicator flags for
        /// security, recovery image and file-open state, and read directly by GetDataFileList and
        /// DownloadFile.
        /// </summary>
        private uint _indicatorFlags;
        /// <summary>
        /// Raw bit field from the "indicators2" status key; EvaluateIndicator2Flags only reads bits
        /// 4 to 6 of it.
        /// </summary>
        private uint _indicator2Flags;
        private NotificationID _notifyId;
        private NotificationFlag _notifyFlags;
        private bool _isRecoveryImageSet;
        private string _unbundlingMessages;
        /// <summary>
        /// Backing field for CoreState. InitializeAsync sets it to Active; after that it is updated
        /// from the "meterstate" or "uimeterstate" status keys.
        /// </summary>
        private CoreState _coreSlmState;
        private bool _fileOpInProgress;
        /// <summary>
        /// Disposed and set to null by Dispose(true), so it must not be touched after disposal.
        /// </summary>
        private CompositeDisposable _disposables;
        /// <summary>
        /// Maximum number of consecutive failed or lost blocks allowed during an upload.
        /// UpdateMeterAsync resets its working counter to this value after each block the meter
        /// confirms.
        /// </summary>
        private readonly uint _uploadMaxRetries;
        /// <summary>
        /// Number of bytes read from the file per uploaded block. It also sets the buffer length
        /// used to compute the seek position when the meter asks for a block to be resent.
        /// </summary>
        private readonly uint _uploadBlockSize;
        /// <summary>
        /// Used by DownloadFile to poll a condition on the indicator flags for up to 30 seconds
        /// before starting a transfer.
        /// </summary>
        private readonly IAsyncConditional _asyncConditional;
        private int _activatedCount;

        #endregion


        #region Constructors

        /// <summary>
        /// Creates the model and completes only after both the base initialization and this class's
        /// InitializeAsync have finished. Callers therefore never receive a model whose
        /// StatusUpdateFunc, CoreState or activation hook is still unset.
        /// </summary>
        public static Task<I831CMeterModel> FactoryCreateAsync(ILDConnection conn, ICommonUtilities commonUtilities)
        {
            var meter = new M831CMeterModel(conn, commonUtilities);
            return meter.FactoryInitializeAsync();
        }

        /// <summary>
        /// Awaits the initialization chain the constructor already started and then returns the
        /// same instance, typed as the interface.
        /// </summary>
        private async Task<I831CMeterModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Returns a task which can be awaited to know when the object is fully initialized
        /// </summary>
        public override Task Initialization => _initialization;

        /// <summary>
        /// Awaits the base initialization first, so the values set here replace any defaults the
        /// base may have set. Setting CoreState to Active gives the reactive pipeline a defined
        /// starting state; Active leaves MeterRunState unchanged in the CoreState mapping.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;

            // Function name that StartPanelUpdateRx passes to RefreshStatus on every timer tick.
            StatusUpdateFunc = "getPageStatus";
            CoreState = CoreState.Active;

            // Defers building the property-change pipelines in OnActivated until the model is
            // activated.
            this.WhenActivated(async d => await OnActivated(d));
        }

        /// <summary>
        /// Milliseconds waited after the pause, restore, format and reboot-for-update commands
        /// before their results are returned.
        /// </summary>
        readonly int _cmdDelay = 150;

        /// <summary>
        /// Reads the upload settings and async helper before assigning _initialization.
        /// InitializeAsync runs synchronously until its first await, so these fields have to be
        /// ready before it starts.
        /// </summary>
        public M831CMeterModel(ILDConnection conn, ICommonUtilities commonUtilities)
            : base(conn, commonUtilities.LogProvider)
        {
            _uploadMaxRetries = commonUtilities.Environment.FileUploadRetries;
            _uploadBlockSize = commonUtilities.Environment.FileUploadBlockSize;
            _asyncConditional = commonUtilities.AsyncConditional;
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }

        #endregion

        /// <summary>
        /// Builds three pipelines, one for each of CoreState, IndicatorFlags and Indicator2Flags.
        /// WhenAnyValue emits the current value right away and then every change. Each value is
        /// turned into a deferred async call, and Concat runs these calls one at a time in arrival
        /// order. As a result, a slow evaluation of an older value cannot finish after a newer one
        /// and overwrite its result.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Because y is a CoreState, this calls the CoreState overload of GetMeterRunState,
                // not the flags overload. Each result is written to MeterRunState.
                _ = this.WhenAnyValue(x => x.CoreState)
                    .Select(y => Observable.FromAsync(async () =>
                    {
                        return await GetMeterRunState(y).ConfigureAwait(false);
                    }))
                    .Concat()
                    .Do(z => { })
                    .Subscribe(z => { MeterRunState = z; });

                // Each change to the indicator flags re-derives connection security,
                // IsRecoveryImageSet and FileOpInProgress through EvaluateIndicatorFlags.
                _ = this.WhenAnyValue(x => x.IndicatorFlags)
                    .Do(z => { })
                    .Select(y => Observable.FromAsync(async () =>
                    {
                        await EvaluateIndicatorFlags(y).ConfigureAwait(false);
                    }))
                    .Concat()
                    .Subscribe();

                // Each change to the second indicator word re-derives Agency through
                // EvaluateIndicator2Flags.
                _ = this.WhenAnyValue(x => x.Indicator2Flags)
                    .Do(z => { })
                    .Select(y => Observable.FromAsync(async () =>
                    {
                        await EvaluateIndicator2Flags(y).ConfigureAwait(false);
                    }))
                    .Concat()
                    .Subscribe();

                Disposable
                    .Create(() =>
                    {
                    })
                    .DisposeWith(d);
            }
            catch (Exception ex)
            {
                var foo = ex.ToFullExceptionString();
            }

            // The pipelines are subscribed synchronously above, so a completed task is all that
            // needs to be returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Notification that the class is being disposed
        /// </summary>
        public override bool IsDisposed
        {
            get { return _isDisposed; }
            // Dispose sets this to true, and the setter raises a change notification for
            // observers.
            set { this.RaiseAndSetIfChanged(ref _isDisposed, value); }
        }

        /// <summary>
        /// Current indicator flags received from the meter connection
        /// </summary>
        public uint IndicatorFlags
        {
            // Set by ExtractJsonProperty. A change notification only fires when the value actually
            // differs, so repeated identical status replies do not re-run EvaluateIndicatorFlags.
            get { return _indicatorFlags; }
            set
            {
                this.RaiseAndSetIfChanged(ref _indicatorFlags, value);
            }
        }

        /// <summary>
        /// Current indicator 2 flags received from the meter connection
        /// </summary>
        public uint Indicator2Flags
        {
            // Only bits 4 to 6 of this value are used, to derive Agency.
            get { return _indicator2Flags; }
            set
            {
                this.RaiseAndSetIfChanged(ref _indicator2Flags, value);
            }
        }

        /// <summary>
        /// Current notification ID.
        /// </summary>
        public NotificationID NotifyId
        {
            // Filled from the "notifid" status key as a uint cast to NotificationID.
            get { return _notifyId; }
            set
            {
                this.RaiseAndSetIfChanged(ref _notifyId, value);
            }
        }

        /// <summary>
        /// Current notification flags received from the meter connection
        /// </summary>
        public NotificationFlag NotifyFlags
        {
            // Filled from the "notifflags" status key as a uint cast to NotificationFlag.
            get { return _notifyFlags; }
            set
            {
                this.RaiseAndSetIfChanged(ref _notifyFlags, value);
            }
        }

        /// <summary>
        /// Is the recovery image on the meter flash?
        /// </summary>
        public bool IsRecoveryImageSet
        {
            // Derived from the RecoveryImage bit in EvaluateIndicatorFlags.
            get { return _isRecoveryImageSet; }
            set { this.RaiseAndSetIfChanged(ref _isRecoveryImageSet, value); }
        }

        /// <summary>
        /// List of messages indicating what packages were unbundled after a reboot for update.
        /// </summary>
        public string UnbundlingMessages
        {
            get { return _unbundlingMessages; }
            set { this.RaiseAndSetIfChanged(ref _unbundlingMessages, value); }
        }

        /// <summary>
        /// The response model's reported SLM meter state. Relevant only for SLMs
        /// </summary>
        public CoreState CoreState
        {
            // Each change feeds the CoreState pipeline in OnActivated, which recomputes
            // MeterRunState. Any value other than PowerDown also makes GetMeterRunState(uint)
            // ignore its flags and use this value instead.
            get { return _coreSlmState; }
            set { this.RaiseAndSetIfChanged(ref _coreSlmState, value); }
        }

        /// <summary>
        /// Whether there is a file operation in progress
        /// </summary>
        public bool FileOpInProgress
        {
            // True while either the FileOpenIpcLocal or the FileOpenUsbRemote indicator bit is
            // set.
            get { return _fileOpInProgress; }
            set { this.RaiseAndSetIfChanged(ref _fileOpInProgress, value); }
        }

        /// <summary>
        /// id to send with /sdk function websocket request
        /// </summary>
        public int SockId { get; set; }

        /// <summary>
        /// Non-zero if we had a connected WebSocket at some point *and* we lose one.
        /// </summary>
        public bool HadConnectedWebSocket { get; set; } = false;

        #region Override Methods

        /// <summary>
        /// Uses the thread pool scheduler for the timer.
        /// </summary>
        public virtual IObservable<JsonResponse> StartPanelUpdateRx(int interval)
            => StartPanelUpdateRx(interval, ThreadPoolScheduler.Instance);

        /// <summary>
        /// The timer first fires after one interval and then every interval. For example, 500 gives
        /// refreshes at 500 ms, 1000 ms and so on. Concat runs each RefreshStatus to completion
        /// before starting the next, so ticks that arrive during a slow refresh wait in a queue and
        /// never overlap. Publish().RefCount() shares one timer among all subscribers. It starts on
        /// the first subscription and stops when the last one is disposed, and disposal also
        /// cancels the token passed to the refresh in progress.
        /// </summary>
        public virtual IObservable<JsonResponse> StartPanelUpdateRx(int interval, IScheduler scheduler)
        {
            var updateRate = TimeSpan.FromMilliseconds(interval);
            return Observable.Timer(updateRate, updateRate, scheduler)
                .Select(x =>
                {
                    return Observable.FromAsync(async ct =>
                    {
                        return await RefreshStatus(StatusUpdateFunc, StatusInfo.All, ct).ConfigureAwait(false);
                    });
                })
                .Concat()
                .Do(x => { })
                .Publish()
                .RefCount();
        }

        /// <summary>
        /// Matches keys case-insensitively by lowercasing them, so "MeterState" and "meterstate"
        /// take the same branch. Undefined tokens are skipped. A value that fails to convert throws
        /// inside the try and is swallowed, so the property keeps its previous value. Keys not
        /// handled here go to the base class.
        /// </summary>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            try
            {
                if (pair.Value?.Type == JTokenType.Undefined) { return; }
                switch (pair.Key.ToLower())
                {
                    case "meterstate":
                    case "uimeterstate":
                        // The value is converted through long because JSON integers are read as
                        // 64-bit. Both keys write the same property, so whichever one comes later
                        // in the reply wins.
                        CoreState = (CoreState)(long)pair.Value;
                        break;
                    case "indicators":
                        // Goes through the IndicatorFlags setter so the change notification and
                        // the evaluation pipeline fire.
                        IndicatorFlags = (uint)pair.Value;
                        break;
                    case "indicators2":
                        Indicator2Flags = (uint)pair.Value;
                        break;
                    case "notifid":
                        NotifyId = (NotificationID)(uint)pair.Value;
                        break;
                    case "notifflags":
                        NotifyFlags = (NotificationFlag)(uint)pair.Value;
                        break;
                    default:
                        await base.ExtractJsonProperty(pair);
                        break;
                }
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Attempt to copy the database on the local machine to the meter over TCP connection.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public async Task<JObject> CopyDatabaseToMeter(string filePath)
        {
            // The result starts as a failure and stays that way if the file does not exist. Users
            // are processed first because they fill idMap, which UpdateAlerts needs to rewrite
            // user ids. The trigger, schedule and alert tables on the meter are cleared before
            // their rows are added. Users are merged instead, so existing meter users are kept.
            // Any exception, including one from a missing idMap entry, sets Result to "Failure -
            // Exception" but keeps the counts already written.
            var result = new JObject() { { "Result", "Failure, database didn't upload!" } };
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    // Reads the meter's current users so local users with the same User name can
                    // be merged instead of added. If the call fails, curUsers stays empty and
                    // every local user is sent as new.
                    var curDb = new UsersDbAccess(Connection);
                    List<Users> curUsers = new();
                    using (var curUsersResult = await curDb.ListUsers().ConfigureAwait(false))
                    {
                        if (curUsersResult?.Success == true)
                        {
                            curUsers = GetCurUsers(curUsersResult);
                        }
                    }
                    // Opens the local database file through sqlite-net and reads all four tables
                    // in full before anything is sent to the meter.
                    var connstr = new SQLite.SQLiteAsyncConnection(filePath, true);
                    var usersRepo = new Repository<Users>(connstr, _logProvider);
                    var schedsRepo = new Repository<Schedules>(connstr, _logProvider);
                    var trigsRepo = new Repository<Triggers>(connstr, _logProvider);
                    var alertsRepo = new Repository<Alerts>(connstr, _logProvider);
                    var users = await usersRepo.Get();
                    var scheds = await schedsRepo.Get();
                    var trigs = await trigsRepo.Get();
                    var alerts = await alertsRepo.Get();

                    var usersFailMsg = string.Empty;
                    var alertsFailMsg = string.Empty;
                    var trigFailMsg = string.Empty;
                    var schedFailMsg = string.Empty;

                    // Maps each local user id to the id that user has on the meter. Merged users
                    // map to the existing meter id, and added users map to themselves.
                    var idMap = new Dictionary<string, string>();

                    (result["UsersMerged"], result["UsersAdded"], result["UsersFailed"], usersFailMsg) = await UpdateUsers(curDb, curUsers, users, idMap).ConfigureAwait(false);

                    (result["TriggersAdded"], result["TriggersFailed"], trigFailMsg) = await UpdateTriggers(curDb, trigs).ConfigureAwait(false);

                    (result["SchAdded"], result["SchFailed"], schedFailMsg) = await UpdateSchedule(curDb, scheds).ConfigureAwait(false);

                    (result["AlertsAdded"], result["AlertsFailed"], alertsFailMsg) = await UpdateAlerts(curDb, alerts, idMap).ConfigureAwait(false);

                    // Each part ends with "<br>" for every failure, so the combined text is ready
                    // for HTML display.
                    result["FailDetails"] = $"{usersFailMsg}{trigFailMsg}{schedFailMsg}{alertsFailMsg}";
                    // "Success" means the transfer ran to the end. Individual row failures show
                    // only in the Failed counts and FailDetails.
                    result["Result"] = "Success";
                }
            }
            catch (Exception ex)
            {
                var foo = ex.ToFullExceptionString();
                result["Result"] = "Failure - Exception";
            }
            return result;
        }

        /// <summary>
        /// Builds Users objects from Results.ListUsers in the meter's reply. It returns an empty
        /// list when the reply failed or has no such array. Each element is cast to JObject, and
        /// only the six fields shown are copied.
        /// </summary>
        private List<Users> GetCurUsers(JsonResponse response)
        {
            var curUsers = new List<Users>();
            if (response?.Success == true)
            {
                if (response.Json?["Results"]?["ListUsers"] is JArray jarray)
                {
                    foreach (JObject item in jarray)
                    {
                        var user = new Users()
                        {
                            Id = (string)item["Id"],
                            User = (string)item["User"],
                            Alert = (int)item["Alert"],
                            Text = (string)item["Text"],
                            Name = (string)item["Name"],
                            Perm = (string)item["Perm"],
                        };
                        curUsers.Add(user);
                    }
                }
            }

            return curUsers;
        }

        /// <summary>
        /// Clears the meter's alert table first and ignores the result. It then sends every local
        /// alert with its UserId rewritten through idMap. For example, a local user "5" merged into
        /// meter user "2" makes its alerts go out with UserId "2". An alert whose user is not among
        /// the local users throws KeyNotFoundException, which CopyDatabaseToMeter catches.
        /// </summary>
        private async Task<(int, int, string)> UpdateAlerts(UsersDbAccess curDb, List<Alerts> alerts, Dictionary<string, string> idMap)
        {
            var addFailMsg = (Added: 0, Failed: 0, FailMsg: string.Empty);

            var alertsArray = new JArray();
            using (var deleteResult = await curDb.AlertsTableDeleteAll().ConfigureAwait(false))
            { /* Ignored */ }
            foreach (var item in alerts)
            {
                var rItem = new JObject()
                {
                    { "ScheduleId", item.ScheduleId },
                    { "UserId", idMap[item.UserId] }
                };
                alertsArray.Add(rItem);
            }

            using var response = await curDb.AlertsTable.BulkAdd(alertsArray).ConfigureAwait(false);

            (var added, var failed, var errors) = await TallyResults(response, alerts.Count).ConfigureAwait(false);
            addFailMsg.Added = added;
            addFailMsg.Failed = failed;
            addFailMsg.FailMsg = errors;
            return addFailMsg;
        }

        /// <summary>
        /// Clears the meter's trigger table first. It sends only triggers whose Id converts to a
        /// positive integer, and removes the skipped ones from the expected count, so they are
        /// counted as neither added nor failed. For example, five triggers with one Id of 0 send
        /// four. If the meter then reports three entries without DBError, the result is Added 3 and
        /// Failed 1.
        /// </summary>
        private async Task<(int, int, string)> UpdateTriggers(UsersDbAccess curDb, List<Triggers> triggers)
        {
            var addFailMsg = (Added: 0, Failed: 0, FailMsg: string.Empty);

            var idZeroTrigCount = 0;
            var trigsArray = new JArray();
            using (var deleteResult = await curDb.TriggersTableDeleteAll().ConfigureAwait(false))
            { /* Ignored */ }
            foreach (var trig in triggers)
            {
                if (Convert.ToInt32(trig.Id) > 0)
                {
                    var rTrig = JObject.FromObject(trig);
                    trigsArray.Add(rTrig);
                }
                else
                {
                    idZeroTrigCount++;
                }
            }
            using var response = await curDb.TriggersTable.BulkAdd(trigsArray).ConfigureAwait(false);

            (var added, var failed, var errors) = await TallyResults(response, triggers.Count - idZeroTrigCount).ConfigureAwait(false);
            addFailMsg.Added = added;
            addFailMsg.Failed = failed;
            addFailMsg.FailMsg = errors;
            return addFailMsg;
        }

        /// <summary>
        /// Local users whose User name exactly matches a meter user (case-sensitive) are counted as
        /// Merged and not sent; only their id mapping is recorded. The others get null Text, Pass
        /// and Name replaced by empty strings, keep their own id, and are sent together under
        /// "Users". The expected count excludes merged users: ten local users with three matches
        /// expect seven results. A duplicate local Id makes idMap.Add throw.
        /// </summary>
        private async Task<(int, int, int, string)> UpdateUsers(UsersDbAccess curDb, List<Users> curUsers, List<Users> users, Dictionary<string, string> idMap)
        {
            var addMergeFailMsg = (Merged: 0, Added: 0, Failed: 0, FailMsg: string.Empty);

            var jObj = new JObject();
            var userArray = new JArray();

            foreach (var user in users)
            {
                var matchingUsr = curUsers?.Find(d => d.User == user.User);
                if (matchingUsr != null)
                {
                    idMap.Add(user.Id, matchingUsr.Id);
                    addMergeFailMsg.Merged++;
                    continue;
                }
                user.Text = user.Text ?? string.Empty;
                user.Pass = user.Pass ?? string.Empty;
                user.Name = user.Name ?? string.Empty;
                idMap.Add(user.Id, user.Id);

                var rUser = JObject.FromObject(user);
                // Id and Perm are converted to numeric JSON values, unsigned 64-bit and unsigned
                // 32-bit, before sending. Perm is converted through Int64 first.
                rUser["Id"] = Convert.ToUInt64(rUser["Id"]);
                rUser["Perm"] = (uint)Convert.ToInt64(rUser["Perm"]);

                userArray.Add(rUser);
            }

            jObj["Users"] = userArray;

            using var response = await curDb.CreateUsers(jObj).ConfigureAwait(false);

            (var added, var failed, var errors) = await TallyResults(response, users.Count - addMergeFailMsg.Merged).ConfigureAwait(false);
            addMergeFailMsg.Added = added;
            addMergeFailMsg.Failed = failed;
            addMergeFailMsg.FailMsg = errors;
            return addMergeFailMsg;
        }

        /// <summary>
        /// Clears the meter's schedule table, ignoring the result, and then adds every local
        /// schedule as serialized.
        /// </summary>
        private async Task<(int, int, string)> UpdateSchedule(UsersDbAccess curDb, List<Schedules> scheds)
        {
            var addFailMsg = (Added: 0, Failed: 0, FailMsg: string.Empty);

            var schedsArray = new JArray();
            using (var deleteResult = await curDb.ScheduleTableDeleteAll().ConfigureAwait(false))
            { /* Ignored */ }
            foreach (var sched in scheds)
            {
                var schedNode = JObject.FromObject(sched);
                schedsArray.Add(schedNode);
            }

            using var response = await curDb.ScheduleTable.BulkAdd(schedsArray).ConfigureAwait(false);

            (var added, var failed, var errors) = await TallyResults(response, scheds.Count).ConfigureAwait(false);
            addFailMsg.Added = added;
            addFailMsg.Failed = failed;
            addFailMsg.FailMsg = errors;
            return addFailMsg;
        }

        /// <summary>
        /// Counts each object in the meter's DbResults array that has no non-empty DBError as
        /// added. Each non-empty DBError is appended to FailMsg followed by "&lt;br&gt;", and
        /// entries that are not objects are ignored. Failed is count minus Added. For example, a
        /// count of 4 with three result objects, one carrying "dup", gives Added 2, Failed 2 and
        /// FailMsg "dup&lt;br&gt;". When the reply failed, Added stays 0, so Failed equals count.
        /// </summary>
        private Task<(int, int, string)> TallyResults(JsonResponse response, int count)
        {
            var atf = (Added: 0, Failed: 0, FailMsg: string.Empty);
            if (response?.Success == true)
            {
                try
                {
                    if (response?.Json?["DbResults"] is JArray results)
                    {
                        foreach (var item in results)
                        {
                            if (item is JObject jobj)
                            {
                                var msg = jobj["DBError"]?.ToString();
                                atf.FailMsg += string.IsNullOrEmpty(msg) ? string.Empty : $"{msg}<br>";
                                atf.Added += string.IsNullOrEmpty(msg) ? 1 : 0;
                            }
                        }
                    }
                    else
                    {
                        atf.FailMsg += "Database communication error.<br>";
                    }
                }
                catch (Exception ex)
                {
                    var foo = ex.ToFullExceptionString();
                    atf.FailMsg += $"Exception: {foo}<br>";
                }
            }
            else
            {
                atf.FailMsg += "Bad response from meter.<br>";
            }

            // Computed from the caller's expected count, not from the number of result entries, so
            // entries missing from the reply count as failures.
            atf.Failed = count - atf.Added;

            return Task.FromResult(atf);
        }

        /// <summary>
        /// Update the file list to include the items on the meter
        /// </summary>
        /// <returns>The array of data files on the meter</returns>
        public override async Task<JArray> GetDataFileList()
        {
            // Returns the cached FileList without asking the meter while either file-open
            // indicator bit is set. Otherwise it fetches a fresh list through the base class.
            var fileList = FileList;
            if (!IndicatorFlags.HasFlag(Indicator.FileOpenIpcLocal) && !IndicatorFlags.HasFlag(Indicator.FileOpenUsbRemote))
            {
                fileList = await base.GetDataFileList().ConfigureAwait(false);
            }
            else
            {
                Console.WriteLine("File Operation in progress, do NOT ask for file list");
            }
            return fileList;
        }

        /// <summary>
        /// Waits up to 30 seconds for two conditions: the UsbPresent bit, when the target is the
        /// USB drive, and no file-open bit from any source. The download only starts once the
        /// condition holds. On timeout, a notifying stream is told why, and a "Preconditions not
        /// met." result is returned without starting the transfer.
        /// </summary>
        protected override async Task<JObject> DownloadFile(string filename, int storage, System.IO.Stream dest, DownloadCause cause)
        {
            JObject result = null;

            var usbNotReady = false;
            var meterBusy = false;
            if (await _asyncConditional.WaitUntil(() =>
            {
                var ok = true;
                if ((int)FileStorageType.UsbDrive == storage)
                {
                    ok = IndicatorFlags.HasFlag(Indicator.UsbPresent);
                    usbNotReady = !ok;
                }
                if (IndicatorFlags.HasFlag(Indicator.FileOpenIpcLocal) || IndicatorFlags.HasFlag(Indicator.FileOpenUsbRemote))
                {
                    ok = false;
                    meterBusy = true;
                }
                return ok;
            },
                TimeSpan.FromSeconds(30)))
            {
                result = await base.DownloadFile(filename, storage, dest, cause);
            }
            else
            {
                if (dest is INotifyingStream notifier)
                {
                    // If both conditions apply, the message is the USB text, a newline, then the
                    // busy text. If neither applies, the message is empty.
                    var msg = "";
                    if (usbNotReady)
                    {
                        msg = Resources.GIDS_UsbNotReady;
                        if (meterBusy)
                        {
                            msg += Environment.NewLine;
                        }
                    }
                    if (meterBusy)
                    {
                        msg += Resources.GIDS_MeterBusy;
                    }
                    notifier.Failed(FileEventCause.Precondition, msg);
                }
                result = new JObject() { ["Result"] = "Preconditions not met." };
            }
            return result;
        }

        /// <summary>
        /// Return the meter run state as reported through the meter connection
        /// </summary>
        /// <param name="flags">The flags of interest. Usually the indicator flags</param>
        /// <returns></returns>
        public override async Task<RunState> GetMeterRunState(uint flags)
        {
            var runState = RunState.None;
            if (CoreState.PowerDown != CoreState) // This only applies to an SLM
            {
                runState = await GetMeterRunState(CoreState);
            }
            else
            {
                var armed = (flags & (uint)RunFlags.RunArmed) == (uint)RunFlags.RunArmed;
                var ending = (flags & (uint)RunFlags.EndingDelay) == (uint)RunFlags.EndingDelay;
                var running = (flags & (uint)RunFlags.Running) == (uint)RunFlags.Running;
                // Either the charger bit or the powering-on bit counts as not running on battery.
                // This is also why hasAC requires both the charger bit and this value.
                var notOnBatt = (flags & ((uint)RunFlags.ChargerPresent | (uint)RunFlags.PoweringOn)) != 0;
                var hasAC = ((uint)RunFlags.ChargerPresent & flags) == (uint)RunFlags.ChargerPresent && notOnBatt;
                var stored = (((uint)RunFlags.DataStored | (uint)RunFlags.DataHasStoredEvents) & flags) != 0;
                var noData = (((uint)RunFlags.DataReset | (uint)RunFlags.DataResetOnPowerUp) & flags) != 0;

                runState = armed ? RunState.Armed
                    : running ? RunState.Running
                    : ending ? RunState.Ending
                    : noData ? RunState.NoData
                    : hasAC ? RunState.NoBattery
                    : !notOnBatt ? RunState.NoAcPower
                    : MeterRunState;

                // The three data flags are updated even when the run state falls through.
                // IsDataUnsaved is true exactly when neither a reset bit nor a stored bit is set.
                IsDataReset = noData;
                IsDataStored = stored;
                IsDataUnsaved = !noData && !stored;
            }

            return runState;
        }

        /// <summary>
        /// The six listed states are cast directly to RunState, which relies on both enums sharing
        /// those numeric values. For example, DataStored sets IsDataStored true and the other two
        /// data flags false. Every other state returns the current MeterRunState and leaves the
        /// data flags untouched.
        /// </summary>
        public virtual Task<RunState> GetMeterRunState(CoreState state)
        {
            var runState = MeterRunState;
            switch (state)
            {
                case CoreState.Armed:
                case CoreState.Running:
                case CoreState.Ending:  // is it running or not?
                case CoreState.DataReset:
                case CoreState.DataUnsaved:
                case CoreState.DataStored:
                    runState = (RunState)state;
                    IsDataReset = CoreState.DataReset == state;
                    IsDataStored = CoreState.DataStored == state;
                    IsDataUnsaved = CoreState.DataUnsaved == state;
                    break;
                case CoreState.Discharging:
                case CoreState.Charging:
                case CoreState.Removed:
                case CoreState.Halted:
                case CoreState.Active:
                default:
                    break;
            }
            return Task.FromResult(runState);
        }

        /// <summary>
        /// Sends a fixed sendCommand id, passes "Success" to SendCommandAsync, and waits _cmdDelay
        /// before returning the reply.
        /// </summary>
        public override async Task<JsonResponse> PauseAsync()
        {
            var url = $"/sdk?func=sendCommand&id={276}";
            var result = await SendCommandAsync(url, "Success").ConfigureAwait(false);
            await Task.Delay(_cmdDelay);
            return result;
        }

        /// <summary>
        /// Works out the file name first, then sends it with a fixed sendCommand id and type. The
        /// name comes from the meter's "fname" reply as FName.Ext when that call succeeds.
        /// Otherwise all properties are refreshed, and the name is built from TAG_DEFAULT_FILENAME
        /// (default "831_Data") and TAG_FILE_EXTENSION. The extension is reduced modulo 1000 and
        /// zero-padded to three digits, so 1234 becomes ".234" and 7 becomes ".007". A non-numeric
        /// extension leaves the name without one.
        /// </summary>
        public override async Task<JsonResponse> StoreAsync()
        {
            var urlfn = "fname";
            using JsonResponse jr = await CallSdkAsync(urlfn).ConfigureAwait(false);
            var fName = "831_Data";
            if (jr?.Success == true)
            {
                fName = $"{jr.Json["FName"]}.{jr.Json["Ext"]}";
            }
            else
            {
                // Sets the refresh flag before GetAllProperties, so the refresh runs with this
                // setting.
                flagRefreshSettings = RefreshSettingsFlags.test;
                await GetAllProperties().ConfigureAwait(false);
                fName = MeasPropsJson?["TAG_DEFAULT_FILENAME"].ToString() ?? "831_Data";
                if (int.TryParse((SystemPropsJson?["TAG_FILE_EXTENSION"] ?? "").ToString(), out int ext))
                {
                    ext %= 1000;
                    fName = $"{fName}.{ext:d3}";
                }

            }

            const string sendCommandUrl = "sendCommand";
            var queryArgs = new LDArgs
            {
                { "id", 263 },
                { "type", 6 },
                { "data", fName },
            };
            return await CallSdkAsync(sendCommandUrl, queryArgs).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a fixed cmd request with p1 0 and the p2 value shown, then waits _cmdDelay.
        /// FormatAsync follows the same pattern with a different p2 value.
        /// </summary>
        public override async Task<JsonResponse> RestoreAsync()
        {
            var url = $"/sdk?func=cmd&p1=0&p2={130}&id={1001}";
            var result = await SendCommandAsync(url, "Success").ConfigureAwait(false);
            await Task.Delay(_cmdDelay);
            return result;
        }

        public override async Task<JsonResponse> FormatAsync()
        {
            var url = $"/sdk?func=cmd&p1=0&p2={129}&id={1001}";
            var result = await SendCommandAsync(url, "Success").ConfigureAwait(false);
            await Task.Delay(_cmdDelay);
            return result;
        }

        /// <summary>
        /// Tell the meter to reboot to allow it to unbundle update packages.
        /// </summary>
        /// <returns></returns>
        public async Task<JsonResponse> RebootForUpdateAsync()
        {
            // The command values are fixed. The meter unbundles the packages during the reboot,
            // and the delay afterwards gives it time to act on the command.
            var url = $"/sdk?func=sendCommand&id={33699}&type={0x01}&data={121}";
            var result = await SendCommandAsync(url, "Success").ConfigureAwait(false);
            await Task.Delay(_cmdDelay).ConfigureAwait(false);
            return result;
        }


        /// <summary>
        /// Update the meter with the given firmware file. This function blocks
        /// while the file is being uploaded to the meter.
        /// </summary>
        /// <param name="filePath">Path to the file to upload</param>
        /// <returns></returns>
        public Task<JsonResponse> UpdateMeterAsync(string filePath, UpdateFileType uft)
            => UpdateMeterAsync(filePath, uft, CancellationToken.None, 0);

        /// <summary>
        /// Update the meter with the given firmware file. This function blocks
        /// while the file is being uploaded to the meter.
        /// </summary>
        /// <param name="filePath">Path to the file to upload</param>
        /// <param name="token">Cancellation token to allow the upload to be cancelled</param>
        /// <returns></returns>
        public Task<JsonResponse> UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
            => UpdateMeterAsync(filePath, uft, token, 0);

        /// <summary>
        /// UpdateMeterAsync overload that provides additional flags for startupload SDK command.
        /// </summary>
        /// <param name="filePath">Path to the file to upload</param>
        /// <param name="flags">SDK command support flags for startupload</param>
        /// <param name="token">Cancellation token to allow the upload to be cancelled</param>
        /// <returns></returns>
        public async Task<JsonResponse> UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token, int flags)
        {
            // The steps run in a fixed order. First the update type maps to a code, and any
            // unlisted type leaves it empty. Then updatestatus is polled until it succeeds, and
            // its status must be exactly "{}" or the update is treated as already in progress. The
            // upload is started, blocks are sent, and the upload is ended with "complete", "abort"
            // or "cancel". Cancellation and unexpected exceptions are caught and handled after the
            // try block, and each gets a fresh failed JsonResponse.
            JsonResponse result = default;
            var exceptCode = 0;
            Exception exceptType = default;
            var utype = string.Empty;
            var cr = Environment.NewLine;

            
            LogFileStd.WriteUpgradeLog($"Starting Update (file: {filePath})...", SerialNumber);

            try
            {
                var fi = new System.IO.FileInfo(filePath);
                var fileName = System.IO.Path.GetFileName(filePath);
                var needCrc = false;
                uint crc = 0;
                CancelUpdate = false;

                switch (uft)
                {
                    case UpdateFileType.M831CFirmware:
                        utype = "fw";
                        break;
                    case UpdateFileType.M831COptions:
                        utype = "op";
                        break;
                    case UpdateFileType.IntEtFirmware:
                        utype = "et";
                        needCrc = true;
                        break;
                }

                LogFileStd.WriteUpgradeLog($"Update type {utype}.", SerialNumber);

                // Verify the meter is ready for the new firmware
                var statusTries = 1;

                LogFileStd.WriteUpgradeLog($"Waiting for signal to proceed.", SerialNumber);
                var goodResponse = false;
                // The loop makes at most 29 attempts, because statusTries starts at 1 and stops at
                // 30, and waits one second after each failure. It can therefore give up after
                // about 29 seconds. The wait honours the token, so cancelling here jumps to the
                // OperationCanceledException handling.
                do
                {
                    result = await GetUpdateStatusAsync(utype).ConfigureAwait(false);
                    goodResponse = result?.Success ?? false;

                    if (!goodResponse)
                    {
                        await Task.Delay(1000, token).ConfigureAwait(false);
                    }
                    if (goodResponse) { break; }
                }
                while (++statusTries < 30);
                LogFileStd.WriteUpgradeLog(goodResponse ? "Got signal to proceed." : "Timed out waiting for signal, bailing out.", SerialNumber);

                if (goodResponse)
                {
                    // Accepts either capitalisation of the key. A missing status becomes an empty
                    // string, which is not "{}" and so is also treated as an update already in
                    // progress.
                    var status = (result.Json?["Status"]?.ToString()) ?? (result.Json?["status"]?.ToString()) ?? string.Empty;
                    if (status != "{}")
                    {
                        var output = $"Error: Update already in progress:{cr}{status}";
                        goodResponse = false;
                        result.Success = false;
                        result.Error = LDError.TransferReject;
                        result.ErrorMsg = output;
                    }
                    else
                    {
                        if (needCrc)
                        {
                            // Only the "et" type computes a CRC32 over the whole file. For the
                            // other types the CRC stays 0 and StartUploadAsync leaves it out.
                            crc = TelvoTec.Utilities.Crc.Crc32DataStore(new DataStore(filePath));
                        }

                        LogFileStd.WriteUpgradeLog($"Attempting to start upload process.", SerialNumber);

                        // Start the upload process
                        using (var response = await StartUploadAsync(fileName, utype, fi.Length, flags, crc).ConfigureAwait(false))
                        {
                            goodResponse = response?.Success ?? false;
                            // When the start call returns nothing, result keeps the successful
                            // status reply. The failure is still handled, because goodResponse is
                            // false and the abort branch below runs.
                            if (!goodResponse && (response is not null))
                            {
                                var output = $"{nameof(StartUploadAsync)}() failed: {response.ErrorMsg}";
                                result.Success = false;
                                result.Error = response.Error;
                                result.ErrorMsg = output;
                            }
                        }
                    }
                }

                if (goodResponse)
                {
                    var blockSize = _uploadBlockSize;
                    var retries = _uploadMaxRetries;
                    var totalBytesRead = 0;
                    var sequence = 0;
                    var resend = string.Empty;

                    { var output = $"Opening local file to upload in {blockSize} byte blocks."; LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                    await using var source = System.IO.File.OpenRead(filePath);
                    // Stops when all bytes have been counted, when retries reach zero, or when
                    // CancelUpdate is set. The token is checked at the start of each block, so a
                    // cancellation between blocks ends in the OperationCanceledException path.
                    while (totalBytesRead < fi.Length && retries > 0 && !CancelUpdate)
                    {
                        token.ThrowIfCancellationRequested();
                        // A fresh buffer is used for each block. Its length equals the block size
                        // even when the last read is shorter, and only bytesRead bytes are posted.
                        var buffer = new byte[blockSize];
                        var bytesRead = await source.ReadAsync(buffer, token).ConfigureAwait(false);
                        if (bytesRead > 0)
                        {
                            sequence++;
                            totalBytesRead += bytesRead;

                            // Give the system a bit of time to process the request
                            await Task.Delay(TimeSpan.FromMilliseconds(25), token).ConfigureAwait(false);

                            try
                            {
                                var output = $"Calling UploadBinaryDataAsync with block {sequence} containing {bytesRead} bytes.";
                                if (ShowDebug) { LogFileStd.WriteUpgradeLog(output, SerialNumber); } // Causes unnecessary logging of large files.
                                result = await UploadBinaryDataAsync(buffer, bytesRead, sequence, resend, token).ConfigureAwait(false);

                                // The meter's "expected" value is the next sequence number it
                                // wants. If it is not sequence + 1, the file is rewound to the
                                // start of that block, and sequence is set one lower so the next
                                // increment resends it with "&resending". For example, with
                                // 1024-byte blocks, after sending block 5 a reply expecting 4
                                // seeks to 3072 and resends block 4. Each such loss uses one
                                // retry.
                                var expectedBlock = (int?)result?.Json?["expected"];
                                if (expectedBlock is int expected)
                                {
                                    if (expected != sequence + 1)
                                    {
                                        // Lost a block, resetting total bytes read and seeking in the file.
                                        totalBytesRead = (expected - 1) * buffer.Length;
                                        source.Seek(totalBytesRead, System.IO.SeekOrigin.Begin);
                                        sequence = expected - 1;
                                        resend = "&resending";
                                        retries--;
                                        output = $"Block lost, seeking to location in file to resend block {sequence}, {retries} tries left...";
                                        { LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(resend))
                                        {
                                            output = $"Successfully resent the block, resetting retries to {_uploadMaxRetries}.";
                                            { LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                                            resend = string.Empty;
                                        }
                                        // Any confirmed block resets the retry budget, so only
                                        // consecutive failures can exhaust it.
                                        retries = _uploadMaxRetries;
                                    }
                                }
                                else if (!expectedBlock.HasValue)
                                {
                                    // With no "expected" value in the reply, one retry is used up,
                                    // but the loop still moves on to the next block.
                                    retries--;
                                    output = $"Failed to send the block, {retries} tries left...";
                                    { LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                                }

                                var progressText = Resources.GIDS_uploadingFile;
                                // The float division keeps the percentage from truncating to 0
                                // before scaling. For example, 3072 of 10240 bytes gives 30.
                                var progress = (int)((float)totalBytesRead / fi.Length * 100);
                                OnUpdateProgress(this, new ProgressEventArgs(progressText, progress, totalBytesRead, (int)fi.Length));
                            }
                            catch (TaskCanceledException tce)
                            {
                                if (tce.CancellationToken.IsCancellationRequested)
                                {
                                    LogFileStd.WriteUpgradeLog($"Task was cancelled, ignoring TaskCanceledException...", SerialNumber);
                                }
                                // A cancellation raised inside the block send is counted as a
                                // failed attempt here. The token check at the top of the next
                                // iteration then turns it into the cancel path.
                                retries--;
                                var foo = tce.ToFullExceptionString();
                                var output = $"Exception thrown: {foo}"; LogFileStd.WriteUpgradeLog(output, SerialNumber);
                                result.Success = false;
                                result.Error = LDError.ExceptionThrown;
                                result.ErrorMsg = result.ErrorMsg.AppendMessage($"{nameof(UpdateMeterAsync)}(): {output}");
                            }
                            catch (Exception jre)
                            {
                                retries--;
                                var foo = jre.ToFullExceptionString();
                                var output = $"Exception thrown: {foo}"; LogFileStd.WriteUpgradeLog(output, SerialNumber);
                                result.Success = false;
                                result.Error = LDError.ExceptionThrown;
                                result.ErrorMsg = result.ErrorMsg.AppendMessage($"{nameof(UpdateMeterAsync)}(): {output}");
                            }
                        }
                        else
                        {
                            { var output = $"Read {bytesRead} bytes from file."; LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                        }
                    }

                    // Tells the meter to abort before reporting TooManyRetries.
                    if (retries <= 0)
                    {
                        var output = $"Ran out of retries, aborting upload."; LogFileStd.WriteUpgradeLog(output, SerialNumber);
                        await EndUploadAsync("abort").ConfigureAwait(false);
                        output = $"Firmware upload failed - too many retries.";
                        result.Success = false;
                        result.Error = LDError.TooManyRetries;
                        result.ErrorMsg = result.ErrorMsg.AppendMessage($"{nameof(UpdateMeterAsync)}(): {output}");
                    }
                    else
                    {
                        { var output = $"Upload completed."; LogFileStd.WriteUpgradeLog(output, SerialNumber); }
                    }
                }
                else if (result is not null && LDError.TransferReject != result.Error)
                {
                    // Reached when the status poll timed out or startupload failed. The meter is
                    // told to abort and the error becomes TransferFailed. When the error is
                    // TransferReject (an update already in progress), no abort is sent.
                    var output = $"Failed to start upload.";
                    LogFileStd.WriteUpgradeLog(output, SerialNumber);
                    await EndUploadAsync("abort").ConfigureAwait(false);
                    result.Success = false;
                    result.Error = LDError.TransferFailed;
                    result.ErrorMsg = result.ErrorMsg.AppendMessage($"{nameof(UpdateMeterAsync)}(): {output}");
                }

                // endupload "complete" is only sent when the upload succeeded and no startupload
                // flags were given. Its reply becomes the method's result. With non-zero flags,
                // the upload is left open here.
                if ((result?.Success == true) && (flags == 0))
                {
                    result = await EndUploadAsync("complete").ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException oce)
            {
                exceptCode = 1;
                exceptType = oce;
            }
            catch (Exception jre)
            {
                exceptCode = 2;
                exceptType = jre;
            }

            switch (exceptCode)
            {
                case 1:
                    {
                        var foo = ((OperationCanceledException)exceptType).ToFullExceptionString();
                        var output = $"Upload cancelled by user.{cr}OperationCanceledException: {foo}.";
                        LogFileStd.WriteUpgradeLog(output, SerialNumber);
                        await EndUploadAsync("cancel").ConfigureAwait(false);
                        result = new JsonResponse()
                        {
                            Success = false,
                            Error = LDError.IoErrorCancelByUser,
                            ErrorMsg = $"{nameof(UpdateMeterAsync)}(): {output}"
                        };
                        // Set after the cancel has been sent, so the upload loop does not send
                        // more blocks for an upload the meter has already ended.
                        CancelUpdate = true; // We don't want to call UploadBinaryData after an EndUpload cancel
                    }
                    break;
                case 2:
                    {
                        var foo = exceptType.ToFullExceptionString();
                        var output = $"Aborting upload due to unhandled exception: {foo}.";
                        LogFileStd.WriteUpgradeLog(output, SerialNumber);
                        await EndUploadAsync("abort").ConfigureAwait(false);
                        result = new JsonResponse()
                        {
                            Success = false,
                            Error = LDError.ExceptionThrown,
                            ErrorMsg = $"{nameof(UpdateMeterAsync)}(): {output}"
                        };
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Create a JSON object containing the file name and the update type
        /// </summary>
        /// <param name="filename">Name of the file to be uploaded</param>
        /// <param name="utype">Firmware upgrade type: 'fw' or 'op'</param>
        /// <returns></returns>
        public override async Task<JsonResponse> StartUploadAsync(string filename, string utype, long totalSize, int flags, uint crc)
        {
            // Sends startupload with the file name, type code, total size in bytes and flags.
            const string startUploadUrl = "startupload";
            var queryArgs = new LDArgs
            {
                { "filename", filename },
                { "type", utype },
                { "totalsize", totalSize },
                { "flags", flags },
            };

            // A CRC of zero is not sent. Only the IntEt (EarthTone) firmware computes one.
            if (crc > 0)
            {
                queryArgs.Add("crc", crc);
            }

            var result = await CallSdkAsync(startUploadUrl, queryArgs).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// The file download failed. Do cleanup
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        protected override async Task FailedDownload(JObject fileInfo)
        {
            // Asks the meter to repair its file manifest for the failed file, passing the storage
            // value minus two as the path. On success the file list is marked for refresh.
            var uri = $"/sdk?func=repairmanifest&filename={fileInfo["name"]}&path={(int)fileInfo["storage"] - 2}";
            using var response = await SendCommandAsync(uri).ConfigureAwait(false);
            if (response?.Success == true)
            {
                IsFileListUpdateNeeded = true;
            }
        }

        /// <summary>
        /// Upload a block of data. The class expects the meter to confirm the upload of each block
        /// before continuing with another.
        /// </summary>
        /// <param name="data">The block of data to be sent</param>
        /// <returns></returns>
        public override async Task<JsonResponse> UploadBinaryDataAsync(byte[] data, int length, int sequence, string resend, CancellationToken token)
        {
            // Posts the first length bytes of data as a raw octet stream to the uploadchunk
            // function. The session cookie is added when one exists, and the reply body is parsed
            // as JSON. Any exception, including cancellation of the send, is caught here and
            // returned as a failed response without JSON. UpdateMeterAsync then finds no
            // "expected" value and uses up a retry.
            var response = new JsonResponse();
            try
            {
                // resend is either empty or "&resending", so a resent block carries that extra
                // query flag.
                var url = $"/sdk?func=uploadchunk&chunksize={length}&seqnum={sequence}{resend}";
                url = Connection.AppendQuery(url);
                using var content = new System.Net.Http.ByteArrayContent(data, 0, length);
                response.Success = true;
                content.Headers.Add("Content-Type", "application/octet-stream");
                var cookie = Connection.SessionCookie?.ToString();
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url) { Content = content };
                if (!string.IsNullOrEmpty(cookie)) { request.Headers.Add("Cookie", cookie); }
                {

                    var result = await Connection.Client.SendAsync(request, token);
                    response.Data = await result.Content.ReadAsByteArrayAsync(token);
                }

                response = await ParseJsonResponseAsync(response, "Success").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var foo = ex.ToFullExceptionString();
                response.Success = false;
            }
            return response;
        }

        /// <summary>
        /// Function to cleanup after the file upload
        /// </summary>
        /// <param name="cause">complete/cancel</param>
        /// <returns></returns>
        public override async Task<JsonResponse> EndUploadAsync(string cause)
        {
            // The cause values used in this class are "complete", "cancel" and "abort".
            const string endUploadUrl = "endupload";
            var queryArgs = new LDArgs
            {
                { "cause", cause },
            };

            var result = await CallSdkAsync(endUploadUrl, queryArgs).ConfigureAwait(false);

            return result;
        }
        /// <summary>
        /// Asks the meter how much of the update file it has already received
        /// </summary>
        /// <returns></returns>
        public override async Task<JsonResponse> GetUploadStatusAsync(string utype)
        {
            // Sends uploadstatus for the given type code and returns the meter's reply as is.
            const string uploadStatusUrl = "uploadstatus";
            var queryArgs = new LDArgs
            {
                { "type", utype },
            };

            var result = await CallSdkAsync(uploadStatusUrl, queryArgs).ConfigureAwait(false);

            return result;
        }

        public override async Task<JsonResponse> StartUpdateAsync(string utype)
        {
            // Sends startupdate for the given type code and returns the meter's reply as is.
            const string startUpdateUrl = "startupdate";
            var queryArgs = new LDArgs
            {
                { "type", utype },
            };

            var result = await CallSdkAsync(startUpdateUrl, queryArgs).ConfigureAwait(false);

            return result;
        }

        public override async Task<JsonResponse> GetUpdateStatusAsync(string utype)
        {
            // Sends updatestatus for the given type code. UpdateMeterAsync polls this and requires
            // an empty "{}" status before it starts an upload.
            const string updateStatus = "updatestatus";
            var queryArgs = new LDArgs
            {
                { "type", utype },
            };

            var result = await CallSdkAsync(updateStatus, queryArgs).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Tell the meter to clear the given error flags.
        /// </summary>
        /// <param name="mask"></param>
        /// <returns></returns>
        public override async Task<JsonResponse> ClearErrorFlagsAsync(uint mask)
        {
            // The mask is sent as the "codes" argument, so only the error bits set in it are
            // cleared.
            const string clearErrorFlagsUrl = "clearerrors";
            var queryArgs = new LDArgs
            {
                { "codes", mask }
            };

            var result = await CallSdkAsync(clearErrorFlagsUrl, queryArgs).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Gets what type of flash chip type the meter has.
        /// </summary>
        /// <returns>One of the <see cref="BrireTo.SDK.LDCommonStd.Legacy.FlashType"/> enumeration values</returns>
        public override Task<FlashType> GetFlashTypeAsync()
        {
            // The result is always FlashType.External. Observable.Return has already completed
            // when the awaiter is obtained, so the synchronous branch is taken.
            var t = Observable.Return(FlashType.External).GetAwaiter();
            return t.IsCompleted ? Task.FromResult(t.GetResult()) : ToSingleFlashTypeTask(t);

            // Local Function
            async Task<FlashType> ToSingleFlashTypeTask(AsyncSubject<FlashType> s)
            {
                return await s;
            }
        }

        /// <summary>
        /// Changes to the meter error flags are ignored in this model.
        /// </summary>
        public override Task OnMeterErrorFlagsChange(uint flags) => Task.CompletedTask;

        /// <summary>
        /// Derives the connection security mode from the indicator bits. SslRequired gives
        /// SslRequired. AuthRequired takes precedence and gives LdEnabledRestricted when
        /// GuestNoPassword is also set, otherwise LdEnabled. With neither bit the mode is Off.
        /// Serial connections skip the security change. The recovery-image and file-operation
        /// properties are updated for every connection type.
        /// </summary>
        public virtual async Task EvaluateIndicatorFlags(uint flags)
        {
            var indicators = (Indicator)flags;
            var security = Security.Off;
            if (indicators.HasFlag(Indicator.SslRequired))
            {
                security = Security.SslRequired;
            }
            if (indicators.HasFlag(Indicator.AuthRequired))
            {
                if (indicators.HasFlag(Indicator.GuestNoPassword))
                {
                    security = Security.LdEnabledRestricted;
                }
                else
                {
                    security = Security.LdEnabled;
                }
            }

            if (ConnectionType.Serial != Connection?.ConnectionType)
            {
                await SetConnectionSecurity(security).ConfigureAwait(false);
            }

            IsRecoveryImageSet = indicators.HasFlag(Indicator.RecoveryImage);
            FileOpInProgress = indicators.HasFlag(Indicator.FileOpenIpcLocal)
                              || indicators.HasFlag(Indicator.FileOpenUsbRemote);
        }

        /// <summary>
        /// Reads the three bits starting at bit 4 as the agency type. For example, flags 0x35 shift
        /// to 0x3, and masking with 0x07 keeps 3, so Agency becomes AgencyType 3.
        /// </summary>
        public virtual Task EvaluateIndicator2Flags(uint flags)
        {
            const int offset = 4;
            const byte mask = 0x07;
            var agency = ((flags) >> offset) & mask;
            Agency = (AgencyType)(byte)agency;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Notification that the meter has updated system properties
        /// </summary>
        /// <param name="props">The system props: Name, DefCoupling, MfgName, MdlName, Sn, RacPn</param>
        public override Task OnSystemPropsChanged(JObject props)
        {
            // SelectToken with errorWhenNoMatch false returns null for a missing tag, and null
            // props also gives null. In both cases OptionFlags becomes 0.
            OptionFlags = (uint?)props?.SelectToken("TAG_OPTION_FLAGS", false) ?? 0;
            return Task.CompletedTask;
        }

        public override Task OnOptionFlagsChanged(uint flags)
        {
            // IsAgencySupportEnabled follows OptionFlag.Bit12 alone.
            IsAgencySupportEnabled = (flags & (uint)OptionFlag.Bit12) != 0;
            return Task.CompletedTask;
        }

        public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version)
        {
            // Fills in the model's MeterType, and the next overload fills in
            // IsAgencySupportEnabled.
            return CheckAgencyApprovedFirmware(version, MeterType);
        }

        public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType)
        {
            return CheckAgencyApprovedFirmware(version, meterType, IsAgencySupportEnabled);
        }

        /// <summary>
        /// The approving agency comes from AgencyApproval.GetAgency using the given flag.
        /// isApproved also requires the IsAgencySupportEnabled property and an agency other than
        /// None.
        /// </summary>
        public override Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled)
        {
            var result = (isApproved: false, approvedBy: AgencyType.None);

            var approved = new ZennoFenStd.AgencyApproval();

            result.approvedBy = approved.GetAgency(version, meterType, isEnabled);

            // Determine if show the SessionController
            result.isApproved = IsAgencySupportEnabled &&
                                    result.approvedBy != AgencyType.None &&
                                    AgencyType.None != result.approvedBy;

            return Task.FromResult(result);
        }
        /// <summary>
        /// Does nothing for serial connections or when the security mode is unchanged. Otherwise
        /// status polling is suspended and the method waits 2 seconds before switching. It then
        /// sets the new security, picks HTTPS when security is not Off or when the connection is
        /// SSL capable and secure communication is chosen, and rebuilds the HTTP client. After
        /// another 1-second wait, status polling resumes.
        /// </summary>
        public async Task SetConnectionSecurity(Security security)
        {
            if (ConnectionType.Serial != Connection?.ConnectionType)
            {
                if (Connection?.Security != security)
                {
                    SuspendStatus = true;
                    await Task.Delay(2000);

                    var previousSecurity = Connection.Security;
                    Connection.Security = security;
                    var useHttps = (Security.Off != security) || // depends on authentication
                                   (Connection.IsSslCapable && Connection.UseSecureComm); // depends on compliance and user pref
                    if (ConnectionType.Serial != Connection?.ConnectionType)
                    {
                        // The comparison uses the security value held before the assignment above,
                        // so Protocol follows a change of security mode.
                        if (previousSecurity != security)
                        {
                            Connection.Protocol = useHttps ? "https" : "http";
                        }
                    }

                    await Connection.RefreshHttpClient().ConfigureAwait(false);

                    await Task.Delay(1000).ConfigureAwait(false);

                    SuspendStatus = false;
                }
            }
        }

        /// <summary>
        /// Delete the file(s) in Files listview
        /// </summary>
        /// <param name="toDelete"></param>
        /// <returns></returns>
        public override async Task<JObject> DeleteFiles(List<FileNode> toDelete)
        {
            // Builds the delete list as a hand-written JSON body, one entry per file. Each entry
            // has "name" as name.type and "fs" set to the USB drive for USB files or the SD card
            // for every other storage. The trailing comma after the last entry is removed before
            // the array is closed. The meter's JSON replaces the failure result only when its text
            // contains "Success".
            var result = new JObject() { ["Result"] = "Failed to delete files" };
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"files\":[");
            foreach (var item in toDelete)
            {
                sb.Append($"{{\"name\":\"{item.name}.{item.type}\",\"fs\":{(item.storage == (int)FileStorageType.UsbDrive ? (int)FileStorageType.UsbDrive : (int)FileStorageType.Sd)}}},");
            }
            sb.Remove(sb.Length - 1, 1);
            sb.Append("]}");
            var url = $"/sdk?func=filecmd&cmd={(int)FileOperationCommand.DeleteList}";
            var data = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            using var response = await Connection.GetJsonAsync(url, data).ConfigureAwait(false);
            if (response?.Success == true)
            {
                if (response.Json?.ToString().Contains("Success") == true)
                {
                    result = response.Json as JObject;
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the file at the given storage device.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="type"></param>
        /// <param name="storage"></param>
        /// <returns></returns>
        public override async Task<JObject> DeleteFile(string filename, string type, int storage)
        {
            var result = new JObject() { ["Result"] = "Failed to delete file" };

            // Any storage other than the USB drive is sent as the SD card.
            var fs = (int)FileStorageType.UsbDrive == storage ? storage : (int)FileStorageType.Sd;

            var url = $"/sdk?func=filecmd&cmd={(int)FileOperationCommand.Delete}&fn={filename}.{type}&fs={fs}";
            var cmd = "Success";

            // Returns the meter's reply as the result when the call succeeds; otherwise the
            // "Failed to delete file" object is returned.
            using var response = await SendCommandAsync(url, cmd).ConfigureAwait(false);
            if (response?.Success == true)
            {
                result = response.Json as JObject;
            }

            return result;
        }

        /// <summary>
        /// Always shown on serial connections and when no authentication is required. Otherwise it
        /// is shown only if login info exists and its Perm is at least 2. A missing Perm counts as
        /// 0, and Perm 1 hides the entry.
        /// </summary>
        public override bool ShouldShowInSetupManager()
        {
            var show = true;
            if (Connection.IsAuthRequired && ConnectionType.Serial != Connection.ConnectionType)
            {
                var info = Connection.LoginUserInfo;
                if (info != null)
                {
                    if ((int)(info?["Perm"] ?? 0) < 2) { show = false; }
                }
                else
                {
                    show = false;
                }
            }
            return show;
        }

        /// <summary>
        /// _isDisposed makes the cleanup run only once, while base.Dispose still runs on every
        /// call. IsDisposed is set through its property so observers are notified.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;
                    }
                    IsDisposed = true;
                }
            }
            finally
            {
                // Always call base class
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
