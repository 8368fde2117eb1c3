using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using GalaSoft.MvvmLight.Messaging;
using CommunityToolkit.Mvvm.Messaging;
using System.Management;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Diagnostics;


namespace BrireTo.SDK.ObviRa.Models
{
	/// <summary>
	///Meter model for legacy Photon based Spartan meters
	/// </summary>
	public abstract partial class SpartanMeterModelBase : MeterModelBase, ISpartanMeterModel
	{
		/// <summary>
		/// Number of retries used by GetSettingsFromMeter, with 500 ms between retries.
		/// </summary>
		protected static readonly int TIMEOUT_FOR_SETTINGS_KICKOUT = (15);

		//-----------------------------------------------
		// Data
		//-----------------------------------------------

		/// <summary>Task used for initializing newly created instances of this class</summary>
		private Task _initialization;

		/// <summary>List of files and file properties of files that are on the meter</summary>
		private JArray _fileList = null;

		/// <summary>event used to synchronize starting and stopping of the live data loop</summary>
		private AutoResetEvent _resetEvent = new AutoResetEvent(true);

		/// <summary>field used for backing property that shows/hides meter settings panel</summary>
		private bool _suspended;

		/// <summary>field used for backing property of last calibration norm value</summary>
		private uint _lastCalibration = 0;

		/// <summary>field used for backing property that indicates if the live data loop should be running</summary>
		private bool _updatingLiveData = false;

		/// <summary>field used for backing property that indicates if the live data loop is currently running</summary>
		private bool _updatingLiveDataLoopRunning = false;

		/// <summary>member used to keep track of activate/deactivate as well as dispose in android/ios model classes</summary>
		private CompositeDisposable _disposables;
		private int _activatedCount;

		/// <summary>track how long the menter state has been set, it there for a default time before updating the meter</summary>
		private DateTime _timeMeterStateSet;

		/// <summary>number of times the live data loop has been started</summary>
		private int times_called;

		/// <summary>time of the last pass through the live data loop</summary>
		private DateTime _lastTimeThroughLoop;

		/// <summary>indicates if the model has been disposed</summary>
		private bool isDisposed;

		/// <summary>field used for backing property that sets delay in live data update</summary>
		private int _LiveDataSleepTime = 500;

		private string _StatusCommand = "G9";

		/// <summary>field holding the id of the meter found in dfu mode</summary>
		private string _dfuGuid = string.Empty;

		/// <summary>
		/// Built from the last D2 reply. DeleteAllFiles works from this cache, not from the meter.
		/// </summary>
		private List<SpartanFileListItem> FileListCache = new List<SpartanFileListItem>();

		#region Override of properties from base class

		/// <summary>gets a Task that will represent the asynchronous intialization of the instance that the Task is associated with</summary>
		public override Task Initialization => _initialization;

		/// <summary>Initializes a new instance of the class associated with this task (called from the constructor)</summary>
		/// <returns>The awaitable task</returns>
		private async Task InitializeAsync()
		{
			// wait for base class to finish initialization
				await base.Initialization;

			// on activation watch the connection state of the meter
			this.WhenActivated(disposables =>
			{
				this.WhenAnyValue(x => x.Connection.IsConnected).Subscribe(y =>
				{
					ConnectedChanged();
				}).DisposeWith(disposables);
			});


			// used to receive messages that will go to all listeners have to always
			Messenger.Default.Register<MessagePayload>
				(		// listener
						this,
						// Action
						ProcessMessage, false);
		}


		#endregion Override of properties from base class

		public SpartanMeterModelBase(ILDConnection conn) : base(conn)
		{
			_disposables = new CompositeDisposable();
			// The task is kept so callers can await Initialization. It first waits for the base
			// class to initialize.
			this._initialization = this.InitializeAsync();
		}


		Task OnActivated(CompositeDisposable d)
		{
			var t = ShowDebug;
			try
			{
				System.Reactive.Disposables.Disposable.Create(() =>
				{
				}).DisposeWith(d);
			}
			catch (Exception e)
			{
				var t2 = e.Message;
			}
			return Task.CompletedTask;
		}

		#region properties

		/// <summary>property of the list of files and file properties of files that are on the meter</summary>
		public JArray FileList
		{
			get => _fileList;

			set => this.RaiseAndSetIfChanged(ref _fileList, value);
		}

		/// <summary>
		/// property used to hide/show meter settings panel on settings view
		/// </summary>
		public bool Suspended
		{
			get => _suspended;

			set => this.RaiseAndSetIfChanged(ref _suspended, value);
		}

		/// <summary>
		/// property of norm value of last calibration
		/// </summary>
		public uint LastCalibration
		{
			get => _lastCalibration;

			set => this.RaiseAndSetIfChanged(ref _lastCalibration, value);
		}

		/// <summary>
		/// property indicating that live data should be updating
		/// </summary>
		public bool UpdatingLiveData
		{
			get => _updatingLiveData;

			set => this.RaiseAndSetIfChanged(ref _updatingLiveData, value);
		}

		/// <summary>
		/// property indicating that the live data loop is running
		/// </summary>
		bool UpdatingLiveDataLoopRunning
		{
			get => _updatingLiveDataLoopRunning;

			set => this.RaiseAndSetIfChanged(ref _updatingLiveDataLoopRunning, value);
		}

		public string BleFWVersion { get; set; }

		//  added for display panel
		/// <summary>
		/// property of isActive meter, used when meter is looking for update only active meter should receive
		/// </summary>
		public bool IsActiveMeter { get; set; } = false;

		public string DriveLetter { get; set; }

		#endregion properties


