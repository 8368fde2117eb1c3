/*
 * Adapts an IMeterModel's connection to ICommAdapter by building /sdk and /v2 request URLs and
 * turning the replies into JsonResponse, RawResponse, typed values or byte blocks.
 * FactoryCreateAsync awaits the Initialization task before handing the adapter out; that task only
 * registers an activation hook. The Rx section polls status on a timer by chaining RefreshStatus
 * through SendSpartanCommand. SetSettingsToMeter writes settings, reloads them with
 * GetAllProperties into the model's MeasPropsJson, SystemPropsJson and RptPropsJson, then compares
 * what was sent with what came back. Dispose releases the MyModel subscription held in
 * _disposables.
 */
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.ObviRa.Interface;
using ReactiveUI;

namespace BrireTo.SDK.ObviRa.Utilities;

public class SpartanCommAdapter : ReactiveObservableBase, IAsyncInitialization, ICommAdapter
{
    /// <summary>
    /// Task created in the constructor by InitializeAsync; it is already complete because
    /// InitializeAsync only registers a callback.
    /// </summary>
    private Task _initialization;

    /// <summary>
    /// Backing field for IsDisposed; Dispose checks it so its own cleanup runs only once.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Holds Model cast to ISpartanMeterModel, null whenever Model is not that type; updates are
    /// delivered on the main-thread scheduler.
    /// </summary>
    private ObservableAsPropertyHelper<ISpartanMeterModel?> _myModel;

    /// <summary>
    /// Owns subscriptions that live as long as the adapter, here the _myModel helper; Dispose
    /// releases it and sets it to null.
    /// </summary>
    private CompositeDisposable _disposables;

    private int _activatedCount;

    /// <summary>
    /// Constructs the adapter and returns a task that completes with it once Initialization has
    /// finished, so callers receive an initialized instance.
    /// </summary>
    public static Task<ICommAdapter> FactoryCreateAsync(IMeterModel model)
    {
        var spartanCommAdapter = new SpartanCommAdapter(model);
        return spartanCommAdapter.FactoryInitializeAsync();
    }

    private async Task<ICommAdapter> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    /// <summary>
    /// Exposes the constructor's task for IAsyncInitialization; FactoryInitializeAsync awaits it.
    /// </summary>
    public Task Initialization => _initialization;

    private Task InitializeAsync()
    {
        // WhenActivated runs OnActivated on each activation, handing it a CompositeDisposable that
        // ReactiveUI disposes on deactivation.
        this.WhenActivated(async (d) =>
        {
            await OnActivated(d);
        });

        // Nothing is awaited here, so Initialization is complete on return and the factory hands
        // the adapter back without waiting.
        return Task.CompletedTask;
    }

    public SpartanCommAdapter(IMeterModel model)
    {
        // Must be created before _myModel is built, because DisposeWith adds the helper to it.
        _disposables = new CompositeDisposable();
        Model = model;

        // The cast is re-evaluated whenever a change of Model is observed; the initial value is
        // model as ISpartanMeterModel, and deferSubscription true delays subscribing until Value
        // is first read.
        _myModel = this.WhenAnyValue(x => x.Model)
            .Select(y => y as ISpartanMeterModel)
            .ToProperty(this, x => x.MyModel, model as ISpartanMeterModel, true, RxApp.MainThreadScheduler)
            .DisposeWith(_disposables);

        // Assigned last, so the factory always awaits a non-null task.
        _initialization = InitializeAsync();
    }

