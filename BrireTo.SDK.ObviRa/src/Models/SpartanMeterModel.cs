/*
 * A meter model that drives a device through SDK requests on an ILDConnection: plain commands go
 * out as "/sdk?func=cmd&op=send" calls, while settings, cache refreshes and file downloads use
 * their own request paths. Construction starts an async initialization that waits for the base
 * model, sets the status function name used by polling and hooks activation; the static factory
 * hands the model out only after that task finishes. Status and panel polling are Rx timers that
 * run RefreshStatus calls one after another. Writing settings sends every non-excluded property in
 * one request, then re-reads all properties and compares them to build a per-key problem list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.ObviRa.Interface;
using ReactiveUI;
using BrireTo.SDK.MimeMex.Properties;
using System.Xml.Serialization;

namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// Implements the meter contract on top of SpartanMeterModelBase, overriding the polling,
    /// command, update, settings and download hooks.
    /// </summary>
    public class SpartanMeterModel : SpartanMeterModelBase, ISpartanMeterModel
    {

        /// <summary>
        /// Started once in the constructor and handed out by Initialization, so every awaiter
        /// shares one run of InitializeAsync.
        /// </summary>
        private Task _initialization;
        private CompositeDisposable _disposables;


        private int _activatedCount;
        private bool isDisposed;

        // NOTE: This method is different than the rest of our models because the SpartanMeterModel is the
        // base class since Allure inherits from it. We needed this to be created with Factory methods so
        // we can return a derived class, such as AllureMeterModel when applicable.
        public static Task<ISpartanMeterModel> FactoryCreateAsync(ILDConnection conn)
        {
            // The constructor already starts initialization, so FactoryInitializeAsync only waits
            // on it; the caller gets the model once setup is done, or the setup exception from the
            // awaited task.
            var model = new SpartanMeterModel(conn);
            return model.FactoryInitializeAsync();
        }

        private async Task<ISpartanMeterModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Returns the stored task rather than starting a new one, so awaiting it more than once
        /// never repeats setup.
        /// </summary>
        public override Task Initialization => _initialization;

        /// <summary>
        /// Awaits the base initialization first, so StatusUpdateFunc is set after the base has
        /// finished its own setup; the polling methods pass this name to RefreshStatus.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;

            StatusUpdateFunc = "getStatusInfo";

            // ReactiveUI calls this on each activation and disposes whatever OnActivated adds to d
            // when the model is deactivated.
            this.WhenActivated(async d => { await OnActivated(d); });
        }

        /// <summary>
        /// Property keys that SetSettingsToMeter never sends, so they are also never checked
        /// against the values read back.
        /// </summary>
        private HashSet<String> _excludeSettings = new HashSet<String>(new String[]
        {
            "TAG_DATE_FORMAT", "TAG_NOISE_LEVEL", "TAG_DB_REF", "TAG_BLE_AUTH_KEY", "TAG_TIME", "TAG_DATE", "TAG_EPOCH_TIME"
        });

        /// <summary>
        /// _disposables is created before InitializeAsync starts, because InitializeAsync runs
        /// synchronously up to its first await inside this constructor.
        /// </summary>
        public SpartanMeterModel(ILDConnection conn) : base(conn)
        {
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Any item added to d is disposed on deactivation; exceptions raised while registering are
        /// caught so activation goes on.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            var debug = ShowDebug;

            try
            {
                #region Meter actions that need to be disposed
                Disposable
                    .Create(() =>
                        {})
                    .DisposeWith(d);
                #endregion
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }

        public TimeSpan RunTime { get; set; }
        public double Leq { get; set; }
        public double Dose { get; set; }

        public string DoseConfigString { get; set; }

        #region Meter Communications

        /// <summary>
        /// Forwards with CancellationToken.None, so with the default 2000 ms interval this polling
        /// can only be stopped by the base class's own means.
        /// </summary>
        public override Task StartStatusUpdate(int interval = 2000)
        {
            return StartStatusUpdate(interval, CancellationToken.None);
        }

        public override Task StartStatusUpdate(int interval, CancellationToken token)
        {
            return base.StartStatusUpdate(interval, token);
        }


        /// <summary>
        /// Runs the timer on the thread pool unless a scheduler is given, which lets tests pass a
        /// virtual-time scheduler instead.
        /// </summary>
        public override IObservable<JsonResponse> StartStatusUpdateRx(int interval)
        {
            return StartStatusUpdateRx(interval, ThreadPoolScheduler.Instance);
        }


        // Based on https://stackoverflow.com/questions/31964858/reactive-details-on-polling-with-uri-with-observable-fromasync
        public override IObservable<JsonResponse> StartStatusUpdateRx(int interval, IScheduler scheduler)
        {
            IObservable<JsonResponse> pollBattery =
                Observable.Empty<JsonResponse>();

            var timeInterval = TimeSpan.FromMilliseconds(interval);

            _ = ShowDebug;
            Observable.FromAsync(async () => await RefreshStatus(StatusUpdateFunc, StatusInfo.Battery));

            // Timer(due, period) fires first after one full interval, not at once: with 2000 ms
            // the polls start at 2 s, 4 s and so on. Each tick becomes a cold FromAsync call,
            // Concat runs them strictly one after another so a slow reply delays the next poll
            // instead of overlapping it, and Publish().RefCount() shares one timer among all
            // subscribers and stops it when the last one unsubscribes.
            var bothPolls = Observable
                .Timer(timeInterval, timeInterval, scheduler)
                .Select(x => Observable.FromAsync(async () => await RefreshStatus(StatusUpdateFunc)))
                .Do(x =>
                    {
                        var debug = ShowDebug;
                    })
                .Concat()
                .Publish()
                .RefCount();

            return bothPolls;
        }


        public override Task<IDisposable> StartPanelInfoUpdate(int interval)
        {
            return StartPanelInfoUpdate(interval, CancellationToken.None);
        }

        /// <summary>
        /// Subscribes at once and throws away the results; RefreshStatus with StatusInfo.Nmap is
        /// expected to update the model itself. Concat keeps the calls from overlapping. The
        /// returned task is already complete.
        /// </summary>
        public override Task<IDisposable> StartPanelInfoUpdate(int interval, CancellationToken token)
        {
            var stopPolling = Observable
                .Interval(TimeSpan.FromMilliseconds(interval), ThreadPoolScheduler.Instance)
                .Select(x => Observable.FromAsync(async () => await RefreshStatus(StatusInfo.Nmap)))
                .Concat()
                .Subscribe();

            // Cancelling the token disposes the subscription; with CancellationToken.None the
            // registration never fires, so only disposing the returned IDisposable stops the
            // polling.
            token.Register(() => stopPolling.Dispose());

            return Task.FromResult((IDisposable) stopPolling);
        }


        public override IObservable<JsonResponse> StartPanelUpdateRx(int interval, IScheduler scheduler)
        {
            var pollFirst =
                Observable.Empty<JsonResponse>();

            var timeInterval = TimeSpan.FromMilliseconds(interval);

            var debug = ShowDebug;
            // Same timer, Concat and shared subscription as StartStatusUpdateRx, but each poll
            // also asks for StatusInfo.Nmap together with the status function.
            var bothPolls = Observable
                .Timer(timeInterval, timeInterval, scheduler)
                .Select(x => Observable.FromAsync(async () => await RefreshStatus(StatusUpdateFunc, StatusInfo.Nmap)))
                .Do(x =>
                    {
                        var debug2 = ShowDebug;
                    })
                .Concat()
                .Publish()
                .RefCount();

            return bothPolls;
        }



        /// <summary>
        /// With doPost the command travels as a UTF-8 body, and null becomes an empty body;
        /// otherwise it is appended to the query string as given. A successful reply's "Response"
        /// field is then turned into a real JObject that replaces the wrapper in Json.
        /// </summary>
        public override async Task<JsonResponse> SendSpartanCommand(string command, bool doPost = false)
        {
            JsonResponse retVal;
            var request = $"/sdk?func=cmd&op=send";

            if (doPost)
            {
                var body = command ?? "";
                retVal = await Connection.GetJsonAsync(request, Encoding.UTF8.GetBytes(body));
            }
            else
            {
                request += $"&message={command}";
                retVal = await Connection.GetJsonAsync(request);
            }

            // A failed or null reply is returned unchanged; only successful replies get reshaped.
            if (retVal?.Success == true)
            {
                // We have no choice but to parse this string into an object so we're returning
                // a true JObject and not just a string wrapped in an object.
                var respToken = retVal.Json["Response"];
                if (respToken != null && respToken.Type != JTokenType.Null)
                {
                    try
                    {
                        // An object-valued Response replaces the wrapper directly; other
                        // non-string tokens leave Json as the device returned it.
                        if (respToken is JObject)
                        {
                            retVal.Json = (JObject) respToken;
                        }
                        else if (respToken.Type == JTokenType.String && 
                            !String.IsNullOrWhiteSpace(respToken.ToString()))
                        {
                            // Tabs become spaces, and "---" and "nan" become -99.9 so that
                            // JObject.Parse accepts the text; for example {"A":---} parses as
                            // {"A":-99.9}.
                            var quickFix2 = respToken.ToString().Replace('\t', ' ').Replace("---", "-99.9").Replace("nan", "-99.9");

                            try
                            {
                                retVal.Json = JObject.Parse(quickFix2);
                                retVal.Success = true;
                            }
                            catch (Exception eParse)
                            {
                                var debug2 = Environment.NewLine;
                                var eStr = eParse.ToFullExceptionString();
                                // On a parse failure the reply is marked failed with a format
                                // error, and the message carries the command and the full
                                // exception text; Json keeps the original wrapper.
                                retVal.Success = false;
                                retVal.Error = LDError.MeterJsonRequestFormatError;
                                retVal.ErrorMsg = $"SendSpartanCommand(): Json Parse Error: Initial command: " + command + Environment.NewLine + $"Exception: " + eStr;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any other error while reshaping is only written to the console, and
                        // retVal is returned in whatever state it had reached.
                        e.ToFullExceptionString();
                        var debug = e.StackTrace;
                        Console.WriteLine($"{retVal}{Environment.NewLine}{debug}");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Uses the same send path as SendSpartanCommand, but returns the Response text as ASCII
        /// bytes. When the request fails or Response is missing or null, the new RawResponse is
        /// returned as created, with no Data set.
        /// </summary>
        public override async Task<RawResponse> SendSpartanRawCommand(string command, bool doPost = false)
        {
            JsonResponse retVal;
            var request = $"/sdk?func=cmd&op=send";

            if (doPost)
            {
                var body = command ?? "";
                retVal = await Connection.GetJsonAsync(request, Encoding.UTF8.GetBytes(body));
            }
            else
            {
                request += $"&message={command}";
                retVal = await Connection.GetJsonAsync(request);
            }

            var rawResponse = new RawResponse();

            if (retVal?.Success == true)
            {
                // We have no choice but to parse this string into an object so we're returning
                // a true JObject and not just a string wrapped in an object.
                var respToken = retVal.Json["Response"];
                if (respToken != null && respToken.Type != JTokenType.Null)
                {
                    var rawResponseString = respToken.ToString();

                    try
                    {
                        // ASCII encoding turns any character outside 0–127 into '?', so the bytes
                        // match the text only for plain ASCII replies.
                        rawResponse.Data = Encoding.ASCII.GetBytes(rawResponseString);
                        rawResponse.Success = true;
                    }
                    catch (Exception eParse)
                    {
                        var debug2 = Environment.NewLine;
                        var eStr = eParse.ToFullExceptionString();
                        rawResponse.Success = false;
                        rawResponse.Error = LDError.MeterCommandReplyTookTooLongError;
                        rawResponse.ErrorMsg = $"SendSpartanRawCommand(): Json Parse Error: Initial command: " + command + Environment.NewLine + $"Exception: " + eStr;
                    }
                }
            }

            return rawResponse;

        }

        #endregion   // End meter communications

        #region Meter Commands


        /// <summary>
        /// Status updates are stopped before the reboot request. A ResultCode of 0, or no
        /// ResultCode at all, counts as success and triggers Disconnect; for example
        /// {"ResultCode":3} leaves the connection open.
        /// </summary>
        public override async Task<JObject> RebootMeter(string header)
        {
            await StopStatusUpdates();
            var respJObject = await base.RebootMeter(header);

            if (((int?) respJObject["ResultCode"] ?? 0) == 0)
            {
                await Disconnect();
            }

            return respJObject;
        }


        public override async Task<JObject> FormatRestore(string header)
        {
            await StopStatusUpdates();
            var respJObject = await base.FormatRestore(header);

            // The null-conditional means a null reply also gives ResultCode 0 and so still leads
            // to Disconnect.
            if (((int?) respJObject?["ResultCode"] ?? 0) == 0)
            {
                await Disconnect();
            }

            return respJObject;
        }


        /// <summary>
        /// A failed or null Disconnect reply is reported as {"ResultCode":0}, so callers see the
        /// same result shape either way.
        /// </summary>
        public async Task<JObject> Disconnect()
        {
            var resp = await CallSdkAsync("Disconnect").ConfigureAwait(false);

            var respJObject = resp?.Success == true ?
                (JObject)resp.Json : new JObject { new JProperty("ResultCode", 0) };

            return respJObject;
        }


        #endregion  // End meter commands


        #region Updates


        /// <summary>
        /// Defaults to entering DFU mode first for BLE firmware updates.
        /// </summary>
        public override Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager updater)
        {
            return UpdateMeterAsync(fileName, uft, updater, false);
        }


        /// <summary>
        /// The updater's progress event is wired to OnUpdateProgress only for the length of the
        /// call and is removed in finally, even after an exception. BleFw runs through DFU mode and
        /// the updater, InjectionROM goes to UpdateBleOrOptions, and any other type returns the
        /// initial success response.
        /// </summary>
        public override async Task<JsonResponse> UpdateMeterAsync(string fileName, 
            UpdateFileType uft,
            IUpdateManager updater,
            bool skipEnterDfu)
        {
            if (updater == null)
            {
                throw new ArgumentNullException(nameof(updater), "Parameter must not be null!");
            }

            JsonResponse queryResp = new JsonResponse();

            // Starts as success so that, when skipEnterDfu is true, the check below lets the
            // updater run straight away.
            queryResp.Success = true;

            try
            {
                updater.UpdateProgress += OnUpdateProgress;

                if (uft == UpdateFileType.BleFw)
                {
                    if (!skipEnterDfu)
                    {
                        // The switchboard expectation is set before EnterDfuMode and is cancelled
                        // on the failure branch, so it does not outlive a failed attempt.
                        DfuSwitchboard.ExpectingDfuModeDevice(Connection);
                        queryResp = await EnterDfuMode();
                    }

                    if (queryResp?.Success == true)
                    {
                        // The updater only runs once DFU mode was entered, or was skipped; it
                        // receives this model so it can talk to the meter.
                        queryResp = await updater.UpdateAsync(fileName, uft, this).ConfigureAwait(false);
                    }
                    else
                    {
                        Messenger.Default.Send(new MessagePayload("ShowMsgBox", Resources.GIDS_UnableToEnterDFUMode +
                                                                                queryResp?.ErrorMsg));
                        DfuSwitchboard.CancelExpectationOfDfuModeDevice();
                    }
                }
                else if (uft == UpdateFileType.InjectionROM)
                {
                    queryResp = await UpdateBleOrOptions(fileName, true).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the updater, becomes a failed response
                // carrying the full exception text.
                var excStr = e.ToFullExceptionString();
                queryResp.Success = false;
                queryResp.Error = LDError.MeterCommandReplyTookTooLongError;
                queryResp.ErrorMsg = excStr;
            }
            finally
            {
                updater.UpdateProgress -= OnUpdateProgress;
            }


            return queryResp;
        }


        #endregion // End updates


        #region Files


        /// <summary>
        /// Sends a fixed query command by GET and lets parseNotesArray fill the array from the
        /// Response string. A failed request gives an empty array, and an exception returns
        /// whatever was filled before it.
        /// </summary>
        public override async Task<JArray> GetNotes()
        {
            var notes = new JArray();
            var request = $"/sdk?func=cmd&op=send&message=S124?";

            try
            {
                var retVal = await Connection.GetJsonAsync(request);
    
                // Clean up and parse the notes from the device into objects
                if (retVal?.Success == true)
                {
                    var respString = (string) retVal.Json["Response"];
                    parseNotesArray(notes, respString);
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message + ex.StackTrace);
                ex.ToFullExceptionString();
            }

            return notes;
        }


        #endregion // End Files


        #region Settings


        /// <summary>
        /// newSettings holds groups such as "SysProperties", each an object of key/value pairs.
        /// Every non-excluded key is copied into a matching group in sendSettings. A timer START or
        /// STOP value in HH:mm form gets seconds added, for example "07:30" becomes "07:30:00", and
        /// the change is also written back into newSettings.
        /// </summary>
        public override async Task<JObject> SetSettingsToMeter(JObject newSettings)
        {
            // Like properties are sent to the device in one command instead of one at a time,
            // because they are calculated in relation to each other.
            var sendSettings = new JObject();

            // All the properties are sent regardless of whether the user changed them or not.

            foreach (var measTypes in newSettings)
            {
                var sendMeasTypeProps = new JObject();
                sendSettings.Add(measTypes.Key, sendMeasTypeProps);

                Console.WriteLine("Writing settings for " + measTypes.Key + " ");
                foreach (var props in (JObject) measTypes.Value)
                {
                    // Ignore changes to the following properties
                    if (!_excludeSettings.Contains(props.Key))
                    {
                        var stringValue = props.Value.ToString();

                        var updated = false; 
                        if (props.Key.Contains("TIMER"))
                        {
                            if (props.Key.Contains("START") || props.Key.Contains("STOP"))
                            {
                                // HH:mm timers are saved as HH:mm:ss
                                if (stringValue.Length == 5)
                                {
                                    stringValue += ":00";
                                    ((JObject) measTypes.Value)[props.Key.ToString()] = stringValue;
                                    updated = true;
                                }
                            }
                        }

                        if (updated)
                        {
                            sendMeasTypeProps.Add(props.Key, stringValue);
                        }
                        else
                        {
                            sendMeasTypeProps.Add(props.Key, props.Value);
                        }
                    }
                }
            }

            // Actually send the properties. Note that the allure still provides a Response even in failure.
            await Connection.GetJsonAsync("/sdk?func=setproperties",
                Encoding.ASCII.GetBytes(sendSettings.ToString()));

            /*
             * get properties again
             * for each measurement type sent
             *      for each key within meas type
             *          if the sent value doesn't match the value now on the meter
             *              add to the problem list
             */
            await GetAllProperties();

            // Each sent key is checked against the values just re-read: the "SysProperties" group
            // against SystemPropsJson and every other group against MeasPropsJson, comparing their
            // string forms.
            bool problems = false;
            var retVal = new JObject();
            var probList = new JObject();

            try
            {
                foreach (var meas in sendSettings)
                {
                    var curMeasProps = MeasPropsJson;
                    if (meas.Key == "SysProperties")
                    {
                        curMeasProps = SystemPropsJson;
                    }

                    foreach (var setting in (JObject) meas.Value)
                    {
                        // A key missing from the re-read properties gives null here; the exception
                        // is caught below and reported as an "Overall" problem.
                        if (curMeasProps[setting.Key].ToString() != setting.Value.ToString())
                        {
    
                            // The config key is built from the first eight characters of the
                            // setting key plus "_CONFIG_SELECT", and a missing value counts as 0.
                            // A key shorter than eight characters throws and ends up in the
                            // "Overall" problem.
                            var configIndex = (int?) MeasPropsJson[setting.Key.Substring(0, 8) + "_CONFIG_SELECT"] ?? 0;

                            // A mismatch on a non-CONFIG TAG_DOS key is only logged while the
                            // config index is below 5, so it does not fail the write.
                            if (setting.Key.Contains("TAG_DOS") && !setting.Key.Contains("CONFIG") && configIndex < 5)
                            {
                                // we don't care if the user lock dosime values are different
                                // these values don't come down properly
                                Console.WriteLine("Difference in settings, but not an error. Tried to set: '" +
                                                  setting.Value.ToString() + "' Actual value: '" +
                                                  curMeasProps[setting.Key].ToString() + "'");
                            }
                            else if (setting.Key.Contains("TIMER") &&
                                     curMeasProps[setting.Key].ToString().Replace(" ", "").Replace("0", "") ==
                                     setting.Value.ToString().Replace(" ", "").Replace("0", ""))
                            {
                                // We don't care if the user timer values are the same (just padded w/ 0's)
                                Console.WriteLine("Difference in settings, but not an error. Tried to set: '" +
                                                  setting.Value.ToString() + "' Actual value: '" +
                                                  curMeasProps[setting.Key].ToString() + "'");
                            }
                            else
                            {
                                // A timer only passes when its values are equal after removing
                                // spaces and zeros; "07:30:00" and "7:30:00" both reduce to
                                // "7:3:". Every other mismatch is recorded under its key with the
                                // tried and actual values.
                                problems = true;
                                probList[setting.Key] = "Tried to set: '" + setting.Value.ToString() + "' Actual value: '" + curMeasProps[setting.Key].ToString() + "'";
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error checking settings!");
                e.ToFullExceptionString();
                problems = true;
                probList["Overall"] = "Unable to check settings";
            }

            // The result is {"Success": bool, "Problems": {key: message}}, and Problems is empty
            // when every value matched.
            retVal["Success"] = !problems;
            retVal["Problems"] = probList;

            return retVal;
        }

        /// <summary>
        /// Each attempt refreshes the device cache and then reads all properties, storing the
        /// MeasProperties and SysProperties objects. Because the loop tests timeout-- after each
        /// try, a limit of 3 allows up to 4 attempts with 500 ms between failures. When every
        /// attempt fails, the method returns quietly and the earlier property objects stay in
        /// place.
        /// </summary>
        public override async Task GetAllProperties()
        {
            var timeout = TIMEOUT_FOR_SETTINGS_KICKOUT;
            bool success = false;

            JsonResponse resp;
            JObject jprop;

            do
            {
                await Connection.GetJsonAsync("/sdk?func=refreshcache");
                resp = await Connection.GetJsonAsync("/sdk?func=getproperties");
                if (resp?.Success == true)
                {
                    jprop = resp.Json as JObject;
                    MeasPropsJson = (JObject) jprop["MeasProperties"];
                    SystemPropsJson = (JObject) jprop["SysProperties"];
                    success = true;
                }
                else
                {
                    Console.WriteLine($"Error getting settings, sleep and retry (timeout {timeout})");
                    // This retry is trying to deal with a problem during testing in which RFSpartan is returning
                    // badly formatted JSON. The reason why is unknown.
                    await Task.Delay(500);
                }

            } while (timeout-- > 0 && !success);
        }


        public override Task<JObject> GetProperties(PropSetType propSet)
        {
            return Task.FromResult(new JObject());
        }


        public override Task ToggleMeterRunState(int option)
        {
            return Task.CompletedTask;
        }


        #endregion //  End settings


        protected override async Task<byte[]> GetDataBlock(string filename, int offset, int blockSize)
        {
            // The filename is URI-escaped, so "a b.bin" is sent as "a%20b.bin"; offset and size
            // select the block to download.
            var request =
                $"/v2?func=download&name={Uri.EscapeUriString(filename)}&offset={offset}&size={blockSize}";
            var retVal = await Connection.GetRawAsync(request);
            // Gives null on a failed or null reply, which lets the base download loop tell a
            // failed block from data.
            return retVal?.Success == true ? retVal.Data : (byte[])null;
        }

        /// <summary>
        /// isDisposed makes sure _disposables is disposed only once, and only on the managed path;
        /// the base Dispose is still called on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                }

                isDisposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