		/// <summary>
		/// Returns 1 when fileVersion is newer, -1 when it is older, and 0 when they are equal or
		/// currVersion is empty. Any parse or index error also gives 1.
		/// </summary>
		public int CompareVersions(string fileVersion, string currVersion)
		{
			int result = 0;
			try
			{
				// check/trim firmware version to verify compatibility with update file
				if (!string.IsNullOrEmpty(currVersion) && currVersion != fileVersion)
				{
					// Only the first revision letter is turned into a period. For example,
					// "0.201B01" becomes "0.201.01", which splits into 0, 201 and 01.
					char[] letters = new char[] { 'b', 'r', 'p', 't', 'd' };
					// find if version has revision letter
					int index = currVersion.ToLower().IndexOfAny(letters) + 1;

					// replace any letter with period so it can be split for compare
					if (index > 0)
					{
						StringBuilder modifiedVer = new StringBuilder(currVersion);
						modifiedVer[index - 1] = '.';
						currVersion = modifiedVer.ToString();
					}
					// split current meter firmware version
					string[] currVerParts = currVersion.Split('.');

					// find if version has revision letter
					index = fileVersion.ToLower().IndexOfAny(letters) + 1;

					// replace any letter with period so it can be split for compare
					if (index > 0)
					{
						StringBuilder modifiedVer = new StringBuilder(fileVersion);
						modifiedVer[index - 1] = '.';
						fileVersion = modifiedVer.ToString();
					}
					// split update file firmware version
					string[] fileVerParts = fileVersion.Split('.');

					result = CompareVersionParts(fileVerParts[0], currVerParts[0]);

					if (result == 0)
					{
						result = CompareVersionParts(fileVerParts[1], currVerParts[1]);
						// The third part is compared only when both versions have one. "1.2" and
						// "1.2.5" therefore compare as equal.
						if (result == 0 && fileVerParts?.Count() > 2 && currVerParts?.Count() > 2)
						{
							result = CompareVersionParts(fileVerParts[2], currVerParts[2]);
						}
					}
				}
			}
			catch (Exception e)
			{
				result = 1;
			}
			return result;
		}

		private int CompareVersionParts(string fileVer, string currVer)
		{
			int retVal = 0;
			try
			{
				// A part that is not numeric parses as 0.
				int.TryParse(fileVer, out int v1);
				int.TryParse(currVer, out int v2);

				if (v1 > v2)
				{
					retVal = 1;
				}
				else if (v1 < v2)
				{
					retVal = -1;
				}

			}
			catch (Exception e)
			{
				throw;
			}
			return retVal;
		}

		public override Task<IDisposable> StartPanelInfoUpdate(int interval)
		{
			return StartPanelInfoUpdate(interval, CancellationToken.None);
		}

		public override Task<IDisposable> StartPanelInfoUpdate(int interval, System.Threading.CancellationToken token)
		{
			// Concat runs the queued delays one after another. Disposing the returned handle, or
			// cancelling the token, stops the timer.
			var ret = Observable.Interval(TimeSpan.FromMilliseconds(interval), ThreadPoolScheduler.Instance)
				.Select(x => Observable.FromAsync(async () => {
						await Task.Delay(1000);
				})).Concat().Subscribe();
			token.Register(() => ret.Dispose());
			return Task.FromResult((IDisposable)ret);
		}

