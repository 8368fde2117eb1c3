using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Splat;

namespace BrireTo.SDK.ObviRa.Models
{
	/// <summary>
	/// The part of the Spartan base used by the newer models (M730, Mx21): services handed in by the
	/// factory, SD card and battery state, and the Spartan commands beyond the legacy set.
	/// </summary>
	public abstract partial class SpartanMeterModelBase
	{
		/// <summary>Vendor part of the PNP id of a Spartan meter's mass storage drive.</summary>
		private const string SpartanDriveVendor = "VEN_STM";

		/// <summary>Polls (100 ms apart) for the mass storage drive to mount and report ready.</summary>
		private const int MassStorageDriveTries = 300;

		protected readonly ISpartanConnectedDeviceHelper _spartanConnectedDeviceHelper;
		protected readonly ILogFile _logMeterConnections;
		private readonly IPlatformUtilities _platformUtilities;
		private readonly IPersistenceManager _persistenceManager;

		private BatteryHealth _batteryHealth;
		private bool _isSdCardPresent;
		private bool _isSdCardInError;
		private bool _isFirmwareFlashMismatch;
		private bool _uploadedFileValid;

		public SpartanMeterModelBase(ILDConnection conn, ILogProvider logProvider, IPlatformUtilities platformUtilities,
			ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper, IPersistenceManager persistenceManager)
			: base(conn, logProvider)
		{
			_logMeterConnections = logProvider?.GetLog(BrireTo.SDK.LorvaDex.Core.LogType.MeterConnectionsLog);
			_platformUtilities = platformUtilities;
			_spartanConnectedDeviceHelper = spartanConnectedDeviceHelper;
			_persistenceManager = persistenceManager;
			_disposables = new System.Reactive.Disposables.CompositeDisposable();
			this._initialization = this.InitializeAsync();
		}

		#region properties

		public BatteryHealth BatteryHealth
		{
			get => _batteryHealth;
			set => this.RaiseAndSetIfChanged(ref _batteryHealth, value);
		}

		public bool IsSdCardPresent
		{
			get => _isSdCardPresent;
			set => this.RaiseAndSetIfChanged(ref _isSdCardPresent, value);
		}

		public bool IsSdCardInError
		{
			get => _isSdCardInError;
			set => this.RaiseAndSetIfChanged(ref _isSdCardInError, value);
		}

		public bool IsFirmwareFlashMismatch
		{
			get => _isFirmwareFlashMismatch;
			set => this.RaiseAndSetIfChanged(ref _isFirmwareFlashMismatch, value);
		}

		/// <summary>True when the system settings read from the meter have auto store switched on.</summary>
		public bool IsAutoStoreEnabled
		{
			get
			{
				var token = SystemPropsJson?["TAG_AUTO_STORE_ENABLE"] ?? MeasPropsJson?["TAG_AUTO_STORE_ENABLE"];
				return token != null && int.TryParse(token.ToString(), out int value) && value == (int)PropOnOff_t.PROP_ON;
			}
		}

		#endregion properties

		#region live data

		/// <summary>Runs the live data loop with the given status or group command instead of "G9".</summary>
		public virtual Task<JObject> StartGroupCommandUpdates(string command)
		{
			JObject json = new JObject { { "Result", "Success" } };

			_StatusCommand = command;

			if ((!UpdatingLiveData)
				|| ((DateTime.Now - _lastTimeThroughLoop).TotalSeconds > 5))
			{
				Task.Run(() => LiveDataLoop());
			}

			return Task.FromResult(json);
		}

		public virtual Task<JObject> StopLiveDataUpdates()
		{
			return StopStatusUpdates();
		}

		#endregion live data

		#region commands

		/// <summary>Sends a command and converts the reply to T; false when the send or the conversion fails.</summary>
		public virtual async Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false)
		{
			if (CommAdapter != null)
			{
				return await CommAdapter.SendSpartanCommand<T>(command, doPost).ConfigureAwait(false);
			}

			bool success = false;
			T value = default(T);
			using (var resp = await SendSpartanCommand(command, doPost).ConfigureAwait(false))
			{
				if (resp?.Success == true && resp.Json != null)
				{
					success = resp.Json.Convert(out value);
				}
			}
			return (success, value);
		}

