/*
 * Data types exchanged by the firmware upgrade coordinator: the retry and timing policy, the
 * request with its side payloads, device snapshots and version reports, progress values, per-step
 * results and the final result. Properties are set only at construction, through init accessors or
 * constructors, and most string properties default to String.Empty.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade
{
	/// <summary>
	/// Retry counts and delays read by the coordinator. A mass storage attempt count below one is
	/// treated as one, while a final version read count below one means no reads and a failed
	/// verification.
	/// </summary>
	public sealed class SpartanFirmwareUpgradeConfirmationPolicy
	{
		public int FinalVersionReadAttempts { get; init; } = 3;

		public TimeSpan FinalVersionRetryDelay { get; init; } = TimeSpan.FromSeconds(2);

		public TimeSpan ReconnectTimeout { get; init; } = TimeSpan.FromMinutes(2);

		public int MassStorageTransferAttempts { get; init; } = 2;

		public TimeSpan MassStorageRetryDelay { get; init; } = TimeSpan.FromSeconds(2);

		public TimeSpan MassStorageRecoveryDelay { get; init; } = TimeSpan.FromSeconds(10);
	}

	/// <summary>
	/// Validation needs a non-blank DfuFile and either ExpectedFirmwareVersion or
	/// ExpectedCombinedVersion. CompleteAfterDfuTransfer ends the run before post-DFU handling, and
	/// CompleteAfterPostDfuProcessing ends it before reconnect.
	/// </summary>
	public sealed class SpartanFirmwareUpgradeRequest
	{
		public string MeterKey { get; init; } = String.Empty;

		public string SerialNumber { get; init; } = String.Empty;

		public MeterType MeterType { get; init; }

		public bool IsBleDisabled { get; init; }

		public bool ExpectPostDfuProcessing { get; init; }

		public bool ExpectBlePostDfuProcessing { get; init; }

		public string DfuFile { get; init; } = String.Empty;

		public string ExpectedFirmwareVersion { get; init; } = String.Empty;

		public string ExpectedBleVersion { get; init; } = String.Empty;

		public string ExpectedCombinedVersion { get; init; } = String.Empty;

		public IReadOnlyList<SpartanFirmwarePayload> SidePayloads { get; init; } = Array.Empty<SpartanFirmwarePayload>();

		public bool CompleteAfterDfuTransfer { get; init; }

		public bool CompleteAfterPostDfuProcessing { get; init; }

		public bool ExistingModelOwnsDfuStageProgress { get; init; }

		public bool ExistingModelOwnsPostDfuStageProgress { get; init; }
	}

	public sealed class SpartanFirmwarePayload
	{
		public SpartanFirmwarePayloadKind Kind { get; init; }

		public string SourceFile { get; init; } = String.Empty;

		public string DestinationFile { get; init; } = String.Empty;

		/// <summary>
		/// Because Required defaults to true, a non-terminal copy failure fails the transfer round
		/// unless the payload is explicitly marked optional.
		/// </summary>
		public bool Required { get; init; } = true;
	}

	public sealed class SpartanFirmwareUpgradeSnapshot
	{
		public string MeterKey { get; init; } = String.Empty;

		public string SerialNumber { get; init; } = String.Empty;

		public MeterType MeterType { get; init; }

		public string FirmwareVersion { get; init; } = String.Empty;

		public string BleFirmwareVersion { get; init; } = String.Empty;

		public ConnectionType ConnectionType { get; init; }

		public RunState RunState { get; init; } = RunState.None;

		public bool IsSdCardValid { get; init; } = true;

		public bool IsBleDisabled { get; init; }
	}

	public sealed class SpartanFirmwareVersionReport
	{
		public string SerialNumber { get; init; } = String.Empty;

		public string FirmwareVersion { get; init; } = String.Empty;

		public string BleFirmwareVersion { get; init; } = String.Empty;

		public string CombinedVersion { get; init; } = String.Empty;
	}

	public sealed class SpartanFirmwareUpgradeProgress
	{
		public SpartanFirmwareUpgradeProgress(SpartanFirmwareUpgradeMilestone milestone, UpdateProgressStage uiStage, string message, int? percent = null)
		{
			Milestone = milestone;
			UiStage = uiStage;
			Message = message;
			Percent = percent;
		}

		public SpartanFirmwareUpgradeMilestone Milestone { get; }

		public UpdateProgressStage UiStage { get; }

		public string Message { get; }

		public int? Percent { get; }
	}

	/// <summary>
	/// Has three states: Succeeded (success), Warning (not successful, but the run continues) and
	/// TerminalFailure (the run stops). The coordinator stops only on IsTerminalFailure.
	/// </summary>
	public sealed class SpartanFirmwareUpgradeStepResult
	{
		private SpartanFirmwareUpgradeStepResult(SpartanFirmwareUpgradeMilestone milestone, bool success, bool terminalFailure, string message)
		{
			Milestone = milestone;
			Success = success;
			IsTerminalFailure = terminalFailure;
			Message = message;
		}

		public SpartanFirmwareUpgradeMilestone Milestone { get; }

		public bool Success { get; }

		public bool IsTerminalFailure { get; }

		public string Message { get; }

		/// <summary>
		/// The factories without a milestone stamp PreparePackage. RunStepAsync and the payload
		/// copy loop restamp the milestone through WithMilestone.
		/// </summary>
		public static SpartanFirmwareUpgradeStepResult SuccessResult(string message = "") => Succeeded(SpartanFirmwareUpgradeMilestone.PreparePackage, message);

		public static SpartanFirmwareUpgradeStepResult Succeeded(SpartanFirmwareUpgradeMilestone milestone, string message = "") => new SpartanFirmwareUpgradeStepResult(milestone, true, false, message);

		public static SpartanFirmwareUpgradeStepResult Warning(string message) => Warning(SpartanFirmwareUpgradeMilestone.PreparePackage, message);

		public static SpartanFirmwareUpgradeStepResult Warning(SpartanFirmwareUpgradeMilestone milestone, string message) => new SpartanFirmwareUpgradeStepResult(milestone, false, false, message);

		public static SpartanFirmwareUpgradeStepResult TerminalFailure(SpartanFirmwareUpgradeMilestone milestone, string message) => new SpartanFirmwareUpgradeStepResult(milestone, false, true, message);

		/// <summary>
		/// Returns a new instance and leaves the original unchanged.
		/// </summary>
		public SpartanFirmwareUpgradeStepResult WithMilestone(SpartanFirmwareUpgradeMilestone milestone) => new SpartanFirmwareUpgradeStepResult(milestone, Success, IsTerminalFailure, Message);

		/// <summary>
		/// A null, empty or whitespace message yields the fallback.
		/// </summary>
		public string MessageOrDefault(string fallback)
		{
			if (!String.IsNullOrWhiteSpace(Message))
			{
				return Message;
			}

			return fallback;
		}
	}

	/// <summary>
	/// Snapshot is null when the run failed at or before snapshot capture. FinalVersions is set
	/// only on the success path that verified versions.
	/// </summary>
	public sealed class SpartanFirmwareUpgradeResult
	{
		public bool Success { get; init; }

		public SpartanFirmwareUpgradeMilestone TerminalMilestone { get; init; }

		public string Message { get; init; } = String.Empty;

		public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

		public SpartanFirmwareUpgradeSnapshot Snapshot { get; init; }

		public SpartanFirmwareVersionReport FinalVersions { get; init; }
	}
}
