/*
 * Declares the contracts that meter models implement, with no implementation of their own. There
 * are family interfaces for the 831C, the calibrator and the x21 models. A broad Spartan contract
 * covers settings, calibration, clock, notes, firmware and DFU updates, and raw command calls.
 * Small capability interfaces cover indicator and notification flags, flash type, info-panel
 * updates, core state and web socket status. I831CMeterModel and IMx21MeterModel inherit several
 * other model interfaces, so an implementer must satisfy the whole inherited set.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace BrireTo.SDK.ObviRa.Interface
{
	/// <summary>
	/// Combines the 831A contract with the SLM, update, SD2-flash and info-panel capabilities, and
	/// adds reboot, update and database-copy calls.
	/// </summary>
	public interface I831CMeterModel : I831AMeterModel, ISlmMeterModel,
		IUseUpdateMeter, IMeterHasSD2Flash, ISupportInfoPanelUpdate
	{
		Task<JsonResponse> RebootForUpdateAsync();
		/// <summary>
		/// This update overload takes a cancellation token and an integer flags value. The
		/// calibrator's overload has no flags, and the Spartan one takes an update manager instead.
		/// </summary>
		Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType utype, CancellationToken token, int flags);
		Task<JObject?> CopyDatabaseToMeter(string filePath);
		/// <summary>
		/// IMeterStatusIndicator declares the same property with the same type. One public property
		/// therefore satisfies both interfaces in a class that implements them.
		/// </summary>
		bool IsRecoveryImageSet { get; set; }
		bool FileOpInProgress { get; set; }
	}
	/// <summary>
	/// Extends only IMeterModel, so the calibrator does not inherit any Spartan, indicator or
	/// update-manager members.
	/// </summary>
	public interface ICalSirenMeterModel : IMeterModel
	{
		//unique Task Methods
		Task<BrireTo.SDK.LorvaDex.Core.JsonResponse> WaitForMassStorageModeAndDrive();
		Task<BrireTo.SDK.LorvaDex.Core.JsonResponse> CopyFileToMassStorageDrive(string fileName, string outputFilename);
		Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, CancellationToken token);

		Task<JObject?> GetAboutInfo();

		//properties
		int CurrentFreq { get; set; }
		int CurrentLevel { get; set; }
		SensorStatus SensorStatus  { get; set; }
		float HumidityTemp { get; set; }
		float Humidity { get; set; }
		float PressureTemp { get; set; }
		float Pressure { get; set; }
		string CalGuid { get; set; }
		string DriveLevel { get; set; }
		StabilityStatus StabilityStatus { get; set; }
		PowerMode PowerMode { get; set; }
		ChargeState ChargeState { get; set; }
		int RmsCount { get; set; }
		//properties
		string MfgDate { get; set; }
		string CalDate { get; set; }
		string CertDate { get; set; }
		string CertLab { get; set; }
		int[] DriveFreqLevel { get; set; } 
		float[] TargetFreqLevel { get; set; } 
		float RefTemp { get; set; }
		float RefHumidity { get; set; }
		float RefPressure { get; set; }
		float[] CertFreqLevel { get; set; }
        DisplayTemp DisplayTemp { get; set; }
    }
	/// <summary>
	/// Bundles the calibration timestamps as uint values with the meter type and serial number they
	/// belong to.
	/// </summary>
	public interface ICalibrationInfo
	{
		uint LastCalibration { get; set; }
		uint LastCalCheck { get; set; }
		MeterType MeterType {get;set;}
		string SerialNumber { get; set; }
	}
	/// <summary>
	/// Uses the typed Indicator and Indicator2 flags, while IIndicatorFlagSupport uses raw uint
	/// words under the same property names. A class implementing both needs an explicit interface
	/// implementation for at least one of each pair.
	/// </summary>
	public interface IMeterStatusIndicator
	{
		Indicator IndicatorFlags { get; set; }
        Indicator2 Indicator2Flags { get; set; }
        NotificationID NotifyId { get; set; }
        NotificationFlag NotifyFlags { get; set; }
		bool IsRecoveryImageSet { get; set; }
		Task EvaluateIndicatorFlags(Indicator indicators);
	}

	/// <summary>
	/// Each flag word has its own evaluation method, taking the raw uint value.
	/// </summary>
	public interface IIndicatorFlagSupport
	{
		uint IndicatorFlags { get; set; }
		uint Indicator2Flags { get; set; }
		Task EvaluateIndicatorFlags(uint flags);
		Task EvaluateIndicator2Flags(uint flags);
	}
	public interface INotifyFlagSupport
	{
		NotificationID NotifyId { get; set; }
		NotificationFlag NotifyFlags { get; set; }
	}

	public interface IMeterHasSD2Flash
	{
		Task<FlashType> GetFlashTypeAsync();
	}
	/// <summary>
	/// Inherits the whole 730 contract plus raw indicator flags, matching the factory's grouping in
	/// which x21 models are also given a comm adapter.
	/// </summary>
	public interface IMx21MeterModel : IM730MeterModel, IIndicatorFlagSupport 
	{
		bool FileSystemBusy { get; set; }
		/// <summary>
		/// The error-flag word under the Spartan property name "ErrorFlags"; the same value as
		/// MeterErrorFlags.
		/// </summary>
		uint ErrorFlags { get; }
	}
	/// <summary>
	/// Three groups of calls: CallSdk with a function name and argument dictionary, SendCommand
	/// with an optional key and body, and SendCommandGetRaw with an optional body. Each group has a
	/// synchronous form and a Task form, with or without a CancellationToken.
	/// </summary>
	public interface IShouldNotBePublic
	{
		IQueryResponse CallSdk(string command);
		IQueryResponse CallSdk(string command, System.Collections.Generic.Dictionary<string, object> args);
		IQueryResponse CallSdk(string function, System.Collections.Generic.Dictionary<string, object> args, CancellationToken ct);
		Task<IQueryResponse> CallSdkAsync(string command);
		Task<IQueryResponse> CallSdkAsync(string command, System.Collections.Generic.Dictionary<string, object> args);
		Task<IQueryResponse> CallSdkAsync(string function, System.Collections.Generic.Dictionary<string, object> args, CancellationToken ct);
		IQueryResponse SendCommand(string command);
		IQueryResponse SendCommand(string command, CancellationToken ct);
		IQueryResponse SendCommand(string command, string key);
		IQueryResponse SendCommand(string command, string key, CancellationToken ct);
		IQueryResponse SendCommand(string command, string key, byte[] body);
		IQueryResponse SendCommand(string command, string key, byte[] body, CancellationToken ct);
		Task<IQueryResponse> SendCommandAsync(string command);
		Task<IQueryResponse> SendCommandAsync(string command, CancellationToken ct);
		Task<IQueryResponse> SendCommandAsync(string command, string key);
		Task<IQueryResponse> SendCommandAsync(string command, string key, CancellationToken ct);
		Task<IQueryResponse> SendCommandAsync(string command, string key, byte[] body);
		Task<IQueryResponse> SendCommandAsync(string command, string key, byte[] body, CancellationToken ct);
		Task<IQueryResponse> SendCommandAsync(string command, byte[] body);
		Task<IQueryResponse> SendCommandAsync(string command, byte[] body, CancellationToken ct);
		IQueryResponse SendCommandGetRaw(string command);
		IQueryResponse SendCommandGetRaw(string command, CancellationToken ct);
		IQueryResponse SendCommandGetRaw(string command, byte[] body);
		IQueryResponse SendCommandGetRaw(string command, byte[] body, CancellationToken ct);
		Task<IQueryResponse> SendCommandGetRawAsync(string command);
		Task<IQueryResponse> SendCommandGetRawAsync(string command, CancellationToken ct);
		Task<IQueryResponse> SendCommandGetRawAsync(string command, byte[] body);
		Task<IQueryResponse> SendCommandGetRawAsync(string command, byte[] body, CancellationToken ct);
	}

	/// <summary>
	/// The broad Spartan contract, which also brings in update-manager and info-panel support.
	/// </summary>
	public interface ISpartanMeterModel : IMeterModel, IUseUpdateManager, ISupportInfoPanelUpdate
	{
		Task<JObject?> SetSettingsToMeter(JObject newSettings);
		Task<JObject?> GetSettingsFromMeter();
		Task<HashSet<string>?> GetExcludedSettings();
		Task<JObject?> StartLiveDataUpdates();
		Task<JObject?> StartMinStatusUpdates();
		Task<JObject?> StopLiveDataUpdates();
		Task<JObject?> DumpLocalFile(string fileName);
		/// <summary>
		/// A call with no argument passes YesNo.No.
		/// </summary>
		Task<JObject?> AcceptCalibration(YesNo accept = YesNo.No);
		Task<JObject?> StartCalCheck();
		Task<JObject?> GetLastCalibration();
		Task<JObject?> UpdateCalHistory(bool getAll);
		Task<JObject?> CalibrateMeter();
		Task<JObject?> LockMeter();
		Task<JObject?> UnlockMeter();
		Task<JObject?> GetAboutInfo();
		Task<JObject?> RebootMeter(string header);
		Task ResetUSB();
		Task<JObject?> ResetMeter(string header);
		Task<JObject?> FormatRestore(string header);
		int CompareVersions(string fileVersion, string meterVersion);
		Task<JArray?> GetNotes();
		Task<JObject?> AddNote(string noteText);
		Task<JObject?> SyncClockAsync();
		/// <summary>
		/// Takes the same int argument as SetClock further down. This one returns a nullable
		/// JObject, while SetClock returns a non-nullable one.
		/// </summary>
		Task<JObject?> SetClockAsync(int sinceEpoch);
		/// <summary>
		/// The result is wrapped in TriggerOnDispose, unlike the calibrator's method of the same
		/// name.
		/// </summary>
		Task<BrireTo.SDK.LorvaDex.Utilities.TriggerOnDispose<JsonResponse>?> WaitForMassStorageModeAndDrive();
		Task<JsonResponse?> CopyFileToMassStorageDrive(string fileName, string outputFilename);
		Task<JsonResponse?> UploadUpdateFileAsync(UpdateUploadType uploadType, string fileName, CancellationToken cancellationToken);
		/// <summary>
		/// Unlike WriteDfuFile, skipEnterDfu has no default here and must always be passed.
		/// </summary>
		Task<JsonResponse?> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager? updater, bool skipEnterDfu);
		Task<JObject?> SetRunState(RunState state);
		Task UpdateMeterMode();
		Task<JObject?> ShutdownMeter();
		Task<JObject?> GetPlotMinMaxYVals();
		Task SetPlotMinMaxYVals(JObject vals);
		Task BuzzHaptics(bool longPress);
		BatteryHealth BatteryHealth { get; set; }
		/// <summary>
		/// The generic form returns a success flag with a typed value, and the plain form returns a
		/// nullable JsonResponse. Both send without POST unless doPost is set.
		/// </summary>
		Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false);
		Task<JsonResponse?> SendSpartanCommand(string command, bool doPost = false);
		Task<RawResponse> SendSpartanRawCommand(string command, bool doPost = false);
		JArray FileList { get; }
		uint LastCalibration { get; }
		bool UpdatingLiveData { get; set; }
		bool IsSdCardInError { get; }
		bool IsSdCardPresent { get; }
		bool IsFirmwareFlashMismatch { get; }
		Task<JArray?> GetUnderrangeValues();
		Task<JArray?> GetNoiseFloorValues();
		Task<JArray?> GetPeakOverload();
		Task<JArray?> GetNumTHRecs();
		Task<JObject?> StartGroupCommandUpdates(string command);
		Task RetrieveFirmwareVersion();
		Task RetrieveErrorFlags();
		Task<bool> IsHttpUploadAvailable();
		Task<JObject> StopStatusUpdates();
		Task<JObject> SetClock(int sinceEpoch);
		/// <summary>
		/// A call with no arguments passes -1 for both record bounds.
		/// </summary>
		Task<JObject> GetCalibrationHistory(int startRecord = -1, int endRecord = -1);
		Task<JsonResponse> UpdateBleOrOptions(string fileName, bool options = false);
		Models.ForceDfuMode ForceDfuMethod { get; set; }
		/// <summary>Sends the meter into USB DFU mode the ForceDfuMethod way.</summary>
		Task<JsonResponse> GotoDfuMode();
		/// <summary>True once a device in DFU mode has been found (waits up to 30 s).</summary>
		Task<bool> WaitForDfuDevice();
		/// <summary>
		/// Writes an update file through a Spartan DFU update manager, reporting its progress;
		/// skipEnterDfu is for a meter already in DFU mode.
		/// </summary>
		Task<JsonResponse> WriteDfuFile(string fileName, UpdateFileType uft, IProgress<LorvaDex.Utilities.ProgressEventArgs> progress, bool skipEnterDfu = true);
		/// <summary>True while the run flags carry the locked bit.</summary>
		bool IsMeterLocked { get; }
		/// <summary>The meter's serial number, name and firmware version, read now.</summary>
		Models.MeterInformation Instrument { get; }
		bool AreFilesValid();
	}

	public interface ISupportInfoPanelUpdate
	{
		/// <summary>
		/// The second overload takes an explicit Rx scheduler for the polling.
		/// </summary>
		IObservable<JsonResponse> StartPanelUpdateRx(int interval);
		IObservable<JsonResponse> StartPanelUpdateRx(int interval, System.Reactive.Concurrency.IScheduler scheduler);
	}

	public interface IUseCoreState
	{
		CoreState CoreState { get; set; }
		/// <summary>
		/// Turns a CoreState into the meter's RunState asynchronously.
		/// </summary>
		Task<RunState> GetMeterRunState(CoreState state);
	}

	public interface IWebSocketStatus
	{
		/// <summary>
		/// Only SockId is settable. The two connection flags are read-only, one for a past
		/// connection and one for the current one.
		/// </summary>
		int SockId { get; set; }
		bool HadConnectedWebSocket { get; }
		bool HasConnectedWebSocket { get; }
		Task CloseWebSocketClient();
		Task SetStatusInterval(int interval);
	}

}
