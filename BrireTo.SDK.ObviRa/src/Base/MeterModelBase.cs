/*
 * Keeps one meter's state as reactive, bindable properties and turns method calls into SDK queries
 * on the current Connection. BuildSdkQuery builds each "/sdk?func=..." string, SendCommandAsync
 * sends it and CheckExpectedKey judges the answer. Status polls run through RefreshStatus, which
 * stores the JSON and passes each property through ParseJson and ExtractJsonProperty; run, error
 * and option flag hooks fire only when values change. The constructor starts InitializeAsync,
 * which copies the connection's identity and cached status once the connection is ready, so
 * callers await Initialization before relying on them. Subclasses override the virtual control,
 * file and parsing members, whose defaults here mostly return a not-supported answer, null or an
 * empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.ObviRa.Base
{
	/// <summary>
	/// Common base of every meter model. Commands go to the meter through <see cref="Connection"/>
	/// as "/sdk?func=..." queries; their JSON answers are parsed into the model's properties.
	/// </summary>
	public abstract class MeterModelBase : ReactiveObject, IMeterModel
	{
		/// <summary>Default status poll period in milliseconds.</summary>
		protected const int DefaultStatusInterval = 2000;
		/// <summary>
		/// Used by RefreshStatus only when no adapter is given and the requested function is null
		/// or whitespace.
		/// </summary>
		private const string DefaultStatusFunc = "getStatusInfo";

		/// <summary>
		/// Both stay null when no provider is passed, so every use of _logGeneral is
		/// null-conditional and logging then does nothing.
		/// </summary>
		protected readonly ILogProvider _logProvider;
		protected readonly ILogFile _logGeneral;

		/// <summary>
		/// Holds the task the constructor starts, so all awaits of Initialization share one run of
		/// InitializeAsync.
		/// </summary>
		private readonly Task _initialization;
		/// <summary>
		/// Emits only when Connection switches to a different reference; Dispose completes it.
		/// </summary>
		private readonly Subject<ConnectionChangedInfo> _connectionChanged = new Subject<ConnectionChangedInfo>();
		/// <summary>
		/// Completes with the first non-empty FirmwareVersion; later values cannot change the
		/// result because TrySetResult succeeds once. Asynchronous continuations keep awaiting code
		/// from running inside the property setter.
		/// </summary>
		private readonly TaskCompletionSource<string> _firmwareVersionTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		/// <summary>
		/// Collects each subscription made by StartStatusUpdate, so one Dispose stops every such
		/// poll.
		/// </summary>
		private readonly CompositeDisposable _statusUpdates = new CompositeDisposable();
		/// <summary>
		/// _isDisposed only backs IsDisposed; _baseDisposed is what stops Dispose(bool) from
		/// running its cleanup twice.
		/// </summary>
		private bool _isDisposed;
		private bool _baseDisposed;

		/// <summary>
		/// Backing fields for properties that raise change notifications through
		/// RaiseAndSetIfChanged.
		/// </summary>
		private ILDConnection _connection;
		private RunState _meterRunState;
		private RunState _meterRunStateChange1;
		private RunState _meterRunStateChange2;
		private int _fileCount;
		private string _firmwareVersion;
		private string _serialNumber;
		private string _modelName;
		private float _batteryPercent;
		private float _rssi;
		private uint _meterRunFlags;
		private uint _meterErrorFlags;
		private uint _optionFlags;
		private bool _isDataReset;
		private bool _isDataStored;
		private bool _isDataUnsaved;
		private bool _isDataWaiting;
		private JObject _statusJson;
		private JObject _systemPropsJson;
		private JObject _measPropsJson;
		private JObject _rptPropsJson;
		private bool _isOnline;
		private bool _meterIsStreamingAudio;

		protected MeterModelBase(ILDConnection conn) : this(conn, null)
		{
		}

		/// <summary>
		/// Connection and SavedConnection start as the same object. InitializeAsync starts from
		/// here. If the connection's Initialization is already complete, the await does not yield,
		/// so the virtual SetModelFlags and ParseJson can run before a derived constructor body has
		/// run.
		/// </summary>
		protected MeterModelBase(ILDConnection conn, ILogProvider logProvider)
		{
			_logProvider = logProvider;
			_logGeneral = logProvider?.GetLog(BrireTo.SDK.LorvaDex.Core.LogType.GeneralLog);
			Activator = new ViewModelActivator();
			Connection = conn;
			SavedConnection = conn;
			_initialization = InitializeAsync();
		}

		private async Task InitializeAsync()
		{
			var conn = Connection;
			// With no connection the task completes at once and nothing is copied.
			if (conn is null) return;
			// The connection must finish its own setup first, or the identity values read below
			// may still be unset.
			await conn.Initialization.ConfigureAwait(false);

			LastConnectionType = conn.ConnectionType;
			MeterType = conn.MeterType;
			SerialNumber = conn.SerialNumber;
			HldVersion = conn.HldVersion;
			ShowDebug = conn.ShowDebug;
			ClassAndKey = conn.ClassAndKey;
			IsOnline = conn.IsConnected;
			// An empty version is skipped, so FirmwareVersionTask stays pending until a status
			// answer supplies one.
			if (!string.IsNullOrEmpty(conn.FirmwareVersion))
				FirmwareVersion = conn.FirmwareVersion;
			// Must follow the MeterType assignment, since the flags are derived from it.
			SetModelFlags(MeterType);
			// The cached status is parsed like a poll answer but, unlike RefreshStatus, it does
			// not set StatusJson or IsOnline.
			if (conn.CachedStatusJsonObject is JObject status)
				await ParseJson(status).ConfigureAwait(false);
		}

		/// <summary>Sets the model flags from the meter type.</summary>
		protected virtual void SetModelFlags(MeterType meterType)
		{
			// Each flag comes from an equality test, so at most one of these six type flags is
			// true after a call.
			Is831 = meterType == MeterType.M831;
			Is831C = meterType == MeterType.M831C;
			IsLxT = meterType == MeterType.LxT;
			IsLxTse = meterType == MeterType.LxTse;
			IsHvm100 = meterType == MeterType.HVM100;
			IsHvm200 = meterType == MeterType.HVM200;
			// These composite flags read the ones just set, so they must come last. IsSlm also
			// reads Is831A as it stands, which this method does not assign.
			IsHvm = IsHvm100 || IsHvm200;
			IsSlm = Is831 || Is831C || Is831A || IsLxT || IsLxTse;
		}

		public virtual Task Initialization => _initialization;

		public ViewModelActivator Activator { get; }

		#region Properties for Binding

		public ILDConnection Connection
		{
			get => _connection;
			set
			{
				// The old reference must be taken before RaiseAndSetIfChanged overwrites the
				// field, or the event could not report it.
				var previous = _connection;
				this.RaiseAndSetIfChanged(ref _connection, value);
				// Setting the same connection again raises no ConnectionChanged; the info carries
				// both the old and the new reference, either of which may be null.
				if (!ReferenceEquals(previous, value))
					_connectionChanged.OnNext(new ConnectionChangedInfo { Previous = previous, Current = value });
			}
		}

		/// <summary>
		/// Starts equal to Connection, but later Connection changes leave it as it is.
		/// </summary>
		public ILDConnection SavedConnection { get; set; }
		public ConnectionType LastConnectionType { get; set; }

		public string ModelName
		{
			get => _modelName;
			set => this.RaiseAndSetIfChanged(ref _modelName, value);
		}

		/// <summary>
		/// Without a connection the key is built from type and serial; for example, MeterType LxT
		/// with serial "1234" gives "LxT 1234".
		/// </summary>
		public virtual string ModelKey => Connection?.ModelKey ?? $"{MeterType} {SerialNumber}";

		public MeterType MeterType { get; set; }

		public string SerialNumber
		{
			get => _serialNumber;
			set => this.RaiseAndSetIfChanged(ref _serialNumber, value);
		}

		public string DevicePanelParent { get; set; }
		public string HldVersion { get; set; }

		public RunState MeterRunState
		{
			get => _meterRunState;
			set => this.RaiseAndSetIfChanged(ref _meterRunState, value);
		}

		public RunState MeterRunStateChange1
		{
			get => _meterRunStateChange1;
			set => this.RaiseAndSetIfChanged(ref _meterRunStateChange1, value);
		}

		public RunState MeterRunStateChange2
		{
			get => _meterRunStateChange2;
			set => this.RaiseAndSetIfChanged(ref _meterRunStateChange2, value);
		}

		public bool IsActiveMeter { get; set; }

		/// <summary>
		/// Computed on each read, so it raises no change notification of its own when FileCount
		/// changes.
		/// </summary>
		public bool HasFiles => FileCount > 0;

		public int FileCount
		{
			get => _fileCount;
			set => this.RaiseAndSetIfChanged(ref _fileCount, value);
		}

		/// <summary>Set to force the next GetDataFileList to fetch the list again.</summary>
		public bool IsFileListUpdateNeeded { get; set; }

		public string FirmwareVersion
		{
			get => _firmwareVersion;
			set
			{
				// The notification is raised first, then the firmware task completes only for a
				// non-empty value; null or "" never completes it.
				this.RaiseAndSetIfChanged(ref _firmwareVersion, value);
				if (!string.IsNullOrEmpty(value))
					_firmwareVersionTcs.TrySetResult(value);
			}
		}

		/// <summary>
		/// Never faults or cancels here; it stays pending until a non-empty version is set.
		/// </summary>
		public Task<string> FirmwareVersionTask => _firmwareVersionTcs.Task;

		public string HardwareVersion { get; set; }
		public string BleFwVersion { get; set; }

		public float RSSI
		{
			get => _rssi;
			set => this.RaiseAndSetIfChanged(ref _rssi, value);
		}

		public float BatteryPercent
		{
			get => _batteryPercent;
			set => this.RaiseAndSetIfChanged(ref _batteryPercent, value);
		}

		public uint MeterRunFlags
		{
			get => _meterRunFlags;
			set => this.RaiseAndSetIfChanged(ref _meterRunFlags, value);
		}

		public uint MeterErrorFlags
		{
			get => _meterErrorFlags;
			set => this.RaiseAndSetIfChanged(ref _meterErrorFlags, value);
		}

		public uint MeterLxTFlags { get; set; }
		public uint MeterStatusFlags { get; set; }

		public uint OptionFlags
		{
			get => _optionFlags;
			set => this.RaiseAndSetIfChanged(ref _optionFlags, value);
		}

		public bool Is831 { get; set; }
		public bool Is831A { get; set; }
		public bool Is831C { get; set; }
		public bool IsLxT { get; set; }
		public bool IsLxTse { get; set; }
		public bool IsSlm { get; set; }
		public bool IsHvm { get; set; }
		public bool IsHvm100 { get; set; }
		public bool IsHvm200 { get; set; }
		public bool IsIntEt { get; set; }
		public bool IsSpartan { get; set; }
		public bool IsSpartanX21 { get; set; }

		public bool IsDataReset
		{
			get => _isDataReset;
			set => this.RaiseAndSetIfChanged(ref _isDataReset, value);
		}

		public bool IsDataStored
		{
			get => _isDataStored;
			set => this.RaiseAndSetIfChanged(ref _isDataStored, value);
		}

		public bool IsDataUnsaved
		{
			get => _isDataUnsaved;
			set => this.RaiseAndSetIfChanged(ref _isDataUnsaved, value);
		}

		public bool IsDataWaiting
		{
			get => _isDataWaiting;
			set => this.RaiseAndSetIfChanged(ref _isDataWaiting, value);
		}

		/// <summary>While true the status poll sends nothing, so other commands are not interleaved.</summary>
		public bool SuspendStatus { get; set; }
		public bool IsLiveDataLoopRunning { get; set; }

		public JObject StatusJson
		{
			get => _statusJson;
			set => this.RaiseAndSetIfChanged(ref _statusJson, value);
		}

		public JObject PanelInfoJson { get; set; }
		/// <summary>
		/// Reads the local clock on every access; nothing is stored.
		/// </summary>
		public DateTime PcTime => DateTime.Now;

		/// <summary>The SDK function the status poll calls; empty means getStatusInfo.</summary>
		public string StatusUpdateFunc { get; set; } = string.Empty;

		/// <summary>
		/// False when there is no connection.
		/// </summary>
		public bool IsBleConnection => Connection?.ConnectionType == ConnectionType.BLE;

		public bool IsOnline
		{
			get => _isOnline;
			set => this.RaiseAndSetIfChanged(ref _isOnline, value);
		}

		public bool IsActive { get; set; }
		public bool IsViewOpen { get; set; }
		public bool InterfaceOpen { get; set; }
		public string Preamp { get; set; }

		public bool MeterIsStreamingAudio
		{
			get => _meterIsStreamingAudio;
			set => this.RaiseAndSetIfChanged(ref _meterIsStreamingAudio, value);
		}

		public bool StreamingAudio { get; set; }
		public RefreshSettingsFlags flagRefreshSettings { get; set; }
		public bool ShowDebug { get; set; }
		public string ClassAndKey { get; set; }

		/// <summary>
		/// AsObservable hides the subject, so subscribers cannot push values into it.
		/// </summary>
		public IObservable<ConnectionChangedInfo> ConnectionChanged => _connectionChanged.AsObservable();

		public ICommAdapter CommAdapter { get; set; }

		public JObject SystemPropsJson
		{
			get => _systemPropsJson;
			set => this.RaiseAndSetIfChanged(ref _systemPropsJson, value);
		}

		public JObject MeasPropsJson
		{
			get => _measPropsJson;
			set => this.RaiseAndSetIfChanged(ref _measPropsJson, value);
		}

		public JObject RptPropsJson
		{
			get => _rptPropsJson;
			set => this.RaiseAndSetIfChanged(ref _rptPropsJson, value);
		}

		/// <summary>Set to stop a firmware upload loop.</summary>
		public bool CancelUpdate { get; set; }

		/// <summary>Set to stop a file download loop.</summary>
		public bool CancelDownloadInProgress { get; set; }

		public bool IsAgencySupportEnabled { get; set; }
		public bool IsFirmwareAgencyApproved { get; set; }
		public AgencyType Agency { get; set; }
		/// <summary>The agency the view model found the firmware approved by.</summary>
		public AgencyType SetFirmware { get; set; }
		/// <summary>Whether the view model is online, so the model may connect.</summary>
		public bool CanConnect { get; set; }
		/// <summary>The meter's clock as the raw string its status carries.</summary>
		string IMeterModel.DateTime { get; set; }

		#endregion

		#region Events

		public event EventHandler<ProgressEventArgs> UpdateProgress;
		public event EventHandler<AudioStreamKillCause> AudioStreamEnded;

		/// <summary>Passes an updater's progress on to this model's listeners.</summary>
		protected virtual void OnUpdateProgress(object sender, ProgressEventArgs e)
		{
			// A null sender is replaced by this model, so listeners always get a source.
			UpdateProgress?.Invoke(sender ?? this, e);
		}

		#endregion

		#region SDK methods

		/// <summary>Builds "/sdk?func=function&amp;name=value..." with the values URL-encoded.</summary>
		protected static string BuildSdkQuery(string function, IDictionary<string, object> args)
		{
			// The function name and the argument keys go in unencoded, so they must already be
			// URL-safe; only the values are encoded.
			var sb = new StringBuilder("/sdk?func=").Append(function);
			if (args is not null)
			{
				foreach (var kv in args)
				{
					// Null values are dropped entirely, so an optional argument can be passed as
					// null instead of being left out.
					if (kv.Value is null) continue;
					// Numbers format with the invariant culture; for example, 1.5f gives "1.5"
					// even where the current culture uses a comma. So ("clearerrors", {codes=5})
					// becomes "/sdk?func=clearerrors&codes=5".
					var value = kv.Value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : kv.Value.ToString();
					sb.Append('&').Append(kv.Key).Append('=').Append(WebUtility.UrlEncode(value));
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Blocks the calling thread until the asynchronous call finishes.
		/// </summary>
		public JsonResponse CallSdk(string function) => AsyncHelper.RunSync(() => CallSdkAsync(function));

		public Task<JsonResponse> CallSdkAsync(string function) => CallSdkAsync(function, null, CancellationToken.None);

		public Task<JsonResponse> CallSdkAsync(string function, Dictionary<string, object> args) => CallSdkAsync(function, args, CancellationToken.None);

		public virtual Task<JsonResponse> CallSdkAsync(string function, Dictionary<string, object> args, CancellationToken token)
		{
			// No expected key is passed, so success is whatever the connection reports.
			return SendCommandAsync(BuildSdkQuery(function, args), null, null, token);
		}

		public Task<JsonResponse> SendCommandAsync(string command) => SendCommandAsync(command, null, null, CancellationToken.None);

		public Task<JsonResponse> SendCommandAsync(string command, CancellationToken token) => SendCommandAsync(command, null, null, token);

		public Task<JsonResponse> SendCommandAsync(string command, string key) => SendCommandAsync(command, key, null, CancellationToken.None);

		public Task<JsonResponse> SendCommandAsync(string command, string key, CancellationToken token) => SendCommandAsync(command, key, null, token);

		public Task<JsonResponse> SendCommandAsync(string command, string key, byte[] body) => SendCommandAsync(command, key, body, CancellationToken.None);

		/// <summary>
		/// Sends one command over the connection (a POST when a body is given) and parses the
		/// answer. With a key, the answer only counts as a success when it holds that key.
		/// </summary>
		public virtual async Task<JsonResponse> SendCommandAsync(string command, string key, byte[] body, CancellationToken token)
		{
			// Connection is read once, so a swap during the call cannot split one command across
			// two connections.
			var conn = Connection;
			if (conn is null)
			{
				// A missing connection becomes a failure answer instead of an exception.
				return new JsonResponse { Success = false, Error = LDError.IoErrorNotConnected, ErrorMsg = $"No connection for {command}" };
			}

			JsonResponse response;
			try
			{
				// A null answer becomes an empty JsonResponse, so CheckExpectedKey always gets an
				// object.
				response = await conn.GetJsonAsync(command, body, token).ConfigureAwait(false) ?? new JsonResponse();
			}
			catch (Exception ex)
			{
				// Any exception, including cancellation through the token, becomes an
				// IoErrorIoError answer, so callers of this method see a failed response rather
				// than a throw.
				var msg = ex.ToFullExceptionString();
				_logGeneral?.Write(LogLevel.Error, () => $"{ModelKey}: {command} failed: {msg}");
				return new JsonResponse { Success = false, Error = LDError.IoErrorIoError, ErrorMsg = msg };
			}

			return CheckExpectedKey(response, key);
		}

		/// <summary>
		/// Parses the raw bytes of a response into its Json (if not parsed yet) and checks that
		/// the answer holds the expected key.
		/// </summary>
		protected virtual Task<JsonResponse> ParseJsonResponseAsync(JsonResponse response, string key)
		{
			// A null response yields a fresh HttpLdNoResponse failure.
			if (response is null) return Task.FromResult(new JsonResponse { Success = false, Error = LDError.HttpLdNoResponse });

			// Parses only when no usable Json is present but raw bytes are, so an already parsed
			// answer is not parsed again.
			if ((response.Json is null || !response.Json.HasValues) && response.HasData)
			{
				try
				{
					response.Json = JToken.Parse(Encoding.UTF8.GetString(response.Data));
				}
				catch (Exception ex)
				{
					response.Success = false;
					response.Error = LDError.HttpLdInvalidJson;
					// The parser's message is appended to any existing ErrorMsg instead of
					// replacing it.
					response.ErrorMsg += ex.Message;
					return Task.FromResult(response);
				}
			}

			return Task.FromResult(CheckExpectedKey(response, key));
		}

		private static JsonResponse CheckExpectedKey(JsonResponse response, string key)
		{
			// With no key, or when the answer already failed (anything but Success true), the
			// response is returned untouched.
			if (string.IsNullOrEmpty(key) || response.Success != true) return response;

			// The key is matched case-insensitively, and only on a JSON object; for arrays or
			// values the lookup yields null.
			var token = (response.Json as JObject)?.GetValue(key, StringComparison.OrdinalIgnoreCase);
			if (token is null)
			{
				response.Success = false;
				// The error tells apart an object missing the key from an answer that is not an
				// object at all.
				response.Error = response.Json is JObject ? LDError.HttpLdKeyNotFound : LDError.HttpLdExpectedJsonNotFound;
			}
			else if (token.Type == JTokenType.Boolean && !(bool)token)
			{
				response.Success = false;
			}
			return response;
		}

		public bool GetJSON(string command, string key, out JObject jsonObject) => GetJSON(command, null, key, out jsonObject);

		public bool GetJSON(string command, byte[] body, string key, out JObject jsonObject)
		{
			// Runs synchronously and disposes the response when the method returns.
			using var response = AsyncHelper.RunSync(() => SendCommandAsync(command, key, body, CancellationToken.None));
			// True only for a successful answer whose Json is an object; an array answer gives
			// false with a null output.
			jsonObject = response?.Success == true ? response.Json as JObject : null;
			return jsonObject is not null;
		}

		public string GetBase64String(string command, string postData)
		{
			// An empty postData sends no body.
			var body = string.IsNullOrEmpty(postData) ? null : Encoding.UTF8.GetBytes(postData);
			using var raw = Connection?.GetRaw(command, body);
			// No connection, a failed answer or an empty body all give an empty string, so callers
			// cannot tell those apart.
			return raw?.Success == true && raw.HasData ? Convert.ToBase64String(raw.Data) : string.Empty;
		}

		#endregion

		#region Status

		/// <summary>
		/// The shorter overloads fill in StatusUpdateFunc, the 2000 ms period, CommAdapter and the
		/// thread-pool scheduler.
		/// </summary>
		public IObservable<JsonResponse> StartStatusUpdateRx() => StartStatusUpdateRx(StatusUpdateFunc, DefaultStatusInterval, CommAdapter, ThreadPoolScheduler.Instance);
		public virtual IObservable<JsonResponse> StartStatusUpdateRx(int interval) => StartStatusUpdateRx(StatusUpdateFunc, interval, CommAdapter, ThreadPoolScheduler.Instance);
		public virtual IObservable<JsonResponse> StartStatusUpdateRx(int interval, IScheduler scheduler) => StartStatusUpdateRx(StatusUpdateFunc, interval, CommAdapter, scheduler);
		public IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc) => StartStatusUpdateRx(updateFunc, DefaultStatusInterval, CommAdapter, ThreadPoolScheduler.Instance);
		public IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval) => StartStatusUpdateRx(updateFunc, interval, CommAdapter, ThreadPoolScheduler.Instance);
		public IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, IScheduler scheduler) => StartStatusUpdateRx(updateFunc, interval, CommAdapter, scheduler);
		public IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, ICommAdapter adapter) => StartStatusUpdateRx(updateFunc, interval, adapter, ThreadPoolScheduler.Instance);

		/// <summary>
		/// Polls the status every interval ms, one request at a time, skipping ticks while
		/// SuspendStatus is set. Each answer is parsed into the model before it is passed on.
		/// </summary>
		public virtual IObservable<JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, ICommAdapter adapter, IScheduler scheduler)
		{
			// The first tick fires at once, then once per period. SuspendStatus is checked when a
			// tick fires, not when its request runs, so a tick already queued still sends. Concat
			// runs the deferred requests one at a time; with a 2000 ms period and a 5000 ms
			// request, the ticks that arrive meanwhile queue and run back to back. Publish and
			// RefCount share one timer among all subscribers and stop it when the last one leaves.
			// Each call builds a new, separate poll.
			var period = TimeSpan.FromMilliseconds(interval);
			return Observable.Timer(TimeSpan.Zero, period, scheduler)
				.Where(_ => !SuspendStatus)
				.Select(_ => Observable.FromAsync(ct => RefreshStatus(updateFunc, StatusInfo.All, ct, adapter)))
				.Concat()
				.Publish()
				.RefCount();
		}

		public IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc) => StartUnbundleUpdateRx(updateFunc, DefaultStatusInterval, ThreadPoolScheduler.Instance);
		public IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, int interval) => StartUnbundleUpdateRx(updateFunc, interval, ThreadPoolScheduler.Instance);
		public IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, IScheduler scheduler) => StartUnbundleUpdateRx(updateFunc, DefaultStatusInterval, scheduler);
		public IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, int interval, IScheduler scheduler) => StartUnbundleUpdateRx(updateFunc, TimeSpan.FromMilliseconds(interval), scheduler);

		/// <summary>Polls an SDK function and passes on its raw (unparsed) answers.</summary>
		public virtual IObservable<RawResponse> StartUnbundleUpdateRx(string updateFunc, TimeSpan period, IScheduler scheduler)
		{
			// The query is built once, so the function is fixed for the life of the poll.
			var query = BuildSdkQuery(updateFunc, null);
			// Ticks are also skipped while there is no connection. The answers pass on as raw
			// responses and are not parsed into the model.
			return Observable.Timer(TimeSpan.Zero, period, scheduler)
				.Where(_ => !SuspendStatus && Connection is not null)
				.Select(_ => Observable.FromAsync(ct => Connection.GetRawAsync(query, null, ct)))
				.Concat()
				.Publish()
				.RefCount();
		}

		/// <summary>Starts polling the status into the model until disposed or cancelled.</summary>
		public virtual Task StartStatusUpdate(int interval = DefaultStatusInterval) => StartStatusUpdate(interval, CancellationToken.None);

		public virtual Task StartStatusUpdate(int interval, CancellationToken token)
		{
			// The subscriber ignores the values because RefreshStatus already updates the model;
			// errors are logged. Each call starts its own timer, so two calls poll twice as often.
			var subscription = StartStatusUpdateRx(StatusUpdateFunc, interval).Subscribe(_ => { }, ex => _logGeneral?.Error(ex));
			_statusUpdates.Add(subscription);
			// Cancelling the token disposes the subscription; Dispose on the model also stops it
			// through _statusUpdates.
			token.Register(() => subscription.Dispose());
			// Returns at once; the task does not track the poll's lifetime.
			return Task.CompletedTask;
		}

		public virtual Task<IDisposable> StartPanelInfoUpdate(int interval) => StartPanelInfoUpdate(interval, CancellationToken.None);

		public virtual Task<IDisposable> StartPanelInfoUpdate(int interval, CancellationToken token)
		{
			// Interval waits one full period before the first request, unlike the status poll, and
			// this poll does not check SuspendStatus. An answer without a JSON object keeps the
			// previous PanelInfoJson.
			var stop = Observable.Interval(TimeSpan.FromMilliseconds(interval), ThreadPoolScheduler.Instance)
				.Select(_ => Observable.FromAsync(() => RefreshStatus(StatusInfo.DevicePanel)))
				.Concat()
				.Subscribe(r => PanelInfoJson = r?.Json as JObject ?? PanelInfoJson);
			// This subscription is not added to _statusUpdates, so it ends only when the caller
			// disposes the returned handle or cancels the token.
			token.Register(() => stop.Dispose());
			return Task.FromResult(stop);
		}

		/// <summary>
		/// These overloads fall back to StatusUpdateFunc, StatusInfo.All, no cancellation and
		/// CommAdapter.
		/// </summary>
		public Task<JsonResponse> RefreshStatus(StatusInfo type) => RefreshStatus(StatusUpdateFunc, type, CancellationToken.None, CommAdapter);
		public Task<JsonResponse> RefreshStatus(StatusInfo type, CancellationToken token) => RefreshStatus(StatusUpdateFunc, type, token, CommAdapter);
		public Task<JsonResponse> RefreshStatus(string func) => RefreshStatus(func, StatusInfo.All, CancellationToken.None, CommAdapter);
		public Task<JsonResponse> RefreshStatus(string func, StatusInfo type) => RefreshStatus(func, type, CancellationToken.None, CommAdapter);
		public Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token) => RefreshStatus(func, type, token, CommAdapter);

		/// <summary>
		/// Asks the meter for its status (through the adapter when one is given, else the SDK
		/// function func) and parses the answer into the model.
		/// </summary>
		public virtual async Task<JsonResponse> RefreshStatus(string func, StatusInfo type, CancellationToken token, ICommAdapter adapter)
		{
			JsonResponse response;
			// When an adapter is given, it receives func as it is, even if empty; the
			// getStatusInfo default applies only on the SDK path.
			if (adapter is not null)
				response = await adapter.RefreshStatus(func, type, token).ConfigureAwait(false);
			else
				response = await CallSdkAsync(string.IsNullOrWhiteSpace(func) ? DefaultStatusFunc : func, null, token).ConfigureAwait(false);

			// Only a successful object answer updates StatusJson, sets IsOnline and is parsed; a
			// failure leaves IsOnline unchanged rather than clearing it.
			if (response?.Success == true && response.Json is JObject json)
			{
				StatusJson = json;
				IsOnline = true;
				await ParseJson(json).ConfigureAwait(false);
			}
			// A null answer from the adapter becomes an HttpLdNoResponse failure, so callers
			// always get a response.
			return response ?? new JsonResponse { Success = false, Error = LDError.HttpLdNoResponse };
		}

		/// <summary>Hands every property of a status answer to ExtractJsonProperty.</summary>
		public virtual async Task ParseJson(JObject json)
		{
			// Properties are handled one by one in document order and each is awaited, so flag
			// hooks run in the order their keys appear.
			if (json is null) return;
			foreach (var pair in json)
			{
				await ExtractJsonProperty(pair).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Takes the properties all meters report; nested "Status" objects are parsed in turn.
		/// Subclasses handle their own keys and pass the rest here.
		/// </summary>
		public virtual async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
		{
			var value = pair.Value;
			// Null or undefined values are skipped, so a missing reading does not overwrite the
			// current one.
			if (value is null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined) return;

			try
			{
				// Lower-casing makes keys such as "RunFlags", "runflags" and "RUNFLAGS" match the
				// same case. Keys not listed are ignored here.
				switch (pair.Key.ToLower())
				{
					case "status":
						// Nested objects recurse, so {"Status":{"RunFlags":3}} reaches the
						// runflags case below.
						if (value is JObject status) await ParseJson(status).ConfigureAwait(false);
						break;
					case "serialnumber":
					case "sserialnumber":
					case "serial":
						SerialNumber = value.ToString();
						break;
					case "fw_ver":
					case "fwver":
					case "firmwareversion":
					case "sfirmwareversion":
						FirmwareVersion = value.ToString();
						break;
					case "hw_ver":
					case "hwver":
					case "hardwareversion":
						HardwareVersion = value.ToString();
						break;
					case "shldversion":
					case "hldver":
						HldVersion = value.ToString();
						break;
					case "model":
					case "modelname":
					case "smodel":
						ModelName = value.ToString();
						break;
					case "battery":
					case "batterypercent":
						// These explicit conversions throw on non-numeric values, for example
						// "battery":"n/a". The catch below then logs the error and leaves the
						// property unchanged, while ParseJson still goes on to the other keys.
						BatteryPercent = (float)value;
						break;
					case "rssi":
						RSSI = (float)value;
						break;
					case "filecount":
					case "nfilecount":
					case "numfiles":
						FileCount = (int)value;
						break;
					case "runflags":
					case "nrunflags":
					case "uirunflags":
						var runFlags = (uint)value;
						// The hook also runs while MeterRunState is still default, so the first
						// answer sets up the run state even when the flags equal the initial 0.
						if (runFlags != MeterRunFlags || MeterRunState == default)
						{
							// The flags are stored before the hook runs, so the hook sees the new
							// value.
							MeterRunFlags = runFlags;
							await OnMeterRunFlagsChange(runFlags).ConfigureAwait(false);
						}
						break;
					case "errorflags":
					case "nerrorflags":
						var errorFlags = (uint)value;
						// Error and option hooks fire only on an actual change, so a repeated
						// value triggers nothing.
						if (errorFlags != MeterErrorFlags)
						{
							MeterErrorFlags = errorFlags;
							await OnMeterErrorFlagsChange(errorFlags).ConfigureAwait(false);
						}
						break;
					case "optionflags":
					case "uioptionflags":
						var optionFlags = (uint)value;
						if (optionFlags != OptionFlags)
						{
							OptionFlags = optionFlags;
							await OnOptionFlagsChanged(optionFlags).ConfigureAwait(false);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// The lambda defers building the message until the log writes it.
				_logGeneral?.Write(LogLevel.Debug, () => $"{ModelKey}: cannot read {pair.Key}: {ex.Message}");
			}
		}

		#endregion

		#region Properties

		/// <summary>Reads the measurement and system property sets into MeasPropsJson/SystemPropsJson.</summary>
		public virtual async Task GetAllProperties()
		{
			// The two sets are fetched one after the other. A failed call or a missing key gives
			// an empty object, so neither property is ever null after this runs.
			MeasPropsJson = (JObject)(await GetProperties(PropSetType.Measurement).ConfigureAwait(false))?["MeasProperties"] ?? new JObject();
			SystemPropsJson = (JObject)(await GetProperties(PropSetType.System).ConfigureAwait(false))?["SysProperties"] ?? new JObject();
		}

		public virtual async Task<JObject> GetProperties(PropSetType propSet)
		{
			// Only the system set sends subset=sys, for example
			// "/sdk?func=getproperties&subset=sys"; the measurement set sends no argument.
			var args = PropSetType.System == propSet ? new LDArgs { { "subset", "sys" } } : null;
			using var response = await CallSdkAsync("getproperties", args).ConfigureAwait(false);
			// Returns an empty object on failure or on a non-object answer, never null.
			return response?.Success == true ? response.Json as JObject ?? new JObject() : new JObject();
		}

		public virtual Task OnSystemPropsChanged(JObject props) => Task.CompletedTask;

		#endregion

		#region Meter Control

		/// <summary>
		/// The base ignores the flags and returns the current state, so OnMeterRunFlagsChange
		/// changes nothing until a subclass maps flags to states.
		/// </summary>
		public virtual Task<RunState> GetMeterRunState(uint flags) => Task.FromResult(MeterRunState);

		/// <summary>Works out the run state from new run flags and reports a change of state.</summary>
		public virtual async Task<RunState> OnMeterRunFlagsChange(uint flags)
		{
			var state = await GetMeterRunState(flags).ConfigureAwait(false);
			// OnMeterRunStateChange runs only on a real transition, after MeterRunState already
			// holds the new value.
			if (state != MeterRunState)
			{
				MeterRunState = state;
				await OnMeterRunStateChange(state).ConfigureAwait(false);
			}
			return state;
		}

		public virtual Task OnMeterRunStateChange(RunState runState) => Task.CompletedTask;
		public virtual Task OnMeterErrorFlagsChange(uint flags) => Task.CompletedTask;
		public virtual Task OnOptionFlagsChanged(uint flags) => Task.CompletedTask;

		/// <summary>
		/// option is passed along, but the base ChangeMeterState does not use it.
		/// </summary>
		public virtual Task ToggleMeterRunState(int option) => ChangeMeterState(option, MeterRunState);

		/// <summary>Stops a running or paused meter, else starts it; returns the meter's answer.</summary>
		public virtual async Task<JObject> ChangeMeterState(int option, RunState curState)
		{
			// Running or Paused leads to Stop, and every other state to Run. The response is
			// disposed on return, so only its Json token is handed back; the base commands give a
			// null result.
			using var response = curState == RunState.Running || curState == RunState.Paused
				? await StopAsync().ConfigureAwait(false)
				: await RunAsync().ConfigureAwait(false);
			return response?.Json as JObject;
		}

		/// <summary>Answer for commands this meter family has no route for.</summary>
		protected JsonResponse NotSupported(string what) =>
			new JsonResponse { Success = false, Error = LDError.IoErrorNotSupported, ErrorMsg = $"{what} is not supported by {GetType().Name}" };

		/// <summary>
		/// Each synchronous wrapper blocks on its async twin; subclasses override the async side.
		/// </summary>
		public JsonResponse Run() => AsyncHelper.RunSync(RunAsync);
		public virtual Task<JsonResponse> RunAsync() => Task.FromResult(NotSupported(nameof(Run)));
		public JsonResponse Pause() => AsyncHelper.RunSync(PauseAsync);
		public virtual Task<JsonResponse> PauseAsync() => Task.FromResult(NotSupported(nameof(Pause)));
		public JsonResponse Stop() => AsyncHelper.RunSync(StopAsync);
		public virtual Task<JsonResponse> StopAsync() => Task.FromResult(NotSupported(nameof(Stop)));
		public JsonResponse Store() => AsyncHelper.RunSync(StoreAsync);
		public virtual Task<JsonResponse> StoreAsync() => Task.FromResult(NotSupported(nameof(Store)));
		public JsonResponse Store(string fileName) => AsyncHelper.RunSync(() => StoreAsync(fileName));
		/// <summary>
		/// The base ignores fileName and falls back to the plain store.
		/// </summary>
		public virtual Task<JsonResponse> StoreAsync(string fileName) => StoreAsync();
		public JsonResponse Reset() => AsyncHelper.RunSync(ResetAsync);
		public virtual Task<JsonResponse> ResetAsync() => Task.FromResult(NotSupported(nameof(Reset)));
		public JsonResponse Restore() => AsyncHelper.RunSync(RestoreAsync);
		public virtual Task<JsonResponse> RestoreAsync() => Task.FromResult(NotSupported(nameof(Restore)));
		public JsonResponse Format() => AsyncHelper.RunSync(FormatAsync);
		public virtual Task<JsonResponse> FormatAsync() => Task.FromResult(NotSupported(nameof(Format)));
		public JsonResponse FormatRestore() => AsyncHelper.RunSync(FormatRestoreAsync);
		public virtual Task<JsonResponse> FormatRestoreAsync() => Task.FromResult(NotSupported(nameof(FormatRestore)));
		public JsonResponse Reboot() => AsyncHelper.RunSync(RebootAsync);
		public virtual Task<JsonResponse> RebootAsync() => Task.FromResult(NotSupported(nameof(Reboot)));

		#endregion

		#region File Transfer

		/// <summary>
		/// The base has no file list and returns an empty array.
		/// </summary>
		public virtual Task<JArray> GetDataFileList() => Task.FromResult(new JArray());

		/// <summary>
		/// The base always reports that an update is needed.
		/// </summary>
		protected virtual bool IsFileListUpdateRequired() => true;

		public JsonResponse StartUpload(string filename, string utype, long totalSize, int flags, uint crc) => AsyncHelper.RunSync(() => StartUploadAsync(filename, utype, totalSize, flags, crc));

		/// <summary>Announces an upload of totalSize bytes; a CRC of zero is not sent.</summary>
		public virtual Task<JsonResponse> StartUploadAsync(string filename, string utype, long totalSize, int flags, uint crc)
		{
			var args = new LDArgs { { "filename", filename }, { "type", utype }, { "totalsize", totalSize }, { "flags", flags } };
			// A CRC of 0 omits the crc argument entirely; a nonzero value is sent as an invariant
			// decimal, for example 4660.
			if (crc > 0) args.Add("crc", crc);
			return CallSdkAsync("startupload", args);
		}

		public JsonResponse UploadBinaryData(byte[] date, int length, int sequence, string resend) => AsyncHelper.RunSync(() => UploadBinaryDataAsync(date, length, sequence, resend, CancellationToken.None));

		/// <summary>Posts one chunk (the first length bytes of data) of an upload.</summary>
		public virtual Task<JsonResponse> UploadBinaryDataAsync(byte[] data, int length, int sequence, string resend, CancellationToken token)
		{
			// A full buffer is posted as is; otherwise the first length bytes are copied, for
			// example 1000 bytes out of a 4096-byte buffer.
			var chunk = length == data.Length ? data : data.Take(length).ToArray();
			// resend is appended verbatim, so a non-empty value has to carry its own leading '&'.
			// The answer counts as a success only if it holds a Success key that is not false.
			return SendCommandAsync($"/sdk?func=uploadchunk&chunksize={length}&seqnum={sequence}{resend}", "Success", chunk, token);
		}

		public JsonResponse EndUpload(string cause) => AsyncHelper.RunSync(() => EndUploadAsync(cause));
		/// <summary>
		/// These update and upload calls send their argument as one query parameter and pass the
		/// answer back unchecked.
		/// </summary>
		public virtual Task<JsonResponse> EndUploadAsync(string cause) => CallSdkAsync("endupload", new LDArgs { { "cause", cause } });

		public JsonResponse GetUploadStatus(string utype) => AsyncHelper.RunSync(() => GetUploadStatusAsync(utype));
		public virtual Task<JsonResponse> GetUploadStatusAsync(string utype) => CallSdkAsync("uploadstatus", new LDArgs { { "type", utype } });

		public JsonResponse StartUpdate(string utype) => AsyncHelper.RunSync(() => StartUpdateAsync(utype));
		public virtual Task<JsonResponse> StartUpdateAsync(string utype) => CallSdkAsync("startupdate", new LDArgs { { "type", utype } });

		public JsonResponse GetUpdateStatus(string utype) => AsyncHelper.RunSync(() => GetUpdateStatusAsync(utype));
		public virtual Task<JsonResponse> GetUpdateStatusAsync(string utype) => CallSdkAsync("updatestatus", new LDArgs { { "type", utype } });

		public JsonResponse FinishUpdate() => AsyncHelper.RunSync(FinishUpdateAsync);
		public virtual Task<JsonResponse> FinishUpdateAsync() => CallSdkAsync("finishupdate");

		public JsonResponse ClearErrorFlags(uint mask) => AsyncHelper.RunSync(() => ClearErrorFlagsAsync(mask));
		/// <summary>
		/// The mask goes as a decimal "codes" value, so 5 becomes codes=5.
		/// </summary>
		public virtual Task<JsonResponse> ClearErrorFlagsAsync(uint mask) => CallSdkAsync("clearerrors", new LDArgs { { "codes", mask } });

		/// <summary>
		/// The base reports no update status flags.
		/// </summary>
		public virtual Task<string> CheckUpdateStatusFlagsAsync() => Task.FromResult(string.Empty);

		#endregion

		#region Connection Mgnt

		public virtual Task<JsonResponse> DisconnectAsync() => CallSdkAsync("disconnect");
		/// <summary>
		/// The same function with all=1; the plain version sends no argument.
		/// </summary>
		public virtual Task<JsonResponse> DisconnectAllAsync() => CallSdkAsync("disconnect", new LDArgs { { "all", 1 } });

		#endregion

		#region Complex commands

		/// <summary>
		/// The base drops the cause and forwards to the four-argument overload.
		/// </summary>
		public virtual Task<JObject> StartFileDownload(string filename, string type, int storage, Stream dest, DownloadCause cause)
			=> StartFileDownload(filename, type, storage, dest);

		/// <summary>Meter families with a download route override this or the overload with a cause.</summary>
		public virtual Task<JObject> StartFileDownload(string filename, string type, int storage, Stream dest)
			=> Task.FromResult(JObject.FromObject(NotSupported(nameof(StartFileDownload)), Newtonsoft.Json.JsonSerializer.CreateDefault()));

		/// <summary>
		/// The base deletes nothing and returns null.
		/// </summary>
		public virtual Task<JObject> DeleteFile(string filename, string type, int storage) => Task.FromResult<JObject>(null);

		/// <summary>Deletes the files one by one; returns the last answer.</summary>
		public virtual async Task<JObject> DeleteFiles(List<FileNode> toDelete)
		{
			JObject last = null;
			// Files are deleted in turn from storage 0, using filename when set and name
			// otherwise. A null list deletes nothing and returns null.
			foreach (var node in toDelete ?? new List<FileNode>())
			{
				last = await DeleteFile(node.filename ?? node.name, node.type, 0).ConfigureAwait(false);
			}
			// The next file list refresh is forced after any attempt, whatever the answers, and
			// only the last answer is returned, so earlier failures are not reported.
			if (toDelete?.Count > 0) IsFileListUpdateNeeded = true;
			return last;
		}

		public virtual Task<JsonResponse> DeleteAllFiles() => Task.FromResult(NotSupported(nameof(DeleteAllFiles)));

		public virtual Task<JObject> GetTHGraphData(string filename, int offset, int metric) => Task.FromResult<JObject>(null);

		public virtual void KillAudioStream(AudioStreamKillCause cause)
		{
			// Both flags are cleared before the event, so handlers already see streaming stopped.
			MeterIsStreamingAudio = false;
			StreamingAudio = false;
			AudioStreamEnded?.Invoke(this, cause);
		}

		/// <summary>
		/// The base reports not supported, together with a default record.
		/// </summary>
		public virtual Task<(LDError, CalHistory2_t)> ReadCalHistories() => Task.FromResult((LDError.IoErrorNotSupported, default(CalHistory2_t)));
		public virtual Task<(LDError, CalCheckHistory_t)> ReadCalCheckHistories() => Task.FromResult((LDError.IoErrorNotSupported, default(CalCheckHistory_t)));

		#endregion

		#region Downloads

		public virtual async Task EndDownload(int downloadSessionId)
		{
			// The answer is disposed and its result ignored, so a failed end is not reported.
			using var response = await CallSdkAsync("enddownload", new LDArgs { { "downloadsessionid", downloadSessionId } }).ConfigureAwait(false);
		}

		/// <summary>The file at fileIndex by index alone (no name or storage: the import's set file path); the HVM200 model overrides it.</summary>
		public virtual Task StreamDownload(int fileIndex, uint fileSize, Stream outStream, DownloadStatusUpdate updateProgressBar)
			=> StreamDownload(offset => GetDataStream(string.Empty, 2, fileIndex, offset, fileSize), fileSize, outStream, updateProgressBar);

		// Get data streams for 8.1 and Classic
		protected async Task<HttpResponseMessage> GetDataStream(string filename, int path, int index, int offset, uint fileSize, bool addCrc = false)
		{
			HttpResponseMessage dwnloadStream = null;
			// This five-second limit covers only the enddownload call below; the download request
			// itself gets no token.
			CancellationTokenSource timer = new CancellationTokenSource();
			timer.CancelAfter(5000);


			// Session 0 is ended first; only if that succeeds is the download requested, otherwise
			// null is returned and the caller treats the pass as empty.
			string cmd = "/sdk?func=enddownload&downloadsessionid=0";
			using (var resp = await Connection.GetJsonAsync(cmd, null, timer.Token))
				if (resp?.Success ?? false)
				{
					// filename is inserted unencoded and path is shifted by 2, so path 2 sends
					// path=0.
					cmd = $"/download?name={filename}&path={path - 2}&index={index}&size={fileSize}&offset={offset}";
					// A nonzero offset adds state=1, which marks the request as a resume.
					cmd += offset == 0 ? string.Empty : "&state=1";
					cmd += addCrc ? "&addCrc=1" : string.Empty;

					var cookie = Connection.SessionCookie?.ToString();
					if (!string.IsNullOrEmpty(cookie))
					{
						// The session cookie replaces any earlier Cookie header on the shared
						// client, so it also goes with every later request on that client.
						Connection.Client.DefaultRequestHeaders.Remove("Cookie");
						Connection.Client.DefaultRequestHeaders.Add("Cookie", cookie);
					}

					// Returns as soon as the headers arrive, so the body is read as a stream
					// rather than buffered; the caller owns and disposes the response.
					dwnloadStream = await Connection.Client.GetAsync(cmd,
						HttpCompletionOption.ResponseHeadersRead);
				}
			return dwnloadStream;
		}

		/// <summary>
		/// The file goes into outStream whole: each pass opens the meter's stream at the bytes written so far and
		/// progress follows every block. A pass that brings nothing reports the failure; a callback answering false stops.
		/// </summary>
		protected static async Task StreamDownload(Func<int, Task<System.Net.Http.HttpResponseMessage>> open, uint fileSize, Stream outStream, DownloadStatusUpdate progress)
		{
			// Reads are done in blocks of at most 102400 bytes.
			var buffer = new byte[102400];
			int done = 0, read;
			while (done < fileSize)
			{
				// before records the position at the start of each pass, so a pass that adds
				// nothing can be detected.
				int before = done;
				using (var response = await open(done).ConfigureAwait(false))
				{
					// A null or non-OK response reads nothing, which the check after the using
					// block turns into a failure.
					if (response?.StatusCode == HttpStatusCode.OK)
					{
						using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
						// Each read is capped at the bytes still missing, so nothing past fileSize
						// is written; for 250000 bytes the reads are at most 102400, 102400 and
						// 45200.
						while (done < fileSize && (read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, fileSize - done)).ConfigureAwait(false)) > 0)
						{
							await outStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
							done += read;
							// A false answer from the callback ends the download without any Done
							// or Fail report.
							if (progress?.Invoke(DownloadState.Downloading, done, LDError.Success) == false) return;
						}
					}
				}
				// A stream that ends early but delivered some bytes makes the loop reopen at the
				// new offset; only a pass with no bytes at all fails.
				if (done == before)
				{
					progress?.Invoke(DownloadState.Fail, done, LDError.CommunicationsError);
					return;
				}
			}
			// Reached only after fileSize bytes are written; a fileSize of 0 skips the loop and
			// reports Done with 0.
			progress?.Invoke(DownloadState.Done, done, LDError.Success);
		}

		#endregion

		#region Authentication and agency

		/// <summary>Posts the credentials as JSON to the meter's login function.</summary>
		public virtual Task<JsonResponse> SendLoginCredentials(JObject userCred)
			=> SendCommandAsync("/sdk?func=login", null, Encoding.UTF8.GetBytes(userCred?.ToString() ?? "{}"), CancellationToken.None);

		/// <summary>
		/// Blocks until the logout answer arrives.
		/// </summary>
		public virtual JsonResponse Logout() => CallSdk("logout");

		/// <summary>True when the meter's user list (the ListUsers view) holds no one with the Admin permission.</summary>
		public virtual async Task<bool> MissingAdminAccount()
		{
			// The response from the user list call is disposed when the method returns.
			using var response = await new BrireTo.SDK.LDConnectionStd.Utilities.UsersDbAccess(Connection).ListUsers().ConfigureAwait(false);
			// A failed call gives false, and a user without Perm counts as having none; an empty
			// list gives true.
			return response?.Success == true && !((response.Json?["Results"]?["ListUsers"] as JArray) ?? new JArray())
				.Any(user => (((int?)user["Perm"] ?? 0) & (int)UserPermissions.Admin) != 0);
		}

		/// <summary>
		/// The shorter overloads fill in MeterType and IsAgencySupportEnabled; the base always
		/// answers not approved with no agency.
		/// </summary>
		public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version) => CheckAgencyApprovedFirmware(version, MeterType);
		public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType) => CheckAgencyApprovedFirmware(version, meterType, IsAgencySupportEnabled);
		public virtual Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled) => Task.FromResult((false, AgencyType.None));

		#endregion

		/// <summary>
		/// The base model never asks to appear in the setup manager.
		/// </summary>
		public virtual bool ShouldShowInSetupManager() => false;

		#region IDisposable

		/// <summary>
		/// A plain flag; Dispose does not set it, and it is separate from _baseDisposed.
		/// </summary>
		public virtual bool IsDisposed
		{
			get => _isDisposed;
			set => _isDisposed = value;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Runs once, and only for an explicit dispose; with disposing false nothing happens.
			if (disposing && !_baseDisposed)
			{
				_baseDisposed = true;
				// Stops every poll started through StartStatusUpdate, but not the panel poll.
				_statusUpdates.Dispose();
				// Subscribers get OnCompleted before the subject is disposed, so they see the
				// stream end normally.
				_connectionChanged.OnCompleted();
				_connectionChanged.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// The model declares no finalizer, so this only spares derived types that declare one.
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
