/*
 * Models a sound level meter reached through "/sdk?func=..." requests. It turns property sets,
 * status flags and device commands into model state and keeps a paged list of the meter's data
 * files. On activation it watches FirmwareVersion to pick a file-manager helper, which shapes the
 * file-list requests and reports whether a list rebuild is needed. GetDataFileList asks the device
 * to build its list, polls until it is ready, then pages it into FileList; DeleteFile,
 * StartFileDownload and DownloadFile search that list by name and storage, so they find nothing
 * until a list has been fetched. DownloadFile streams a file into a destination stream, resuming
 * after existing data, checking per-block CRCs when the device sends them and writing a 20-byte
 * header first.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace BrireTo.SDK.ObviRa.Models
{
	public abstract class SlmMeterModelBase : MeterModelBase, ISlmMeterModel
	{

		/// <summary>
		/// Byte length of the header that WriteLdBinHeader puts at the start of a download: five
		/// 4-byte fields. DownloadFile subtracts it from the destination position to get how much
		/// file data is already present.
		/// </summary>
		private const int SizeOfLdBinHeader = 20;
		private Task _initialization;

		/// <summary>
		/// Runs once, from the constructor. It waits for the base initialization, then installs the
		/// default helper before registering OnActivated, so the activation handler runs with a
		/// helper in place.
		/// </summary>
		private async Task InitializeAsync()
		{
			await base.Initialization;
			_fmHelper = new FileManagerHelperBase();
			this.WhenActivated(async (d) => await OnActivated(d));
		}
		/// <summary>
		/// Exposes the task started in the constructor, so callers can await full setup.
		/// </summary>
		public override Task Initialization => _initialization;

		/// <summary>
		/// Pause in milliseconds after each device command; RunAsync waits twice this, 300 ms.
		/// </summary>
		readonly int _cmdDelay = 150;

		/// <summary>
		/// File count saved after the last list fetch; -1 means no list has been counted yet.
		/// GetDataFileList refetches whenever this differs from FileCount.
		/// </summary>
		int _oldFileCount = -1;
		/// <summary>
		/// Guards only the check-and-set of _inGettingListing. Of several concurrent
		/// GetDataFileList calls, one does the fetch and the others return the current FileList.
		/// </summary>
		object _getDataFileListLock = new object();
		protected readonly ILogFile _logAutoDownload;
		CompositeDisposable _disposables = null;
		private int _activatedCount = 0;
		/// <summary>
		/// Current file-manager helper. It is replaced when FirmwareVersion changes, and
		/// GetFileList swaps it for the base helper when a page request under the v4.1 helper
		/// fails.
		/// </summary>
		private FileManagerHelperBase _fmHelper;
		private bool _inGettingListing = false;

		/// <summary>
		/// Takes the auto-download log from the provider and starts asynchronous initialization
		/// without awaiting it; the Initialization property carries that task.
		/// </summary>
		protected SlmMeterModelBase(ILDConnection conn, ILogProvider logProvider) : base(conn, logProvider)
		{
			_logAutoDownload = logProvider.GetLog(LogType.Autodownload);
			_disposables = new System.Reactive.Disposables.CompositeDisposable();
			_initialization = InitializeAsync();
		}

		/// <summary>
		/// Called for each activation with that activation's disposables; it always returns a
		/// completed task.
		/// </summary>
		private Task OnActivated(CompositeDisposable d)
		{

			try
			{
				this.WhenAnyValue(x => x.FirmwareVersion)
					.Subscribe(s =>
					{
						_logAutoDownload.Write(LogLevel.Debug, () => $"Firmware version for {Connection.Id} is {s}");
						if (s.VersionGreaterOrEqualTo(4, 6, 2))
						{
							_logAutoDownload.Write(LogLevel.Debug, () => $"Using {nameof(FileManagerHelperSlm_v4_6_2)} for {Connection.Id}");
							_fmHelper = new FileManagerHelperSlm_v4_6_2();
						}
						else if (s.VersionGreaterOrEqualTo(4, 1, 0, 459))
						{
							_logAutoDownload.Write(LogLevel.Debug, () => $"Using {nameof(FileManagerHelperSlm_v4_1)} for {Connection.Id}");
							_fmHelper = new FileManagerHelperSlm_v4_1();
						}
						else
						{
							_logAutoDownload.Write(LogLevel.Debug, () => $"Using {nameof(FileManagerHelperBase)} for {Connection.Id}");
							_fmHelper = new FileManagerHelperBase();
						}
					});

				// Each distinct SystemPropsJson value runs OnSystemPropsChanged. Concat waits for
				// one run to finish before starting the next, so the handlers never overlap, and
				// the subscription ends with the activation.
				IDisposable httpCommandPropsDisposable = this.WhenAnyValue(x => x.SystemPropsJson)
					.DistinctUntilChanged()
					.Select(y => Observable.FromAsync(async () => await OnSystemPropsChanged(y)))
					.Concat()
					.Subscribe();
				httpCommandPropsDisposable.DisposeWith(d);

				// need this for autoclosing object when activation is done
				System.Reactive.Disposables.Disposable.Create(() =>
				{
				})
				.DisposeWith(d);

			}

			catch (Exception ex)
			{
				// Exceptions during subscription setup are only formatted, not rethrown, so
				// activation carries on.
				ex.ToFullExceptionString(int.MaxValue);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Handles the three flag groups under either of two key spellings, compared
		/// case-insensitively, and casts each token to uint. Any other key goes to the base class.
		/// Tokens of type Undefined are skipped, and conversion errors are caught and only
		/// formatted.
		/// </summary>
		public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
		{
			try
			{
				if (JTokenType.Undefined != pair.Value?.Type)
				{
					switch (pair.Key.ToLower())
					{
						case "errorflags":
						case "nerrorflags":
							MeterErrorFlags = (uint)pair.Value;
							break;
						case "lxtflags":
						case "uilxtflags":
							MeterLxTFlags = (uint)pair.Value;
							break;
						case "statusflags":
						case "uistatusflags":
							MeterStatusFlags = (uint)pair.Value;
							break;
						default:
							await base.ExtractJsonProperty(pair);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString(int.MaxValue);
			}
		}

		/// <summary>
		/// Last fetched list of file entries as built by ParseFileListings. It is null until the
		/// first successful fetch and is replaced whole by GetDataFileList.
		/// </summary>
		public JArray FileList { get; set; }

		/// <summary>
		/// Works only for connections whose type is not zero. It refreshes the device cache, then
		/// fetches the measurement and system property sets until both have values. With
		/// TIMEOUT_FOR_SETTINGS_KICKOUT at 15, the post-decrement check allows up to 16 passes. A
		/// missing subset becomes an empty JObject rather than null.
		/// </summary>
		public override async Task GetAllProperties()
		{
			int timeoutForSettingsKickout = TIMEOUT_FOR_SETTINGS_KICKOUT;

			if (0 != Connection.ConnectionType)
			{
				await CallSdkAsync("refreshcache").ConfigureAwait(false);
				bool basicConfigurationDone;
				do
				{
					MeasPropsJson = (JObject)(await GetProperties(PropSetType.Measurement).ConfigureAwait(false))?["MeasProperties"] ?? new JObject();
					basicConfigurationDone = MeasPropsJson?.HasValues == true;
					SystemPropsJson = (JObject)(await GetProperties(PropSetType.System).ConfigureAwait(false))?["SysProperties"] ?? new JObject();
					basicConfigurationDone &= SystemPropsJson?.HasValues == true;
				}
				while (timeoutForSettingsKickout-- > 0 && !basicConfigurationDone);
			}

		}


		/// <summary>
		/// The number of items to fetch per request
		/// </summary>
		public static readonly int FileListPageSize = 500;

		/// <summary>
		/// Sends getproperties, adding "&amp;subset=sys" for the system set. A failed request
		/// returns an empty JObject; a successful one returns the response JSON cast with as to
		/// JObject.
		/// </summary>
		public override async Task<JObject> GetProperties(PropSetType propSet)
		{
			JObject demongoed = new JObject();
			string cmd = "/sdk?func=getproperties";
			if (PropSetType.System == propSet)
				cmd += "&subset=sys";

			using (var response = await SendCommandAsync(cmd))
			{
				if (response?.Success == true)
				{
					demongoed = response.Json as JObject;
				}
			}
			return demongoed;

		}

		#region Script Methods
		/// <summary>
		/// Decodes the flags in priority order: zeroing (bit 0), downloading (bit 2), running (bit
		/// 9), reviewing, then stopped. Stopped needs bits 0, 2 and 9 all clear, and reviewing also
		/// needs bit 28. For example, 0x10000000 gives Reviewing, with IsDataReset and IsDataStored
		/// true and IsDataUnsaved false. A value of 0 gives Stopped with IsDataUnsaved true. Bit 27
		/// sets IsDataWaiting on its own.
		/// </summary>
		public override Task<RunState> GetMeterRunState(uint flags)
		{
			bool zeroingBit = ((flags & (0x0001)) == 0x0001);
			bool logRunning = ((flags & 0x200) == 0x200);
			bool downloading = ((flags & 0x4) == 0x4);
			bool dataWaiting = ((flags & (0x8000000)) == 0x8000000);
			bool stopped = ((flags & 0x0205) == 0);  // bit 0,2 and 9 have to be 0.
			bool reviewDataStored = ((flags & (0x10000000)) == 0x10000000) && stopped;
			// Bit 29 marks the data as stored by itself, even when the meter is not stopped.
			bool allDataStored = reviewDataStored || ((flags & (0x20000000)) == 0x20000000);
			bool dataUnsaved = !reviewDataStored && !allDataStored;


			var ret = zeroingBit ? RunState.Zeroing :
				downloading ? RunState.Downloading :
				logRunning ? RunState.Running :
				reviewDataStored ? RunState.Reviewing :
				stopped ? RunState.Stopped : MeterRunState;
			IsDataReset = reviewDataStored;
			IsDataStored = allDataStored;
			IsDataUnsaved = dataUnsaved;
			IsDataWaiting = dataWaiting;

			return Task.FromResult(ret);
		}
		/// <summary>
		/// Sends the run command and waits 300 ms before returning the device response.
		/// </summary>
		public override async Task<JsonResponse> RunAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=256";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay * 2);
			return r;
		}

		public override async Task<JsonResponse> PauseAsync()
		{
			string cmd = "/sdk?func=sendKeyCommand&id=56";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		public override async Task<JsonResponse> StopAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=257";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		/// <summary>
		/// On success, 831A, LxT and LxTse meters get a second key command. The first response is
		/// disposed and the second one returned, so the caller sees the last command's result.
		/// </summary>
		public override async Task<JsonResponse> StoreAsync()
		{
			string cmd = "/sdk?func=sendKeyCommand&id=55";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			if (r?.Success ?? false)
				if (Is831A || IsLxT || IsLxTse)
				{
					cmd = "/sdk?func=sendKeyCommand&id=32";
					r?.Dispose();
					r = await SendCommandAsync(cmd, "Success");
					await Task.Delay(_cmdDelay);
				}
			return r;
		}

		public override async Task<JsonResponse> ResetAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=1";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		public override async Task<JsonResponse> RestoreAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=37145";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		public override async Task<JsonResponse> FormatAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=37136";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		public override async Task<JsonResponse> RebootAsync()
		{
			string cmd = "/sdk?func=sendCommand&id=33699";
			var r = await SendCommandAsync(cmd, "Success");
			await Task.Delay(_cmdDelay);
			return r;
		}

		/// <summary>
		/// Calls the disconnect SDK function with all=1 and timeout=10 and returns its response.
		/// </summary>
		public override async Task<JsonResponse> DisconnectAllAsync()
		{
			string fun = "disconnect";
			var args = new LDArgs { { "all", 1 }, { "timeout", 10 } };
			return await CallSdkAsync(fun, args);

		}

		#endregion Script Methods

		/// <summary>
		/// Rejects an empty file name and a null updater before anything starts. The progress
		/// handler is attached only while the update runs and is detached in finally, even on
		/// failure. If the updater throws, the returned response is marked failed with
		/// LDERROR_DEVICE_UPDATE_FAIL and the exception text is appended to its message.
		/// </summary>
		public virtual async Task<JsonResponse> UpdateMeterAsync(string fileName, UpdateFileType uft, IUpdateManager updater)
		{
			string emsg = Resources.GIDS_CannotBeNullOrEmpty;
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName), emsg);
			if (updater == null) throw new ArgumentNullException(nameof(updater), emsg);
			var response = new JsonResponse();
			try
			{
				updater.UpdateProgress += OnUpdateProgress;
				response?.Dispose();
				response = await updater.UpdateAsync(fileName, uft, this).ConfigureAwait(false);

			}
			catch (Exception ex)
			{
				var s = ex.ToFullExceptionString(int.MaxValue);
				response.Success = false;
				response.Error = LDError.LDERROR_DEVICE_UPDATE_FAIL;
				response.ErrorMsg += $"Exception: {s}";

			}
			finally
			{
				updater.UpdateProgress -= OnUpdateProgress;
			}
			return response;
		}

		/// <summary>
		/// Reads one integer property by tag id and casts it to FlashType. A failed request, or a
		/// value that cannot be converted, leaves the SD default.
		/// </summary>
		public virtual async Task<FlashType> GetFlashTypeAsync()
		{
			FlashType ret = FlashType.SD;
			string cmd = $"/sdk?func=getproperty&tagid={0x4654_5950}&type=int";
			using (var response = await SendCommandAsync(cmd))
			{
				if (response?.Success == true)
				{
					try
					{
						ret = (FlashType)(int)response?.Json?["value"];
					}
					catch (Exception ex)
					{
						var s = ex.ToFullExceptionString(int.MaxValue);
						ret = FlashType.SD;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Entries requested beyond FileCount when paging; paging stops earlier when a page comes
		/// back empty.
		/// </summary>
		private const int EXTRA_FILE_COUNT = 1500;
		/// <summary>
		/// Refetches only when FileCount differs from the saved count or a rebuild is flagged.
		/// Otherwise, or while another fetch is running, it returns the existing FileList. A
		/// flagged rebuild first asks the device to rebuild its list, and the flag is cleared
		/// whether or not that request succeeded. The list is paged in only after the ready poll
		/// succeeds.
		/// </summary>
		public override async Task<JArray> GetDataFileList()
		{
			_logAutoDownload.Write(LogLevel.Debug, () => $"Getting data file list from {Connection.Id}: old count: {_oldFileCount}, new count: {FileCount}, Force: {IsFileListUpdateNeeded}");

			if (_oldFileCount != FileCount || IsFileListUpdateNeeded)
			{
				bool canGetList = false;

				// after locking as event will be comming in on separate thread
				lock (_getDataFileListLock)
					if (!_inGettingListing)
					{
						_inGettingListing = true;
						canGetList = true;
					}

				if (canGetList)
				{
					try
					{
						var allGood = true;
						if (IsFileListUpdateNeeded)
							allGood = await StartBuildingFileList();
						IsFileListUpdateNeeded = false;
						if (allGood)
							allGood = await CheckIfFileListReady();
						if (allGood)
							FileList = await GetFileList();
					}
					catch (Exception err)
					{
						var s = err.ToFullExceptionString(int.MaxValue);
					}
					finally
					{
						// Cleared in finally, so an exception does not leave later calls skipping
						// the fetch. Saving the new list size (-1 when null) is what stops the
						// next call from refetching while FileCount is unchanged.
						_inGettingListing = false;
						_oldFileCount = FileList?.Count ?? -1;
					}
				}
			}

			_logAutoDownload.Write(LogLevel.Debug, () => $"Done getting data file list from {Connection.Id}: old count: {_oldFileCount}, new count: {FileCount}, Force: {IsFileListUpdateNeeded}");
			return FileList;
		}

		/// <summary>
		/// Requests a list rebuild on path 2 for SLM meters and path 0 otherwise. A reply
		/// containing either "Success" or "Device Busy" counts as started.
		/// </summary>
		private async Task<bool> StartBuildingFileList()
		{
			_logGeneral.Write(LogLevel.Debug, () => $"Need to start building file list for {Connection.Id}");
			var retb = false;
			int path = MeterType == MeterType.SLM ? 2 : 0;
			string cmd = $"/sdk?func=startfilelistbuild&dpath={path}";
			using (var response = await Connection.GetJsonAsync(cmd))
			{
				if (response?.Success == true)
				{
					if (response.Json.ToString().Contains("Success") || response.Json.ToString().Contains("Device Busy"))
					{
						retb = true;
					}
				}
			}

			return retb;
		}

		/// <summary>
		/// Waits for the file list to build, if it takes to long then it will exit.
		/// </summary>
		/// <returns>
		/// Returns true if file list was succesfully downloaded, false if otheriwse.
		/// </returns>
		public async Task<bool> CheckIfFileListReady(int timeout = 120000)
		{
			bool allDone = false;
			var ret = true;

			_logGeneral.Write(LogLevel.Debug, () => $"Checking if file list for {Connection.Id}");
			while (!allDone && timeout > 0 && Connection.IsConnected)
			{
				using (var response = await Connection.GetJsonAsync("/sdk?func=queryfileliststatus"))
				{
					if ((response?.Success ?? false) && response.Json.ToString().Contains("Success"))
					{
						var ret1 = (response.Json as JObject)?["Progress"]?["ReturnValue"]?.ToString() ?? string.Empty;
						if (ret1 == "2468")
						{
							allDone = true;
						}
						else
						{
							timeout -= 1000;
							if (timeout == 0) { break; }
							await Task.Delay(1000);
						}
					}
					else
					{
						timeout -= 1000;
					}
				}
			}
			if (timeout <= 0)
			{
				_logGeneral.Write(LogLevel.Error, () => $"Timed out waiting for file list ready from {Connection.Id}");
				ret = false;
			}
			else
			{
				_logGeneral.Write(LogLevel.Debug, () => $"File list ready for {Connection.Id}");
			}

			return ret;

		}

		/// <summary>
		/// Actually retrieves the file list for the device.
		/// </summary>
		/// <returns>
		/// The file list in reverse chronological order.
		/// </returns>
		private async Task<JArray> GetFileList()
		{
			_logGeneral.Write(LogLevel.Debug, () => $"Getting updated file list from {Connection.Id}");
			JArray fileList = new JArray();
			bool moreFiles = true;
			int fileCount = FileCount > 100000 ? 100000 : FileCount; // get past too many spaces in the title bug
			for (int i = 0; i < fileCount + EXTRA_FILE_COUNT && moreFiles;)
			{

				int start = i;
				// Requests the smaller of a full page and what remains up to the limit; with a
				// limit of 2700 and i at 2500, count is 200.
				int count = fileCount + EXTRA_FILE_COUNT - i > FileListPageSize ? FileListPageSize : fileCount + EXTRA_FILE_COUNT - i;
				start = Math.Max(0, start);

				using (var response = await Connection.GetJsonAsync(_fmHelper.GetFileListCommand(start, count)))
				{
					if (response?.Success == true && response.Json["DataFiles"] != null)
					{
						try
						{

							var jarray = (JArray)response.Json["DataFiles"];
							var numRetn = jarray.Count;
							_logGeneral.Write(LogLevel.Debug, () => $"Got file list page from {Connection.Id} with {numRetn} files in it");
							if (numRetn > 0)
							{
								// Passes start so that entries without an index field are numbered
								// from this page's position.
								fileList.Merge(ParseFileListings(response.Json["DataFiles"] as JArray, _fmHelper.HasManifest, start));
								i += numRetn;
							}
							moreFiles = numRetn > 0;
						}
						catch (Exception ex)
						{
							var s = ex.ToFullExceptionString(int.MaxValue);
							moreFiles = false;
						}
					}
					else if (_fmHelper is FileManagerHelperSlm_v4_1)
					{
						_fmHelper = new FileManagerHelperBase();
					}
					else
					{
						moreFiles = false;
					}
					if (!moreFiles)
					{
						string msg = $"Error getting data files: ErrorMsg: [{response?.ErrorMsg}]";

						moreFiles = false;
					}
				}
			}

			_logGeneral.Write(LogLevel.Debug, () => $"Full file list returned from {Connection.Id} contains {fileList.Count} files.");

			return fileList;
		}

		/// <summary>
		/// Converts device entries into the format that delete and download search. The name is
		/// split on dots: "a.LD0" gives type "ld0" after lowercasing, "a.b.LD0" keeps "a.b" as the
		/// file part, and four or more parts give an empty type. The full name is stored unchanged
		/// for matching.
		/// </summary>
		private JArray ParseFileListings(JArray fileList, bool hasManifest = false, int start = 0)
		{
			JArray impFileList = new JArray();
			int index = start;
			if (fileList != null)
				foreach (var item in fileList)
				{
					string f = "";
					string t = "";
					int i = 0;
					ulong size = 0;
					ulong dt = 0;
					PathType storage = PathType.Internal;
					var nameAndType = item["name"].ToString().Split('.');
					switch (nameAndType.Length)
					{
						case 0: break;
						case 1:
							f = nameAndType[0]; t = "";
							break;
						case 2:
							f = nameAndType[0]; t = nameAndType[1];
							break;
						case 3:
							f = nameAndType[0] + "." + nameAndType[1]; t = nameAndType[2];
							break;
						default:
							f = nameAndType[0]; t = "";
							break;
					}

					// Uses the entry's own index when present, otherwise a running number
					// continuing from start.
					i = (int?)item["index"] ?? index++; // want this to be zero based index
					// With a manifest the size arrives as a hex string, so "1A" becomes 26;
					// without one it is a plain number.
					size = hasManifest ? Convert.ToUInt64(item["size"].ToString(), 16) : (ulong)item["size"];
					dt = (ulong)item["startTime"];
					if (item["location"] != null)
						storage = (PathType)(int)item["location"];

					Console.WriteLine("File: [{0}], Index: [{1}], Size: [{2}], DateTime: [{3}]", f, i, size, dt);
					var file = new JObject
					{
						{"index", i},
						{"name", item["name"].ToString()},
						{"size", size},
						{"type", t.ToLower()},
						{"storage", (int)storage},
						{"startTime", dt},
					};
					// Manifest entries carry extra fields: the Leq value as "m", a fixed "t" of 1,
					// the duration as "runTime", and units when given.
					if (hasManifest)
					{
						file["m"] = (float)(float)item["Leq"];
						file["t"] = 1;
						file["runTime"] = (int)item["duration"];
						if (((JObject)item).TryGetValue("units", out var units))
							file["units"] = units.Value<string>();
					}
					impFileList.Add(file);
				}

			return impFileList;
		}
		// This will delete the first file in the list that has the file name and file type
		public override async Task<JObject> DeleteFile(string filename, string type, int storage)
		{
			// If anything goes wrong then it's a failure so set it up initially
			var retObj = new JObject { { "Result", "Failed to delete file: not in file list" } };
			// The stored name is matched against filename plus "." plus type, and a missing
			// storage value counts as 0.
			string fileWithExt = filename + "." + type;
			JObject fileObj = FileList.FirstOrDefault(f =>
				fileWithExt == (string)f["name"] && storage == (int)(f["storage"] ?? 0)
			) as JObject;
			if (fileObj != null)
			{
				// The device takes fs=1 for internal storage and 0 otherwise, plus the entry's
				// index. On success the device JSON is returned and a rebuild is flagged, so
				// FileList stays outdated until the next GetDataFileList.
				int fileStore = storage == (int)PathType.Internal ? 1 : 0;
				string cmd = $"/sdk?func=filecmd&fn={fileWithExt}&fs={fileStore}&cmd=3&index={(int)(fileObj["index"] ?? 0)}";
				using (var response = await Connection.GetJsonAsync(cmd))
				{
					if (response?.Success == true)
					{
						retObj = response.Json as JObject;
						IsFileListUpdateNeeded = true;
					}
					else
						retObj["Result"] = "Failed to delete file";
				}
			}
			return retObj;
		}

		/// <summary>
		/// Deletes every file with one command and flags a list rebuild only when the command
		/// succeeded.
		/// </summary>
		public override async Task<JsonResponse> DeleteAllFiles()
		{
			string cmd = "/sdk?func=filecmd&fs=0&cmd=6&op=3";
			var response = await SendCommandAsync(cmd, "Success");

			IsFileListUpdateNeeded = response?.Success ?? false;
			return response;
		}

		/// <summary>
		/// Yields first, so the rest runs asynchronously. It returns the index-out-of-range result
		/// when no entry matches name and storage; otherwise it returns DownloadFile's result.
		/// </summary>
		public override async Task<JObject> StartFileDownload(
			string filename, string type, int storage, Stream dest, DownloadCause cause)
		{
			await Task.Yield();
			var retObj = new JObject { { "Result", "Failed! File index out of range!" } };
			string fileWithExt = filename + "." + type;
			_logAutoDownload.Write(LogLevel.Debug, $"Starting file download of {filename}.");
			JObject fileObj = FileList.FirstOrDefault(f =>
				fileWithExt == (string)f["name"] && storage == (int)f["storage"]
			) as JObject;
			if (fileObj != null)
			{
				retObj = await DownloadFile(fileWithExt, storage, dest, cause);
			}
			return retObj;
		}

		/// <summary>
		/// Shows a warning only for manual downloads that ended with an error, choosing the text by
		/// the step that failed.
		/// </summary>
		private void ProvideDownloadErrorFeedback(DownloadCause cause, DownloadError error)
		{
			if (DownloadCause.Manual == cause && error != DownloadError.None)
			{
				string s = string.Empty;
				switch (error)
				{
					case DownloadError.Tag:
						s = Resources.GIDS_ERROR_DOWNLOAD_MISSING_TAG;
						break;
					case DownloadError.Crc:
						s = Resources.GIDS_ERROR_DOWNLOAD_MISSING_CRC;
						break;
					case DownloadError.Length:
						s = Resources.GIDS_ERROR_DOWNLOAD_MISSING_DATA;
						break;
				}
				MessageDialogViewModel.Show(s, Resources.GIDS_ERROR_DOWNLOADING,
	LDMessageBoxButton.OK, LDMessageBoxImage.Warning, DontShowList.None);
			}
		}

		/// <summary>
		/// Runs the whole transfer on a thread-pool task and always returns a "Success" result. The
		/// real outcome is visible only through dest, the logs and the dialogs. Once the task
		/// starts, dest is closed in finally on every path. Nothing is downloaded when dest already
		/// holds at least fileSize bytes.
		/// </summary>
		protected virtual async Task<JObject> DownloadFile(
					string filename, int storage, Stream dest, DownloadCause cause)
		{
			await Task.Run(async () =>
			{
				JObject fileInfo = null;

				try
				{
					try
					{
						if (dest != null && FileList != null)
						{
							fileInfo = FileList.FirstOrDefault(f =>
								filename == (string)f["name"] && storage == (int)f["storage"]
							) as JObject;
							if (fileInfo != null)
							{
								string selectedFile = (string)fileInfo["name"];
								long fileSize = (long)fileInfo["size"];
								int fileIndex = (int)fileInfo["index"];
								CancelDownloadInProgress = false;

								if (fileSize > dest.Length)
								{
									long fileOffset = 0;

									// Seeks to the end so new data is appended; baseBytes keeps
									// the starting length for the tag fallback below.
									long baseBytes = dest.Seek(0, SeekOrigin.End);
									// USB and Dirty connections return here unless the model name
									// contains "HVM"; dest is still closed by the finally.
									if ((Connection.ConnectionType == ConnectionType.USB || Connection.ConnectionType == ConnectionType.Dirty)
										&& !ModelName.Contains("HVM"))
									{
										Console.WriteLine("Cannot download from Analog and Serial this way yet...");
										return;
									}

									// telling device to mix in CRC in the stream
									bool useSlmCrcMode = HldVersion.VersionGreaterOrEqualTo(4, 8, 1) && (Connection.ConnectionType == ConnectionType.WiFi || Connection.ConnectionType == ConnectionType.WiFiClassic);

									// Resumes after existing data: a destination holding the
									// 20-byte header plus 1000 bytes gives offset 1000, and an
									// empty one gives -20, clamped to 0.
									fileOffset = dest.Position - SizeOfLdBinHeader;
									if (fileOffset < 0)
										fileOffset = 0;
									// Counts passes that ended short; each written block resets it
									// to zero.
									int failCount = 0;
									_logAutoDownload.Write(LogLevel.Debug,
										$"Downloading file blocks for {fileIndex} {selectedFile}.");


									const int blockSize = 102400;
									byte[] tagBuffer = new byte[4];
									byte[] buffer = new byte[blockSize];
									var downloadError = DownloadError.None;

									// Each pass opens a new stream at fileOffset and reads until
									// the stream ends, stalls or fails. The outer loop then
									// decides whether to retry.
									while (fileOffset < fileSize && dest.CanWrite && !CancelDownloadInProgress)
									{
										// look for the tag if the device mixes in CRC, otherwise read plain blocks
										var downloadStep = useSlmCrcMode ? DownloadError.Tag : DownloadError.Block;

										bool keepGoing = true;
										int readSoFar = 0;
										int tagTriesLeft = 0;
										int read = 0;
										UInt32 crcReceived = 0;
										UInt32 crcComputed = 0;
										int dCommand = 0;

										// Writes a completed block. On the first write into an
										// empty dest, it checks the block's data-file header
										// against the dest file name, which requires dest to be a
										// FileStream, and writes the 20-byte header first. A
										// mismatch stops the pass without writing anything.
										void WriteBlock(int length)
										{
											if (dest.Length == 0)
											{
												string name = Path.GetFileName(((FileStream)dest).Name);
												if (ValidateDFH(name, buffer))
													WriteLdBinHeader(dest, fileSize);
												else
													keepGoing = false;
											}
											if (keepGoing)
											{
												dest.Write(buffer, 0, length);
												dest.Flush();
												failCount = 0;
												fileOffset += length;
												readSoFar = 0;
											}
										}

										try
										{
											// Requests data from fileOffset onward; the CRC flag
											// tells the device whether to frame the blocks.
											using (HttpResponseMessage response =
												await GetDataStream(selectedFile, storage, fileIndex,
													(int)fileOffset, (uint)fileSize, useSlmCrcMode))
											{
												if (response != null)
													using (var stream = await response.Content.ReadAsStreamAsync())
													{
														// A non-OK status skips reading, and the pass then
														// counts as short.
														if (response.StatusCode == System.Net.HttpStatusCode.OK)
															while (keepGoing
																&& fileOffset < fileSize
																&& stream.CanRead
																&& !CancelDownloadInProgress)
															{
																// While the meter streams audio, each read waits 250
																// ms first.
																if (MeterIsStreamingAudio)
																{
																	await Task.Delay(250);
																}
																downloadError = DownloadError.None;
																// Each read asks only for what the current step
																// needs: 4 bytes for the tag, length or CRC. For
																// data it asks for the rest of the block, capped at
																// what remains of the file.
																switch (downloadStep) // set the length for next block read
																{
																	case DownloadError.Tag: // tag only has 4 bytes,
																	case DownloadError.Length: // CRC count only has 4 bytes,
																	case DownloadError.Crc: // reading the crc itself, only 4 bytes
																		read = 4;
																		break;
																	default:
																	case DownloadError.Block:
																		int buflen = blockSize - readSoFar;
																		if (useSlmCrcMode)
																			buflen = dCommand - readSoFar;
																		read = Math.Min(buflen, (int)(fileSize - fileOffset));
																		break;
																}
																// Data goes into buffer at readSoFar, so partial
																// reads build up one block; the 4-byte fields go
																// into tagBuffer.
																read = await stream.ReadAsync(
																	DownloadError.Block == downloadStep
																		? buffer
																		: tagBuffer,
																	offset: readSoFar,
																	count: read
																);
																// A zero-byte read sleeps 200 ms. More than 300 in a
																// row, about a minute, ends the pass as stalled.
																if (read == 0)
																{
																	Thread.Sleep(200);
																	if (tagTriesLeft++ > 300)
																	{
																		if (DownloadCause.Manual == cause)
																			MessageDialogViewModel.Show(
																				Resources.GIDS_ERROR_DOWNLOAD_FAILED, Resources.GIDS_ERROR_DOWNLOADING,
																				LDMessageBoxButton.OK, LDMessageBoxImage.Warning, DontShowList.None);
																		downloadError = downloadStep;
																		keepGoing = false;
																		_logAutoDownload.Write(LogLevel.Info, "Download stalled!");
																	}
																}
																else
																{
																	tagTriesLeft = 0;
																	switch (downloadStep)
																	{
																		case DownloadError.Tag:
																			readSoFar = 0;
																			// On a wrong tag, while fileOffset has not passed
																			// baseBytes, the 4 bytes are taken as file data. CRC
																			// mode is then dropped and reading continues into
																			// buffer after those bytes. Past that point, a wrong
																			// tag fails the pass.
																			if (0xAB == tagBuffer[3]
																				&& 0xBD == tagBuffer[2]
																				&& 0xCB == tagBuffer[1]
																				&& 0xC3 == tagBuffer[0])
																			{
																				downloadStep = DownloadError.Length;
																			}
																			else if (fileOffset <= baseBytes)
																			{
																				useSlmCrcMode = false;
																				downloadStep = DownloadError.Block;
																				tagBuffer.CopyTo(buffer, 0);
																				readSoFar = read;
																				_logAutoDownload.Write(
																					LogLevel.Debug,
																					"Expected CRC tag not found, continuing without CRC."
																				);
																			}
																			else
																			{
																				downloadError = downloadStep;
																				keepGoing = false;
																				_logAutoDownload.Write(
																					LogLevel.Warning,
																					"Expected CRC tag not found in new block."
																				);
																			}
																			break;
																		case DownloadError.Length:
																			// get how many bytes to CRC
																			dCommand = BitConverter.ToInt32(tagBuffer, 0);
																			if (dCommand > 0
																				&& dCommand <= blockSize)
																			{
																				downloadStep = DownloadError.Block;
																			}
																			else
																			{
																				downloadError = downloadStep;
																				keepGoing = false;
																				_logAutoDownload.Write(
																					LogLevel.Warning,
																					$"Bad CRC block length {dCommand}!"
																				);
																			}
																			break;
																		case DownloadError.Block:
																			readSoFar += read;
																			if (useSlmCrcMode)
																			{
																				// Once dCommand bytes have arrived, the CRC32 of
																				// exactly those bytes is computed and the next read
																				// fetches the device's CRC.
																				if (readSoFar == dCommand)
																				{
																					downloadStep = DownloadError.Crc;
																					crcComputed = TelvoTec.Utilities.Crc.Crc32(0, buffer.Take(dCommand));
																					// need to start new one, reset beginning for CRC
																					readSoFar = 0;
																				}
																			}
																			else
																			{
																				// Without CRC, each read is written at once, so a
																				// written block may be shorter than blockSize.
																				WriteBlock(readSoFar);
																			}
																			break;
																		case DownloadError.Crc:
																			{
																				downloadStep = DownloadError.Tag;
																				crcReceived = BitConverter.ToUInt32(tagBuffer, 0);
																				// Only a matching CRC writes the block. A mismatch
																				// ends the pass with nothing written, and the next
																				// pass requests from the same offset again.
																				if (crcComputed == crcReceived)
																				{
																					WriteBlock(dCommand);
																				}
																				else
																				{
																					downloadError = downloadStep;
																					keepGoing = false;
																					_logAutoDownload.Write(
																						LogLevel.Info,
																						"Block failed CRC!"
																					);
																				}
																			}
																			break;
																		default:
																			break;
																	}
																}
															}
														else
														{
															Console.WriteLine("Error getting download stream");
														}
													}
												else
												{
													_logAutoDownload.Write(
														LogLevel.Warning,
														() => $"Failed to get data file stream {fileInfo["name"]} from {Connection.Id}"
													);
												}
											}
										}
										catch (ObjectDisposedException odEx)
										{
											if (DownloadCause.Manual == cause)
											{
												MessageDialogViewModel.Show(
													Resources.GIDS_ERROR_DOWNLOAD_INTERRUPTED,
													Resources.GIDS_ERROR_DOWNLOADING, LDMessageBoxButton.OK,
													LDMessageBoxImage.Warning, DontShowList.None);
											}
											_logAutoDownload.Write(LogLevel.Warning,
												() => $"Exception while downloading {fileInfo["name"]} from {Connection.Id}, aborting: {odEx.ToFullExceptionString(int.MaxValue)}"
											);
											break;
										}
										catch (Exception ex)
										{
											ex.ToFullExceptionString(int.MaxValue);
											_logAutoDownload.Write(LogLevel.Warning,
												() => $"Exception while downloading {fileInfo["name"]} from {Connection.Id}: {ex}"
											);
										}

										// failCount is checked before the current pass is counted.
										// After three short passes with no block written, a fourth
										// such pass aborts, and then FailedDownload and the
										// stream's Failed notice run.
										if (failCount >= 3)
										{
											ProvideDownloadErrorFeedback(cause, downloadError);
											System.Console.WriteLine($"{filename} Too many failures in download, aborting...");
											await FailedDownload(fileInfo);
											(dest as NotifyingFileStream)?.Failed(FileEventCause.Canceled, "");
											break;
										}
										// fileOffset counts file data only, without the 20-byte
										// header. Any shortfall counts as a failed pass.
										if (fileOffset < fileSize)
										{
											await Task.Delay(1000);
											failCount++;
										}
									} // while file size > offset
									_logAutoDownload.Write(LogLevel.Debug, $"Finished download loop for {filename}.");
								}  // end if file size > dest.size
							}
						}
					}
					catch (Exception ex)
					{
						if (DownloadCause.Manual == cause)
						{
							MessageDialogViewModel.Show(
								Resources.GIDS_ERROR_ATTEMPTING_TO_DOWNLOAD,
								Resources.GIDS_ERROR_DOWNLOADING,
								LDMessageBoxButton.OK,
								LDMessageBoxImage.Warning,
								DontShowList.None);
						}
						ex.ToFullExceptionString(int.MaxValue);
					}
				}
				finally
				{
					_logAutoDownload.Write(LogLevel.Debug, $"Finished downloading {filename}.");
					if (dest != null)
						dest.Close();
				}
			});  // end of under thread
			return new JObject { { "Result", "Success" } };

		}

		/// <summary>
		/// Reads the start of the buffer as a DataFileHeader_t, trims trailing dots from its name
		/// and checks that the dest file name contains it. For example, a header name "ABC.."
		/// matches "ABC.LD0".
		/// </summary>
		private bool ValidateDFH(string name, byte[] buffer)
		{
			var dfh = TaldeFen.ByteArrayToStruct<DataFileHeader_t>(buffer, 0);
			var shortName = dfh.name.TrimEnd('.');
			return name.Contains(shortName);
		}

		/// <summary>
		/// Writes five 4-byte values in machine byte order, 20 bytes in all, matching
		/// SizeOfLdBinHeader. Sizes over UInt32.MaxValue are rejected because the last field holds
		/// the size as a UInt32.
		/// </summary>
		private static void WriteLdBinHeader(Stream dest, long size)
		{
			if (size > UInt32.MaxValue)
			{
				throw new ArgumentException(Resources.GIDS_FILE_SIZE_GREATER_THAN_INT32_RANGE);
			}
			// 'LD' marker
			dest.Write(BitConverter.GetBytes(0x4C44), 0, sizeof(UInt32));
			// 'BIN' signature
			dest.Write(BitConverter.GetBytes(0x42494E), 0, sizeof(UInt32));
			// version
			dest.Write(BitConverter.GetBytes(1), 0, sizeof(UInt32));
			// type
			dest.Write(BitConverter.GetBytes(1), 0, sizeof(UInt32));
			// data size in bytes
			var sbuff = BitConverter.GetBytes((UInt32)size);
			dest.Write(sbuff, 0, sizeof(UInt32));
		}

		/// <summary>
		/// Hook for subclasses, called when a download aborts after repeated short passes.
		/// </summary>
		protected virtual Task FailedDownload(JObject fileInfo)
		{
			Console.WriteLine("Failed to download file!!");
			return Task.CompletedTask;
		}

		/// <summary>
		/// Delegates to the current helper, so the answer follows the helper chosen from the
		/// firmware version.
		/// </summary>
		protected override bool IsFileListUpdateRequired()
		{
			return _fmHelper.IsFileListUpdateRequired;
		}

		private void OnOutputDataReceived(object sender,
			DataReceivedEventArgs e)
		{
			Console.WriteLine(e.Data);
		}

		private void OnErrorDataReceived(object sender,
			DataReceivedEventArgs e)
		{
			Console.WriteLine(e.Data);
		}

		/// <summary>
		/// The setter raises a change notification only when the value actually changes.
		/// </summary>
		public override bool IsDisposed
		{
			get => _isDisposed;
			set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
		}

		/// <summary>
		/// Disposes the class's CompositeDisposable once, and only when disposing is true. Setting
		/// IsDisposed raises a change notice. The base dispose always runs, even if the steps
		/// before it throw.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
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
		/// <summary>
		/// Retry count for GetAllProperties; a value of 15 allows 16 fetch passes.
		/// </summary>
		protected static readonly int TIMEOUT_FOR_SETTINGS_KICKOUT = 15;
		private bool _isDisposed;

		/// <summary>
		/// Serves both as the current step of DownloadFile's read loop and as the step reported
		/// when a pass fails; None means no error.
		/// </summary>
		private enum DownloadError
		{
			None = 0,
			Tag = 1,
			Length = 2,
			Block = 3,
			Crc = 4,
		}
	}
}