		/// <summary>Reply of a raw command in the form the other command methods return.</summary>
		private async Task<JObject> SendResultCommand(string command)
		{
			JObject json = new JObject();
			var resp = await SendSpartanRawCommand(command).ConfigureAwait(false);

			if (resp?.Success == true)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public Task<JObject> AcceptCalibration(YesNo accept)
		{
			return SendResultCommand(SpartanConstants.AcceptCalibration + (accept == YesNo.Yes ? "1" : "0"));
		}

		public Task<JObject> StartCalCheck()
		{
			return SendResultCommand(SpartanConstants.StartCalCheck + "1");
		}

		public async Task ResetUSB()
		{
			await SendSpartanRawCommand(SpartanConstants.ResetUSB).ConfigureAwait(false);
		}

		/// <summary>Resets the measurement; a running measurement is stopped first.</summary>
		public virtual async Task<JObject> ResetMeter(string header)
		{
			if (MeterRunState != RunState.Stopped)
			{
				await SetRunState(RunState.Stopped).ConfigureAwait(false);
			}
			return await SendResultCommand(SpartanConstants.ResetMeasCommand).ConfigureAwait(false);
		}

		/// <summary>Powers the meter off; a running measurement is stopped first.</summary>
		public virtual async Task<JObject> ShutdownMeter()
		{
			if (MeterRunState != RunState.Stopped)
			{
				await SetRunState(RunState.Stopped).ConfigureAwait(false);
			}
			return await SendResultCommand(SpartanConstants.PowerOff).ConfigureAwait(false);
		}

		public Task<JObject> SetClockAsync(int sinceEpoch)
		{
			return SetClock(sinceEpoch);
		}

		/// <summary>Sets the meter clock to this computer's local time, in whole seconds since the epoch.</summary>
		public Task<JObject> SyncClockAsync()
		{
			var sinceEpoch = (int)Math.Round((DateTime.Now - SlmConstants.Epoch).TotalSeconds);
			return SetClockAsync(sinceEpoch);
		}

		public Task BuzzHaptics(bool longPress)
		{
			_platformUtilities?.GenerateHapticFeedback(longPress ? HapticType.LongPress : HapticType.Click);
			return Task.CompletedTask;
		}

		/// <summary>Reads the firmware version property (R3) into FirmwareVersion.</summary>
		public virtual async Task RetrieveFirmwareVersion()
		{
			using var resp = await SendSpartanRawCommand("R" + SpartanConstants.PropertyToId["FwVer"]).ConfigureAwait(false);
			if (resp?.Success == true && resp.HasData)
			{
				var version = Encoding.UTF8.GetString(resp.Data).Trim();
				if (!string.IsNullOrEmpty(version))
				{
					FirmwareVersion = version;
				}
			}
		}

		/// <summary>Reads the error flags property (R104) and hands a change to OnMeterErrorFlagsChange.</summary>
		public virtual async Task RetrieveErrorFlags()
		{
			using var resp = await SendSpartanRawCommand("R" + SpartanConstants.PropertyToId["ErrorFlags"]).ConfigureAwait(false);
			if (resp?.Success == true && resp.HasData
				&& uint.TryParse(Encoding.UTF8.GetString(resp.Data).Trim(), out uint flags))
			{
				MeterErrorFlags = flags;
				await OnMeterErrorFlagsChange(flags).ConfigureAwait(false);
			}
		}

		#endregion commands

		#region plot limits

		/// <summary>The plot's Y limits saved for this meter, or an empty object.</summary>
		public Task<JObject> GetPlotMinMaxYVals()
		{
			JObject vals = new JObject();
			try
			{
				var saved = _persistenceManager?.Get<string>(nameof(GetPlotMinMaxYVals), SerialNumber ?? string.Empty, null);
				if (!string.IsNullOrEmpty(saved))
				{
					vals = JObject.Parse(saved);
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}
			return Task.FromResult(vals);
		}

		public Task SetPlotMinMaxYVals(JObject vals)
		{
			_persistenceManager?.Set(nameof(GetPlotMinMaxYVals), SerialNumber ?? string.Empty, vals?.ToString(Newtonsoft.Json.Formatting.None));
			return Task.CompletedTask;
		}

		#endregion plot limits

		#region range and settings

		/// <summary>Sends a read command and returns its reply as an array; a single value becomes one entry.</summary>
		private async Task<JArray> GetArray(string command)
		{
			JArray result = new JArray();
			try
			{
				using var resp = await SendSpartanCommand(command).ConfigureAwait(false);
				if (resp?.Success == true && resp.Json != null)
				{
					if (resp.Json is JArray arr)
					{
						result = arr;
					}
					else if (resp.Json.Type != JTokenType.Object || resp.Json.HasValues)
					{
						result.Add(resp.Json);
					}
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}
			return result;
		}

		public virtual Task<JArray> GetUnderrangeValues() => GetArray(SpartanConstants.GetUnderrangeValues);

		public virtual Task<JArray> GetNoiseFloorValues() => GetArray(SpartanConstants.GetNoiseFloorValues);

		public virtual Task<JArray> GetPeakOverload() => GetArray(SpartanConstants.GetPeakOverload);

		public virtual Task<JArray> GetNumTHRecs() => GetArray(SpartanConstants.GetNumTHRecs);

		/// <summary>Settings that are never written back to the meter.</summary>
		public virtual Task<HashSet<string>> GetExcludedSettings()
		{
			return Task.FromResult(new HashSet<string>
			{
				"TAG_DATE_FORMAT", "TAG_DB_REF", "TAG_BLE_AUTH_KEY", "TAG_TIME", "TAG_DATE", "TAG_EPOCH_TIME"
			});
		}

		/// <summary>Time history period in seconds from the measurement settings, 0 when not read yet.</summary>
		protected virtual float GetTimeHistPeriod()
		{
			return (float?)MeasPropsJson?["TAG_TIME_HIST_PERIOD"] ?? 0f;
		}

		#endregion range and settings

		#region updates

		/// <summary>Hands the file to the update manager, reporting its progress as this model's.</summary>
		public virtual async Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager updater, bool skipEnterDfu)
		{
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName), Resources.GIDS_CannotBeNullOrEmpty);
			if (updater == null) throw new ArgumentNullException(nameof(updater), Resources.GIDS_CannotBeNullOrEmpty);

			try
			{
				updater.UpdateProgress += OnUpdateProgress;
				return await updater.UpdateAsync(fileName, uft, this).ConfigureAwait(false) ?? new JsonResponse();
			}
			finally
			{
				updater.UpdateProgress -= OnUpdateProgress;
			}
		}