    /// <summary>
    /// Registers a disposal action on the activation scope d; any exception is turned into a full
    /// string by ToFullExceptionString and then swallowed, so activation never faults.
    /// </summary>
    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // Dispose of anything added to the disposables queue when the model is activated
            // Note: this means that any subscriptions that are intended to be disposed, should be added to the disposables queue after this point!
            Disposable.Create(() =>
            {
            }).DisposeWith(d);
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Has this Object been Disposed.
    /// </summary>
    public bool IsDisposed
    {
        get => _isDisposed;
        // RaiseAndSetIfChanged raises a change notification only when the new value differs.
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    /// <summary>
    /// Null when Model is not an ISpartanMeterModel; SetSettingsToMeter reads the excluded-settings
    /// list and option flags through it.
    /// </summary>
    private ISpartanMeterModel? MyModel => _myModel.Value;

    /// <summary>
    /// The meter model.
    /// </summary>
    public IMeterModel Model { get; set; }

    /// <summary>
    /// Sends func and wraps a successful reply in a new JsonResponse; a null reply or one reporting
    /// failure yields a JsonResponse with Success false, so callers never receive null.
    /// </summary>
    public async Task<JsonResponse?> RefreshStatus(string func, StatusInfo type,
            CancellationToken token)
    {
        // A blank or whitespace func falls back to the status command "G", which
        // SendSpartanCommand may turn into getMinStatus.
        func = string.IsNullOrWhiteSpace(func) ? "G" : func;

        JsonResponse? result = null;
        // The reply is disposed when this block ends; only the new JsonResponse built from it is
        // returned.
        using (var response = await SendSpartanCommand(func))
        {
            if (response?.Success == true)
            {
                result = new JsonResponse(response);
            }
        }

        return result ?? new JsonResponse
        {
            Success = false
        };
    }

    /// <summary>
    /// Retries GetAllProperties allows after its first attempt; each failed attempt waits 500 ms.
    /// </summary>
    private readonly int TIMEOUT_FOR_SETTINGS_KICKOUT = 15;


    #region Rx stuff

    public IObservable<JsonResponse?> StartStatusUpdateRx(string updateFunc, int interval,
        IScheduler scheduler)
    {
        // Hands polling to the model, passing this adapter; returns null when Model is null.
        return Model?.StartStatusUpdateRx(updateFunc, interval, this, scheduler);
    }

    public IObservable<JsonResponse?> StartPanelUpdateRx(int interval, IScheduler scheduler)
    {
        // interval is in milliseconds; e.g. 1000 schedules the first poll after 1 s and then one
        // every 1 s.
        var period = TimeSpan.FromMilliseconds(interval);

        // Concat runs one RefreshStatus at a time, so a slow reply delays the next rather than
        // overlapping it; Publish().RefCount() shares one timer among all subscribers and stops it
        // when the last one unsubscribes.
        var myObs = Observable
            .Timer(period, period, scheduler)
            .Select(x =>
            {
                // Model.StatusUpdateFunc is read at each tick, so a change takes effect on the
                // next poll; FromAsync supplies a token that is cancelled when the subscription
                // ends.
                return Observable.FromAsync(ct => RefreshStatus(Model.StatusUpdateFunc, StatusInfo.All, ct));
            })
            .Concat()
            .Do(x =>
            {
            })
            .Publish()
            .RefCount();

        return myObs;
    }

    #endregion Rx stuff

    #region nuget commands

    /// <summary>
    /// Sends a command and converts the reply's Response field to T; returns (false, default) when
    /// the request fails, the body is not an object or Response is absent, otherwise the flag from
    /// Convert.
    /// </summary>
    public async Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false)
    {
        bool success = false;
        T value = default(T)!;

        // With doPost the command goes in the body and the URL carries no message; otherwise the
        // body is empty and the command is placed directly in the query string.
        var postData = doPost ? Encoding.UTF8.GetBytes(command) : new byte[] { };
        // always prefer to get minimum (non-Event) status information when possible
        var url = Model is { IsOnline: true, IsBleConnection: true, IsActive: false } && command == "G"
            ? "/sdk?func=getMinStatus"
            : (doPost ? $"/sdk?func=cmd&op=send" : $"/sdk?func=cmd&op=send&message={command}");
        // getMinStatus is chosen only for "G" on an online, inactive BLE connection; "G" on a
        // non-BLE link still goes as cmd&op=send&message=G.
        using (var response = await Model!.Connection!.GetJsonAsync(url, postData))
        {
            if (response?.Success == true)
            {
                if (response.Json is JObject jObject && jObject.TryGetValue("Response", out var resp))
                {
                    // The boolean returned by Convert becomes the success flag, and value holds
                    // whatever Convert produced.
                    success = resp.Convert(out value);
                }
            }
        }

        return (success, value);
    }
    // WARNING: the "Response" property of the returned JsonResponse object may be null (e.g. a blank response string from the meter)
    public async Task<JsonResponse?> SendSpartanCommand(string command, bool doPost = false)
    {
        // Uses the same URL selection as the generic overload, but returns the reply itself,
        // undisposed, with Json replaced by its Response value and parsed further when that value
        // is a JSON string.
        var postData = doPost ? Encoding.UTF8.GetBytes(command) : new byte[] { };
        // always prefer to get minimum (non-Event) status information when possible
        var url = Model is { IsOnline: true, IsBleConnection: true, IsActive: false } && command == "G"
            ? "/sdk?func=getMinStatus"
            : (doPost ? $"/sdk?func=cmd&op=send" : $"/sdk?func=cmd&op=send&message={command}");
        var result = await Model!.Connection!.GetJsonAsync(url, postData);
        if (result?.Success == true && result.Json is not null)
        {
            // Response replaces the envelope only when present and non-null; otherwise Json keeps
            // the full reply.
            var jToken = result.Json["Response"];
            // On connections that deal with plain text command responses, jsonResponse can be initialized with Json as just a plain string.
            if (jToken is not null && jToken.Type != JTokenType.Null)
            {
                // There are some issues here where some of our data can get integrity issues. Namely, the punctuation marks used are intentionally similar, but not
                // correct when we try to read in the date and time. It's also possible for notes to have this issue.
                if (jToken.Type == JTokenType.String)
                {
                    string sToken = jToken.ToString();
                    JToken? jTokenParsed = null;
                    try
                    {
                        // A string Response may itself hold JSON, e.g. the text {"A":1} becomes an
                        // object; plain text fails to parse and stays a string.
                        jTokenParsed = JToken.Parse(sToken);
                    }
                    catch (JsonReaderException jre)
                    {
                        jre.ToFullExceptionString();
                        // The data is bad. Try to clean it and then parse it again.
                        sToken = result.CleanRawDataViaRegex(sToken, JsonSanitization.Command);
                        try
                        {
                            // Second attempt on the text returned by CleanRawDataViaRegex; if this
                            // also fails, the original string token is kept.
                            jTokenParsed = JToken.Parse(sToken);
                        }
                        catch (JsonReaderException jre2)
                        {
                            jre2.ToFullExceptionString();
                        }
                    }

                    if (jTokenParsed is not null)
                    {
                        jToken = jTokenParsed;
                    }
                }

                // Json now holds Response, parsed or raw, instead of the envelope, so callers read
                // the payload directly.
                result.Json = jToken;
            }
        }

        // A null connection reply becomes a new JsonResponse, so this method never returns null.
        return result ?? new JsonResponse();
    }

