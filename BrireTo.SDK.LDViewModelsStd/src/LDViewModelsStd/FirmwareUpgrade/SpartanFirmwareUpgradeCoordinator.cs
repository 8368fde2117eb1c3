/*
 * Drives a meter firmware upgrade through a fixed sequence of steps on an
 * ISpartanFirmwareUpgradeDevice and folds the outcome into one SpartanFirmwareUpgradeResult.
 * RunAsync validates the request and captures a snapshot. It optionally copies side payloads in
 * mass storage mode, enters DFU and transfers the package. It then optionally waits for post-DFU
 * processing, waits for reconnect and rereads versions until they match the request. Each device
 * call goes through RunStepAsync or a similar wrapper, which turns exceptions other than
 * cancellation into step results. A per-run SpartanFirmwareUpgradeContext carries the progress
 * sink and collects warnings, and ToResult copies them into the final result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex;

namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
	/// <summary>
	/// Holds no state besides the readonly policy, and each RunAsync call builds its own context.
	/// </summary>
	public class SpartanFirmwareUpgradeCoordinator
	{
		private readonly SpartanFirmwareUpgradeConfirmationPolicy _policy;

		/// <summary>
		/// Uses the default policy values: three final version reads two seconds apart and two mass
		/// storage attempts.
		/// </summary>
		public SpartanFirmwareUpgradeCoordinator()
			: this(new SpartanFirmwareUpgradeConfirmationPolicy())
		{
		}

		public SpartanFirmwareUpgradeCoordinator(SpartanFirmwareUpgradeConfirmationPolicy policy)
		{
			_policy = policy ?? throw new ArgumentNullException(nameof(policy));
		}

		/// <summary>
		/// Step failures come back as a result rather than an exception, while null arguments throw
		/// ArgumentNullException and cancellation propagates as OperationCanceledException. The
		/// first terminal failure ends the run, and its milestone and message become the result's
		/// TerminalMilestone and Message.
		/// </summary>
		public async Task<SpartanFirmwareUpgradeResult> RunAsync(SpartanFirmwareUpgradeRequest request, ISpartanFirmwareUpgradeDevice device, IProgress<SpartanFirmwareUpgradeProgress> progress = null, CancellationToken token = default)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}

			var context = new SpartanFirmwareUpgradeContext(request, progress);
			// Validation runs before any device call, so a bad request fails at PreparePackage
			// with a null snapshot and the device is never called.
			var validation = ValidateRequest(request);
			if (validation.IsTerminalFailure)
			{
				return context.ToResult(validation, null);
			}

			context.Report(SpartanFirmwareUpgradeMilestone.PreparePackage, UpdateProgressStage.TransferringDfuPackage, MimeMex.Properties.Resources.GIDS_CoordinatorPackageValidated);

			SpartanFirmwareUpgradeSnapshot snapshot;
			try
			{
				// A failing snapshot capture ends the run under PrepareMeter with a null snapshot.
				// Cancellation is rethrown so callers see it as cancellation, not as a failed
				// upgrade.
				snapshot = await device.CaptureSnapshotAsync(request, token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				return context.ToResult(SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.PrepareMeter, ex.Message), null);
			}

			context.Report(SpartanFirmwareUpgradeMilestone.PrepareMeter, UpdateProgressStage.TransferringDfuPackage, MimeMex.Properties.Resources.GIDS_CoordinatorMeterSnapshotCaptured);
			// Side payloads are copied before DFU is entered, and with an empty list the whole
			// mass storage phase, retries included, is skipped.
			if (request.SidePayloads.Any())
			{
				var payloadResult = await TransferSidePayloadsAsync(request, device, context, token).ConfigureAwait(false);
				if (payloadResult.IsTerminalFailure)
				{
					return context.ToResult(payloadResult, snapshot);
				}
			}

			var result = await RunStepAsync(
					context,
					SpartanFirmwareUpgradeMilestone.EnterDfu,
					UpdateProgressStage.EnteringDfuMode,
					MimeMex.Properties.Resources.GIDS_CoordinatorEnteringDfuMode,
					ct => device.EnterDfuAsync(request, ct),
					token)
				.ConfigureAwait(false);
			if (result.IsTerminalFailure)
			{
				return context.ToResult(result, snapshot);
			}

			result = await RunStepAsync(
					context,
					SpartanFirmwareUpgradeMilestone.TransferDfu,
					UpdateProgressStage.TransferringDfuPackage,
					MimeMex.Properties.Resources.GIDS_CoordinatorTransferringDfuPackage,
					ct => device.TransferDfuAsync(request, ct),
					token)
				.ConfigureAwait(false);
			if (result.IsTerminalFailure)
			{
				return context.ToResult(result, snapshot);
			}

			// CompleteAfterDfuTransfer stops here with success, skipping post-DFU processing,
			// reconnect and version verification.
			if (request.CompleteAfterDfuTransfer)
			{
				return context.ToResult(SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferDfu, "DFU transfer completed."), snapshot);
			}

			if (request.ExpectPostDfuProcessing)
			{
				// The false argument suppresses RunStepAsync's 100 percent report on success. The
				// context, itself an IProgress, is handed to the device, which lets the device
				// report through the same sink during this wait.
				result = await RunStepAsync(
					context,
					SpartanFirmwareUpgradeMilestone.PostDfuProcessing,
					UpdateProgressStage.PostDfuProcessing,
					MimeMex.Properties.Resources.GIDS_CoordinatorEstablishingCommunication,
					ct => device.WaitForPostDfuProcessingAsync(request, context, ct),
					token,
					false).ConfigureAwait(false);
				if (result.IsTerminalFailure)
				{
					return context.ToResult(result, snapshot);
				}
			}
			else
			{
				// When no post-DFU processing is expected, the stage is marked done at 100 percent
				// without calling the device.
				context.Report(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, UpdateProgressStage.CommunicationEstablished, MimeMex.Properties.Resources.GIDS_CoordinatorPostDfuProcessingNotExpected, 100);
			}

			if (request.CompleteAfterPostDfuProcessing)
			{
				return context.ToResult(SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.PostDfuProcessing, "Post-DFU processing observation completed."), snapshot);
			}

			result = await RunStepAsync(
					context,
					SpartanFirmwareUpgradeMilestone.Reconnect,
					UpdateProgressStage.MeterRestarted,
					MimeMex.Properties.Resources.GIDS_CoordinatorWaitingForMeterReconnect,
					ct => device.WaitForReconnectAsync(request, ct),
					token)
				.ConfigureAwait(false);
			if (result.IsTerminalFailure)
			{
				return context.ToResult(result, snapshot);
			}

			// Null means no read matched within the policy's attempts, and that becomes a terminal
			// failure at VerifyFinalVersion.
			var finalVersion = await VerifyFinalVersionAsync(request, device, context, token).ConfigureAwait(false);
			if (finalVersion == null)
			{
				return context.ToResult(SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.VerifyFinalVersion, MimeMex.Properties.Resources.GIDS_CoordinatorExpectedFirmwareVersionTimeout), snapshot);
			}

			context.Report(SpartanFirmwareUpgradeMilestone.VerifyFinalVersion, UpdateProgressStage.FinalFirmwareVersionVerified, MimeMex.Properties.Resources.GIDS_CoordinatorFinalFirmwareVersionVerified, 100);
			// Only this success path passes the matched version report into the result.
			return context.ToResult(SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.VerifyFinalVersion, "Upgrade completed."), snapshot, finalVersion);
		}

		/// <summary>
		/// Returns the first problem found, checking in this order: DFU file, expected version,
		/// then each side payload's source and destination. At least one of the combined or
		/// firmware versions must be non-blank, and MatchesExpectedVersion relies on that to reject
		/// an empty report.
		/// </summary>
		private static SpartanFirmwareUpgradeStepResult ValidateRequest(SpartanFirmwareUpgradeRequest request)
		{
			if (string.IsNullOrWhiteSpace(request.DfuFile))
			{
				return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.PreparePackage, "DFU file is required.");
			}

			if (string.IsNullOrWhiteSpace(request.ExpectedCombinedVersion) && string.IsNullOrWhiteSpace(request.ExpectedFirmwareVersion))
			{
				return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.PreparePackage, "Expected firmware version is required.");
			}

			foreach (var payload in request.SidePayloads)
			{
				if (string.IsNullOrWhiteSpace(payload.SourceFile))
				{
					return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.PreparePackage, $"Payload source is required for {payload.Kind}.");
				}

				if (string.IsNullOrWhiteSpace(payload.DestinationFile))
				{
					return SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.PreparePackage, $"Payload destination is required for {payload.Kind}.");
				}
			}

			return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.PreparePackage, "Package request is valid.");
		}

		/// <summary>
		/// Runs up to MassStorageTransferAttempts rounds, clamped to at least one, of entering mass
		/// storage, copying every payload and leaving mass storage. Leaving is attempted after
		/// every round, whether entry or copying failed, and recovery plus a delay runs only
		/// between rounds. With the default of 2, a failure in round 1 warns, recovers and retries,
		/// while a failure in round 2 returns that failure without recovery.
		/// </summary>
		private async Task<SpartanFirmwareUpgradeStepResult> TransferSidePayloadsAsync(SpartanFirmwareUpgradeRequest request, ISpartanFirmwareUpgradeDevice device, SpartanFirmwareUpgradeContext context, CancellationToken token)
		{
			var attemptCount = Math.Max(1, _policy.MassStorageTransferAttempts);
			var lastFailure = SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, MimeMex.Properties.Resources.GIDS_CoordinatorMassStorageTransferFailed);

			for (var attempt = 1; attempt <= attemptCount; attempt++)
			{
				if (attempt > 1)
				{
					context.Report(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, UpdateProgressStage.PostDfuMassStorageTransfer, String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorRetryingMassStoragePayloadTransfer, attempt, attemptCount));
				}

				var entryResult = await RunStepAsync(
						context,
						SpartanFirmwareUpgradeMilestone.TransferSidePayloads,
						UpdateProgressStage.PostDfuMassStorageTransfer,
						attemptCount > 1 ? String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorEnteringMassStorageModeAttempt, attempt, attemptCount) : MimeMex.Properties.Resources.GIDS_CoordinatorEnteringMassStorageMode,
						ct => device.EnterMassStorageAsync(request, ct),
						token)
					.ConfigureAwait(false);

				if (entryResult.IsTerminalFailure)
				{
					lastFailure = entryResult;
					// Leaving is requested even though entry failed, so every round ends with the
					// same exit call.
					await LeaveMassStorageAfterAttemptAsync(device, request, context, token).ConfigureAwait(false);
					if (attempt < attemptCount)
					{
						context.AddWarning(lastFailure.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorMassStorageEntryFailedRetrying));
						await RecoverMassStorageBeforeRetryAsync(device, request, context, attempt + 1, attemptCount, token).ConfigureAwait(false);
					}

					continue;
				}

				SpartanFirmwareUpgradeStepResult attemptFailure = null;
				try
				{
					foreach (var payload in request.SidePayloads)
					{
						context.Report(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, UpdateProgressStage.PostDfuMassStorageTransfer, String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorCopyingPayload, payload.Kind));
						SpartanFirmwareUpgradeStepResult copyResult;
						try
						{
							copyResult = await device.CopySidePayloadAsync(request, payload, token).ConfigureAwait(false);
						}
						catch (OperationCanceledException)
						{
							throw;
						}
						catch (Exception ex)
						{
							copyResult = SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, ex.Message);
						}

						copyResult = copyResult.WithMilestone(SpartanFirmwareUpgradeMilestone.TransferSidePayloads);
						// A terminal copy result ends the round whatever Required says. A
						// non-terminal failure ends it only for a required payload; an optional
						// payload adds a warning and the loop moves on.
						if (copyResult.IsTerminalFailure || (!copyResult.Success && payload.Required))
						{
							// A blank device message falls back to a text built from the payload
							// kind.
							var failureMessage = string.IsNullOrWhiteSpace(copyResult.Message) ? String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorFailedToCopyRequiredPayload, payload.Kind) : copyResult.Message;
							attemptFailure = SpartanFirmwareUpgradeStepResult.TerminalFailure(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, failureMessage);
							break;
						}

						if (!copyResult.Success)
						{
							context.AddWarning(copyResult.MessageOrDefault(String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorOptionalPayloadNotCopied, payload.Kind)));
						}
					}
				}
				finally
				{
					// The finally block runs on success, on break and on exceptions, so leaving
					// mass storage is requested after every copy round.
					await LeaveMassStorageAfterAttemptAsync(device, request, context, token).ConfigureAwait(false);
				}

				if (attemptFailure == null)
				{
					context.Report(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, UpdateProgressStage.PostDfuMassStorageTransfer, MimeMex.Properties.Resources.GIDS_CoordinatorSidePayloadTransferComplete, 100);
					return SpartanFirmwareUpgradeStepResult.Succeeded(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, MimeMex.Properties.Resources.GIDS_CoordinatorSidePayloadsTransferred);
				}

				lastFailure = attemptFailure;
				if (attempt < attemptCount)
				{
					context.AddWarning(lastFailure.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorMassStoragePayloadTransferFailedRetrying));
					await RecoverMassStorageBeforeRetryAsync(device, request, context, attempt + 1, attemptCount, token).ConfigureAwait(false);
				}
			}

			return lastFailure;
		}

		/// <summary>
		/// Asks the device to recover and downgrades a failed or throwing recovery to a warning, so
		/// the next attempt still runs, then waits.
		/// </summary>
		private async Task RecoverMassStorageBeforeRetryAsync(ISpartanFirmwareUpgradeDevice device, SpartanFirmwareUpgradeRequest request, SpartanFirmwareUpgradeContext context, int nextAttempt, int attemptCount, CancellationToken token)
		{
			context.Report(SpartanFirmwareUpgradeMilestone.TransferSidePayloads, UpdateProgressStage.PostDfuMassStorageTransfer, String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorRecoveringMassStorageBeforeRetry, nextAttempt, attemptCount));
			try
			{
				var recovery = await device.RecoverAfterMassStorageFailureAsync(request, token).ConfigureAwait(false);
				if (!recovery.Success)
				{
					context.AddWarning(recovery.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorMassStorageRetryRecoveryNotSuccessful));
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				context.AddWarning(ex.Message);
			}

			// MassStorageRecoveryDelay wins when it is positive, otherwise MassStorageRetryDelay
			// is used. With the defaults of 10 s and 2 s the wait is 10 s; with a zero recovery
			// delay it is 2 s; when both are non-positive there is no wait.
			var delay = _policy.MassStorageRecoveryDelay > TimeSpan.Zero ? _policy.MassStorageRecoveryDelay : _policy.MassStorageRetryDelay;
			if (delay > TimeSpan.Zero)
			{
				await Task.Delay(delay, token).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Failures and exceptions from leaving mass storage become warnings only, so they cannot
		/// replace the round's own outcome. Cancellation still propagates.
		/// </summary>
		private static async Task LeaveMassStorageAfterAttemptAsync(ISpartanFirmwareUpgradeDevice device, SpartanFirmwareUpgradeRequest request, SpartanFirmwareUpgradeContext context, CancellationToken token)
		{
			try
			{
				var leaveResult = await device.LeaveMassStorageAsync(request, token).ConfigureAwait(false);
				if (!leaveResult.Success)
				{
					context.AddWarning(leaveResult.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorLeavingMassStorageNotSuccessful));
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				context.AddWarning(ex.Message);
			}
		}

		/// <summary>
		/// Wraps one device call. It reports the start message and converts any non-cancellation
		/// exception to a terminal failure. It then restamps the result with this step's milestone,
		/// so a device may return results built with the default PreparePackage milestone. A
		/// terminal failure is reported without a percent, a warning result is both recorded and
		/// reported, and a success reports 100 percent unless reportSuccessCompletion is false.
		/// </summary>
		private static async Task<SpartanFirmwareUpgradeStepResult> RunStepAsync(SpartanFirmwareUpgradeContext context, SpartanFirmwareUpgradeMilestone milestone, UpdateProgressStage uiStage, string startMessage, Func<CancellationToken, Task<SpartanFirmwareUpgradeStepResult>> action, CancellationToken token, bool reportSuccessCompletion = true)
		{
			context.Report(milestone, uiStage, startMessage);
			SpartanFirmwareUpgradeStepResult result;
			try
			{
				result = await action(token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				result = SpartanFirmwareUpgradeStepResult.TerminalFailure(milestone, ex.Message);
			}

			result = result.WithMilestone(milestone);
			if (result.IsTerminalFailure)
			{
				context.Report(milestone, uiStage, result.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorStepFailed));
			}
			else if (!result.Success)
			{
				context.AddWarning(result.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorStepReportedWarning));
				context.Report(milestone, uiStage, result.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorStepWarning));
			}
			else if (reportSuccessCompletion)
			{
				context.Report(milestone, uiStage, result.MessageOrDefault(MimeMex.Properties.Resources.GIDS_CoordinatorStepCompleted), 100);
			}

			return result;
		}

		/// <summary>
		/// Reads versions up to FinalVersionReadAttempts times, waiting FinalVersionRetryDelay
		/// between reads but not after the last; the defaults give three reads and at most 4 s of
		/// waiting. A read that throws is replaced by an empty report, which cannot match a
		/// validated request, so it counts as a failed attempt. With zero or fewer attempts the
		/// loop is skipped and null is returned.
		/// </summary>
		private async Task<SpartanFirmwareVersionReport> VerifyFinalVersionAsync(SpartanFirmwareUpgradeRequest request, ISpartanFirmwareUpgradeDevice device, SpartanFirmwareUpgradeContext context, CancellationToken token)
		{
			for (var attempt = 1; attempt <= _policy.FinalVersionReadAttempts; attempt++)
			{
				context.Report(SpartanFirmwareUpgradeMilestone.VerifyFinalVersion, UpdateProgressStage.MeterRestarted, String.Format(MimeMex.Properties.Resources.GIDS_CoordinatorReadingFinalFirmwareVersionAttempt, attempt, _policy.FinalVersionReadAttempts));
				SpartanFirmwareVersionReport report;
				try
				{
					report = await device.ReadVersionsAsync(request, token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					context.AddWarning(ex.Message);
					report = new SpartanFirmwareVersionReport();
				}

				if (MatchesExpectedVersion(request, report))
				{
					return report;
				}

				// Each mismatch is recorded with its expected and actual values, so the result's
				// warnings show every failed read.
				context.AddWarning($"Final version read attempt {attempt} did not match expected version. " +
					$"Expected serial={request.SerialNumber}, fw={request.ExpectedFirmwareVersion}, ble={request.ExpectedBleVersion}; " +
					$"actual serial={report.SerialNumber}, fw={report.FirmwareVersion}, ble={report.BleFirmwareVersion}.");

				if (attempt < _policy.FinalVersionReadAttempts)
				{
					await Task.Delay(_policy.FinalVersionRetryDelay, token).ConfigureAwait(false);
				}
			}

			return null;
		}

		private static bool MatchesExpectedVersion(SpartanFirmwareUpgradeRequest request, SpartanFirmwareVersionReport report)
		{
			// The serial number is checked only when the request gives one. The combined version
			// is compared only when the request gives no firmware version, so a request with only
			// a combined version still has its version confirmed.
			if (!String.IsNullOrWhiteSpace(request.SerialNumber) && !String.Equals(request.SerialNumber, report.SerialNumber, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// Comparisons are ordinal and ignore case. For example, an expected firmware of "2.1a"
			// matches a reported "2.1A", and a blank expected firmware accepts any reported
			// firmware.
			var fwMatches = String.IsNullOrWhiteSpace(request.ExpectedFirmwareVersion) || String.Equals(request.ExpectedFirmwareVersion, report.FirmwareVersion, StringComparison.OrdinalIgnoreCase);
			// BLE is not checked when the request marks BLE as disabled or gives no expected BLE
			// version.
			var bleMatches = request.IsBleDisabled || String.IsNullOrWhiteSpace(request.ExpectedBleVersion) || String.Equals(request.ExpectedBleVersion, report.BleFirmwareVersion, StringComparison.OrdinalIgnoreCase);
			var combinedMatches = !String.IsNullOrWhiteSpace(request.ExpectedFirmwareVersion) || String.IsNullOrWhiteSpace(request.ExpectedCombinedVersion) || String.Equals(request.ExpectedCombinedVersion, report.CombinedVersion, StringComparison.OrdinalIgnoreCase);
			return fwMatches && bleMatches && combinedMatches;
		}
	}

	/// <summary>
	/// Per-run state shared by the coordinator's helpers: the caller's optional progress sink and
	/// the warnings collected along the way. Reporting does nothing when no progress sink was
	/// given.
	/// </summary>
	internal sealed class SpartanFirmwareUpgradeContext : IProgress<SpartanFirmwareUpgradeProgress>
	{
		private readonly IProgress<SpartanFirmwareUpgradeProgress> _progress;
		private readonly List<string> _warnings = new List<string>();

		public SpartanFirmwareUpgradeContext(SpartanFirmwareUpgradeRequest request, IProgress<SpartanFirmwareUpgradeProgress> progress)
		{
			Request = request;
			_progress = progress;
		}

		public SpartanFirmwareUpgradeRequest Request { get; }

		public IReadOnlyList<string> Warnings => _warnings;

		/// <summary>
		/// Null, empty and whitespace warnings are dropped, which keeps blank exception or device
		/// messages out of the list.
		/// </summary>
		public void AddWarning(string warning)
		{
			if (!String.IsNullOrWhiteSpace(warning))
			{
				_warnings.Add(warning);
			}
		}

		public void Report(SpartanFirmwareUpgradeMilestone milestone, UpdateProgressStage uiStage, string message, int? percent = null)
		{
			_progress?.Report(new SpartanFirmwareUpgradeProgress(milestone, uiStage, message, percent));
		}

		/// <summary>
		/// The explicit interface implementation forwards ready-made progress values, which is how
		/// the device reports through the context during post-DFU processing.
		/// </summary>
		void IProgress<SpartanFirmwareUpgradeProgress>.Report(SpartanFirmwareUpgradeProgress value)
		{
			_progress?.Report(value);
		}

		/// <summary>
		/// Success, milestone and message come from the step that ended the run. Warnings are
		/// copied to a new array, so later AddWarning calls do not change a result already
		/// returned.
		/// </summary>
		public SpartanFirmwareUpgradeResult ToResult(SpartanFirmwareUpgradeStepResult terminalStep, SpartanFirmwareUpgradeSnapshot snapshot, SpartanFirmwareVersionReport finalVersions = null)
		{
			return new SpartanFirmwareUpgradeResult
			{
				Success = terminalStep.Success,
				TerminalMilestone = terminalStep.Milestone,
				Message = terminalStep.Message,
				Warnings = _warnings.ToArray(),
				Snapshot = snapshot,
				FinalVersions = finalVersions
			};
		}
	}
}