		public ForceDfuMode ForceDfuMethod { get; set; }

		public Task<JsonResponse> GotoDfuMode() => EnterDfuMode();

		public async Task<bool> WaitForDfuDevice() =>
			!string.IsNullOrEmpty(await DfuSwitchboard.SearchForDfuMeter(TimeSpan.FromSeconds(30)).ConfigureAwait(false));

		public async Task<JsonResponse> WriteDfuFile(string fileName, UpdateFileType uft, IProgress<ProgressEventArgs> progress, bool skipEnterDfu = true)
		{
			// The update manager comes from the factory the application registers, as the view models get theirs.
			using var updater = await Locator.Current.GetService<IUpdateManagerFactory>().GetUpdateManagerAsync(MeterType).ConfigureAwait(false);
			EventHandler<ProgressEventArgs> report = (_, e) => progress?.Report(e);
			updater.UpdateProgress += report;
			try
			{
				return await UpdateMeterAsync(fileName, uft, updater, skipEnterDfu).ConfigureAwait(false);
			}
			finally
			{
				updater.UpdateProgress -= report;
			}
		}

		public bool IsMeterLocked => (MeterRunFlags & (uint)SpartanRunState.Locked) != 0;

		public MeterInformation Instrument => new MeterInformation { SerialNumber = SerialNumber, Name = ModelName, InfoPanelVersion = FirmwareVersion };

		/// <summary>Firmware at or above HttpUpdateUploadAvailableVersion takes update files over HTTP.</summary>
		public Task<bool> IsHttpUploadAvailable()
		{
			bool available = !string.IsNullOrEmpty(FirmwareVersion)
				&& CompareVersions(SpartanConstants.HttpUpdateUploadAvailableVersion, FirmwareVersion) <= 0;
			return Task.FromResult(available);
		}