    /// <summary>
    /// Sends a command without the getMinStatus shortcut and returns a RawResponse whose Data is
    /// the UTF-8 text of Response; a ResultCode other than Success marks it failed with that code
    /// and appends any Message to ErrorMsg.
    /// </summary>
    public async Task<RawResponse?> SendSpartanRawCommand(string command, bool doPost = false)
    {
        RawResponse? result = null;

        var postData = doPost ? Encoding.UTF8.GetBytes(command) : new byte[] { };

        var url = doPost ? $"/sdk?func=cmd&op=send" : $"/sdk?func=cmd&op=send&message={command}";
        try
        {
            using (var response = await Model!.Connection!.GetJsonAsync(url, postData))
            {
                result = new RawResponse(response);
                if (response.Json is JObject jObj1)
                {
                    if (jObj1.ContainsKey("ResultCode"))
                    {
                        // ResultCode is cast straight to LDError; a code equal to LDError.Success
                        // leaves Success as copied from the reply.
                        var error = (LDError)(int)jObj1["ResultCode"]!;
                        if (error != LDError.Success)
                        {
                            result.Success = false;
                            result.Error = error;
                            var message = jObj1.ContainsKey("Message") ? $"{jObj1["Message"]}" : string.Empty;
                            result.ErrorMsg = result.ErrorMsg.AppendMessage(message);
                        }
                    }

                    // Response bytes are taken even when ResultCode reported an error, so Data can
                    // be set on a failed result.
                    var jToken = jObj1["Response"];
                    if (jToken is not null && jToken.Type != JTokenType.Null)
                    {
                        var sJObj = jToken.ToString();
                        result.Data = Encoding.UTF8.GetBytes(sJObj);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            var nl = Environment.NewLine;
            var exMsg = ex.ToFullExceptionString();
            var errMsg = $"SendSpartanRawCommand(): Initial command: {command}{nl}Exception: {exMsg}";
            // If the exception came before result was built, a new failed General response is
            // created; otherwise the partly filled result keeps its fields and gets the message
            // appended.
            result = result ?? new RawResponse { Success = false, Error = LDError.General };
            result.ErrorMsg = result.ErrorMsg.AppendMessage(errMsg);
        }

        return result;
    }

    #endregion nuget commands

    #region File commands

    /// <summary>
    /// BLE links get 20 KiB blocks (20480 bytes); all other connection types get 150 KiB (153600
    /// bytes).
    /// </summary>
    public int GetDownloadBlockSize()
    {
        return ConnectionType.BLE == Model.Connection.ConnectionType ? 20 * 1024 : 150 * 1024;
    }

    /// <summary>
    /// Fetches blockSize bytes of filename starting at offset through the v2 download endpoint;
    /// returns null for a null or unsuccessful reply, so callers must check before using the data.
    /// </summary>
    public async Task<byte[]> GetDataBlock(string filename, int offset, int blockSize)
    {
        // Due to forward slashes being a thing, we need to URI Escape our path first.
        var downloadFileUri = $"/v2?func=download&name={Uri.EscapeUriString(filename)}&offset={offset}&size={blockSize}";

        // EscapeUriString leaves '/' intact but escapes spaces, so a path such as a/b c.txt
        // becomes a/b%20c.txt.
        var data = await Model.Connection.GetRawAsync(downloadFileUri);

        return data?.Success == true ? data.Data : null;
    }
    #endregion File commands

    #region Settings

    /// <summary>
    /// Copies newSettings section by section into sendSettings, dropping options the meter lacks or
    /// reports as excluded and padding HH:mm timer values, then reorders MeasProperties, posts
    /// everything, reloads through GetAllProperties and returns {Success, Problems}, listing each
    /// tag whose read-back value differs.
    /// </summary>
    public async Task<JObject> SetSettingsToMeter(JObject newSettings)
    {
        var sendSettings = new JObject();

        //So that things don't fail when property doesn't exist on meter
        var deprecatedSettings = await MyModel.GetExcludedSettings();

        // Each top-level key is a section whose value is cast to JObject, so a section that is not
        // an object throws here.
        foreach (var kvpSection in newSettings)
        {
            var section = new JObject();
            // The section is added before it is filled, so an empty section is still sent.
            sendSettings.Add(kvpSection.Key, section);

            Console.WriteLine($"Writing settings for {kvpSection.Key}");

            // On Spartan meters, sound-recording and OBA enable tags are skipped when the matching
            // OptionFlags bit is clear.
            foreach (var kvpProp in (JObject)kvpSection.Value!)
            {
                //skip options that the meter does not support.
                if (Model.IsSpartan
                    && ((kvpProp.Key.Contains("TAG_EVENT_SR_ENABLE")
                            && (((IMeterModel)MyModel).OptionFlags & (uint)(OptionsBank0Flags.SOUND_REC)) == 0)
                        || (kvpProp.Key.Contains("TAG_OBA_ENABLE")
                            && (((IMeterModel)MyModel).OptionFlags & (uint)(OptionsBank0Flags.OBA)) == 0)))
                {
                    continue;
                }

                // Tags listed by the model's excluded-settings call are not sent.
                if (deprecatedSettings.Contains(kvpProp.Key))
                    continue;

                var strVal = kvpProp.Value!.ToString();
                var adjusted = false;
                if (kvpProp.Key.Contains("TIMER"))
                {
                    if (kvpProp.Key.Contains("START") ||
                        kvpProp.Key.Contains("STOP"))
                    {
                        // Five-character TIMER START or STOP values are treated as HH:mm and get
                        // seconds appended, e.g. "08:30" becomes "08:30:00"; the new text is also
                        // written back into newSettings.
                        if (strVal.Length == 5)
                        {
                            strVal += ":00";
                            ((JObject)kvpSection.Value!)[kvpProp.Key] = strVal;
                            adjusted = true;
                        }
                    }
                }

                if (adjusted)
                {
                    section.Add(kvpProp.Key, strVal);
                }
                else
                {
                    section.Add(kvpProp.Key, kvpProp.Value);
                }
            }
        }

        // MeasProperties is rebuilt with properties whose value is "0" first and all others after,
        // each group keeping its order; e.g. {A:5, B:0} is sent as {B:0, A:5}.
        var measProp = sendSettings["MeasProperties"] as JObject;
        if (measProp != null)
        {
            var properties = measProp.Properties().ToList();


            JObject newMeasProperties = new JObject();

            //re-order so that all profiles set to "0" come first.
            foreach (var p in properties.Where(p =>
                ((p.Value?.ToString()) ?? string.Empty) == "0"))
            {
                newMeasProperties.Add(p.Name, p.Value);
            }

            foreach (var p in properties.Where(p =>
                ((p.Value?.ToString()) ?? string.Empty) != "0"))
            {
                newMeasProperties.Add(p.Name, p.Value);
            }


            sendSettings["MeasProperties"] = newMeasProperties;
            measProp = newMeasProperties;

            // Both tags must be present. Removing and re-adding moves a tag to the end of
            // MeasProperties with the same value: TAG_TIMER_MODE when it is 0, otherwise
            // TAG_TIME_HIST_PERIOD when it is negative.
            if (measProp["TAG_TIMER_MODE"] != null && measProp["TAG_TIME_HIST_PERIOD"] != null)
            {
                int iTimerMode = (int)measProp["TAG_TIMER_MODE"]!;
                int timePeriod = (int)measProp["TAG_TIME_HIST_PERIOD"]!;

                if (iTimerMode == 0)
                {
                    //Turn Off Timer
                    measProp.Remove("TAG_TIMER_MODE");
                    measProp.Add("TAG_TIMER_MODE", iTimerMode);
                }
                else if (timePeriod < 0)
                {
                    //GPS
                    measProp.Remove("TAG_TIME_HIST_PERIOD");
                    measProp.Add("TAG_TIME_HIST_PERIOD", timePeriod);
                }
            }
        }

        // The reply is not inspected; success is judged only by reading the settings back below.
        await Model!.Connection!.GetJsonAsync("/sdk?func=setproperties",
            Encoding.UTF8.GetBytes(sendSettings.ToString()));

        // Reloads the three property sets into Model so the comparison sees the meter's current
        // values.
        await GetAllProperties();

        var hadProblem = false;
        var problems = new JObject();

        try
        {
            foreach (var section in sendSettings)
            {
                JObject? settingsInMeter = null;
                // Section names select the model's cached set; any section name not listed is
                // compared against MeasPropsJson.
                switch (section.Key)
                {
                    case "SysProperties":
                        settingsInMeter = Model.SystemPropsJson;
                        break;
                    case "RptProps":
                        settingsInMeter = Model.RptPropsJson;
                        break;
                    case "MeasProperties":
                    default:
                        settingsInMeter = Model.MeasPropsJson;
                        break;
                }

                foreach (var tag in (JObject)section.Value!)
                {
                    // A tag missing from the meter reads as empty text and so counts as a mismatch
                    // unless one of the tolerances below applies.
                    var readVal = settingsInMeter?[tag.Key]?.ToString() ?? string.Empty;
                    if (readVal != tag.Value!.ToString())
                    {
                        // Reads the CONFIG_SELECT tag named by the first 8 characters of the key,
                        // 0 when absent; a key shorter than 8 characters throws, which the catch
                        // below records as an overall failure.
                        var readConfigSelect = ((int?)Model.MeasPropsJson![tag.Key[..8] + "_CONFIG_SELECT"]).GetValueOrDefault();
                        // Compare a TAG_*DOS tag ignoring trigger and for DOS2
                        // In Event 4.01, reading back DOS2 setting after setting it to NONE (trigger 0) would give back ACCUM (trigger 1).
                        if ((tag.Key.Contains("TAG_DOS") && !tag.Key.Contains("CONFIG"))
                            && (readConfigSelect <= 4)
                            || tag.Key.Contains("TIMER") // For a GPS meter, the timer start may have the zero seconds stripped.
                            && (readVal.Replace(" ", "").Replace("0", "")
                                == tag.Value!.ToString().Replace(" ", "").Replace("0", "")))
                        {
                            // Tolerated mismatches: non-CONFIG TAG_DOS tags when config select is
                            // 4 or less, and TIMER tags that match once spaces and zeros are
                            // removed, e.g. "08:30" and "8:30" both reduce to "8:3".
                            Console.WriteLine("Difference in settings, but not an error. Tried to set: '" +
                                              tag.Value.ToString() + "' Actual value: '" + readVal + "'");
                        }
                        else
                        {
                            hadProblem = true;
                            problems[tag.Key] = "Tried to set: '" + tag.Value.ToString() + "' Actual value: '" +
                                                readVal + "'";
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any exception during the comparison marks the whole result as failed under the
            // Overall key.
            Console.WriteLine("Error checking settings!");
            e.ToFullExceptionString();
            hadProblem = true;
            problems["Overall"] = "Unable to check settings";
        }

        // Problems maps each failed tag to a tried/actual message; Success is true only when no
        // tag failed and no exception occurred.
        return new JObject
        {
            ["Success"] = !hadProblem, ["Problems"] = problems,
        };
    }

    /// <summary>
    /// Returns an empty object without contacting the meter; GetAllProperties is what loads
    /// settings into Model.
    /// </summary>
    public Task<JObject> GetSettingsFromMeter()
    {
        return Task.FromResult(new JObject());
    }

    /// <summary>
    /// Asks the meter to refresh its cache, then reads all properties into Model. With
    /// TIMEOUT_FOR_SETTINGS_KICKOUT at 15 it makes at most 16 attempts, waiting 500 ms after each
    /// failure, about 8 s in all, and returns without error if every attempt fails.
    /// </summary>
    public async Task GetAllProperties()
    {
        var timeout = TIMEOUT_FOR_SETTINGS_KICKOUT;
        var success = false;

        do
        {
            // The refreshcache reply is ignored; the call only precedes getproperties on every
            // attempt.
            await Model.Connection.GetJsonAsync("/sdk?func=refreshcache");
            var response = await Model.Connection.GetJsonAsync("/sdk?func=getproperties");
            if (response?.Success == true)
            {
                // A successful reply is cast as carrying all three sections as objects, and each
                // one replaces the model's cached copy.
                var jObject = (JObject)response.Json!;
                Model!.MeasPropsJson = (JObject)jObject["MeasProperties"]!;
                Model!.SystemPropsJson = (JObject)jObject["SysProperties"]!;
                Model!.RptPropsJson = (JObject)jObject["RptProps"]!;
                success = true;
            }
            else
            {
                Console.WriteLine($"Error getting settings, sleep and retry (timeout = {timeout})");
                await Task.Delay(500);
            }
        } while (timeout-- > 0 && !success);
    }

    #endregion Settings

    #region Notes

    /// <summary>
    /// Gets the notes that are in the current meter.
    /// </summary>
    /// <returns></returns>
    public async Task<string> GetNotes()
    {
        // Stays empty when the request fails or throws.
        var notesStr = string.Empty;

        // Asks the meter for its notes with the command S124?, sent as a query-string message.
        var cmd = "/sdk?func=cmd&op=send&message=S124?";
        try
        {
            var response1 = await Model.Connection.GetJsonAsync(cmd);
            if (response1?.Success == true)
            {
                if (response1.Json is JObject jObject)
                {
                    notesStr = (string)jObject.GetValue("Response")!;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{ex.Message}{ex.StackTrace}");
            ex.ToFullExceptionString();
        }

        return notesStr;
    }

    #endregion Notes

    /// <summary>
    /// Dispose of managed and unmanaged objects owned by this object.
    /// </summary>
    /// <param name="disposing">When true will free the managed and unmanaged resources, else just unmanaged.</param>
    protected override void Dispose(bool disposing)
    {
        try
        {
            // The guard makes later calls skip this cleanup while still reaching the base class in
            // the finally block.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // free the subscriptions and then dispose of the disposables queue
                    _disposables?.Dispose();
                    _disposables = null;
                }
                // Set through the property so that a change notification is raised.
                IsDisposed = true;
            }
        }
        finally
        {
            // dispose the base class
            base.Dispose(disposing);
        }
    }
}
