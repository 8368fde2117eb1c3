/*
 * Drives an Mx21 meter through the stages of a firmware upgrade, with each stage returning a step
 * result instead of throwing for most device failures. Before Mass Storage, the meter is polled
 * until it leaves startup states. It is then taken through stop, store and reset commands, and
 * each command is retried and checked by reading the run state back. The Mass Storage session is
 * opened afterwards and kept in a field until leaving, recovery, re-entry or disposal. The DFU
 * transfer runs through the model's update call under a watchdog, and later steps poll run flags
 * and status JSON for install progress, wait for a reconnect with a matching serial, and read
 * versions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
    /// <summary>
    /// Implements the upgrade device interface for the Mx21 model. The model, update file type and
    /// updater are fixed at construction, and the Mass Storage session is the only field that
    /// changes afterwards. Run-state reads during Mass Storage preparation also write the model's
    /// MeterRunState.
    /// </summary>
    public sealed class Mx21FirmwareUpgradeDeviceAdapter : ISpartanFirmwareUpgradeDevice, IDisposable
    {
        /// <summary>
        /// Number of tries for each preparation command. EnsureStoppedBeforeMassStorageCommandAsync
        /// also uses it as the number of times it resends the stop command.
        /// </summary>
        private const int MassStoragePreparationCommandAttempts = 5;
        /// <summary>
        /// With the 250 ms interval and no delay after the last poll, one stop wait spends about
        /// 500 ms in delays on top of the time the three state reads take.
        /// </summary>
        private const int MassStoragePreparationStopPollsPerAttempt = 3;
        /// <summary>
        /// Limit on how long the meter may take to report the runtime Upgrading state after DFU;
        /// past it the step ends with a Warning.
        /// </summary>
        private static readonly TimeSpan PostDfuProcessingStartTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Counted from the moment Upgrading is first seen, not from the start of the step, so the
        /// whole post-DFU wait can last about 2 + 6 minutes.
        /// </summary>
        private static readonly TimeSpan PostDfuProcessingCompleteTimeout = TimeSpan.FromMinutes(6);
        private static readonly TimeSpan PostDfuProcessingPollInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Reaching this limit only writes a log line once; the loop keeps running until the
        /// completion timeout above.
        /// </summary>
        private static readonly TimeSpan PostDfuProcessingResumeTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// The watchdog ends the transfer as failed after 5 minutes overall, or after 60 seconds
        /// without a changed progress event, and it checks both limits once a second.
        /// </summary>
        private static readonly TimeSpan DfuTransferOverallTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DfuTransferProgressStallTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DfuTransferWatchdogPollInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Limit on waiting for the meter to leave startup states before any preparation command is
        /// sent.
        /// </summary>
        private static readonly TimeSpan MassStoragePreparationReadyTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan MassStoragePreparationReadyPollInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Default limit and poll interval for WaitForMassStoragePreparationStateAsync, used by the
        /// store and reset steps and by the wait after a "Stop Required" reply.
        /// </summary>
        private static readonly TimeSpan MassStoragePreparationStateTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan MassStoragePreparationStopPollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan MassStoragePreparationStatePollInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Pause between a successful command reply and the first state read, giving the meter time
        /// to act on the command.
        /// </summary>
        private static readonly TimeSpan MassStoragePreparationCommandSettleDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan MassStoragePreparationCommandRetryDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// The reconnect wait checks once a second for up to two minutes.
        /// </summary>
        private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ReconnectPollInterval = TimeSpan.FromSeconds(1);
        private readonly IMx21MeterModel _model;
        private readonly UpdateFileType _updateFileType;
        private readonly IUpdateManager _updater;
        /// <summary>
        /// Set by EnterMassStorageAsync. It is disposed and cleared by DisposeMassStorageSession on
        /// re-entry, leave, recovery and Dispose. It is null when no session exists or when the
        /// wait returned none.
        /// </summary>
        private TriggerOnDispose<JsonResponse> _massStorageSession;

        public Mx21FirmwareUpgradeDeviceAdapter(IMx21MeterModel model, UpdateFileType updateFileType, IUpdateManager updater)
        {
            // The model and the updater are required; the update file type is a value and is
            // stored as given.
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _updateFileType = updateFileType;
            _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        }

        /// <summary>
        /// Builds the snapshot only from the model's cached properties and the request, with no
        /// device I/O, and returns an already completed task. A missing connection is reported as
        /// eUndefined. The SD card counts as valid only when it is present and not in error.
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
            return Task.FromResult(snapshot);
        }

        /// <summary>
        /// Order matters here. Any earlier session is released first, then the meter is prepared,
        /// and the drive wait runs only after preparation has ended without a terminal failure. A
        /// failed preparation returns its own result and no session is stored.
        /// </summary>
        public async Task<SpartanFirmwareUpgradeStepResult> EnterMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log("Entering Mass Storage and waiting for drive.");
            DisposeMassStorageSession();

            var prepareResult = await PrepareMeterForMassStorageAsync(token).ConfigureAwait(false);
            if (prepareResult.IsTerminalFailure)
            {
                LogStepResult("Prepare for Mass Storage", prepareResult);
                return prepareResult;
            }

            // The awaited session is stored even when its data reports failure, so a later leave,
            // recovery or Dispose still releases it.
            _massStorageSession = await _model.WaitForMassStorageModeAndDrive().ConfigureAwait(false);
            // A null session gives null data, which ToStepResult turns into a terminal failure
            // with the drive-letter message. Success moves on to the side payload transfer
            // milestone.
            var result = ToStepResult(_massStorageSession?.Data, SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                "Mass Storage ready.", "Unable to enter Mass Storage mode or assign a drive letter.", true);
            LogStepResult("Mass Storage ready check", result);
            return result;
        }

        /// <summary>
        /// Runs readiness, then stop (M2), then store (M11), then reset (M10), and returns at the
        /// first terminal failure. Each command skips itself when the run state already meets its
        /// target. Because the store target also accepts StopReset, a meter that is already reset
        /// skips both store and reset.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> PrepareMeterForMassStorageAsync(CancellationToken token)
        {
            var readinessResult = await WaitForMeterReadyForMassStoragePreparationAsync(token).ConfigureAwait(false);
            if (readinessResult.IsTerminalFailure)
            {
                return readinessResult;
            }

            // The stop target is any of Stopped, StopReset or StopStored, so a meter that is
            // already stored or reset counts as stopped.
            var stopResult = await RunMassStoragePreparationCommandAsync(
                "stop",
                "M2",
                IsStoppedForMassStorage,
                "Meter stopped before Mass Storage.",
                string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped),
                token,
                skipIfAlreadyComplete: true).ConfigureAwait(false);
            if (stopResult.IsTerminalFailure)
            {
                return stopResult;
            }

            var storeResult = await RunMassStoragePreparationCommandAsync(
                "store",
                "M11",
                IsStoredForMassStorage,
                "Meter data stored before Mass Storage.",
                string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.StopStored),
                token,
                skipIfAlreadyComplete: true).ConfigureAwait(false);
            if (storeResult.IsTerminalFailure)
            {
                return storeResult;
            }

            // Reset only accepts StopReset exactly. Its result is what the whole preparation
            // returns.
            return await RunMassStoragePreparationCommandAsync(
                "reset",
                "M10",
                state => state == RunState.StopReset,
                "Meter reset before Mass Storage.",
                string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.StopReset),
                token,
                skipIfAlreadyComplete: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the run state once a second for up to two minutes until a read succeeds and the
        /// state is not Starting, Waiting or the value cast from -1. A read that throws is logged
        /// and treated as unknown, so a silent meter keeps the loop waiting instead of ending it.
        /// Raw WaitingForAttachFeet and WaitingForPrimaryPort map to Starting and therefore keep it
        /// waiting. A timeout returns a terminal failure with the message about being unable to set
        /// Stopped.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> WaitForMeterReadyForMassStoragePreparationAsync(CancellationToken token)
        {
            var startTime = DateTime.UtcNow;
            while (DateTime.UtcNow - startTime < MassStoragePreparationReadyTimeout)
            {
                // Cancellation is checked on every pass, and the cancellable delay below also ends
                // the wait with a cancellation exception.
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

                if (state.HasValue && state.Value != RunState.Starting &&
                    state.Value != RunState.Waiting && (int)state.Value != -1)
                {
                    Log($"Meter ready for Mass Storage preparation: runState={state.Value}.");
                    return SpartanFirmwareUpgradeStepResult.Succeeded(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        "Meter is ready for Mass Storage preparation.");
                }

                Log($"Waiting for meter to leave startup state before Mass Storage preparation: runState={state?.ToString() ?? "unknown"}.");
                await Task.Delay(MassStoragePreparationReadyPollInterval, token).ConfigureAwait(false);
            }

            return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped));
        }

        /// <summary>
        /// Runs one preparation command with up to five attempts. Each attempt does an optional
        /// pre-check, then a stop prerequisite for non-stop commands, then sends the raw command
        /// and sorts the reply into one of three paths: "Stop Required", a failure reply, or
        /// success followed by a state wait. Most retries wait one second first. Every return and
        /// continue after the send disposes the response.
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

                // The pre-check runs on every attempt, so a command that took effect late on an
                // earlier attempt is recognised before it is sent again.
                if (skipIfAlreadyComplete)
                {
                    var preCheck = await CheckMassStoragePreparationStateAsync(commandName, isComplete, token).ConfigureAwait(false);
                    if (preCheck.Success)
                    {
                        Log($"Preparing for Mass Storage: {commandName} skipped because run state is already complete.");
                        return SpartanFirmwareUpgradeStepResult.Succeeded(
                            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                            successMessage);
                    }
                }

                // Store and reset are only sent from a stopped state. The stop command skips this,
                // since bringing the meter to a stopped state is what it does.
                if (!IsStopCommand(commandName))
                {
                    var stopReady = await EnsureStoppedBeforeMassStorageCommandAsync(commandName, token).ConfigureAwait(false);
                    if (stopReady.IsTerminalFailure)
                    {
                        // Returning here skips sending the command itself. An exception thrown
                        // while sending M2 inside the called method is not caught there and leaves
                        // this method as well.
                        return stopReady;
                    }
                }

                Log($"Preparing for Mass Storage: {commandName} starting, attempt {attempt}.");
                RawResponse response = null;
                try
                {
                    // A cancellation thrown just after the send is also caught below. It then
                    // comes out through the cancelled retry delay, or on the last attempt it
                    // becomes a terminal failure whose message includes the cancellation text.
                    response = await _model.SendSpartanRawCommand(command).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    Log($"Preparing for Mass Storage: {commandName} command failed on attempt {attempt}: {ex.Message}");
                    if (attempt < MassStoragePreparationCommandAttempts)
                    {
                        await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                        continue;
                    }

                    return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                        SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                        $"{failureMessage}: {ex.Message}");
                }

                // Turning a null response or text into an empty string means the Contains and
                // StartsWith checks below never receive null.
                var responseText = response?.ToString()?.Trim() ?? string.Empty;
                var commandSuccess = response?.Success == true;
                Log($"Preparing for Mass Storage: {commandName} response: success={commandSuccess}, response={responseText}.");

                // When the meter answers that a stop is required, this waits up to a minute for
                // either the target state or any stopped state, then decides from the state the
                // model last recorded.
                if (IsStopRequiredResponse(responseText))
                {
                    var stopPrerequisite = await WaitForMassStoragePreparationStateAsync(
                        $"{commandName} stop prerequisite",
                        state => isComplete(state) || IsStoppedForMassStorage(state),
                        string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped),
                        token).ConfigureAwait(false);

                    if (stopPrerequisite.IsTerminalFailure)
                    {
                        if (attempt < MassStoragePreparationCommandAttempts)
                        {
                            Log($"Preparing for Mass Storage: {commandName} stop prerequisite not complete; retrying.");
                            response?.Dispose();
                            await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                            continue;
                        }

                        response?.Dispose();
                        return stopPrerequisite;
                    }

                    // Reads the model property rather than querying the meter again.
                    // RefreshMassStoragePreparationRunStateAsync wrote it during the wait, so it
                    // holds the last successfully parsed state.
                    var observedState = _model.MeterRunState;
                    if (isComplete(observedState))
                    {
                        Log($"Preparing for Mass Storage: {commandName} stop prerequisite reached target state={observedState}.");
                        response?.Dispose();
                        return SpartanFirmwareUpgradeStepResult.Succeeded(
                            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                            successMessage);
                    }

                    // For store, being stopped but not StopStored is accepted as success, so
                    // preparation moves on to reset instead of spending attempts on store.
                    if (IsStoreCommand(commandName) && IsStoppedForMassStorage(observedState))
                    {
                        Log($"Preparing for Mass Storage: {commandName} reported Stop Required while already stopped; continuing to reset step. runState={observedState}.");
                        response?.Dispose();
                        return SpartanFirmwareUpgradeStepResult.Succeeded(
                            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                            successMessage);
                    }

                    response?.Dispose();
                    // The meter is stopped, but this command's target is not met. On the last
                    // attempt that is a terminal failure; otherwise the loop resends right away
                    // without the one-second retry delay.
                    if (attempt == MassStoragePreparationCommandAttempts)
                    {
                        return SpartanFirmwareUpgradeStepResult.TerminalFailure(
                            SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                            failureMessage);
                    }

                    Log($"Preparing for Mass Storage: {commandName} retrying after stop prerequisite completed.");
                    continue;
                }

                // A reply counts as failed when Success is not true, or when its text starts with
                // "ERR" in any letter case, even if Success is true.
                if (!commandSuccess || responseText.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
                {
                    // The meter may have reached the target state despite the error reply, so the
                    // state is read once before the reply is treated as a failure.
                    var postFailureCheck = await CheckMassStoragePreparationStateAsync(commandName, isComplete, token).ConfigureAwait(false);
                    if (postFailureCheck.Success)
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

                    // Built before the response is disposed, because it reads the response's text
                    // and ErrorMsg.
                    var message = GetMassStoragePreparationFailureMessage(response, failureMessage);
                    response?.Dispose();
                    return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, message);
                }

                // Cancellable. A cancellation during the settle pause leaves without disposing the
                // response.
                await Task.Delay(MassStoragePreparationCommandSettleDelay, token).ConfigureAwait(false);
                // Stop uses the short three-poll wait, and a stop that is slow to show spends
                // another attempt, up to 5 × 3 polls in all. Store and reset wait up to a minute
                // each time.
                var waitResult = IsStopCommand(commandName)
                    ? await WaitForStoppedAfterStopCommandAsync(commandName, token).ConfigureAwait(false)
                    : await WaitForMassStoragePreparationStateAsync(commandName, isComplete, failureMessage, token).ConfigureAwait(false);
                if (waitResult.IsTerminalFailure)
                {
                    response?.Dispose();
                    if (attempt < MassStoragePreparationCommandAttempts)
                    {
                        Log($"Preparing for Mass Storage: {commandName} did not reach target state; retrying.");
                        await DelayBeforeMassStoragePreparationRetryAsync(token).ConfigureAwait(false);
                        continue;
                    }

                    return waitResult;
                }

                var result = SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, successMessage);
                LogStepResult($"Prepare for Mass Storage {commandName}", result);
                response?.Dispose();
                return result;
            }

            return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, failureMessage);
        }

        /// <summary>
        /// Cancellable one-second pause shared by the retry paths.
        /// </summary>
        private static Task DelayBeforeMassStoragePreparationRetryAsync(CancellationToken token)
        {
            return Task.Delay(MassStoragePreparationCommandRetryDelay, token);
        }

        /// <summary>
        /// Returns the pre-check result when the meter is already stopped. Otherwise it sends M2 up
        /// to five times, each followed by the short stop wait. It returns the first success or the
        /// last wait's terminal failure, which the caller tests with IsTerminalFailure.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> EnsureStoppedBeforeMassStorageCommandAsync(string commandName, CancellationToken token)
        {
            var preCheck = await CheckMassStoragePreparationStateAsync(
                $"{commandName} stop prerequisite",
                IsStoppedForMassStorage,
                token).ConfigureAwait(false);
            if (preCheck.Success)
            {
                return preCheck;
            }

            // The pre-check result is a Warning, not a terminal failure. With five attempts the
            // loop always runs, so the value returned at the end comes from a stop wait.
            SpartanFirmwareUpgradeStepResult lastResult = preCheck;
            for (var attempt = 1; attempt <= MassStoragePreparationCommandAttempts; attempt++)
            {
                Log($"Preparing for Mass Storage: {commandName} requires stopped state; sending stop command before continuing, attempt {attempt}.");
                // Only the reply text is logged. Whether the stop took effect is decided by
                // reading the run state, not by the reply's Success flag.
                using (var response = await _model.SendSpartanRawCommand("M2").ConfigureAwait(false))
                {
                    var responseText = response?.ToString()?.Trim() ?? string.Empty;
                    Log($"Preparing for Mass Storage: {commandName} stop prerequisite response: success={response?.Success == true}, response={responseText}.");
                    lastResult = await WaitForStoppedAfterStopCommandAsync($"{commandName} stop prerequisite", token).ConfigureAwait(false);
                    if (lastResult.Success)
                    {
                        return lastResult;
                    }
                }
            }

            return lastResult;
        }

        /// <summary>
        /// Makes three run-state reads 250 ms apart with no delay after the last one. A read that
        /// throws counts as an unknown state for that poll. Success means any stopped variant, and
        /// running out of polls gives a terminal failure with the Stopped message.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> WaitForStoppedAfterStopCommandAsync(string commandName, CancellationToken token)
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
        /// Polls the run state until isComplete accepts it or the timeout runs out. The limit is
        /// measured in UTC wall time, so one slow read can push the last check past it. Read
        /// exceptions are logged and the loop goes on. A timeout returns a terminal failure with
        /// the caller's message.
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
                    return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, $"{commandName} completed.");
                }

                Log($"Preparing for Mass Storage: waiting for {commandName} completion, runState={state?.ToString() ?? "unknown"}.");
                await Task.Delay(effectivePollInterval, token).ConfigureAwait(false);
            }

            return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, failureMessage);
        }

        /// <summary>
        /// Makes a single state read. It returns Succeeded when the target is met and a Warning
        /// otherwise, including when the read throws. Callers therefore test Success rather than
        /// IsTerminalFailure, and a failed pre-check never stops the flow by itself.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> CheckMassStoragePreparationStateAsync(string commandName, Func<RunState, bool> isComplete, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var state = await RefreshMassStoragePreparationRunStateAsync().ConfigureAwait(false);
                return isComplete(state)
                    ? SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, $"{commandName} already complete.")
                    : SpartanFirmwareUpgradeStepResult.Warning(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, $"{commandName} not complete.");
            }
            catch (Exception ex)
            {
                Log($"Preparing for Mass Storage: {commandName} pre-check failed: {ex.Message}");
                return SpartanFirmwareUpgradeStepResult.Warning(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, $"{commandName} not complete.");
            }
        }

        /// <summary>
        /// Any of the three stopped states satisfies the stop step and the stop prerequisite.
        /// </summary>
        private static bool IsStoppedForMassStorage(RunState state)
        {
            return state == RunState.Stopped || state == RunState.StopReset || state == RunState.StopStored;
        }

        /// <summary>
        /// StopReset also counts as stored, so a reset meter satisfies the store step.
        /// </summary>
        private static bool IsStoredForMassStorage(RunState state)
        {
            return state == RunState.StopStored || state == RunState.StopReset;
        }

        /// <summary>
        /// Sends the raw query R12!Vb, parses the trimmed reply as an integer, maps it and writes
        /// the result to the model's MeterRunState before returning it. A null or non-numeric reply
        /// throws InvalidOperationException. Every caller catches it and treats the state as
        /// unknown.
        /// </summary>
        private async Task<RunState> RefreshMassStoragePreparationRunStateAsync()
        {
            using (var response = await _model.SendSpartanRawCommand("R12!Vb").ConfigureAwait(false))
            {
                var text = response?.ToString()?.Trim() ?? string.Empty;
                if (int.TryParse(text, out var rawState))
                {
                    // The integer cast accepts any value. Values that do not match a named case
                    // after the Locked bit is masked off fall to Stopped in the mapping.
                    var mappedState = SpartanRunStateToRunState((SpartanRunState)rawState);
                    _model.MeterRunState = mappedState;
                    Log($"Preparing for Mass Storage: raw run state={rawState}, mapped runState={mappedState}.");
                    return mappedState;
                }

                throw new InvalidOperationException("Unable to parse Mass Storage preparation run state response: " + text);
            }
        }

        /// <summary>
        /// Pure and static; its only caller is the run-state read above.
        /// </summary>
        private static RunState SpartanRunStateToRunState(SpartanRunState state)
        {
            // The Locked bit is masked off first, so a raw state carrying it still lands on
            // one of the named cases; any value not listed, including one that matches nothing
            // after masking, maps to Stopped.
            state &= ~SpartanRunState.Locked;
            // The mapping is not name-for-name: Initializing and Error become Stopped,
            // Calibrating becomes StopReset, Store becomes Idle and Stop becomes Initializing. The Mass Storage predicates test the mapped values, so
            // changing a case here changes what counts as stopped or stored.
            switch (state)
            {
                case SpartanRunState.Calibrating:
                    return RunState.StopReset;
                case SpartanRunState.Initializing:
                    return RunState.Stopped;
                case SpartanRunState.Store:
                    return RunState.Idle;
                case SpartanRunState.Stopping:
                    return RunState.Ending;
                case SpartanRunState.Sleep:
                    return RunState.Sleeping;
                case SpartanRunState.WaitingForAttachFeet:
                case SpartanRunState.WaitingForPrimaryPort:
                    return RunState.Starting;
                case SpartanRunState.Stop:
                    return RunState.Initializing;
                case SpartanRunState.Error:
                    return RunState.Stopped;
                default:
                    return RunState.Stopped;
            }
        }

        /// <summary>
        /// Matches the phrase anywhere in the trimmed reply, ignoring letter case.
        /// </summary>
        private static bool IsStopRequiredResponse(string response)
        {
            return response.Contains("Stop Required", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the step name passed by PrepareMeterForMassStorageAsync, not the raw code such
        /// as M2, so renaming a step changes which branches run.
        /// </summary>
        private static bool IsStopCommand(string commandName)
        {
            return string.Equals(commandName, "stop", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsStoreCommand(string commandName)
        {
            return string.Equals(commandName, "store", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the reply text added to the fallback, for example "Unable…: ERR 5". With no
        /// reply text it uses ErrorMsg, and with neither it uses the fallback alone.
        /// </summary>
        private static string GetMassStoragePreparationFailureMessage(RawResponse response, string fallback)
        {
            var responseText = response?.ToString()?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(responseText))
            {
                return $"{fallback}: {responseText}";
            }

            return string.IsNullOrWhiteSpace(response?.ErrorMsg) ? fallback : response.ErrorMsg;
        }

        /// <summary>
        /// Copies one payload onto the Mass Storage drive. The source size is read only for the log
        /// line. A failed copy becomes a Warning rather than a terminal failure, so the flow can
        /// continue past it.
        /// </summary>
        public async Task<SpartanFirmwareUpgradeStepResult> CopySidePayloadAsync(SpartanFirmwareUpgradeRequest request, SpartanFirmwarePayload payload, CancellationToken token)
        {
            Log($"Copying side payload: kind={payload.Kind}, required={payload.Required}, source={payload.SourceFile}, " +
                $"destination={payload.DestinationFile}, sourceBytes={GetFileLength(payload.SourceFile)}");
            var response = await _model.CopyFileToMassStorageDrive(payload.SourceFile, payload.DestinationFile).ConfigureAwait(false);
            var result = ToStepResult(response, SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                $"Copied {payload.Kind}.", $"Failed to copy {payload.Kind}.", false);
            LogStepResult($"Copy side payload {payload.Kind}", result, response);
            return result;
        }

        /// <summary>
        /// Releasing the session is the whole exit action here, and the step always reports
        /// success.
        /// </summary>
        public Task<SpartanFirmwareUpgradeStepResult> LeaveMassStorageAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log("Leaving Mass Storage.");
            DisposeMassStorageSession();
            return Task.FromResult(SpartanFirmwareUpgradeStepResult.SuccessResult("Left Mass Storage mode."));
        }

        /// <summary>
        /// Releases the session before asking the meter to reboot, so a later EnterMassStorageAsync
        /// starts without an old session. Cancellation is checked before and after the reboot call.
        /// A reboot that does not report success gives a Warning, not a terminal failure.
        /// </summary>
        public async Task<SpartanFirmwareUpgradeStepResult> RecoverAfterMassStorageFailureAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log("Recovering after Mass Storage failure: disposing session and rebooting meter before retry.");
            DisposeMassStorageSession();
            token.ThrowIfCancellationRequested();

            var response = await _model.RebootAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            var result = ToStepResult(response, SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
                "Meter reboot requested before Mass Storage retry.", "Meter reboot before Mass Storage retry did not report success.", false);
            LogStepResult("Mass Storage retry recovery reboot", result, response);
            return result;
        }

        /// <summary>
        /// Reports success without contacting the meter. The next device action is the model update
        /// call started in TransferDfuAsync.
        /// </summary>
        public Task<SpartanFirmwareUpgradeStepResult> EnterDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log("Enter DFU milestone reached; X21 model update call will issue the actual DFU entry command.");
            return Task.FromResult(SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.EnterDfu, "DFU entry is handled by the X21 model update call."));
        }

        /// <summary>
        /// Any failure here, including a watchdog timeout, is terminal. The message comes from the
        /// response's ErrorMsg when it has one.
        /// </summary>
        public async Task<SpartanFirmwareUpgradeStepResult> TransferDfuAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log($"Starting DFU transfer through model update call: file={request.DfuFile}, bytes={GetFileLength(request.DfuFile)}, " +
                $"updateFileType={_updateFileType}");
            var response = await RunDfuTransferWithTimeoutAsync(request, token).ConfigureAwait(false);
            var result = ToStepResult(response, SpartanFirmwareUpgradeMilestone.TransferDfu, "DFU transfer completed.", "DFU transfer failed.", true);
            LogStepResult("DFU transfer", result, response);
            return result;
        }

        /// <summary>
        /// Starts the model update and watches it. The progress handler moves the stall clock only
        /// when the percent or the message changes. For example, repeated events of 40% with the
        /// same message leave the clock where the first one set it, and 60 seconds later the
        /// watchdog fails the transfer. A timeout returns a failed response while the update task
        /// keeps running, and the handler is removed on every exit.
        /// </summary>
        private async Task<JsonResponse> RunDfuTransferWithTimeoutAsync(
            SpartanFirmwareUpgradeRequest request,
            CancellationToken token)
        {
            var startTime = DateTime.UtcNow;
            var lastProgressTime = startTime;
            // -1 marks that no progress event has arrived, which selects the no-progress wording
            // in the stall message.
            var lastProgressPercent = -1;
            var lastProgressMessage = string.Empty;

            void OnDfuProgress(object sender, ProgressEventArgs e)
            {
                var message = e.Message ?? string.Empty;
                if (e.Percent == lastProgressPercent &&
                    string.Equals(message, lastProgressMessage, StringComparison.Ordinal))
                    return;

                lastProgressTime = DateTime.UtcNow;
                lastProgressPercent = e.Percent;
                lastProgressMessage = message;
            }

            // Subscribing before the update starts means even the first progress event moves the
            // stall clock.
            _updater.UpdateProgress += OnDfuProgress;
            var transferTask = _model.UpdateMeterAsync(request.DfuFile, _updateFileType, _updater);
            try
            {
                while (true)
                {
                    // Whichever finishes first wins. A cancelled token completes the delay as
                    // cancelled, and the check below then throws.
                    var completed = await Task.WhenAny(transferTask, Task.Delay(DfuTransferWatchdogPollInterval, token))
                        .ConfigureAwait(false);
                    // Awaiting the finished task returns its response or rethrows its exception.
                    if (completed == transferTask)
                        return await transferTask.ConfigureAwait(false);

                    token.ThrowIfCancellationRequested();
                    var now = DateTime.UtcNow;
                    // The limits are checked only after a one-second tick, so a timeout is noticed
                    // up to a second late.
                    if (now - startTime >= DfuTransferOverallTimeout)
                    {
                        return DfuTransferTimeoutResponse(
                            string.Format(Resources.GIDS_DfuTransferDidNotCompleteWithinMinutes, DfuTransferOverallTimeout.TotalMinutes.ToString("0.#")),
                            transferTask);
                    }

                    if (now - lastProgressTime >= DfuTransferProgressStallTimeout)
                    {
                        // The resource text gets the last percent and the bracketed message when
                        // any progress arrived, and the no-progress text otherwise.
                        var progressText = lastProgressPercent >= 0
                            ? string.Format(Resources.GIDS_DfuTransferLastProgressWas, lastProgressPercent, FormatLastProgressMessage(lastProgressMessage))
                            : " " + Resources.GIDS_DfuTransferNoProgressReported;
                        return DfuTransferTimeoutResponse(
                            string.Format(Resources.GIDS_DfuTransferStalled, DfuTransferProgressStallTimeout.TotalSeconds.ToString("0"), progressText),
                            transferTask);
                    }
                }
            }
            finally
            {
                _updater.UpdateProgress -= OnDfuProgress;
            }
        }

        /// <summary>
        /// The failed response carries OperationTimedOut and the message as ErrorMsg, so
        /// TransferDfuAsync reports this message as its terminal failure.
        /// </summary>
        private JsonResponse DfuTransferTimeoutResponse(string message, Task<JsonResponse> transferTask)
        {
            Log(message + " Marking DFU transfer failed.");
            ObserveTimedOutDfuTransfer(transferTask);
            return new JsonResponse
            {
                Success = false,
                Error = LDError.OperationTimedOut,
                ErrorMsg = message
            };
        }

        /// <summary>
        /// Logs how the abandoned transfer ends. Reading Exception marks a fault as observed, so a
        /// later failure does not surface as an unobserved task exception.
        /// </summary>
        private void ObserveTimedOutDfuTransfer(Task<JsonResponse> transferTask)
        {
            transferTask.ContinueWith(task =>
            {
                if (task.IsFaulted)
                    Log($"Timed-out DFU transfer task later faulted: {task.Exception}");
                else if (task.IsCanceled)
                    Log("Timed-out DFU transfer task was later canceled.");
                else
                    Log($"Timed-out DFU transfer task later returned: success={task.Result?.Success}, error={task.Result?.ErrorMsg}");
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Adds a leading space and brackets, or nothing for a blank message, so the caller can
        /// append it directly.
        /// </summary>
        private static string FormatLastProgressMessage(string message)
        {
            return string.IsNullOrWhiteSpace(message) ? string.Empty : $" ({message})";
        }

        /// <summary>
        /// Starts status updates, though a failure there is only logged. It then waits up to two
        /// minutes for the run flags to equal Upgrading; if they never do, it returns a Warning.
        /// Next it tracks the runtime percent until Upgrading ends, for up to six minutes from when
        /// Upgrading was first seen. Live data updates are stopped in the finally block on every
        /// exit.
        /// </summary>
        public async Task<SpartanFirmwareUpgradeStepResult> WaitForPostDfuProcessingAsync(SpartanFirmwareUpgradeRequest request, IProgress<SpartanFirmwareUpgradeProgress> progress, CancellationToken token)
        {
            Log($"Waiting for post-DFU runtime processing: startTimeout={PostDfuProcessingStartTimeout.TotalSeconds}s, " +
                $"completeTimeout={PostDfuProcessingCompleteTimeout.TotalSeconds}s, expectBle={request.ExpectBlePostDfuProcessing}");
            try
            {
                await _model.StartMinStatusUpdates().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("StartMinStatusUpdates failed while waiting for post-DFU processing: " + ex.Message);
            }
            try
            {
            var startTime = DateTime.Now;
            DateTime? processingObservedTime = null;
            DateTime? externalInstallCompleteTime = null;
            var externalInstallCompleted = false;
            var runtimeProgressObserved = false;
            var resumeExpiredLogged = false;
            var lastReportedPercent = -1;
            while (DateTime.Now - startTime < PostDfuProcessingStartTimeout)
            {
                token.ThrowIfCancellationRequested();
                // The cast flags must equal Upgrading exactly, so a value with any other bit set
                // as well does not count.
                var flags = (SpartanRunState)(int)_model.MeterRunFlags;
                if (SpartanRunState.Upgrading == flags)
                {
                    processingObservedTime = DateTime.Now;
                    Log("Post-DFU processing observed: meter reported runtime Upgrading state.");
                    break;
                }

                await Task.Delay(PostDfuProcessingPollInterval, token).ConfigureAwait(false);
            }

            if (!processingObservedTime.HasValue)
            {
                Log("Post-DFU processing observation timed out before runtime Upgrading state was reported.");
                return SpartanFirmwareUpgradeStepResult.Warning(SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
                    Resources.GIDS_PostDfuProcessingRuntimeStateNotObserved);
            }

            // Local time is used for this and every other deadline in this method.
            while (DateTime.Now - processingObservedTime.Value < PostDfuProcessingCompleteTimeout)
            {
                token.ThrowIfCancellationRequested();
                var flags = (SpartanRunState)(int)_model.MeterRunFlags;
                // Leaving Upgrading ends the step in two cases: after the install reached 100%, or
                // before any runtime percent was seen. Otherwise it is treated as a transient
                // reboot and the loop keeps waiting.
                if (SpartanRunState.Upgrading != flags)
                {
                    if (externalInstallCompleted)
                    {
                        Log("Post-DFU processing completed: meter left runtime Upgrading state after external flash completion was reported.");
                        progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.Completed,
                            Resources.GIDS_PostDfuProcessingCompleted, 100));
                        return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
                            Resources.GIDS_PostDfuProcessingCompleted);
                    }

                    if (!runtimeProgressObserved)
                    {
                        Log("Post-DFU processing left runtime Upgrading state before runtime progress was observed; treating the runtime state transition as completion.");
                        progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.Completed,
                            Resources.GIDS_PostDfuProcessingCompleted, 100));
                        return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
                            Resources.GIDS_PostDfuProcessingCompleted);
                    }

                    // Only the first poll outside Upgrading reports the reboot stage, and it
                    // includes the last percent when one was reported. Later polls only check the
                    // resume limit.
                    if (!externalInstallCompleteTime.HasValue)
                    {
                        externalInstallCompleteTime = DateTime.Now;
                        resumeExpiredLogged = false;
                        Log($"Post-DFU processing left runtime Upgrading state at {lastReportedPercent}%; waiting for install to resume before final verification.");
                        progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.InstallInProgress9,
                            Resources.GIDS_MeterRebootedDuringPostDfuProcessing, lastReportedPercent < 0 ? (int?)null : lastReportedPercent));
                    }
                    else if (!resumeExpiredLogged && DateTime.Now - externalInstallCompleteTime.Value >= PostDfuProcessingResumeTimeout)
                    {
                        // Set so that the long-absence message is logged once per time the meter
                        // is out of Upgrading.
                        resumeExpiredLogged = true;
                        Log($"Post-DFU processing has been out of runtime Upgrading state for at least " +
                            $"{PostDfuProcessingResumeTimeout.TotalSeconds}s; continuing to wait for the overall completion timeout.");
                    }

                    await Task.Delay(PostDfuProcessingPollInterval, token).ConfigureAwait(false);
                    continue;
                }

                // Returning to Upgrading clears the exit time, so a later exit starts a fresh
                // reboot report and resume limit.
                if (externalInstallCompleteTime.HasValue)
                {
                    Log("Post-DFU processing resumed runtime Upgrading state after a transient reboot/state change.");
                    externalInstallCompleteTime = null;
                    resumeExpiredLogged = false;
                }

                // A missing or non-numeric value gives null and leaves runtimeProgressObserved
                // unchanged.
                var percent = TryGetRuntimePercentFromStatus();
                if (percent.HasValue)
                {
                    runtimeProgressObserved = true;
                }

                if (percent.HasValue && percent.Value != lastReportedPercent)
                {
                    // The BLE stage is used only after the external install has reached 100% and
                    // the request expects BLE processing. Until then every percent belongs to the
                    // external flash install.
                    var stage = externalInstallCompleted && request.ExpectBlePostDfuProcessing ? UpdateProgressStage.InstallInProgress10 : UpdateProgressStage.InstallInProgress9;
                    var connectionType = _model.Connection?.ConnectionType ?? ConnectionType.eUndefined;
                    // A 0% during the BLE stage on a connection other than BLE is shown as a
                    // reboot and reconnect. Because lastReportedPercent is set to 0, repeated
                    // zeros are not reported again.
                    if (stage == UpdateProgressStage.InstallInProgress10 &&
                        percent.Value == 0 &&
                        connectionType != ConnectionType.BLE)
                    {
                        Log($"Reporting BLE update reboot/reconnect state instead of 0% progress because current connection is {connectionType}.");
                        lastReportedPercent = percent.Value;
                        progress?.Report(new SpartanFirmwareUpgradeProgress(
                            SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
                            UpdateProgressStage.InstallInProgress14,
                            Resources.GIDS_MeterRebootingAfterBleUpdate));
                        await Task.Delay(PostDfuProcessingPollInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    // On a BLE connection, a drop to 0% after at least 80% is skipped as stale.
                    // lastReportedPercent keeps its old value, so later zeros are skipped too.
                    if (stage == UpdateProgressStage.InstallInProgress10 &&
                        percent.Value == 0 &&
                        lastReportedPercent >= 80)
                    {
                        Log($"Suppressing stale BLE update progress reset to 0% after {lastReportedPercent}% while waiting for runtime Upgrading to end.");
                        await Task.Delay(PostDfuProcessingPollInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    lastReportedPercent = percent.Value;
                    progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, stage,
                        stage == UpdateProgressStage.InstallInProgress10
                            ? string.Format(Resources.GIDS_BleUpdateProgress, percent.Value)
                            : string.Format(Resources.GIDS_PostDfuInstallProgress, percent.Value), percent.Value));
                }

                // A null percent compares as false here. The flag is set once. On the same poll,
                // 100 has already been reported above under the install stage, so later percents
                // count toward the BLE stage when BLE is expected.
                if (!externalInstallCompleted && percent >= 100)
                {
                    externalInstallCompleted = true;
                    progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.InstallInProgress9,
                        Resources.GIDS_ExternalFlashInstallCompleted, 100));
                    if (request.ExpectBlePostDfuProcessing)
                    {
                        progress?.Report(new SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.InstallInProgress10,
                            Resources.GIDS_WaitingForBleUpdateCompletion));
                    }
                }

                await Task.Delay(PostDfuProcessingPollInterval, token).ConfigureAwait(false);
            }

            // A meter still in Upgrading when the six minutes end gives a Warning, not a terminal
            // failure.
            Log("Post-DFU processing completion timed out before runtime Upgrading state ended.");
            return SpartanFirmwareUpgradeStepResult.Warning(SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
                Resources.GIDS_PostDfuProcessingRuntimeStateTimeout);
            }
            finally
            {
                // Stopping live data closes the status updates started at the top. A failure here
                // is only logged, so it cannot replace the step's result.
                try
                {
                    await _model.StopLiveDataUpdates().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("StopLiveDataUpdates failed after post-DFU observation: " + ex.Message);
                }
            }
        }

        public Task<SpartanFirmwareUpgradeStepResult> WaitForReconnectAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            return WaitForReconnectCoreAsync(request, token);
        }

        /// <summary>
        /// Takes each version from the first non-blank value among the about-info keys, falling
        /// back to the model's cached value. With null info everything comes from the model.
        /// CombinedVersion is fw alone when BLE is disabled, otherwise fw-ble; for example "1.2"
        /// and "" give "1.2-".
        /// </summary>
        public async Task<SpartanFirmwareVersionReport> ReadVersionsAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            var info = await _model.GetAboutInfo().ConfigureAwait(false);
            var fw = FirstNonEmpty(
                info?["Firmware Revision"]?.ToString(),
                info?["fwVer"]?.ToString(),
                info?["fw_ver"]?.ToString(),
                _model.FirmwareVersion);
            var ble = FirstNonEmpty(
                info?["BLE FW Ver"]?.ToString(),
                info?["BleFwVersion"]?.ToString(),
                info?["bleFwVersion"]?.ToString(),
                _model.BleFwVersion);

            return new SpartanFirmwareVersionReport
            {
                SerialNumber = info?["Serial Number"]?.ToString() ?? _model.SerialNumber,
                FirmwareVersion = fw,
                BleFirmwareVersion = ble,
                CombinedVersion = request.IsBleDisabled ? fw : fw + "-" + ble
            };
        }


        public void Dispose()
        {
            DisposeMassStorageSession();
        }

        /// <summary>
        /// Calling it more than once is harmless: the field is cleared after the first dispose.
        /// </summary>
        private void DisposeMassStorageSession()
        {
            _massStorageSession?.Dispose();
            _massStorageSession = null;
        }

        /// <summary>
        /// When a JSON response is given, its Success and ErrorMsg are added after the step result
        /// in the log line.
        /// </summary>
        private void LogStepResult(string operation, SpartanFirmwareUpgradeStepResult result, JsonResponse response = null)
        {
            var jsonText = response == null ? string.Empty : $", jsonSuccess={response.Success}, jsonError={response.ErrorMsg}";
            Log($"{operation}: success={result.Success}, terminal={result.IsTerminalFailure}, message={result.Message}{jsonText}");
        }

        private void Log(string message)
        {
        }

        /// <summary>
        /// Used only for log text. It returns "missing" for a blank or absent path, and turns an
        /// exception from the file check into "unavailable:" followed by its message instead of
        /// throwing.
        /// </summary>
        private static string GetFileLength(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? "missing" : new FileInfo(path).Length.ToString();
            }
            catch (Exception ex)
            {
                return "unavailable:" + ex.Message;
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, or an empty string when there is
        /// none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
        /// <summary>
        /// Checks once a second for up to two minutes. The meter counts as online when the
        /// connection type is neither eUndefined nor Offline. It is accepted when its about-info
        /// serial matches the requested one, ignoring case, or when the request has no serial. A
        /// mismatch or a failed read keeps the wait going, and a timeout is a terminal failure.
        /// </summary>
        private async Task<SpartanFirmwareUpgradeStepResult> WaitForReconnectCoreAsync(SpartanFirmwareUpgradeRequest request, CancellationToken token)
        {
            Log($"Waiting for meter reconnect: timeout={ReconnectTimeout.TotalSeconds}s");
            var startTime = DateTime.Now;
            while (DateTime.Now - startTime < ReconnectTimeout)
            {
                token.ThrowIfCancellationRequested();
                var connectionType = _model.Connection?.ConnectionType ?? ConnectionType.eUndefined;
                if (connectionType != ConnectionType.eUndefined && connectionType != ConnectionType.Offline)
                {
                    try
                    {
                        var info = await _model.GetAboutInfo().ConfigureAwait(false);
                        // A missing serial reads as empty, which only passes when the request
                        // serial is blank too.
                        var actualSerial = info?["Serial Number"]?.ToString() ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(request.SerialNumber) || string.Equals(request.SerialNumber, actualSerial, StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"Reconnect observed: connection={connectionType}, serial={actualSerial}");
                            return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.Reconnect, "Meter reconnected.");
                        }

                        Log("Reconnect candidate serial mismatch: expected=" + request.SerialNumber + ", actual=" + actualSerial);
                    }
                    catch (Exception ex)
                    {
                        Log("Reconnect check failed while meter appears online: " + ex.Message);
                    }
                }

                await Task.Delay(ReconnectPollInterval, token).ConfigureAwait(false);
            }

            Log("Reconnect wait timed out.");
            return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.Reconnect,
                "Meter did not reconnect before the reconnect timeout.");
        }

        /// <summary>
        /// Keeps a parsed runtime value between 0 and 100; for example, 120 becomes 100 and -5
        /// becomes 0.
        /// </summary>
        private static int ClampPercent(int percent)
        {
            if (percent < 0)
                return 0;
            if (percent > 100)
                return 100;
            return percent;
        }

        /// <summary>
        /// Looks in the model's StatusJson first and in the connection's cached status JSON only
        /// when StatusJson has no runtime property. A runtime value that is present but not numeric
        /// gives null without checking the fallback. For example, "42" gives 42, "150" gives 100
        /// and "42.5" gives null.
        /// </summary>
        private int? TryGetRuntimePercentFromStatus()
        {
            JToken runtime = null;
            if (!TryGetRuntimeToken(_model.StatusJson, out runtime))
            {
                TryGetRuntimeToken(_model.Connection?.CachedStatusJsonObject, out runtime);
            }

            return runtime != null && int.TryParse(runtime.ToString(), out var percent) ? ClampPercent(percent) : (int?)null;
        }

        /// <summary>
        /// Checks only top-level properties, matching "runtime" in any letter case, and the first
        /// match wins. A null object gives false.
        /// </summary>
        private static bool TryGetRuntimeToken(JObject json, out JToken runtime)
        {
            runtime = null;
            if (json == null)
            {
                return false;
            }

            foreach (var property in json.Properties())
            {
                if (string.Equals(property.Name, "runtime", StringComparison.OrdinalIgnoreCase))
                {
                    runtime = property.Value;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Success requires Success to be exactly true, so a null response is a failure with the
        /// default message. The response's ErrorMsg replaces that message when it is not blank, and
        /// the flag chooses between TerminalFailure and Warning.
        /// </summary>
        private static SpartanFirmwareUpgradeStepResult ToStepResult(JsonResponse response, SpartanFirmwareUpgradeMilestone milestone, string successMessage, string failureMessage, bool treatFailureAsTerminal)
        {
            if (response?.Success == true)
                return SpartanFirmwareUpgradeStepResult.Succeeded(milestone, successMessage);

            var message = string.IsNullOrWhiteSpace(response?.ErrorMsg) ? failureMessage : response.ErrorMsg;
            return treatFailureAsTerminal ? SpartanFirmwareUpgradeStepResult.TerminalFailure(milestone, message) : SpartanFirmwareUpgradeStepResult.Warning(milestone, message);
        }
    }
}
