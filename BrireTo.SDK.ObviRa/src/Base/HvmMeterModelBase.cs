/*
 * Meter model that controls a device through SDK query strings. Run, stop, store, reset, reboot
 * and erase-all each send a numbered sendCommand request through SendCommandAsync, passing
 * "Success". All but erase-all then wait a fixed delay before returning. Properties arrive in one
 * JSON response that is split into system and measurement objects, and the run state is worked out
 * from a bit-flag word. Initialization runs only after the base class's own initialization and
 * then hooks activation; pause, restore, format and GetProperties return empty results without
 * contacting the device.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.ObviRa.Base;

public abstract class HvmMeterModelBase : MeterModelBase, IHvmMeterModel
{
    private Task _initialization;

    private CompositeDisposable _disposables;

    private int _activatedCount;

    /// <summary>
    /// Pause in milliseconds after a command; RunAsync waits twice this, 300 ms.
    /// </summary>
    private readonly int _cmdDelay = 150;

    private const int EraseAllDataFiles = 262164;

    private bool _isDisposed;

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        // Activation is hooked only after base initialization completes.
        await base.Initialization;
        this.WhenActivated(async d => await OnActivated(d));
    }

    protected HvmMeterModelBase(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
    {
        _disposables = new CompositeDisposable();
        // Started without awaiting; callers see completion through Initialization. _disposables is
        // assigned first, so it exists before any awaited step runs.
        _initialization = InitializeAsync();
    }

    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            Disposable.Create(() =>
            {
            }).DisposeWith(d);
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }

    public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
    {
        try
        {
            // Only tokens of type Undefined are skipped; a null value maps to None and still
            // reaches the base.
            if ((pair.Value?.Type ?? JTokenType.None) != JTokenType.Undefined)
            {
                pair.Key.ToLower();

                await base.ExtractJsonProperty(pair);
            }
        }
        catch (Exception e)
        {
            // Exceptions are caught here, so the returned task completes normally even when
            // extraction throws.
            e.ToFullExceptionString();
        }
    }

    public override async Task GetAllProperties()
    {
        using var response = await Connection.GetJsonAsync("sdk?func=getproperties");
        // A null or failed response leaves both property objects unchanged; the using declaration
        // disposes the response on every path.
        if (response?.Success != true) return;

        // A missing key assigns null; a key holding a non-object token makes the cast throw, and
        // that exception is not caught here.
        SystemPropsJson = (JObject)response.Json["SysProperties"];
        MeasPropsJson = (JObject)response.Json["MeasProperties"];
    }

    public override Task<JObject> GetProperties(PropSetType propSet) => Task.FromResult(new JObject());

    public override Task<RunState> GetMeterRunState(uint flags)
    {
        const uint runningFlag = 0x0001;
        const uint completedFlag = 0x0004;
        const uint pausedFlag = 0x0200;
        const uint meterFlags = runningFlag | completedFlag | pausedFlag;
        var current = MeterRunState;
        var isRunning = (flags & runningFlag) == runningFlag;
        var isPaused = (flags & pausedFlag) == pausedFlag;
        var isCompleted = (flags & completedFlag) == completedFlag;
        var isStopped = (flags & meterFlags) == 0;

        // Precedence is running, then completed, then paused. For example, flags 0x0205 have all
        // three bits set and give Running, 0x0204 gives Completed, and 0x0000 gives Stopped.
        return Task.FromResult(isRunning ? RunState.Running :
            isCompleted ? RunState.Completed :
            isPaused ? RunState.Paused :
            isStopped ? RunState.Stopped : current);
    }

    public override async Task<JsonResponse> RunAsync()
    {
        const uint nResumeLogger = 0x0100;
        var cmd = $"/sdk?func=sendCommand&id={nResumeLogger}";
        var result = await SendCommandAsync(cmd, "Success");
        // Waits twice the usual delay after the resume command before returning the result.
        await Task.Delay(_cmdDelay * 2);
        return result;
    }

    public override Task<JsonResponse> PauseAsync() => Task.FromResult(new JsonResponse());

    public override async Task<JsonResponse> StopAsync()
    {
        const uint nStopLogger = 0x0101;
        var cmd = $"/sdk?func=sendCommand&id={nStopLogger}";
        var result = await SendCommandAsync(cmd, "Success");
        await Task.Delay(_cmdDelay);
        return result;
    }

    public override async Task<JsonResponse> StoreAsync()
    {
        const uint nCommitPropertiesCmd = 0x0107;
        var cmd = $"/sdk?func=sendCommand&id={nCommitPropertiesCmd}";
        var result = await SendCommandAsync(cmd, "Success");
        await Task.Delay(_cmdDelay);
        return result;
    }

    public override async Task<JsonResponse> ResetAsync()
    {
        const uint nResetLogger = 0x0001;
        var cmd = $"/sdk?func=sendCommand&id={nResetLogger}";
        var result = await SendCommandAsync(cmd, "Success");
        await Task.Delay(_cmdDelay);
        return result;
    }

    public override Task<JsonResponse> RestoreAsync() => Task.FromResult(new JsonResponse());

    public override Task<JsonResponse> FormatAsync() => Task.FromResult(new JsonResponse());

    public override async Task<JsonResponse> RebootAsync()
    {
        const uint nRebootDevice = 0x83A3;
        var cmd = $"/sdk?func=sendCommand&id={nRebootDevice}";
        var result = await SendCommandAsync(cmd, "Success");
        await Task.Delay(_cmdDelay);
        return result;
    }

    public override async Task<JsonResponse> DeleteAllFiles()
    {
        // Unlike the other commands, this returns as soon as the command finishes, with no delay
        // afterwards.
        var cmd = $"/sdk?func=sendcommand&id={EraseAllDataFiles}";
        return await SendCommandAsync(cmd, "Success");
    }

    #region IDispose

    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // A repeat call skips the local cleanup but still reaches base.Dispose through the
            // finally block.
            if (_isDisposed) return;
            if (disposing)
            {
                _disposables?.Dispose();
                // Clearing the field means a later pass cannot dispose the set again.
                _disposables = null;
            }

            // Set through the property so the change notification is raised.
            IsDisposed = true;
        }
        finally
        {
            // Runs whether or not the local cleanup threw or returned early.
            base.Dispose(disposing);
        }
    }
    #endregion
}
