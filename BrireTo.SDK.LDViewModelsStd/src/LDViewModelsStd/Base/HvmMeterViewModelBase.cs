/*
 * Adapts the shared meter view model to HVM meters: it parses status JSON into time fields and
 * other properties, maps run-state requests onto model run, stop and pause calls, and decides
 * which update kinds are offered. Construction starts an async initialization that waits for the
 * base initialization before setting the nickname and hooking activation. Time values flow from
 * ParseJson through SetTimeProperties into GetPcMeterStatusDateTime, which here yields empty
 * strings. Disposal releases the activation disposables once, then always defers to the base
 * class.
 */
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Humanizer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDViewModelsStd.Base;

public abstract class HvmMeterViewModelBase : MeterViewModelBase, IHvmMeterViewModel
{
    /// <summary>
    /// Started by the constructor; exposing it through Initialization lets callers await both base
    /// and HVM setup.
    /// </summary>
    private readonly Task _initialization;

    public override Task Initialization => _initialization;

    #region Ctor and Init
    private CompositeDisposable? _disposables;

    private async Task InitializeAsync()
    {
        // Awaiting the base task first means the empty Nickname is set only after base setup has
        // run.
        await base.Initialization;

        Nickname = "";

        this.WhenActivated(async d =>
            await OnActivated(d));
    }

    protected HvmMeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities)
        : this(model, commonUtilities, null) { }

    protected HvmMeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel? container)
        : base(model, commonUtilities, container)
    {
        _disposables = [];

        _initialization = InitializeAsync();
    }
    #endregion Ctor and Init

    #region Disposable Pattern
    private int _activatedCount;
    // Flag to prevent multiple disposals
    private bool _isDisposed;

    #region Activated
    /// <summary>
    /// Ties an empty disposable to the activation's lifetime; any exception is swallowed and the
    /// method completes synchronously.
    /// </summary>
    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            System.Reactive.Disposables.Disposable
                .Create(() =>
                {
                })
                .DisposeWith(d);
        }
        catch (Exception e)
        {
            var _ = e.Message;
        }

        return Task.CompletedTask;
    }
    #endregion

    public override async Task ParseJson(JObject? json)
    {
        try
        {
            if (json is null) return;

            // Re-parsing the serialized text works on a separate copy of the caller's object; if
            // the chosen status child is not an object, such as an array, no key is processed.
            var jsonObj = JObject.Parse(json.ToString());

            var jObj = jsonObj["status"] ?? jsonObj["Status"] ?? jsonObj;

            if (jObj is JObject jObject && jObject is not null)
                foreach (var pair in jObject)
                    switch (pair.Key.ToLower())
                    {
                        // Keys are lower-cased, so "tvSec" lands here and is paired with "tvUsec".
                        // If that field is missing, the microseconds are taken as 0.
                        case "tvsec":
                            await SetTimeProperties((uint)pair.Value, (uint?)jObject?["tvUsec"] ?? 0);
                            break;
                        // Microsecond keys are skipped because they are read together with their
                        // seconds key.
                        case "tvusec":
                        case "tv_usec":
                            break;
                        // Snake-case variant: tv_sec pairs only with tv_usec, defaulting to 0. A
                        // value that cannot be cast to uint throws and ends the loop, leaving
                        // later keys unprocessed.
                        case "tv_sec":
                            await SetTimeProperties((uint)pair.Value, (uint?)jObject?["tv_usec"] ?? 0);
                            break;
                        default:
                            await ExtractJsonProperty(pair);
                            break;
                    }
        }
        catch (JsonReaderException jr)
        {
            // Errors are turned into a string and discarded, so ParseJson does not throw to its
            // caller.
            jr.ToFullExceptionString();
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
    }

    public override async Task ExtractJsonProperty(KeyValuePair<string, JToken?> pair)
    {
        try
        {
            // Array-valued properties are ignored; everything else goes to the base handler.
            if (pair.Value?.Type != JTokenType.Array)
            {

                var key = pair.Key.ToLower();

                await base.ExtractJsonProperty(pair);
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
    }
    #endregion Activated

    public override async Task SetTimeProperties(uint seconds, uint microseconds)
    {
        (var meterClockTime, var pcTime) = await GetPcMeterStatusDateTime(seconds, microseconds);

        // The first tuple item goes to FormattedPcTime and the second to FormattedMeterTime;
        // MeterEpoch keeps the raw seconds, and microseconds only reach GetPcMeterStatusDateTime.
        FormattedPcTime = meterClockTime;
        FormattedMeterTime = pcTime;
        MeterEpoch = seconds;
    }

    public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
    {
        // Ignores its arguments, so without an override both formatted times are empty.
        return Task.FromResult(new Tuple<string, string>(string.Empty, string.Empty));
    }

    public override async Task<JObject?> SetRunState(int runState)
    {
        var answer = new JObject();

        // The response is disposed after its Json is read; if that Json is not a JObject, null is
        // returned.
        using (var result = await SetRunStateAsync((RunState)runState))
        {
            answer = result.Json as JObject;
        }

        return answer;
    }

    public override async Task<JsonResponse> SetRunStateAsync(RunState state)
    {
        var result = new JsonResponse()
        {
            Success = true
        };

        var priorState = Model.MeterRunState;

        // A model call is made only when the state must change; otherwise the prefilled success
        // response is returned. For example, Paused while Stopped calls nothing and reports
        // success, as does an int with no matching RunState.
        switch (state)
        {
            case RunState.Running:
                if (RunState.Running != priorState) result = await Model.RunAsync();
                break;
            case RunState.Stopped:
                if (RunState.Stopped != priorState) result = await Model.StopAsync();
                break;
            case RunState.Paused:
                if (RunState.Running == priorState) result = await Model.PauseAsync();
                break;
        }
        
        return result;
    }

    public override Task SetUpdateAvailability()
    {
        // For example, online, idle, another meter updating and InProgressUpdateKind
        // ResumePreUpdateInstall: firmware is offered, options are not. Options are never offered
        // on an HVM100.
        var isFirmwareAlreadyInPreUpdate = UpdateKind.PreUpdateDownloadAndOrUpdate == InProgressUpdateKind || UpdateKind.ResumePreUpdateInstall == InProgressUpdateKind;
        IsFirmwareUpdateAvailable = IsOnline && !IsUpdateInProgress && (!IsAnyMeterUpdateInProgress || isFirmwareAlreadyInPreUpdate);
        IsOptionsUpdateAvailable = IsOnline && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress && !Model.IsHvm100;
        IsIntEtUpdateAvailable = false;

		return Task.CompletedTask;
    }

    #region Disposable Pattern

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // Only the first call releases resources, and the disposables only when disposing is
            // true; base.Dispose still runs on every call.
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
    #endregion
}