		/// <summary>Virtual method; Must be overridden; Gets place in json structure for specific meter type</summary>
		/// <param name="pair">JSON property that will be inserted in the JSON structure</param>
		/// <returns>Task representing the extraction of the propert</returns>
		public override Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
		{
			// Null values are skipped entirely and are not passed to the base class either.
			if (pair.Value.Type != JTokenType.Null)
			{
				// Keys are matched without regard to case.
				switch (pair.Key.ToLower())
				{
					case "batterypercent":
						BatteryPercent = (float)pair.Value;
						break;

					case "rssi":
						RSSI = (float)pair.Value;
						break;

					case "runstate":
						// While calibrating, the runstate reported in status is ignored for 5
						// seconds after ChangeMeterState. The "mode" key has no such hold.
						if (!(MeterRunState == RunState.Calibrating &&
							(DateTime.Now - _timeMeterStateSet).TotalSeconds <= 5) &&
							uint.TryParse(pair.Value.ToString(), out uint mRunStateValue))
						{
							SetRunStateFromStatus(mRunStateValue);
						}
						break;

					case "mode":
						if (uint.TryParse(pair.Value.ToString(), out uint mRunStateValue1))
						{
							SetRunStateFromStatus(mRunStateValue1);
						}
						break;

					case "file count":
						FileCount = (int)pair.Value;
						break;

					case "firmware revision":
						FirmwareVersion = pair.Value.ToString();
						break;

					case "ble fw ver":
						BleFWVersion = pair.Value.ToString();
						break;

					default:
						base.ExtractJsonProperty(pair);
						break;
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>Run measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> RunAsync()
		{
			return new JsonResponse(await SendSpartanRawCommand("M1"));
		}

		/// <summary>Pause measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> PauseAsync()
		{
			return new JsonResponse(await SendSpartanRawCommand("M3"));
		}

		/// <summary>Stop measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> StopAsync()
		{
			return new JsonResponse(await SendSpartanRawCommand("M2"));
		}

		/// <summary>Indicate start measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> StoreAsync()
		{
			// Sends nothing to the meter and returns a default response.
			JsonResponse result = new JsonResponse();
			await Task.Delay(0);
			return result;
		}

		/// <summary>Indicate start measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> ResetAsync()
		{
			JsonResponse result = new JsonResponse();
			await Task.Delay(0);
			return result;
		}

		/// <summary>Indicate start measurement on the meter</summary>
		/// <returns>Task representing the asynchronous processing; task result contains the command response</returns>
		public override async Task<JsonResponse> RebootAsync()
		{
			JsonResponse result = new JsonResponse();
			await Task.Delay(0);
			return result;
		}

		public virtual Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager updater)
		{
			return UpdateMeterAsync(fileName, uft, updater, false);
		}

		private async Task DownloadFile(string filename, Stream dest)
		{
			try
			{
				if (dest != null && _fileList != null)
				{
					if (_fileList.FirstOrDefault(f => filename == (string)f["name"]) is JObject file)
					{
						int blockSize = GetDownloadBlockSize();
						long size = (long)file["size"];

						if (size > dest.Length)
						{
							// This resumes a partial download by rounding the existing length down
							// to a whole block and fetching that block again. For example, with
							// 153600-byte blocks and 200000 bytes already written, writing
							// restarts at 153600.
							dest.Position = dest.Length / blockSize * blockSize;
							long offset = dest.Position;

							// The field is raised for the length of the transfer and put back to
							// 500 afterwards.
							_LiveDataSleepTime = 4000;
							int failCount = 0;
							try
							{
								while (offset < size && dest.CanWrite)
								{
									int read = (int)Math.Min(blockSize, size - offset);
									byte[] block = await GetDataBlock(filename, (int)offset, read);

									if (block != null && block.Length > 0)
									{
										dest.Write(block, 0, block.Length);
										dest.Flush();
										offset += block.Length;
										failCount = 0;
									}
									else 
									{
										// An empty or null block is retried at the same offset up
										// to 3 more times. On BLE each retry waits 4 s. Any good
										// block resets the count.
										if (failCount < 3)
										{
											Console.WriteLine($"{file["name"]} Need to retry last block, downloading from {offset} again...");
											if (Connection.ConnectionType == ConnectionType.BLE)
											{
												await Task.Delay(4000);
											}
											failCount++;
										}
										else
										{
											Console.WriteLine($"{file["name"]} Too many failures in download, aborting...");
											if (dest is NotifyingFileStream)
											{
												((NotifyingFileStream)dest).Failed();
											}
											break;
										}
									}
								}
							}
							catch
							{
								Console.WriteLine("Download was canceled");
							}
						}
						_LiveDataSleepTime = 500;
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				if (dest != null)
				{
					// The destination stream is always closed here, on success, failure and cancel
					// alike, so the caller must not reuse it.
					dest.Close();
				}
			}
		}

		protected virtual Task<byte[]> GetDataBlock(string filename, int offset, int blockSize) => CommAdapter.GetDataBlock(filename, offset, blockSize);

		/// <summary>amount of bytes to get for a single pull.</summary>
		/// <returns>amount of bytes</returns>
		protected virtual int GetDownloadBlockSize()
		{
			//if Connection type is IOS/Android and BLE - we need a smaller packet size as the translators are limited to 20kB bytes
			if (ConnectionType.BLE == this.Connection.ConnectionType)
				return 20480;
			else return 153600; //15 one kB blocks each loop of the for loop
		}

		public override async Task GetAllProperties()
		{
			JObject translatedJson = new JObject();
			JObject json = await GetSettingsFromMeter();

			try
			{
				if (json["settings"] != null)
				{
					foreach (KeyValuePair<string, JToken> pair in (JObject)json["settings"])
					{
						// An unknown group tag throws outside the inner try. The outer catch then
						// skips the rest, and MeasPropsJson and SystemPropsJson keep their old
						// values.
						string propName = SpartanConstants.JavascriptFromMeterTags[pair.Key];
						try
						{
							translatedJson[propName] = translatedJson[propName] ?? new JObject();
						}
						catch (Exception e)
						{
							Console.WriteLine(e.Message + e.StackTrace);
						}
						JObject coords = (JObject)(pair.Value);
						foreach (KeyValuePair<string, JToken> pair2 in coords)
						{
							try
							{
								// An unknown tag inside a group is logged and skipped alone.
								translatedJson[propName][SpartanConstants.JavascriptFromMeterTags[pair2.Key]] = pair2.Value;
							}
							catch (Exception e)
							{
								Console.WriteLine(e.Message + e.StackTrace);
							}
						}
					}

					// Only the "MeasProperties" and "SysProperties" groups are kept from the
					// translated settings.
					MeasPropsJson = (JObject)translatedJson["MeasProperties"];
					SystemPropsJson = (JObject)translatedJson["SysProperties"];
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		/// <summary> get properties for a certain Meter property group</summary>
		/// <returns>all properties of MeterPropertise</returns>
		public override Task<JObject> GetProperties(PropSetType propSet)
		{
			return Task.FromResult<JObject>(new JObject());
		}

		/// <summary>get meter runstate from the uint in the status message</summary>
		/// <param name="flags">the flags pulled from the meter status message</param>
		/// <returns>Runstate of the meter found from the flags</returns>
		public override Task<RunState> GetMeterRunState(uint flags)
		{
			RunState ret = RunState.Stopped;
			switch ((SpartanRunState)flags)
			{
				case SpartanRunState.Pause:
				case SpartanRunState.PauseLocked:
					ret = RunState.Paused;
					break;
				case SpartanRunState.Run:
				case SpartanRunState.RunLocked:
					ret = RunState.Running;
					break;
				case SpartanRunState.Stop:
				case SpartanRunState.StopLocked:
				default:
					ret = RunState.Stopped;
					break;
			}
			return Task.FromResult(ret);
		}

		/// <summary>set the clock of the meter</summary>
		/// <param name="sinceEpoch">time in seconds since the unix epoch</param>
		/// <returns>result of the command</returns>
		public async Task<JObject> SetClock(int sinceEpoch)
		{
			JObject ret = null;
			var resp = await SendSpartanRawCommand("S13=" + sinceEpoch);
			if (resp.Success)
			{
				ret = new JObject { { "Result", "Success" } };
			}
			else
			{
				ret = new JObject { { "Result", "Failed" }, { "Error", (int)resp.Error }, { "ErrorMsg", resp.ErrorMsg } };
			}
			return ret;
		}

		/// <summary>toggle the state of the Meter machine, not the SIint sorresponds, but what it does.\ r</summary>
		/// <param name="option">toggle option 1:start 2.pause 3.stop</param>
		/// <returns>Set the meter to specific RunState - Calibrating/Stop/Start</returns>
		public override async Task ToggleMeterRunState(int option)
		{
			string cmd = "M";

			// Command digits are 1 for run, 2 for stop and 3 for pause. The option picks one of
			// the two states that can follow the current one.
			switch (MeterRunState)
			{
				case RunState.Stopped:
				case RunState.eRunStart:
				case RunState.eRunStop:
					if (option == 1) cmd += "1";
					else cmd += "2";
					break;
				case RunState.Running:
					if (option == 1) cmd += "2";
					else cmd += "3";
					break;
				case RunState.Paused:
					if (option == 1) cmd += "2";
					else cmd += "1";
					break;
			}

			var resp = await SendSpartanRawCommand(cmd);
			if (resp.Success)
			{
				await UpdateMeterMode();
			}
		}

		private async Task GetUpdatedFileList()
		{
			var jsonResp = await SendSpartanCommand("D2");

			if (jsonResp.Success)
			{
				// The cache is rebuilt on every successful reply. A name found again below can
				// only be a duplicate within this same reply, and the later entry's index, time
				// and size win.
				FileListCache.Clear();
				JObject ret = jsonResp.Json as JObject;

				try
				{
					if (ret["DataFiles"] is JArray flist)
					{
						// This assigns the backing field directly, so no FileList change
						// notification is raised.
						_fileList = flist;
						foreach (var f in _fileList)
						{
							string fileName = f["name"].ToString();
							int index = f.Value<int?>("index") ?? -1;
							uint start = f.Value<uint?>("startTime") ?? 0;
							uint size = f.Value<uint?>("size") ?? 0;

							if (fileName != null)
							{
								SpartanFileListItem tempFile = null;
								SpartanFileListItem existingFile = FileListCache.Find(x => x.Name == fileName);

								if (existingFile != null)
								{
									tempFile = existingFile;
									tempFile.Index = index;
									tempFile.StartTime = start;
									tempFile.Size = size;
									tempFile.Type = "ld7";
								}
								else
								{
									tempFile = new SpartanFileListItem(fileName, index, size, start) { IsFile = true };
									tempFile.DateModified = TaldeFen.GetUnixTimeAsString(start);
									tempFile.Type = "ld7";
									FileListCache.Add(tempFile);
								}
							}
						}

						// FileCount is filled from the list only while it is still negative.
						if (FileCount < 0)
						{
							FileCount = FileListCache.Count;
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
			else
			{
				Console.WriteLine("Failed to get file list");
			}
		}

		/// <summary>Get list of data files on the meter</summary>
		/// <returns>JArray of data files anad properties</returns>
		public override async Task<JArray> GetDataFileList()
		{
			if (IsFileListUpdateNeeded || FileListCache.Count != FileCount)
			{
				int timeout = 3;
				// Up to 3 fetches, stopping as soon as the cache count matches FileCount.
				while (timeout-- > 0 && (FileListCache.Count != FileCount))
				{
					await GetUpdatedFileList();
				}

				IsFileListUpdateNeeded = false;
			}

			return FileList;
		}

		public async Task<JObject> AddNote(string noteText)
		{
			JObject json = new JObject();

			// Line breaks are escaped as literal "\n" and "\r" so the note stays on one command
			// line. parseNotesArray reverses this.
			noteText = noteText.Replace("\n", "\\n").Replace("\r", "\\r");

			var resp = await SendSpartanRawCommand("S124=" + noteText, true);

			if (resp.Success)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public async Task<JObject> GetCalibrationHistory(int startRecord = -1, int endRecord = -1)
		{
			JObject json = new JObject();

			string cmd = "R92";
			if (startRecord >= 0 && endRecord >= 0)
			{
				// A range is sent only when both bounds are non-negative, for example "R92,0:9".
				// Otherwise the plain request is used.
				cmd = "R92" + String.Format(",{0}:{1}", startRecord, endRecord);
			}

			JsonResponse resp = await SendSpartanCommand(cmd);

			if (resp.Success)
			{
				json = resp.Json as JObject;
			}

			return json;
		}

		public async Task<JObject> AcceptCalibration()
		{
			JObject json = new JObject();
			var resp = await SendSpartanRawCommand("S121=0");

			if (resp.Success)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public async Task<JObject> UpdateCalHistory(bool getAll = false)
		{
			JObject result = new JObject();

			JObject calHistList = new JObject();

			if (getAll)
			{
				int lastCalHistNum = -1;
				int storedCalRecords = -1;
				
				int startRecord = -1;

				int calHistCounter = 0;

				// get status stuff + update total cal records + last cal history record
				string cmd = "R93:94!NVj";

				JsonResponse resp = await SendSpartanCommand(cmd);

				if (resp.Success)
				{
					lastCalHistNum = (int)resp.Json["Cal History Number"];
					storedCalRecords = (int)resp.Json["Stored Cal Records"];
					startRecord = lastCalHistNum - storedCalRecords;
				}

				// Records are fetched in chunks of 10. For example, last number 20 with 20 stored
				// gives 0:9 and then 10:19. If the status read fails, both bounds stay -1 and
				// nothing is fetched.
				for (int i = startRecord; i < lastCalHistNum; i+=10)
				{
					int eRecord = i + 9;
					if (eRecord > lastCalHistNum) 
					{
						eRecord = lastCalHistNum;
					}

					JObject calHist = await GetCalibrationHistory(i, eRecord);

					foreach (var pair in calHist)
					{
						// Keys are renumbered calHist0, calHist1 and so on across all chunks so
						// that later chunks do not overwrite earlier ones.
						calHistList[string.Format("calHist{0}", calHistCounter++)] = pair.Value;
					}
				}
			}
			else
			{
				calHistList = await GetCalibrationHistory(-1, -1);

				// Only this path updates LastCalibration, and only from the "CalHist0" entry.
				JToken calHist0 = calHistList["CalHist0"];

				if (calHist0 is JObject)
				{
					LastCalibration = (uint)calHist0["Date"];
				}				
			}

			List<Calibration> calHistToToss = new List<Calibration>();

			try
			{
				foreach (KeyValuePair<string, JToken> pair in calHistList)
				{
					JObject calHist = (JObject)pair.Value;

					CalData2_t calData2;	// Cal data that needs to be converted to CalData2_t
					calData2 = new CalData2_t();

					// convert date
					calData2.calibrationDate = (uint)calHist["Date"];

					// convert sens to cal scale using: Sens = -20 * log10(Cal Scale)
					calData2.calibrationScale = (float)Math.Pow(10,(double)calHist["Sens"] / -20.0);

					// Conversion example: Sens 40 gives a scale of 10^(40 / -20), which is 0.01.
					calData2.preampType = 0;		// not in cal histories - set to old preamp

					// spectrum
					float[] spectrum = new float[9];
					bool nonZeroSpectrum = false;
					int specCounter = 0;
					foreach (var specPair in (JObject)calHist["Spectrum"])
					{
						float specVal = (float)specPair.Value;
						if (specVal > 0) {
							nonZeroSpectrum = true;
						}
						// More than 9 spectrum entries throws. Any bad record drops the whole
						// batch, because the exception comes before the Send below, and the result
						// becomes "Error".
						spectrum[specCounter++] = specVal;
					}
					// The spectrum is attached only if at least one bin is above zero.
					if (nonZeroSpectrum) {
						calData2.bins = 9;
						calData2.spectralData = spectrum;
					}

					float calLevel = 0.0f;

					if (calHist["CalLevel"] != null)
					{
						calLevel = (float)calHist["CalLevel"];
					}
					calHistToToss.Add(new Calibration(CalibrationType.CAL_TYPE_ZSCALE2, "Spartan", this.ModelName, this.SerialNumber, calData2, calLevel));
				}

				if (calHistToToss.Count > 0)
				{
					WeakReferenceMessenger.Default.Send(new MessagePayload("Add Calibration", calHistToToss));
				}
				result["Result"] = "Success";
			}
			catch(Exception e)
			{
				e.ToFullExceptionString();
				result["Result"] = "Error";
			}

			return result;
		}

		public async Task<JObject> GetLastCalibration()
		{
			await Task.Delay(1);
            return new JObject();
		}

		public async Task<JObject> CalibrateMeter()
		{
			JObject json = new JObject();
			var resp = await SendSpartanRawCommand("M4");

			if (resp.Success)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public async Task<JObject> LockMeter()
		{
			JObject json = new JObject();
			var resp = await SendSpartanRawCommand("M6*131");

			if (resp.Success)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public async Task<JObject> UnlockMeter()
		{
			JObject json = new JObject();
			var resp = await SendSpartanRawCommand("M7*132");

			if (resp.Success)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public async Task<JObject> GetAboutInfo()
		{
			JObject json = new JObject();
			var resp = await SendSpartanCommand("G8");

			if (resp.Success)
			{
				json = resp.Json as JObject;
				StatusJson = json;
			}
			else
			{
				json["Serial Number"] = "Error";
			}

			return json;
		}

		public virtual async Task<JObject> RebootMeter(string header)
		{
			JObject json = new JObject();
			// The measurement is stopped before rebooting.
			if (MeterRunState != RunState.Stopped)
			{
				await SetRunState(RunState.Stopped);
			}
			RawResponse resp = await SendSpartanRawCommand("M8*133");
			if (resp?.Success == true)
			{
				json["Result"] = resp.ToString();
			}

			return json;
		}

		public virtual async Task<JObject> FormatRestore(string header)
		{
			JObject json = new JObject();
			// The measurement is stopped before the reset.
			if (MeterRunState != RunState.Stopped)
			{
				await SetRunState(RunState.Stopped);
			}
			JsonResponse resp = await SendSpartanCommand("S120=RESET");
			if (resp.Success)
			{
				json = resp.Json as JObject;
			}

			return json;
		}

		public async Task<JsonResponse> EnterMassStorageMode()
		{
			JsonResponse result = new JsonResponse();
			RawResponse resp = await SendSpartanRawCommand("S119=1");

			if (resp.Success == true)
			{
				result.Success   = resp.Success;
				result.Data      = resp.Data;
				result.Error     = resp.Error;
				result.ErrorMsg  = resp.ErrorMsg;

				try
				{
					result.Json = new JObject();
				}
				catch (Exception e)
				{
					e.ToFullExceptionString();
				}
			}

			return result;
		}

		public void RetrieveSpartanDriveLetter()
		{
			try
			{
				var searcher = new ManagementObjectSearcher("select * from Win32_DiskDrive where InterfaceType='USB'");
				foreach (ManagementObject queryObj in searcher?.Get())
				{
					ManagementObject drive =
						new ManagementObject(
							string.Format("Win32_PhysicalMedia.Tag='{0}'",
								queryObj["DeviceID"]));

					string driveInfo = ($"Drive Serial = {drive?["SerialNumber"]}");

					string[] driveSerialParts = queryObj["PNPDeviceID"].ToString().Split('&');

					// Only a USB disk whose PNP id has exactly 8 '&' parts, "VEN_STM" as the
					// second part and this meter's serial as the seventh counts as this meter's
					// drive.
					if (driveSerialParts.Length == 8
						&& driveSerialParts[1] == "VEN_STM"
						&& this.SerialNumber == driveSerialParts[6])
					{
						ManagementObjectSearcher partitionSearcher
							= new ManagementObjectSearcher(String.Format(
								"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{0}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition", queryObj["DeviceID"]));

						ManagementObjectSearcher logicalDiskSearcher = null;

						foreach (ManagementObject partObj in partitionSearcher?.Get())
						{
							logicalDiskSearcher
								= new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partObj["DeviceID"] +
																"'} WHERE AssocClass = Win32_LogicalDiskToPartition");

							foreach (ManagementObject disk in logicalDiskSearcher?.Get())
							{
								// If several logical disks match, the last one wins. When nothing
								// matches, DriveLetter keeps its earlier value.
								DriveLetter = disk?["Name"].ToString();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}
		}

		public async Task<JsonResponse> UpdateBleOrOptions(string fileName, bool options = false)
		{
			JsonResponse result = new JsonResponse();
			try
			{
				// This proceeds only when the meter firmware is at or above 0.201B01. An empty
				// FirmwareVersion also compares as 0 and so proceeds.
				if (this.CompareVersions("0.201B01", FirmwareVersion) <= 0)
				{
					bool driveReady = false;
					int timeout = 50;

					result = await EnterMassStorageMode();
					if (result?.Success == true)
					{
						// Polls up to 50 times, 100 ms apart, which is about 5 seconds plus the
						// WMI query time, for the drive to mount and report ready.
						while (!driveReady && timeout-- > 0)
						{
							RetrieveSpartanDriveLetter();
							if (DriveLetter != null)
							{
								DriveInfo spartanDrive = new DriveInfo(DriveLetter);
								if (spartanDrive.IsReady == true)
								{
									driveReady = true;
								}
								else
								{
									await Task.Delay(100);
								}
							}
							else
							{
								await Task.Delay(100);
							}
						}
					}

					if (driveReady)
					{
						string driveLetterBle = DriveLetter + "/update/";
						// Option files are renamed "Spartan-<serial>.op730". Other files keep
						// their own name, under "/update/".
						driveLetterBle += !options ? Path.GetFileName(fileName) : ("Spartan-" + this.SerialNumber + ".op730");
						Directory.CreateDirectory(Path.GetDirectoryName(driveLetterBle));
						// File.Copy does not overwrite. An existing target throws, and the error
						// is returned in the result.
						File.Copy(fileName, driveLetterBle);
					}
				}
				else
				{
					result.Success = false;
				}
			}
			catch (Exception e)
			{
				string msg = e.ToFullExceptionString();
				result.Success = false;
				result.Error = LDError.HttpLdInvalidJson;
				result.ErrorMsg = msg;
			}

			return result;
		}

		public virtual async Task<JArray> GetNotes()
		{
			JArray notes = new JArray();
			var resp = await this.Connection.GetRawAsync("S124?");

			if (resp?.Success == true)
			{
				string notesStrToParse = System.Text.Encoding.UTF8.GetString(resp.Data);
				parseNotesArray(notes, notesStrToParse);
			}

			return notes;
		}

		protected void parseNotesArray(JArray notes, String notesStrToParse)
		{
			if (notesStrToParse != null)
			{
				var noteStrs = notesStrToParse.Split('\r');
				foreach (var noteStr in noteStrs)
				{
					var noteObj = new JObject();
					int start = noteStr.IndexOf('[');
					int end = noteStr.IndexOf(']');

					if (start >= 0 && end >= 0)
					{
						// Expects lines like "[ 10:15 ] note". The time starts two characters
						// after '[' and the note starts two characters after ']', which gives
						// "10:15" and "note".
						noteObj["time"] = noteStr.Substring(start + 2, end - start - 2).Trim();
						noteObj["note"] = noteStr.Substring(end + 2).Trim().Replace("\\r", "\r").Replace("\\n", "\n");
						// All line break forms become "<br>" for display.
						noteObj["note"] = noteObj["note"].ToString().Replace("\r\n", "<br>").Replace("\r", "<br>").Replace("\n", "<br>");
						notes.Add(noteObj);
					}
				}
			}
		}

		public override Task<JObject> StartFileDownload(string filename, string type, int storage, Stream dest)
		{
			JObject json = new JObject();

			// Whatever extension is passed, the meter name uses ".LD7". For example, "abc.csv"
			// becomes "abc.LD7".
			string fileWithExt = Path.GetFileNameWithoutExtension(filename) + ".LD7";

			if (_fileList.FirstOrDefault(f => fileWithExt == (string)f["name"]) is JObject file)
			{
				// The download runs in the background. "Success" here only means the file was
				// listed and the transfer started, not that it finished.
				DownloadFile(fileWithExt, dest);
				json["Result"] = "Success";
			}
			else
			{
				json["Result"] = "Failed! File index out of range!";
			}
			return Task.FromResult(json);
		}

		/// <summary>task that loops continuously to update meter props until flag updatingLiveData is flase</summary>
		/// <returns>void</returns>
		public virtual Task<JObject> StartLiveDataUpdates()
		{
			JObject json = new JObject();
			json.Add("Result", "Success");

			// A loop that is already running reads this field on every pass, so switching between
			// "G9" and "G" takes effect without a restart.
			_StatusCommand = "G9";

			//  _lastTimeThroughLoop is used to see if 5 seconds has elapsed 
			//  since the last time through loop - that happens when the meter 
			//  panel is opened/unopened causing onpause/onresume calls
			if ((!UpdatingLiveData)
				|| ((DateTime.Now - _lastTimeThroughLoop).TotalSeconds > 5))
			{
				Task.Run(() => LiveDataLoop());
			}

			return Task.FromResult(json);
		}

		/// <summary>start min statis status updates</summary>
		/// <returns>Task reesults in simple message of "Success"</returns>
		public Task<JObject> StartMinStatusUpdates()
		{
			JObject json = new JObject();
			json.Add("Result", "Success");

			_StatusCommand = "G";

			//  _lastTimeThroughLoop is used to see if 5 seconds has elapsed 
			//  since the last time through loop - that happens when the meter 
			//  panel is opened/unopened causing onpause/onresume calls
			if ((!UpdatingLiveData)
				|| ((DateTime.Now - _lastTimeThroughLoop).TotalSeconds > 5))
			{
				Task.Run(() => LiveDataLoop());
			}

			return Task.FromResult(json);
		}

		/// <summary>stop the status updates of the live data loop</summary>
		/// <returns>Task reesults in simple message of "Success"</returns>
		public Task<JObject> StopStatusUpdates()
		{
			JObject json = new JObject();
			json.Add("Result", "Success");

			// The live data loop checks this flag on each pass and exits after its current
			// request.
			UpdatingLiveData = false;

			return Task.FromResult(json);
		}

		/// <summary>Starts an Rx IObservable live data update.</summary>
		/// <param name="interval">The update interval in milliseconds</param>
		/// <returns>The Rx IObservable of the live data</returns>
		public virtual IObservable<JsonResponse> StartPanelUpdateRx(int interval)
		{
			return StartPanelUpdateRx(interval, ThreadPoolScheduler.Instance);
		}

		/// <summary>Starts an Rx IObservable live data update.</summary>
		/// <param name="interval">The update interval in milliseconds</param>
		/// <returns>The Rx IObservable of the live data</returns>
		public virtual IObservable<JsonResponse> StartPanelUpdateRx(int interval, IScheduler scheduler)
		{
			return Observable.Empty<JsonResponse>();
		}

		public override async Task<JObject> DeleteFile(string filename, string type, int storage)
		{
			var resp = await SendSpartanRawCommand("D8," + Path.GetFileNameWithoutExtension(filename) + ".LD7");

			if (resp?.Success != true)
			{
				return new JObject { { "Result", "Failed" } };
			}

			return new JObject { { "Result", "Success" } };
		}

		public override async Task<JsonResponse> DeleteAllFiles()
		{
			bool success = true;
			JObject json = null;
			// The loop iterates a copy of the cache. Each file gets up to 3 attempts. The result
			// is "Success" only if every file was deleted, and an empty cache also gives
			// "Success".
			foreach (SpartanFileListItem fi in FileListCache.ToList())
			{
				int retry = 3;
				bool deleted = false;
				do
				{
					if(((string)(await DeleteFile(fi.Name, "", 0))["Result"]) == "Success")
					{
						deleted = true;
					}
				} while (--retry > 0 && !deleted);

				success &= deleted;
			}

			if (success)
			{
				json = new JObject { { "Result", "Success" } };
			}
			else
			{
				json = new JObject { { "Result", "Failed" } };
			}

			return new JsonResponse { Success = success, Json = json };
		}

		public Task<JObject> DumpLocalFile(string fileName)
		{
			JObject res = new JObject { { "Result", "Failed" } };
			// Files are looked up under the program data folder "730-<serial>/".
			string libPath = GetPathProgData.Data("730-" + SerialNumber + "/" + fileName);

			try
			{
				if (File.Exists(libPath))
				{
					FileInfo fi = new FileInfo(libPath);
					long size = fi.Length;
					// At most 102400 bytes (100 KiB) are read and decoded as ASCII.
					size = (size > 102400) ? 102400 : size; // 100K max
					byte[] data = new byte[size];

					using (FileStream stream = File.OpenRead(libPath))
					{
						stream.Read(data, 0, (int)size);
						string downloaded = System.Text.Encoding.ASCII.GetString(data);

						res["Result"] = "Success";
						res["data"] = downloaded;
					}
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}

			return Task.FromResult(res);
		}

		/// <summary>sets meter into dfu mode and retrieves the guid of the BLE module</summary>
		/// <returns>Task of type jsonresponse with the guid</returns>
		protected async Task<JsonResponse> EnterDfuMode()
		{
			JsonResponse result = new JsonResponse();
			try
			{
				int length = 8;
				byte[] serNumToHash = new byte[length];

				for (int i = 0; i < length; i++)
				{
					serNumToHash[i] = 0x00;
				}

				// The serial is zero-padded to 8 bytes. A serial longer than 8 bytes makes CopyTo
				// throw, and that is returned as an error.
				System.Text.Encoding.ASCII.GetBytes(this.SerialNumber).CopyTo(serNumToHash, 0);

				ushort numOut = BrireTo.SDK.TelvoTec.Utilities.Crc.Crc16((ushort)54234, serNumToHash, 0, serNumToHash.Length);

				string cmd = $"S133={numOut}\r";

				// Entering DFU mode is possible only over USB. After the command, this waits up to
				// 30 s for the DFU device to appear.
				if (Connection.ConnectionType == ConnectionType.USB)
				{
					await this.SendSpartanCommand(cmd);

					string guid = await SDK.LDConnectionStd.Utilities.DfuSwitchboard.SearchForDfuMeter(TimeSpan.FromSeconds(30));

					if (!string.IsNullOrEmpty(guid))
					{
						result.Success = true;
						result.Json = new JObject { { "id", guid } };
					}
				}
				else
				{
					result.Success = false;
					result.Error = LDError.HttpLdInvalidJson;
					result.ErrorMsg = Resources.GIDS_UnableToEnterDFUFromBLE;
				}
			}
			catch (Exception Ex)
			{
				string msg = Ex.ToFullExceptionString();
				result.Success = false;
				result.Error = LDError.HttpLdInvalidJson;
				result.ErrorMsg = msg;
			}

			return result;
		}

		private void ProcessMessage(MessagePayload notificationMessage)
		{
			switch (notificationMessage.Notification)
			{
				case "DfuDevice":
					// Keeps the id from the last "DfuDevice" message received from Messenger.
					_dfuGuid = notificationMessage.Message;
					break;

			}
		}

		public virtual async Task<JsonResponse> SendSpartanCommand(string command, bool doPost = false)
		{
			if (CommAdapter != null) return await CommAdapter.SendSpartanCommand(command, doPost);
			return await this.Connection.GetJsonAsync(command);
		}

		public virtual async Task<RawResponse> SendSpartanRawCommand(string command, bool doPost = false)
		{
			if (CommAdapter != null) return await CommAdapter.SendSpartanRawCommand(command, doPost);
			return await this.Connection.GetRawAsync(command);
		}

		/// <summary>task that loops continuously to update meter props until flag updatingLiveData is flase</summary>
		private async Task LiveDataLoop()
		{
			// The AutoResetEvent starts signalled and acts as a lock around checking and setting
			// the running flag. Every path below must call Set again, or every later start request
			// blocks forever here.
			_resetEvent.WaitOne();
			// A new loop starts only if none is running, or if the last pass was more than 5
			// seconds ago and so the running loop is treated as stalled.
			if ((UpdatingLiveDataLoopRunning == false)
				|| ((DateTime.Now - _lastTimeThroughLoop).TotalSeconds > 5))
			{
				// If the meter is neither connected nor on BLE, the flags stay unchanged and the
				// while condition below ends the loop at once.
				if (Connection.IsConnected || Connection.ConnectionType == ConnectionType.BLE)
				{
					UpdatingLiveDataLoopRunning = true;
					UpdatingLiveData = true;
				}

				times_called++;

				_resetEvent.Set();

				try
				{
					while (UpdatingLiveData && (Connection.IsConnected || Connection.ConnectionType == ConnectionType.BLE))
					{
						DateTime now = DateTime.Now;
						_lastTimeThroughLoop = now;

						var resp = await SendSpartanRawCommand(_StatusCommand);
						if (resp?.Success == true)
						{
							try
							{
								// The status text is not always valid JSON. Tabs become spaces,
								// and the "---" and "nan" placeholders become -99.9 so that
								// JObject.Parse accepts the numbers.
								StatusJson = JObject.Parse(resp.ToString().Replace('\t', ' ').Replace("---", "-99.9").Replace("nan", "-99.9"));
							}
							catch (JsonReaderException)
							{
								// On a parse failure the raw reply goes under "Result" in the
								// previous StatusJson, and the other status values are kept.
								StatusJson["Result"] = resp.ToString();
							}
						}
						else
						{
							StatusJson["Result"] = "Failed";
						}
						// This keeps roughly 250 ms between polls, with at least 10 ms of delay.
						// For example, a request taking 180 ms waits 70 ms, and one taking 300 ms
						// waits 10 ms.
						await Task.Delay(Math.Min(Math.Max(250 - (int)(DateTime.Now - now).TotalMilliseconds, 10), 250));
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message + e.StackTrace);
				}


				// The flag is cleared under the same event so a starter cannot read it halfway
				// through the change.
				_resetEvent.WaitOne();
				UpdatingLiveDataLoopRunning = false;
				_resetEvent.Set();
			}
			else
			{
				// A stop may have cleared the flag while the running loop waits for its next
				// pass: setting it again keeps that loop polling.
				UpdatingLiveData = true;
				_resetEvent.Set();
			}
		}

		public async Task<JObject> GetSettingsFromMeter()
		{
			JObject json = new JObject();
			try
			{
				bool success = false;

				// variable to re-try getting the settings on kickout problem
				// by time has reached 0 will sleep for 500ms between each.
				int timeout = TIMEOUT_FOR_SETTINGS_KICKOUT;

				// Up to 16 attempts, the first try plus 15 retries, with 500 ms between failures.
				// If all fail, an empty JObject is returned.
				do
				{
					JsonResponse jsonResp = await this.Connection.GetJsonAsync("S1:111?!NVjb");

					if (jsonResp?.Success == true)
					{
						json = jsonResp.Json as JObject;
						success = true;
					}
					else
					{
						// could have kicked user out of menu because of other communications to meter from update or 
						string msg = $"Error getting settings, sleep and retry (timeout {timeout})";
						await Task.Delay(500);
					}
				} while ((timeout-- > 0) && !success);
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
			}
			return json;
		}

		void UpdateFileList()
		{
			this.FileList = JArray.FromObject(FileListCache);
		}

		public virtual async Task<JObject> SetSettingsToMeter(JObject newSettings)
		{
			JObject result = new JObject { { "Success", true }, { "Problems", new JObject() } };

			try
			{
				foreach (KeyValuePair<string, JToken> pair in newSettings)
				{
					Console.WriteLine("Writing settings for " + pair.Key + " ");
					foreach (KeyValuePair<string, JToken> token in (JObject)pair.Value)
					{
						// An unknown key throws here. The outer catch then stops every remaining
						// write, and the settings already sent stay on the meter.
						var cmdToWrite = SpartanConstants.MeterCommandFromJavascriptTags[token.Key];
						var val = token.Value.ToString();

						if (token.Key.Contains("TIMER"))
						{
							if (token.Key.Contains("START") || token.Key.Contains("STOP"))
							{
								// A 5-character START or STOP time such as "08:30" gets seconds
								// added, giving "08:30:00".
								if (val.Length == 5)
								{
									val = val + ":00";
								}
							}
						}

						cmdToWrite = cmdToWrite + "=" + val;

						var resp = await this.Connection.GetRawAsync(cmdToWrite);

						// A write counts as successful only when the reply is exactly "SUCCESS".
						// Failed keys are listed under Problems with the value that was sent.
						if (resp.Success == false || ("SUCCESS" != System.Text.Encoding.ASCII.GetString(resp.Data)))
						{
							result["Success"] = false;
							result["Problems"][token.Key] = val;
						}
					}
				}
			}
			catch (Exception e)
			{
				e.ToFullExceptionString();
				result["Success"] = false;
			}

			return result;
		}

		/// <summary>sets meter runstate with help of flags</summary>
		/// <param name="runFlags">run flags</param>
		private void SetRunStateFromStatus(uint runFlags)
		{
			MeterRunFlags = runFlags;

			switch ((SpartanRunState)runFlags)
			{
				case SpartanRunState.Pause:
				case SpartanRunState.PauseLocked:
					MeterRunState = RunState.Paused;
					// The two Change values are the states offered as next steps from the current
					// state.
					MeterRunStateChange1 = RunState.Running;
					MeterRunStateChange2 = RunState.Stopped;
					break;
				case SpartanRunState.Run:
				case SpartanRunState.RunLocked:
					MeterRunState = RunState.Running;
					MeterRunStateChange1 = RunState.Stopped;
					MeterRunStateChange2 = RunState.Paused;
					break;
				case SpartanRunState.Stop:
				case SpartanRunState.StopLocked:
				default:
					MeterRunState = RunState.Stopped;
					MeterRunStateChange1 = RunState.Running;
					MeterRunStateChange2 = RunState.None;
					break;
			}
		}

		/// <summary>toggle the state of the Meter machine, not the values corresponds, but what it does.\ r</summary>
		public virtual async Task<JObject> SetRunState(RunState state)
		{
			JObject json = new JObject();
			string cmd, ret;

			switch (state)
			{
				case RunState.Stopped:
					cmd = "M2";
					break;
				case RunState.Running:
					cmd = "M1";
					break;
				case RunState.Paused:
					cmd = "M3";
					break;
				default:
					cmd = "M2";
					break;
			}

			// The command's reply is not checked. The state is read back from the meter with R12
			// instead.
			await SendSpartanRawCommand(cmd);
			await UpdateMeterMode();

			//  Send back updated state
			switch (MeterRunState)
			{
				case RunState.Running:
					ret = "Running";
					break;
				case RunState.Paused:
					ret = "Paused";
					break;
				case RunState.Calibrating:
					ret = "Calibrating";
					break;
				default:
					ret = "Stopped";
					break;

			}
			json["State"] = ret;

			return json;
		}

		public override async Task<JObject> ChangeMeterState(int option, RunState curState)
		{
			RunState makeThisState = RunState.Stopped;

			//  record the current time so we don't overwrite this state with
			//  the status message for 5 seconds
			_timeMeterStateSet = DateTime.Now;

			// Option 1 starts a run from any stopped or paused state. From a run, option 1 stops
			// and any other option pauses. All other cases end at eStop.
			switch (curState)
			{
				case RunState.Stopped:
				case RunState.eRunStart:
				case RunState.eRunStop:
				case RunState.Paused:
					if (option == 1)
					{
						makeThisState = RunState.Running;
					}
					break;
				case RunState.Running:
					if (option != 1)
					{
						makeThisState = RunState.Paused;
					}
					break;

			}
			return await SetRunState(makeThisState);
		}

		public virtual async Task UpdateMeterMode()
		{
			var resp = await SendSpartanRawCommand("R12");
			if (resp?.Success == true)
			{
				string mode = System.Text.Encoding.ASCII.GetString(resp.Data);
				if (StatusJson == null) StatusJson = new JObject();

				switch (mode)
				{
					// Pending states are treated as already reached. Calibrate writes 1 into
					// StatusJson, the same as stop, but sets MeterRunState to eCalibrating.
					case "Stop":
					case "Stop Pending":
						StatusJson["mode"] = 1;
						StatusJson["runstate"] = 1;
						MeterRunState = RunState.Stopped;
						MeterRunStateChange1 = RunState.Running;
						MeterRunStateChange2 = RunState.None;
						break;
					case "Run":
					case "Run Pending":
						StatusJson["mode"] = 3;
						StatusJson["runstate"] = 3;
						MeterRunState = RunState.Running;
						MeterRunStateChange1 = RunState.Stopped;
						MeterRunStateChange2 = RunState.Paused;
						break;
					case "Pause":
					case "Pause Pending":
						StatusJson["mode"] = 2;
						StatusJson["runstate"] = 2;
						MeterRunState = RunState.Paused;
						MeterRunStateChange1 = RunState.Running;
						MeterRunStateChange2 = RunState.Stopped;
						break;
					case "Calibrate":
					case "Calibrate Pending":
						StatusJson["mode"] = 1;
						StatusJson["runstate"] = 1;
						MeterRunState = RunState.Calibrating;
						MeterRunStateChange1 = RunState.Stopped;
						MeterRunStateChange2 = RunState.None;
						break;
				}

				// Writing into StatusJson by index does not go through the property setter, so the
				// change is raised here by hand.
				this.RaisePropertyChanged("StatusJson");
			}
		}

		void ConnectedChanged()
		{
			// Only the active meter restarts live updates, after a 500 ms pause, when the
			// connection state changes.
			if (IsActiveMeter)
			{
				Task.Run(async () =>
				{
					await Task.Delay(500);
					await StartLiveDataUpdates();
				});
			}
		}

		#region IDisposable Support

		protected override void Dispose(bool disposing)
		{
			if (!this.isDisposed)
			{
				if (disposing)
				{
					// Disposed only once. The base class is still called on every Dispose.
					_disposables?.Dispose();
				}

				this.isDisposed = true;
			}

			base.Dispose(disposing);
		}

		#endregion IDisposable Support
	}
}