		/// <summary>
		/// Uploads an update file through the SDK upload functions: start, numbered chunks (the meter
		/// answers with the next block it expects), end.
		/// </summary>
		public virtual async Task<JsonResponse> UploadUpdateFileAsync(UpdateUploadType uploadType, string fileName, CancellationToken cancellationToken)
		{
			JsonResponse result = new JsonResponse();
			string utype = uploadType.ToString();
			_uploadedFileValid = false;
			try
			{
				var fi = new FileInfo(fileName);
				using (var start = await StartUploadAsync(fi.Name, utype, fi.Length, 0, 0).ConfigureAwait(false))
				{
					if (start?.Success != true)
					{
						return new JsonResponse(start) { Success = false };
					}
				}

				int blockSize = GetDownloadBlockSize();
				byte[] buffer = new byte[blockSize];
				long sent = 0;
				int sequence = 0;
				int retries = 3;
				string resend = string.Empty;

				await using var source = File.OpenRead(fileName);
				while (sent < fi.Length && retries > 0 && !CancelUpdate)
				{
					cancellationToken.ThrowIfCancellationRequested();
					int read = await source.ReadAsync(buffer, 0, blockSize, cancellationToken).ConfigureAwait(false);
					if (read <= 0) break;

					sequence++;
					using var chunk = await UploadBinaryDataAsync(buffer, read, sequence, resend, cancellationToken).ConfigureAwait(false);
					var expected = (int?)chunk?.Json?["expected"];
					if (chunk?.Success == true && (expected is null || expected == sequence + 1))
					{
						sent += read;
						resend = string.Empty;
						retries = 3;
					}
					else
					{
						// Go back to the block the meter expects (or this one again) and resend it.
						int next = expected ?? sequence;
						sequence = next - 1;
						sent = (long)sequence * blockSize;
						source.Seek(sent, SeekOrigin.Begin);
						resend = "&resending";
						retries--;
					}

					OnUpdateProgress(this, new ProgressEventArgs(Resources.GIDS_uploadingFile, (int)(100 * sent / Math.Max(fi.Length, 1)), (int)sent, (int)fi.Length));
				}

				bool complete = sent >= fi.Length;
				using (var end = await EndUploadAsync(complete ? "complete" : "abort").ConfigureAwait(false))
				{
					result = new JsonResponse(end);
				}
				if (!complete)
				{
					result.Success = false;
					result.Error = LDError.IoErrorFailedWrite;
					result.ErrorMsg = result.ErrorMsg.AppendMessage($"{nameof(UploadUpdateFileAsync)}(): {fi.Name} sent {sent} of {fi.Length} bytes");
				}
			}
			catch (Exception e)
			{
				result.Success = false;
				result.Error = LDError.IoErrorFailedWrite;
				result.ErrorMsg = result.ErrorMsg.AppendMessage(e.ToFullExceptionString());
			}

			_uploadedFileValid = result.Success;
			return result;
		}

		/// <summary>True when the last update file upload reached the meter whole and the meter accepted its end.</summary>
		public bool AreFilesValid() => _uploadedFileValid;

		/// <summary>
		/// Puts the meter into mass storage mode and waits for its drive to be ready. Disposing the
		/// result takes the meter out of mass storage mode again.
		/// </summary>
		public virtual async Task<TriggerOnDispose<JsonResponse>> WaitForMassStorageModeAndDrive()
		{
			JsonResponse result = await EnterMassStorageMode().ConfigureAwait(false) ?? new JsonResponse();

			if (result.Success)
			{
				bool driveReady = false;
				for (int tries = 0; !driveReady && tries < MassStorageDriveTries; tries++)
				{
					string letter = _spartanConnectedDeviceHelper?.GetDriveLetterForDevice(SerialNumber, SpartanDriveVendor);
					if (string.IsNullOrEmpty(letter))
					{
						RetrieveSpartanDriveLetter();
					}
					else
					{
						DriveLetter = letter;
					}

					driveReady = !string.IsNullOrEmpty(DriveLetter) && new DriveInfo(DriveLetter).IsReady;
					if (!driveReady)
					{
						await Task.Delay(100).ConfigureAwait(false);
					}
				}

				if (!driveReady)
				{
					result.Success = false;
					result.Error = LDError.IoErrorDeviceNotFound;
					result.ErrorMsg = result.ErrorMsg.AppendMessage(Resources.GIDS_UnableToAssignDriveLetter);
				}
			}

			return new TriggerOnDispose<JsonResponse>(result, LeaveMassStorageMode);
		}

		private async Task LeaveMassStorageMode()
		{
			try
			{
				await SendSpartanRawCommand(SpartanConstants.MassStorageMode + "0").ConfigureAwait(false);
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}
		}

		/// <summary>Copies a file into the update folder of the meter's mass storage drive.</summary>
		public virtual Task<JsonResponse> CopyFileToMassStorageDrive(string fileName, string outputFilename)
		{
			JsonResponse result = new JsonResponse();
			try
			{
				if (string.IsNullOrEmpty(DriveLetter))
				{
					result.Success = false;
					result.Error = LDError.IoErrorDeviceNotFound;
					result.ErrorMsg = Resources.GIDS_UnableToAssignDriveLetter;
				}
				else
				{
					string target = Path.Combine(DriveLetter + "/update/", Path.GetFileName(outputFilename));
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Copy(fileName, target, true);
					result.Success = true;
				}
			}
			catch (Exception e)
			{
				result.Success = false;
				result.Error = LDError.IoErrorFailedWrite;
				result.ErrorMsg = e.ToFullExceptionString();
			}
			return Task.FromResult(result);
		}

		#endregion updates
	}
}
