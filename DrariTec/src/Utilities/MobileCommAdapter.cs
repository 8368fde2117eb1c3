/*
 * Adapts a meter model to a BLE link: it exposes the model's connection as a BLEConnection, sends
 * text commands through it and returns the replies as JSON, raw bytes or file blocks. Construction
 * derives the BLE connection and the Spartan-typed model as reactive properties, and each
 * activation then copies panel info arriving on the connection into the model. Settings are read
 * by first asking for the firmware revision, which picks the settings command. They are written
 * one tag at a time, and the result object lists each tag the meter rejected. GetAllProperties
 * renames the meter's settings groups and keys into the model's property objects, while status and
 * panel polling yield nothing over this link.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.BLE;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Reactive;
using Microsoft.Extensions.DependencyInjection;
using BrireTo.SDK.ObviRa.Interface;
using Plugin.BLE;
using Microsoft.Maui.Controls;

namespace DrariTec.Utilities
{
    public class MobileCommAdapter : ReactiveObservableBase, IAsyncInitialization, ICommAdapter
    {
        private Task? _initialization;
        private bool _isDisposed = false;
        /// <summary>
        /// Tracks Model.Connection cast to BLEConnection, so it holds null when the connection is
        /// of another type; GetDataBlock guards its uses with null checks.
        /// </summary>
        private ObservableAsPropertyHelper<BLEConnection> _bleConnection;
        private ObservableAsPropertyHelper<ISpartanMeterModel> _myModel;
        private CompositeDisposable? _disposables;
        private int _activatedCount;
        /// <summary>
        /// A retry counter for the firmware and settings loops in GetSettingsFromMeter, not a time:
        /// with a 500 ms pause after each failure, 15 allows 16 attempts and about 8 seconds of
        /// waiting per loop.
        /// </summary>
        private readonly int TIMEOUT_FOR_SETTINGS_KICKOUT = 15;
        public MobileCommAdapter(IMeterModel model)
        {
            this.Model = model;
            _disposables = new CompositeDisposable();

            // Re-evaluates whenever Model or its Connection changes and delivers on the main
            // thread scheduler; the helper is owned by _disposables, so it lives until Dispose
            // rather than ending on deactivation.
            _bleConnection = this.WhenAnyValue(x => x.Model.Connection)
              .Select(y => (y as BLEConnection))
              .ToProperty(this, x => x.BleConnection, scheduler: RxApp.MainThreadScheduler)
              .DisposeWith(_disposables);

            // Starts from Model cast directly, so MyModel has a value before the first
            // notification arrives; later changes of Model go through the 'as' cast and give null
            // for models that are not ISpartanMeterModel.
            _myModel = this.WhenAnyValue(x => x.Model)
              .Select(y => (y as ISpartanMeterModel))
              .ToProperty(this, x => x.MyModel, (ISpartanMeterModel)Model, scheduler: RxApp.MainThreadScheduler)
              .DisposeWith(_disposables);

            // Initialization only registers the activation handler and completes at once; the
            // subscriptions in OnActivated are made later, each time the object is activated.
            this._initialization = InitializeAsync();
        }

        public Task Initialization => _initialization!;
        private Task InitializeAsync()
        {
            this.WhenActivated(async d => await OnActivated(d));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Constructs the adapter and hands it out only after Initialization has completed, typed
        /// as ICommAdapter.
        /// </summary>
        public static Task<ICommAdapter> FactoryCreateAsync(IMeterModel model)
        {
            var commAdapter = new MobileCommAdapter(model);
            return commAdapter.FactoryInitializeAsync();
        }
        private async Task<ICommAdapter> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }
        /// <summary>
        /// Runs on each activation, and the subscription is added to the activation's disposable d,
        /// so it ends on deactivation and is made again on the next activation. Errors while
        /// subscribing are logged instead of thrown, leaving the adapter without panel updates for
        /// that activation.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // Copies each new non-null PanelInfoJson from the BLE connection into the model,
                // skipping consecutive repeats of the same value.
                this.WhenAnyValue(x => x.BleConnection.PanelInfoJson)
                    .Where(y => y != null)
                    .DistinctUntilChanged()
                    .Subscribe(jo => Model.PanelInfoJson = jo)
                    .DisposeWith(d);

                Disposable.Create(() => { }).DisposeWith(d);
            }

            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString(int.MaxValue);
                LogFileStd.WriteLog("MobileCommAdapter.cs; OnActivated(); Msg = " + msg, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
            }
            return Task.CompletedTask;
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            // Raises a change notification only when the value actually changes; Dispose is what
            // sets it to true.
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        private BLEConnection BleConnection => _bleConnection.Value;
        private ISpartanMeterModel? MyModel => _myModel.Value;

        public IMeterModel Model { get; set; }

        /// <summary>
        /// Returns an empty JsonResponse without contacting the meter; none of the arguments are
        /// used.
        /// </summary>
        public Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token)
        {
            return Task.FromResult(new JsonResponse());
        }

        /// <summary>Status updates are not supported over BLE; returns an empty sequence</summary>
        /// <param name="updateFunc">The JavaScript function name</param>
        /// <param name="interval">The interval in milliseconds</param>
        /// <param name="scheduler">The thread scheduler</param>
        public IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, System.Reactive.Concurrency.IScheduler scheduler)
        {
            // The RefreshStatus command isn't implemented for BLE.
            return Observable.Empty<JsonResponse>();
        }

        /// <summary>
        /// Panel updates are not sent over this link either; subscribers get an immediate
        /// completion with no items.
        /// </summary>
        public  IObservable<JsonResponse> StartPanelUpdateRx(int interval, System.Reactive.Concurrency.IScheduler scheduler)
        {
            return Observable.Empty<JsonResponse>();
        }

        /// <summary>
        /// Succeeds only when the reply succeeded, its Json is an object with a "Response" member,
        /// and Convert reports success for that member as T; otherwise result stays default(T) and
        /// success stays false. The response is disposed before returning, so only the converted
        /// value leaves the method.
        /// </summary>
        public async Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false)
        {
            T result = default(T);
            bool success = false;

            using (var response = await this.Model.Connection.GetJsonAsync(command))
            {

                if (response?.Success == true)
                {
                    if(response.Json is JObject jObject && jObject.TryGetValue("Response", out JToken? value))
                    {
                        success = value.Convert<JToken, T>(out result);
                    }    
                }
            } 
            return (success, result);
        }

        /// <summary>
        /// Returns the connection's task directly, so the caller receives the JsonResponse
        /// undisposed and must dispose it, unlike the generic overload which disposes it itself.
        /// </summary>
        public Task<JsonResponse> SendSpartanCommand(string command, bool doPost = false) 
        {
            return this.Model.Connection.GetJsonAsync(command);
        }

        /// <summary>
        /// As with the JSON overload, the RawResponse is handed over undisposed and the caller owns
        /// it.
        /// </summary>
        public Task<RawResponse> SendSpartanRawCommand(string command, bool doPost = false)
        {
            return this.Model.Connection.GetRawAsync(command);
        }


        /// <summary>
        /// 20 × 1024 = 20480 bytes per block requested through GetDataBlock.
        /// </summary>
        public int GetDownloadBlockSize()
        {
            return 20 * 1024;
        }

        /// <summary>
        /// Requests blockSize bytes of filename from offset and waits for the connection to fill
        /// the returned stream. Returns the bytes, or null when the stream is null, the wait timed
        /// out, or fewer than blockSize bytes arrived.
        /// </summary>
        public  async Task<byte[]> GetDataBlock(string filename, int offset, int blockSize)
        {
            byte[] dataBlock = null;
            // For example file "A", offset 40960 and blockSize 20480 give the command
            // "D5,A,40960,20480".
            string command = $"D5,{filename},{offset},{blockSize}";
            var stream = await this.Model.Connection.GetStreamAsync(command, CancellationToken.None);
            if (stream != null)
            {
                // Polls every 10 ms while the connection reports a block download in progress; the
                // countdown of 200 polls restarts whenever the stream length changes, so the wait
                // gives up after about 2 seconds with no new data.
                int timeout = 200;
                var lastLength = stream.Length;
                // With no BLE connection the loop never runs and the outcome depends only on how
                // much of the stream has already arrived.
                while (timeout-- > 0 && (this.BleConnection?.IsDownloadingBlock ?? false))
                {
                    if (lastLength != stream.Length)
                    {
                        lastLength = stream.Length;
                        timeout = 200;
                    }
                    // sleep til we get a full block
                    await Task.Delay(10);
                }
                // timeout ends at -1 only when the countdown ran out; leaving because the download
                // flag cleared keeps it positive. A block shorter than blockSize counts as a
                // failure even when the download finished.
                if (timeout <= 0 || stream.Length < blockSize)
                {
                    // cancel the current download
                    this.BleConnection?.CancelDownload();
                    Console.WriteLine($"Error Getting data block name {filename} offset {offset} blocksize {blockSize} timeout {timeout}");
                    // The method returns only after WaitForIdleChannel completes, so the next
                    // request is issued after that wait.
                    if (this.BleConnection != null)
                        await this.BleConnection.WaitForIdleChannel();
                    // The stream is emptied after use in both branches, so bytes from this block
                    // are not left in it.
                    stream.SetLength(0);
                }
                else
                {
                    // Copies the whole stream from position 0, which may be longer than blockSize.
                    dataBlock = new byte[stream.Length];
                    stream.Position = 0;
                    var read = stream.Read(dataBlock, 0, (int)stream.Length);
                    Console.WriteLine($"Got data block name {filename} offset {offset} blocksize {blockSize} received {stream.Length} read {read}");
                    stream.SetLength(0);
                }
            }
            return dataBlock;
        }

        /// <summary>
        /// Expects newSettings as groups whose values are tag/value objects; each tag is mapped to
        /// a meter command and sent as "command=value" in its own request. A rejected write sets
        /// Success false and records the tag with the value sent under Problems, and the loop goes
        /// on with the next tag.
        /// </summary>
        public async Task<JObject> SetSettingsToMeter(JObject newSettings)
        {
           var returnJson = new JObject();
            returnJson["Success"] = true;
            returnJson["Problems"] = new JObject();

            try
            {
                foreach (var item in newSettings)
                {
                    Console.WriteLine(("Writing settings for " + item.Key + " "));
                    // Each group value is cast to JObject, so a group that is not an object throws
                    // and ends all writing through the catch below.
                    foreach (var token in (JObject)item.Value)
                    {
                        // Indexer lookup: a tag missing from the table throws
                        // KeyNotFoundException, which stops the remaining writes and is reported
                        // as Problems.Exception.
                        var command = SpartanConstants.MeterCommandFromJavascriptTags[token.Key]; // get STATION_NAME
                        var val = token.Value.ToString(Newtonsoft.Json.Formatting.None); // get Data
                        // Only tags containing TIMER and also START or STOP are padded; every
                        // other value is sent exactly as serialized. Example: the string "08:30"
                        // serializes with its quotes to 7 characters, fails the first length test,
                        // passes the second and is sent as "08:30:00" in quotes.
                        if (token.Key.Contains("TIMER"))
                        {
                            if (token.Key.Contains("START") || token.Key.Contains("STOP"))
                            {
                                if (val != null)
                                {
                                    // Times like "08:30" (5 chars) become "08:30:00".
                                    // Formatting.None keeps JSON quotes, so a quoted string is
                                    // checked by its unquoted value and written back quoted.
                                    if (val.Length == 5)
                                        val += ":00";
                                    else if (token.Value.Type == JTokenType.String && ((string)token.Value).Length == 5)
                                        val = new JValue((string)token.Value + ":00").ToString(Newtonsoft.Json.Formatting.None);
                                }
                            }
                        }
                        command = command + "=" + val;
                        // The response is disposed after each tag; ConfigureAwait(false) lets the
                        // rest of the loop run without returning to the caller's context.
                        using(var response = await this.Model.Connection.GetRawAsync(command).ConfigureAwait(false))
                        {
                            // A write counts as accepted only if the transport succeeded and the
                            // reply text starts with SUCCESS.
                            if (response.Success == false || Encoding.UTF8.GetString(response.Data).StartsWith("SUCCESS") == false)
                            {
                                // if we get in here, the set failed, but keep going through the loop
                                returnJson["Success"] = false; // initialized to true, so only need to assign if false
                                returnJson["Problems"][token.Key] = val;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole write, so tags after the failing one are never sent;
                // its message is returned under Problems.Exception.
                var msg = ex.ToFullExceptionString(int.MaxValue);
                LogFileStd.WriteLog("MobileCommAdapter.cs; OnActivated(); Msg = " + msg, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
                returnJson["Success"] = false;
                returnJson["Problems"]["Exception"] = ex.Message;
            }
            return returnJson;
        }

        /// <summary>
        /// Reads the firmware revision first, then picks a settings command from the meter type and
        /// revision, retrying each request. Returns the parsed settings object; after repeated
        /// failures it is an empty object, and it is null when a successful reply holds JSON that
        /// is not an object.
        /// </summary>
        public async Task<JObject> GetSettingsFromMeter()
        {
            JObject settingsJson = new JObject();
            bool success = false;
            bool useLegacySettingsCmd = false;
            string fwVer = "";
            string verCommand = "R3!NVj";
            int timeout = TIMEOUT_FOR_SETTINGS_KICKOUT;
            // Check if we have a spartan x21 meter
            do
            {
                using var verResponse = await this.Model.Connection.GetJsonAsync(verCommand).ConfigureAwait(false);
                if (verResponse?.Success == true)
                {
                    settingsJson = verResponse.Json as JObject;
                    success = true;
                    // fwVer stays empty when every attempt fails, and that empty value is what
                    // GetSettingsCmdBasedOnFwVer then receives.
                    fwVer = settingsJson["Firmware Revision"].ToString();
                    // For 730-type meters, a positive result from comparing "1.300R0" with the
                    // reported revision selects the older Get All command.
                    if (Model.MeterType.Is730())
                    {
                        if (CompareVersions.SpartanCompareVersions("1.300R0", fwVer) > 0)
                            useLegacySettingsCmd = true;
                    }
                    break;
                }
                else
                {
                    // model command failed. Try a few times then give up.
                    System.Diagnostics.Debug.WriteLine($"Error getting firmware version, sleep and retry (timeout {timeout})  #1B");
                    await Task.Delay(500); // sleep 500 ms and try getting firmware again
                }
            }
            while (timeout-- > 0 && success == false);
            try
            {
                // The counter is reset because the version loop has used it up. Success and the
                // result are reset so the settings loop below retries independently of the version read.
                timeout = TIMEOUT_FOR_SETTINGS_KICKOUT;
                success = false;
                settingsJson = new JObject();
                string command = string.Empty;
                // X21 meters get a command chosen from the firmware revision; other meters use the
                // legacy or the current Get All command depending on the flag set during the
                // version check.
                if (Model.IsSpartanX21)
                {
                    command = SettingsUtilities.GetSettingsCmdBasedOnFwVer(fwVer);
                }
                else if (useLegacySettingsCmd)
                {
                    command = "S1:133?!NVjb"; // Get All (BLE) - pre 740 meters
                }
                else
                {
                    command = "S1:235?!NVjb"; // Get All (BLE)
                }
                do
                {
                    using var response = await this.Model.Connection.GetJsonAsync(command).ConfigureAwait(false);
                    if (response?.Success == true)
                    {
                        settingsJson = response.Json as JObject;
                        success = true;
                        // A successful reply without a "settings" member is repaired as text: a
                        // comma is inserted after any digit followed by CR and a quote, so 12\r"
                        // becomes 12,\r".
                        if (settingsJson?["settings"] == null)
                        {
                            // this fixes an issue with the json being malformed when long device names are set in the meter. JSON parser can't always detect this corruption.
                            var respStr = Encoding.UTF8.GetString(response.Data);
                            var replacement = Regex.Replace(respStr, @"([0-9])\r""", "$1,\r\"", RegexOptions.CultureInvariant);
                            // Regex.Replace returns the same string instance when nothing matched,
                            // so this reference check tells whether any repair was made.
                            if (!ReferenceEquals(replacement, respStr))
                            {
                                // A repaired text that still fails to parse throws into the catch
                                // below and the unrepaired result is returned; because success is
                                // already true, the loop ends after this reply either way.
                                var fromReplacement = JToken.Parse(replacement) as JObject;
                                if (fromReplacement != null)
                                {
                                    settingsJson = fromReplacement;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // model command failed. Try a few times then give up.
                        System.Diagnostics.Debug.WriteLine($"Error getting settings, sleep and retry (timeout {timeout})");
                        await Task.Delay(500); // sleep 500 ms and try getting settings again
                    }
                }
                while (timeout-- > 0 && success == false);
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString(int.MaxValue);
                LogFileStd.WriteLog("MobileCommAdapter.cs; GetSettingsFromMeter(); Msg = " + msg, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
            }
            return settingsJson;
        }

        /// <summary>
        /// Loads settings through the model, renames each group and property with
        /// JavascriptFromMeterTags, and stores the MeasProperties, SysProperties and RptProperties
        /// groups on the model; when no settings arrive the model is left untouched.
        /// </summary>
        public async Task GetAllProperties()
        {
            JObject translatedJson = new JObject();
            JObject propsJson = null;
            // Without an ISpartanMeterModel nothing is fetched and propsJson stays null.
            if(MyModel != null)
                propsJson = await MyModel?.GetSettingsFromMeter();
            try
            {
                if (propsJson != null && propsJson["settings"] != null)
                {
                    foreach (var propsGroup in (JObject)propsJson["settings"])// e.g. system, measure, ...
                    {
                        var meterKeyString = propsGroup.Key;
                        // device and UI groups are translated as system, so their properties merge
                        // into one translated category.
                        if (propsGroup.Key == "device" || propsGroup.Key == "UI")
                            meterKeyString = "system";
                        // Indexer lookup: an unknown group name throws into the outer catch, which
                        // also skips the assignments to the model below.
                        var translatedCategory = SpartanConstants.JavascriptFromMeterTags[meterKeyString];
                        try
                        {
                            translatedJson[translatedCategory] = translatedJson[translatedCategory] ?? new JObject();
                        }
                        catch(Exception ex)
                        {
                            var msg = ex.ToFullExceptionString(int.MaxValue);
                            LogFileStd.WriteLog("MobileCommAdapter.cs; GetAllProperties(); Msg = " + msg, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
                        }
                        if (translatedJson?[translatedCategory] != null)
                        {
                            foreach (var property in (JObject)propsGroup.Value)
                            {
                                try
                                {
                                    // Temp Comp is left out of the translation; keys without an
                                    // entry in the table are also skipped without logging.
                                    if (property.Key == "Temp Comp")
                                        continue;
                                    if (SpartanConstants.JavascriptFromMeterTags.TryGetValue(property.Key, out string translatedProperty))
                                    {
                                        translatedJson[translatedCategory][translatedProperty] = property.Value;
                                    }
                                } catch (Exception ex)
                                {
                                    // A failure on one property is logged and the remaining
                                    // properties of the group are still processed.
                                    var msg = ex.ToFullExceptionString(int.MaxValue);
                                    LogFileStd.WriteLog($"MobileCommAdapter.cs; GetAllProperties(); {Model.ClassAndKey}: GetAllProperties() foreach value Exception: ({msg})", LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
                                }
                            }
                        }
                    }
                    // A category missing from translatedJson sets the matching model property to
                    // null.
                    Model.MeasPropsJson = (JObject)translatedJson["MeasProperties"];
                    Model.SystemPropsJson = (JObject)translatedJson["SysProperties"];
                    Model.RptPropsJson = (JObject)translatedJson["RptProperties"];
                    // RptProps is used only when no RptProperties category was produced.
                    if (Model.RptPropsJson == null)
                        Model.RptPropsJson = (JObject)translatedJson["RptProps"];
                }
            }
            catch(Exception ex)
            {
                var msg = ex.ToFullExceptionString(int.MaxValue);
                LogFileStd.WriteLog("EXCEPTION: MobileCommAdapter.cs; GetAllProperties();  " + Model.ClassAndKey + ": Exc: " + msg, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
            }
        }

        /// <summary>
        /// Gets the note buffer segment from the middle of the Spartan's memory
        /// </summary>
        /// <returns>The note buffer string</returns>

        public async Task<string> GetNotes()
        {
            // Makes at most four attempts, since --timeout stops the loop when it reaches 0, with
            // no pause between them. The text of the last successful reply is returned even if it
            // contained ERR_CS, and an empty string if no reply succeeded.
            string noteStr = string.Empty;
            bool success = false;
            int timeout = 5;
            while (!success && --timeout > 0)
            {
                try
                {
                    // Goes through BleConnection rather than Model.Connection; when it is null the
                    // resulting exception is logged and counted as a failed attempt.
                    using (var response = await BleConnection.GetRawAsync("S124?").ConfigureAwait(false)) // NOTE_STRING, ".3,GPS,..."
                    {
                        if (response?.Success == true)
                        {
                            noteStr = Encoding.UTF8.GetString(response.Data);
                            if (noteStr.Contains("ERR_CS") == false)
                            {
                                success = true;
                            }
                        }                          
                    }                     
                }
                catch (Exception ex)
                {
                    LogFileStd.WriteLog("MobileCommAdapter.cs; GetNotes(); EXCEPTION: Msg = " + ex.Message, LogType.GeneralLog, LogLevel.Critical, LogOutputType.LogFile);
                }
            }
            return noteStr;
        }

        /// <summary>
        /// Disposing releases the two property helpers and anything else in _disposables once;
        /// IsDisposed is set even for a non-disposing call, and base.Dispose runs in every case.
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
                base.Dispose(disposing);
            }
        }
    }
}
