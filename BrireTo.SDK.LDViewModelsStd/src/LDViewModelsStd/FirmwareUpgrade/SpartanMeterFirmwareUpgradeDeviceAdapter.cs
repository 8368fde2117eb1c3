/*
 * Carries a Spartan meter through the device-side steps of a firmware upgrade: a state snapshot,
 * Mass Storage entry, side-payload copies, leaving Mass Storage, a recovery reboot, the DFU
 * transfer, the reconnect wait and a version readback. Before Mass Storage is entered, the meter
 * is polled until it leaves its startup state. It is then driven through stop, store and reset
 * commands, or stop alone for 730 meters. Each command is retried and checked by polling a raw
 * run-state query, which also writes the mapped state back to the model. The Mass Storage session
 * from the model is held in a field until a new entry, leaving, recovery or Dispose releases it.
 * The DFU transfer runs the model's update call under a one-second watchdog that returns a
 * timed-out failure while leaving the transfer task running and only observing its later outcome.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;

/// <summary>
/// Each public step returns a SpartanFirmwareUpgradeStepResult instead of throwing for device
/// failures, and the result is either terminal or a warning depending on the step. Only
/// cancellation and a few unguarded device calls surface as exceptions. The single mutable field is
/// the held Mass Storage session, so the steps are meant to be called in sequence on one instance.
/// </summary>
public sealed class SpartanMeterFirmwareUpgradeDeviceAdapter : ISpartanFirmwareUpgradeDevice, IDisposable
{
    /// <summary>
    /// DFU watchdog limits: the transfer fails after five minutes in total, or after sixty seconds
    /// without a new progress event, and both are checked once per second.
    /// </summary>
    private static readonly TimeSpan DfuTransferOverallTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DfuTransferProgressStallTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DfuTransferWatchdogPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The startup-readiness wait polls once per second for up to two minutes before the stop,
    /// store and reset commands are sent.
    /// </summary>
    private static readonly TimeSpan MassStoragePreparationReadyTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MassStoragePreparationReadyPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Each preparation command gets up to five sends, so a command that keeps failing costs five
    /// sends and four one-second retry delays before a terminal failure.
    /// </summary>
    private const int MassStoragePreparationCommandAttempts = 5;
    private static readonly TimeSpan MassStoragePreparationStateTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// After a stop command the run state is read three times, 250 ms apart. The delay falls only
    /// between reads, so each stop attempt waits about 500 ms plus three query round trips.
    /// </summary>
    private const int MassStoragePreparationStopPollsPerAttempt = 3;
    private static readonly TimeSpan MassStoragePreparationStopPollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Store and reset completion, and the Stop Required wait, poll every 500 ms for up to one
    /// minute.
    /// </summary>
    private static readonly TimeSpan MassStoragePreparationStatePollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// A successful send waits 500 ms before the state is first read, giving the meter time to act
    /// on the command.
    /// </summary>
    private static readonly TimeSpan MassStoragePreparationCommandSettleDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MassStoragePreparationCommandRetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The reconnect wait polls the connection once per second for up to two minutes.
    /// </summary>
    private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ReconnectPollInterval = TimeSpan.FromSeconds(1);
    private readonly ISpartanMeterModel _model;
    private readonly UpdateFileType _updateFileType;
    private readonly IUpdateManager _updater;
    private readonly string _logSource;
    /// <summary>
    /// This field holds the session returned when the Mass Storage drive became ready. It stays
    /// non-null from a successful entry until DisposeMassStorageSession releases it and clears the
    /// field.
    /// </summary>
    private TriggerOnDispose<JsonResponse>? _massStorageSession;

    public SpartanMeterFirmwareUpgradeDeviceAdapter(ISpartanMeterModel model,
        UpdateFileType updateFileType,
        IUpdateManager updater,
        string logSource)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _updateFileType = updateFileType;
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        // A null, empty or whitespace log source falls back to the class name, so log lines always
        // carry a source.
        _logSource = string.IsNullOrWhiteSpace(logSource)
            ? nameof(SpartanMeterFirmwareUpgradeDeviceAdapter)
            : logSource;
    }

    /// <summary>
    /// The snapshot is built only from properties already cached on the model, so no command is
    /// sent to the meter. A missing connection is reported as eUndefined.
    /// </summary>
    public Task<SpartanFirmwareUpgradeSnapshot> CaptureSnapshotAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        var snapshot = new SpartanFirmwareUpgradeSnapshot
        {
            MeterKey = _model.ModelKey,
            SerialNumber = _model.SerialNumber,
            MeterType = _model.MeterType,
            ConnectionType = _model.Connection?.ConnectionType ?? ConnectionType.eUndefined,
            FirmwareVersion = _model.FirmwareVersion,
            BleFirmwareVersion = _model.BleFwVersion,
            RunState = _model.MeterRunState,
            IsSdCardValid = _model.IsSdCardPresent && !_model.IsSdCardInError,
            IsBleDisabled = request.IsBleDisabled
        };
        Log($"Snapshot: serial={snapshot.SerialNumber}, meterType={snapshot.MeterType}, connection={snapshot.ConnectionType}, " +
            $"fw={snapshot.FirmwareVersion}, ble={snapshot.BleFirmwareVersion}, runState={snapshot.RunState}, " +
            $"sdValid={snapshot.IsSdCardValid}, bleDisabled={snapshot.IsBleDisabled}");
        // The work is synchronous, so the result is wrapped in a completed task and the token is
        // not observed.
        return Task.FromResult(snapshot);
    }

    public async Task<SpartanFirmwareUpgradeStepResult> EnterMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log("Entering Mass Storage and waiting for drive.");
        // Any session left from an earlier attempt is released first, so a retried entry never
        // leaves an older drive session held next to the new one.
        DisposeMassStorageSession();

        var preparationResult = await PrepareMeterForMassStorageAsync(token).ConfigureAwait(false);
        // A terminal failure from preparation ends the step before the model is asked to switch
        // modes. A successful preparation result is discarded, and the outcome of the drive wait
        // becomes the step result.
        if (preparationResult.IsTerminalFailure)
        {
            LogStepResult("Prepare for Mass Storage", preparationResult);
            return preparationResult;
        }

        // If the model returns no session, ToStepResult sees a null response and produces the
        // terminal drive-letter failure message.
        var session = await _model.WaitForMassStorageModeAndDrive().ConfigureAwait(false);
        _massStorageSession = session;
        var result = ToStepResult(_massStorageSession?.Data,
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            "Mass Storage ready.",
            "Unable to enter Mass Storage mode or assign a drive letter.",
            treatFailureAsTerminal: true);
        LogStepResult("Mass Storage ready check", result);
        return result;
    }

    /// <summary>
    /// Preparation runs in a fixed order: wait for startup to end, stop, then store, then reset.
    /// Each stage returns early on a terminal failure, and the stages pass on nothing except
    /// success or failure.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> PrepareMeterForMassStorageAsync(CancellationToken token)
    {
        var readyForPreparationResult = await WaitForMeterReadyForMassStoragePreparationAsync(token).ConfigureAwait(false);
        if (readyForPreparationResult.IsTerminalFailure)
        {
            return readyForPreparationResult;
        }

        // The stop step accepts Stopped, StopReset or StopStored as done, so a meter that is
        // already stored or reset skips the stop command.
        var stopResult = await RunMassStoragePreparationCommandAsync(
            commandName: "stop",
            command: "M2",
            isComplete: IsStoppedForMassStorage,
            successMessage: "Meter stopped before Mass Storage.",
            failureMessage: string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped),
            token: token,
            skipIfAlreadyComplete: true).ConfigureAwait(false);
        if (stopResult.IsTerminalFailure)
        {
            return stopResult;
        }

        // On 730 meters the stop result is returned as is, and the store and reset commands are
        // never sent.
        if (_model.MeterType.Is730())
        {
            Log($"Preparing for Mass Storage: meterType={_model.MeterType} uses stop-only preparation.");
            return stopResult;
        }

        var storeResult = await RunMassStoragePreparationCommandAsync(
            commandName: "store",
            command: "M11",
            isComplete: IsStoredForMassStorage,
            successMessage: "Meter data stored before Mass Storage.",
            failureMessage: string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.StopStored),
            token: token,
            skipIfAlreadyComplete: true).ConfigureAwait(false);
        if (storeResult.IsTerminalFailure)
        {
            return storeResult;
        }

        // Reset is accepted only at StopReset. Store, by contrast, also accepts StopReset, so a
        // meter already reset passes store and is then skipped here by the pre-check.
        return await RunMassStoragePreparationCommandAsync(
            commandName: "reset",
            command: "M10",
            isComplete: state => state == RunState.StopReset,
            successMessage: "Meter reset before Mass Storage.",
            failureMessage: string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.StopReset),
            token: token,
            skipIfAlreadyComplete: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Readiness means any mapped state other than None, Starting or NoBattery. Because the mapping
    /// turns Error and Powering_On into None, a meter in either of those states keeps this loop
    /// waiting. Any state value that the mapping sends to Stopped, such as Initializing, counts as
    /// ready.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> WaitForMeterReadyForMassStoragePreparationAsync(CancellationToken token)
    {
        var startTime = DateTime.UtcNow;
        while (DateTime.UtcNow - startTime < MassStoragePreparationReadyTimeout)
        {
            // Cancellation here, or inside the delay below, throws OperationCanceledException
            // rather than returning a failure result.
            token.ThrowIfCancellationRequested();
            RunState? state = null;
            try
            {
                state = await RefreshMassStoragePreparationRunStateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Mass Storage preparation readiness check failed: {ex.Message}");
            }

            if (state.HasValue &&
                state.Value != RunState.None &&
                state.Value != RunState.Starting &&
                state.Value != RunState.NoBattery)
            {
                Log($"Meter ready for Mass Storage preparation: runState={state.Value}.");
                return SpartanFirmwareUpgradeStepResult.Succeeded(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    "Meter is ready for Mass Storage preparation.");
            }

            Log($"Waiting for meter to leave startup state before Mass Storage preparation: runState={state?.ToString() ?? "unknown"}.");
            await Task.Delay(MassStoragePreparationReadyPollInterval, token).ConfigureAwait(false);
        }

        // The timeout reuses the unable-to-set-Stopped message, because the next action would have
        // been the stop command.
        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped));
    }

    /// <summary>
    /// One retry loop is shared by the stop, store and reset steps. Every exit that has a response
    /// disposes it, and a step only succeeds once the run state, not the command reply, shows the
    /// target.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> RunMassStoragePreparationCommandAsync(
        string commandName,
        string command,
        Func<RunState, bool> isComplete,
        string successMessage,
        string failureMessage,
        CancellationToken token,
        bool skipIfAlreadyComplete)
    {
        for (var attempt = 1; attempt <= MassStoragePreparationCommandAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // All call sites pass true. The pre-check runs at the start of every attempt, so a
            // state reached late, after an earlier attempt's wait gave up, still ends the step as
            // a success on the next pass.
            if (skipIfAlreadyComplete)
            {
                var alreadyComplete = await CheckMassStoragePreparationStateAsync(
                    commandName,
                    isComplete,
                    token).ConfigureAwait(false);
                if (alreadyComplete.Success)
                {
                    Log($"Preparing for Mass Storage: {commandName} skipped because run state is already complete.");
                    return SpartanFirmwareUpgradeStepResult.Succeeded(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        successMessage);
                }
            }

            // Store and reset need a stopped meter, so the stop command is sent first when needed.
            // A terminal failure there ends this step at once, whatever attempts remain in this
            // loop.
            if (!IsStopCommand(commandName))
            {
                var stopPrerequisiteResult = await EnsureStoppedBeforeMassStorageCommandAsync(commandName, token).ConfigureAwait(false);
                if (stopPrerequisiteResult.IsTerminalFailure)
                {
                    return stopPrerequisiteResult;
                }
            }

            Log($"Preparing for Mass Storage: {commandName} starting, attempt {attempt}.");
            RawResponse? response = null;
            Exception? commandFailure = null;
            try
            {
                response = await _model.SendSpartanRawCommand(command, false).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                commandFailure = ex;
            }

            // A send that throws is retried after the one-second delay. On the last attempt, the
            // exception message is appended to the step's failure message.
            if (commandFailure is not null)
            {
                Log($"Preparing for Mass Storage: {commandName} command failed on attempt {attempt}: {commandFailure.Message}");
                if (attempt < MassStoragePreparationCommandAttempts)
                {
                    await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                    continue;
                }

                return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    $"{failureMessage}: {commandFailure.Message}");
            }

            // A null response yields empty text and success false, which sends it into the failure
            // branch below.
            var responseText = response?.ToString()?.Trim() ?? string.Empty;
            var success = response?.Success == true;
            Log($"Preparing for Mass Storage: {commandName} response: success={success}, response={responseText}.");

            // The Stop Required text is checked before the success flag, so it is handled the same
            // way whether or not the reply reports success.
            if (IsStopRequiredResponse(responseText))
            {
                // The wait accepts either the step's own target or any stopped state, because a
                // stop is what the meter asked for.
                var stopResult = await WaitForMassStoragePreparationStateAsync(
                    $"{commandName} stop prerequisite",
                    state => isComplete(state) || IsStoppedForMassStorage(state),
                    string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped),
                    token).ConfigureAwait(false);
                if (stopResult.IsTerminalFailure)
                {
                    if (attempt < MassStoragePreparationCommandAttempts)
                    {
                        Log($"Preparing for Mass Storage: {commandName} stop prerequisite not complete; retrying.");
                        response?.Dispose();
                        await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                        continue;
                    }

                    response?.Dispose();
                    return stopResult;
                }

                // The model's run state was written by the last successful poll in the wait above,
                // so it reflects the meter's reported state rather than a value the caller set.
                var currentState = _model.MeterRunState;
                if (isComplete(currentState))
                {
                    Log($"Preparing for Mass Storage: {commandName} stop prerequisite reached target state={currentState}.");
                    response?.Dispose();
                    return SpartanFirmwareUpgradeStepResult.Succeeded(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        successMessage);
                }

                // Only the store step gets here with a plain Stopped state, since StopStored and
                // StopReset already meet its target. The meter is left as it is and the reset step
                // runs next.
                if (IsStoreCommand(commandName) && IsStoppedForMassStorage(currentState))
                {
                    Log($"Preparing for Mass Storage: {commandName} reported Stop Required while already stopped; continuing to reset step. runState={currentState}.");
                    response?.Dispose();
                    return SpartanFirmwareUpgradeStepResult.Succeeded(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        successMessage);
                }

                // Here the meter stopped but the target was not reached. The loop retries at once,
                // with no retry delay, because the wait above already took time. The last attempt
                // ends with the generic failure message.
                response?.Dispose();
                if (attempt == MassStoragePreparationCommandAttempts)
                {
                    return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        failureMessage);
                }

                Log($"Preparing for Mass Storage: {commandName} retrying after stop prerequisite completed.");
                continue;
            }

            // A reply counts as a failure when its success flag is not true or its text starts
            // with ERR in any case. The state is read again first, because the meter can reach the
            // target even when the reply reports an error.
            if (!success || responseText.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
            {
                var alreadyComplete = await CheckMassStoragePreparationStateAsync(
                    commandName,
                    isComplete,
                    token).ConfigureAwait(false);
                if (alreadyComplete.Success)
                {
                    Log($"Preparing for Mass Storage: {commandName} command reported failure but target state is complete.");
                    response?.Dispose();
                    return SpartanFirmwareUpgradeStepResult.Succeeded(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        successMessage);
                }

                if (attempt < MassStoragePreparationCommandAttempts)
                {
                    Log($"Preparing for Mass Storage: {commandName} command reported failure; retrying. response={responseText}");
                    response?.Dispose();
                    await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                    continue;
                }

                // The message is read from the response before it is disposed.
                // GetMassStoragePreparationFailureMessage prefers the reply text and then ErrorMsg
                // over the fallback.
                var message = GetMassStoragePreparationFailureMessage(response, failureMessage);
                response?.Dispose();
                return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    message);
            }

            await Task.Delay(MassStoragePreparationCommandSettleDelay, token).ConfigureAwait(false);
            // The stop step uses the short three-read check. Store and reset use the one-minute
            // wait with 500 ms polls.
            var result = IsStopCommand(commandName)
                ? await WaitForStoppedAfterStopCommandAsync(commandName, token).ConfigureAwait(false)
                : await WaitForMassStoragePreparationStateAsync(
                    commandName,
                    isComplete,
                    failureMessage,
                    token).ConfigureAwait(false);
            // A wait that never reached the target is retried after the one-second delay. The last
            // attempt returns the wait's own failure, not the command's failure message.
            if (result.IsTerminalFailure)
            {
                response?.Dispose();
                if (attempt < MassStoragePreparationCommandAttempts)
                {
                    Log($"Preparing for Mass Storage: {commandName} did not reach target state; retrying.");
                    await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                    continue;
                }

                return result;
            }

            var success2 = SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, successMessage);
            LogStepResult($"Prepare for Mass Storage {commandName}", success2);
            response?.Dispose();
            return success2;
        }

        // This is reached only if the loop ends without having returned.
        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            failureMessage);
    }

    private static Task DelayBeforeMassStoragePreparationRetryAsync(CancellationToken token)
    {
        return Task.Delay(MassStoragePreparationCommandRetryDelay, token);
    }

    /// <summary>
    /// The stop prerequisite for store and reset. If the meter already reads as stopped, the
    /// pre-check's success result is returned. Otherwise the stop command is sent up to five times,
    /// each followed by the three-read check with no extra delay, and the last failure is returned.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> EnsureStoppedBeforeMassStorageCommandAsync(
        string commandName,
        CancellationToken token)
    {
        var precheck = await CheckMassStoragePreparationStateAsync(
            $"{commandName} stop prerequisite",
            IsStoppedForMassStorage,
            token).ConfigureAwait(false);
        if (precheck.Success)
        {
            return precheck;
        }

        var attemptResult = precheck;
        for (var attempt = 1; attempt <= MassStoragePreparationCommandAttempts; attempt++)
        {
            Log($"Preparing for Mass Storage: {commandName} requires stopped state; sending stop command before continuing, attempt {attempt}.");
            // An exception from this send is not caught in this method, so it propagates to the
            // caller. Each reply is disposed at the end of its loop pass.
            using var stopResponse = await _model.SendSpartanRawCommand("M2", false).ConfigureAwait(false);
            var responseText = stopResponse?.ToString()?.Trim() ?? string.Empty;
            Log($"Preparing for Mass Storage: {commandName} stop prerequisite response: success={stopResponse?.Success == true}, response={responseText}.");
            attemptResult = await WaitForStoppedAfterStopCommandAsync($"{commandName} stop prerequisite", token).ConfigureAwait(false);
            if (attemptResult.Success)
            {
                return attemptResult;
            }
        }

        return attemptResult;
    }

    /// <summary>
    /// This method reads the run state three times with a 250 ms delay between reads, and none
    /// after the last. A read that fails counts as unknown.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> WaitForStoppedAfterStopCommandAsync(
        string commandName,
        CancellationToken token)
    {
        for (var poll = 1; poll <= MassStoragePreparationStopPollsPerAttempt; poll++)
        {
            token.ThrowIfCancellationRequested();
            RunState? state = null;
            try
            {
                state = await RefreshMassStoragePreparationRunStateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Preparing for Mass Storage: {commandName} stop poll {poll} failed: {ex.Message}");
            }

            if (state.HasValue && IsStoppedForMassStorage(state.Value))
            {
                Log($"Preparing for Mass Storage: {commandName} stopped after stop poll {poll}, runState={state.Value}.");
                return SpartanFirmwareUpgradeStepResult.Succeeded(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    $"{commandName} stopped.");
            }

            Log($"Preparing for Mass Storage: waiting for {commandName} to stop, poll={poll}, runState={state?.ToString() ?? "unknown"}.");
            if (poll < MassStoragePreparationStopPollsPerAttempt)
            {
                await Task.Delay(MassStoragePreparationStopPollInterval, token).ConfigureAwait(false);
            }
        }

        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped));
    }

    /// <summary>
    /// No caller passes a timeout or poll interval, so the defaults of one minute and 500 ms apply.
    /// The delay also follows the last failed poll, so the wait can run past the timeout by about
    /// one poll interval plus the query time.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> WaitForMassStoragePreparationStateAsync(
        string commandName,
        Func<RunState, bool> isComplete,
        string failureMessage,
        CancellationToken token,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null)
    {
        var startTime = DateTime.UtcNow;
        var effectiveTimeout = timeout ?? MassStoragePreparationStateTimeout;
        var effectivePollInterval = pollInterval ?? MassStoragePreparationStatePollInterval;
        while (DateTime.UtcNow - startTime < effectiveTimeout)
        {
            token.ThrowIfCancellationRequested();
            RunState? state = null;
            try
            {
                state = await RefreshMassStoragePreparationRunStateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Preparing for Mass Storage: {commandName} state check failed: {ex.Message}");
            }

            if (state.HasValue && isComplete(state.Value))
            {
                Log($"Preparing for Mass Storage: {commandName} completed with runState={state.Value}.");
                return SpartanFirmwareUpgradeStepResult.Succeeded(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    $"{commandName} completed.");
            }

            Log($"Preparing for Mass Storage: waiting for {commandName} completion, runState={state?.ToString() ?? "unknown"}.");
            await Task.Delay(effectivePollInterval, token).ConfigureAwait(false);
        }

        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            failureMessage);
    }

    /// <summary>
    /// This method never returns a terminal failure. A state that is not complete, or a query that
    /// fails, gives a Warning, so callers branch only on Success. Only cancellation throws.
    /// </summary>
    private async Task<SpartanFirmwareUpgradeStepResult> CheckMassStoragePreparationStateAsync(
        string commandName,
        Func<RunState, bool> isComplete,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var state = await RefreshMassStoragePreparationRunStateAsync().ConfigureAwait(false);
            return isComplete(state)
                ? SpartanFirmwareUpgradeStepResult.Succeeded(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    $"{commandName} already complete.")
                : SpartanFirmwareUpgradeStepResult.Warning(
                    SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                    $"{commandName} not complete.");
        }
        catch (Exception ex)
        {
            Log($"Preparing for Mass Storage: {commandName} pre-check failed: {ex.Message}");
            return SpartanFirmwareUpgradeStepResult.Warning(
                SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                $"{commandName} not complete.");
        }
    }

    /// <summary>
    /// These three states are the stopped states that Mass Storage preparation accepts.
    /// </summary>
    private static bool IsStoppedForMassStorage(RunState state)
    {
        return state is RunState.Stopped or RunState.StopReset or RunState.StopStored;
    }

    /// <summary>
    /// StopReset also counts as stored, so a meter that is already reset skips the store command.
    /// </summary>
    private static bool IsStoredForMassStorage(RunState state)
    {
        return state is RunState.StopStored or RunState.StopReset;
    }

    /// <summary>
    /// The raw state query's reply must parse as an integer after trimming. For example, a reply of
    /// " 2 " parses to 2, which is cast to SpartanRunState and mapped. A null or non-numeric reply
    /// throws InvalidOperationException, which every polling caller catches and treats as unknown.
    /// </summary>
    private async Task<RunState> RefreshMassStoragePreparationRunStateAsync()
    {
        using var response = await _model.SendSpartanRawCommand("R12!Vb", false).ConfigureAwait(false);
        var responseText = response?.ToString()?.Trim() ?? string.Empty;
        if (int.TryParse(responseText, out var rawState))
        {
            var mappedState = SpartanRunStateToRunState((SpartanRunState)rawState);
            // Writing the mapped state back keeps _model.MeterRunState current. The Stop Required
            // branch reads this value after its wait.
            _model.MeterRunState = mappedState;
            Log($"Preparing for Mass Storage: raw run state={rawState}, mapped runState={mappedState}.");
            return mappedState;
        }

        throw new InvalidOperationException($"Unable to parse Mass Storage preparation run state response: {responseText}");
    }

    private static RunState SpartanRunStateToRunState(SpartanRunState state)
    {
        // The Locked flag is cleared first so a locked state maps by its base
        // value; any value not listed falls through to Stop.
        state &= ~SpartanRunState.Locked;
        // For example, Error and Powering_On map to None, which keeps the readiness wait polling,
        // while Initializing maps to Stopped, which counts as ready and as already stopped.
        return state switch
        {
            SpartanRunState.Reset => RunState.StopReset,
            SpartanRunState.Stop => RunState.Stopped,
            SpartanRunState.Armed => RunState.Armed,
            SpartanRunState.Run => RunState.Running,
            SpartanRunState.Offload => RunState.Downloading,
            SpartanRunState.Error
                or SpartanRunState.Powering_On => RunState.None,
            SpartanRunState.Pause => RunState.Paused,
            SpartanRunState.Initializing => RunState.Stopped,
            _ => RunState.Stopped
        };
    }

    /// <summary>
    /// This is a case-insensitive substring match, so the phrase is recognised anywhere in the
    /// reply text.
    /// </summary>
    private static bool IsStopRequiredResponse(string response)
    {
        return response.Contains("Stop Required", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These methods match only the exact step names passed in by PrepareMeterForMassStorageAsync.
    /// Labels such as "store stop prerequisite" do not match.
    /// </summary>
    private static bool IsStopCommand(string commandName) => string.Equals(commandName, "stop", StringComparison.OrdinalIgnoreCase);
    private static bool IsStoreCommand(string commandName) => string.Equals(commandName, "store", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The failure message is chosen in order. For example, a reply text of "ERR 5" gives
    /// "fallback: ERR 5". An empty reply text with a non-blank ErrorMsg gives the ErrorMsg alone,
    /// and if both are blank, the fallback is used.
    /// </summary>
    private static string GetMassStoragePreparationFailureMessage(RawResponse? response, string fallback)
    {
        var responseText = response?.ToString()?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(responseText))
        {
            return $"{fallback}: {responseText}";
        }

        return string.IsNullOrWhiteSpace(response?.ErrorMsg)
            ? fallback
            : response.ErrorMsg;
    }

    /// <summary>
    /// A failed copy is returned as a Warning, not a terminal failure, and the file size is read
    /// only for the log line.
    /// </summary>
    public async Task<SpartanFirmwareUpgradeStepResult> CopySidePayloadAsync(
        SpartanFirmwareUpgradeRequest request,
        SpartanFirmwarePayload payload,
        CancellationToken token)
    {
        Log($"Copying side payload: kind={payload.Kind}, required={payload.Required}, source={payload.SourceFile}, destination={payload.DestinationFile}, sourceBytes={GetFileLength(payload.SourceFile)}");
        var response = await _model.CopyFileToMassStorageDrive(payload.SourceFile, payload.DestinationFile).ConfigureAwait(false);
        var result = ToStepResult(
            response,
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            $"Copied {payload.Kind}.",
            $"Failed to copy {payload.Kind}.",
            treatFailureAsTerminal: false);
        LogStepResult($"Copy side payload {payload.Kind}", result, response);
        return result;
    }

    /// <summary>
    /// Leaving only releases the held session and sends no command to the meter, and it reports
    /// success in every case.
    /// </summary>
    public Task<SpartanFirmwareUpgradeStepResult> LeaveMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log("Leaving Mass Storage.");
        DisposeMassStorageSession();
        return Task.FromResult(SpartanFirmwareUpgradeStepResult.SuccessResult("Left Mass Storage mode."));
    }

    /// <summary>
    /// The session is released before the reboot so a later entry starts without a held drive. The
    /// token is checked before and after the reboot call but is not passed into it, and a failed
    /// reboot is returned only as a Warning.
    /// </summary>
    public async Task<SpartanFirmwareUpgradeStepResult> RecoverAfterMassStorageFailureAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log("Recovering after Mass Storage failure: disposing session and rebooting meter before retry.");
        DisposeMassStorageSession();

        token.ThrowIfCancellationRequested();
        var response = await _model.RebootAsync().ConfigureAwait(false);
        token.ThrowIfCancellationRequested();

        var result = ToStepResult(
            response,
            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
            "Meter reboot requested before Mass Storage retry.",
            "Meter reboot before Mass Storage retry did not report success.",
            treatFailureAsTerminal: false);
        LogStepResult("Mass Storage retry recovery reboot", result, response);
        return result;
    }

    /// <summary>
    /// No device call is made here, because the model's update call in TransferDfuAsync issues the
    /// DFU entry itself.
    /// </summary>
    public Task<SpartanFirmwareUpgradeStepResult> EnterDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log("Enter DFU milestone reached; model update call will issue the actual DFU entry command.");
        return Task.FromResult(SpartanFirmwareUpgradeStepResult.Succeeded(
            SpartanFirmwareUpgradeMilestone.EnterDfu,
            "DFU entry is handled by the model update call."));
    }

    public async Task<SpartanFirmwareUpgradeStepResult> TransferDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log($"Starting DFU transfer through model update call: file={request.DfuFile}, bytes={GetFileLength(request.DfuFile)}, updateFileType={_updateFileType}");
        var response = await RunDfuTransferWithTimeoutAsync(request, token).ConfigureAwait(false);
        // A watchdog timeout reaches this point as a failed response carrying its own message, so
        // it becomes a terminal failure that shows that message.
        var result = ToStepResult(
            response,
            SpartanFirmwareUpgradeMilestone.TransferDfu,
            "DFU transfer completed.",
            "DFU transfer failed.",
            treatFailureAsTerminal: true);
        LogStepResult("DFU transfer", result, response);
        return result;
    }

    /// <summary>
    /// The captured locals are shared between the progress handler and the watchdog loop below. The
    /// initial progress percent of -1 marks that no progress event has been seen yet.
    /// </summary>
    private async Task<JsonResponse> RunDfuTransferWithTimeoutAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        var transferStartTime = DateTime.UtcNow;
        var lastProgressTime = transferStartTime;
        var lastProgressPercent = -1;
        var lastProgressMessage = string.Empty;

        void OnProgress(object? sender, ProgressEventArgs e)
        {
            var message = e.Message ?? string.Empty;
            // An event that repeats the last percent and message does not reset the stall timer,
            // so a meter that keeps reporting the same progress still times out after sixty
            // seconds.
            if (e.Percent == lastProgressPercent &&
                string.Equals(message, lastProgressMessage, StringComparison.Ordinal))
            {
                return;
            }

            lastProgressTime = DateTime.UtcNow;
            lastProgressPercent = e.Percent;
            lastProgressMessage = message;
        }

        // The handler is attached before the update starts so early events are seen, and the
        // finally block detaches it on every exit, including exceptions.
        _updater.UpdateProgress += OnProgress;
        // The token is not passed to the update call, so cancelling stops only this watchdog and
        // not the transfer itself.
        var transferTask = _model.UpdateMeterAsync(request.DfuFile, _updateFileType, _updater);
        try
        {
            while (true)
            {
                // The one-second delay is the only part that observes the token. When the token is
                // cancelled, the delay completes first and the check below throws.
                var completedTask = await Task.WhenAny(transferTask, Task.Delay(DfuTransferWatchdogPollInterval, token)).ConfigureAwait(false);
                if (completedTask == transferTask)
                {
                    return await transferTask.ConfigureAwait(false);
                }

                token.ThrowIfCancellationRequested();
                var now = DateTime.UtcNow;
                if (now - transferStartTime >= DfuTransferOverallTimeout)
                {
                    return DfuTransferTimeoutResponse(
                        string.Format(Resources.GIDS_DfuTransferDidNotCompleteWithinMinutes, DfuTransferOverallTimeout.TotalMinutes.ToString("0.#")),
                        transferTask);
                }

                // For example, with the last new progress at 100 s, the first check at or after
                // 160 s returns a stall. When no event was ever seen, the message says no progress
                // was reported instead of giving a percent.
                if (now - lastProgressTime >= DfuTransferProgressStallTimeout)
                {
                    var progressText = lastProgressPercent < 0
                        ? $" {Resources.GIDS_DfuTransferNoProgressReported}"
                        : string.Format(Resources.GIDS_DfuTransferLastProgressWas, lastProgressPercent, FormatLastProgressMessage(lastProgressMessage));
                    return DfuTransferTimeoutResponse(
                        string.Format(Resources.GIDS_DfuTransferStalled, DfuTransferProgressStallTimeout.TotalSeconds.ToString("0"), progressText),
                        transferTask);
                }
            }
        }
        finally
        {
            _updater.UpdateProgress -= OnProgress;
        }
    }

    private JsonResponse DfuTransferTimeoutResponse(string message, Task<JsonResponse> transferTask)
    {
        Log($"{message} Marking DFU transfer failed.");
        ObserveTimedOutDfuTransfer(transferTask);
        return new JsonResponse
        {
            Success = false,
            Error = LDError.OperationTimedOut,
            ErrorMsg = message
        };
    }

    /// <summary>
    /// The timed-out transfer keeps running. The continuation runs on the default scheduler and
    /// observes the task's fault, so an unobserved-exception event is not raised, and it logs how
    /// the task finally ended.
    /// </summary>
    private void ObserveTimedOutDfuTransfer(Task<JsonResponse> transferTask)
    {
        _ = transferTask.ContinueWith(task =>
        {
            if (task.IsFaulted)
            {
                Log($"Timed-out DFU transfer task later faulted: {task.Exception}");
                return;
            }

            if (task.IsCanceled)
            {
                Log("Timed-out DFU transfer task was later canceled.");
                return;
            }

            Log($"Timed-out DFU transfer task later returned: success={task.Result?.Success}, error={task.Result?.ErrorMsg}");
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// This helper returns an empty string for a blank message. Otherwise it returns the message in
    /// parentheses with a leading space, ready to append to the progress text.
    /// </summary>
    private static string FormatLastProgressMessage(string message)
    {
        return string.IsNullOrWhiteSpace(message) ? string.Empty : $" ({message})";
    }

    /// <summary>
    /// This step completes at once with success, and no device call is made.
    /// </summary>
    public Task<SpartanFirmwareUpgradeStepResult> WaitForPostDfuProcessingAsync(
        SpartanFirmwareUpgradeRequest request,
        IProgress<SpartanFirmwareUpgradeProgress>? progress,
        CancellationToken token)
    {
        return Task.FromResult(SpartanFirmwareUpgradeStepResult.Succeeded(
            SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
            "Post-DFU processing is not expected for this meter."));
    }

    public async Task<SpartanFirmwareUpgradeStepResult> WaitForReconnectAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        Log($"Waiting for meter reconnect: timeout={ReconnectTimeout.TotalSeconds}s");
        var startTime = DateTime.Now;
        // Each poll first checks that the connection type is neither eUndefined nor Offline. Only
        // then are the about info and the serial number read, so an offline meter costs no device
        // call.
        while (DateTime.Now - startTime < ReconnectTimeout)
        {
            token.ThrowIfCancellationRequested();
            var connectionType = _model.Connection?.ConnectionType ?? ConnectionType.eUndefined;
            if (connectionType != ConnectionType.eUndefined && connectionType != ConnectionType.Offline)
            {
                try
                {
                    var aboutInfo = await _model.GetAboutInfo().ConfigureAwait(false);
                    // A missing serial key gives an empty string. That only matches when the
                    // request carries no serial, because a blank expected serial accepts any meter
                    // that is online.
                    var serial = aboutInfo?["Serial Number"]?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(request.SerialNumber) ||
                        string.Equals(request.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"Reconnect observed: connection={connectionType}, serial={serial}");
                        return SpartanFirmwareUpgradeStepResult.Succeeded(
                            SpartanFirmwareUpgradeMilestone.Reconnect,
                            "Meter reconnected.");
                    }

                    Log($"Reconnect candidate serial mismatch: expected={request.SerialNumber}, actual={serial}");
                }
                catch (Exception ex)
                {
                    Log($"Reconnect check failed while meter appears online: {ex.Message}");
                }
            }

            await Task.Delay(ReconnectPollInterval, token).ConfigureAwait(false);
        }

        Log("Reconnect wait timed out.");
        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
            SpartanFirmwareUpgradeMilestone.Reconnect,
            "Meter did not reconnect before the reconnect timeout.");
    }

    public async Task<SpartanFirmwareVersionReport> ReadVersionsAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
    {
        // Each version takes the first non-blank value from the about-info keys in the order
        // listed, and falls back to the model's cached value last.
        var aboutInfo = await _model.GetAboutInfo().ConfigureAwait(false);
        var firmwareVersion = FirstNonEmpty(
            aboutInfo?["Firmware Revision"]?.ToString(),
            aboutInfo?["fwVer"]?.ToString(),
            aboutInfo?["fw_ver"]?.ToString(),
            _model.FirmwareVersion);
        var bleFirmwareVersion = FirstNonEmpty(
            aboutInfo?["BLE FW Ver"]?.ToString(),
            aboutInfo?["BleFwVersion"]?.ToString(),
            aboutInfo?["bleFwVersion"]?.ToString(),
            _model.BleFwVersion);

        return new SpartanFirmwareVersionReport
        {
            SerialNumber = aboutInfo?["Serial Number"]?.ToString() ?? _model.SerialNumber,
            FirmwareVersion = firmwareVersion,
            BleFirmwareVersion = bleFirmwareVersion,
            CombinedVersion = request.IsBleDisabled
                ? firmwareVersion
                : $"{firmwareVersion}-{bleFirmwareVersion}"
        };
    }

    public void Dispose()
    {
        DisposeMassStorageSession();
    }

    /// <summary>
    /// Clearing the field after disposing makes repeated calls harmless, because the next call
    /// finds null and does nothing.
    /// </summary>
    private void DisposeMassStorageSession()
    {
        _massStorageSession?.Dispose();
        _massStorageSession = null;
    }

    private void LogStepResult(string operation, SpartanFirmwareUpgradeStepResult result, JsonResponse? response = null)
    {
        // The JSON success flag and error are added to the log line only when a response is given.
        var responseText = response is null
            ? string.Empty
            : $", jsonSuccess={response.Success}, jsonError={response.ErrorMsg}";
        Log($"{operation}: success={result.Success}, terminal={result.IsTerminalFailure}, message={result.Message}{responseText}");
    }

    private void Log(string message)
    {
    }

    /// <summary>
    /// This helper is used only to build log text. It returns "missing" for a blank path or a file
    /// that does not exist, and any exception while reading the size becomes "unavailable:"
    /// followed by its message, so it never throws.
    /// </summary>
    private static string GetFileLength(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)
                ? "missing"
                : new System.IO.FileInfo(path).Length.ToString();
        }
        catch (Exception ex)
        {
            return $"unavailable:{ex.Message}";
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values are skipped. If every value is skipped, the result is
    /// an empty string, never null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// A null response counts as a failure. A non-blank ErrorMsg replaces the fallback message, and
    /// treatFailureAsTerminal decides whether the failure is terminal or only a Warning.
    /// </summary>
    private static SpartanFirmwareUpgradeStepResult ToStepResult(
        JsonResponse? response,
        SpartanFirmwareUpgradeMilestone milestone,
        string successMessage,
        string failureMessage,
        bool treatFailureAsTerminal)
    {
        if (response?.Success == true)
        {
            return SpartanFirmwareUpgradeStepResult.Succeeded(milestone, successMessage);
        }

        var message = string.IsNullOrWhiteSpace(response?.ErrorMsg) ? failureMessage : response.ErrorMsg;
        return treatFailureAsTerminal
            ? SpartanFirmwareUpgradeStepResult.TerminalFailure(milestone, message)
            : SpartanFirmwareUpgradeStepResult.Warning(milestone, message);
    }
}
