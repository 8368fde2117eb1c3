/*
 * Abstract base for a device connection. It holds the addressing, security and identity settings
 * of one meter, derives a URL and keys from them, and sends HTTP requests through an HttpClient
 * that derived classes supply. The constructor turns a ConnectionParams record into reactive
 * properties and settles the secure flag, port and protocol. It then wires observable pipelines so
 * that ModelKey, ConnKey and Sanitization follow the meter type, serial number and firmware
 * version. GetRawAsync parses a session cookie from responses into SessionCookie, and a
 * subscription copies that cookie into the client's default headers and the shared cookie jar.
 * GetJson and GetJsonAsync add JSON decoding, sanitized per firmware, on top of GetRaw and
 * GetRawAsync, while failed requests are offered to HandleFailure subscribers, who may ask for a
 * retry.
 */
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.Serialization;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using AsyncEventHandler = BrireTo.SDK.LorvaDex.Utilities.AsyncEventHandler<BrireTo.SDK.LorvaDex.Utilities.HandleRequestFailureEventArgs>;
#pragma warning disable SYSLIB0014

namespace BrireTo.SDK.LDConnectionStd.Base
{
    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization; the client,
    /// handler, session data, BaseUrl and keys are excluded and exist only at run time.
    /// </summary>
    [DataContract]
    public abstract class ConnectionBase : ReactiveObservableBase, ILDConnection
    {
        /// <summary>
        /// Holds the task returned by InitializeAsync at the end of the constructor, which
        /// WaitForInit awaits. InitializeAsync does its work synchronously, so this task is already
        /// complete when construction ends.
        /// </summary>
        private readonly Task _initialization;
        private ConnectionType _connectionType;
        private DeviceType _deviceType;
        private MeterType _meterType;
        private string _serialNumber;
        private string _firmwareVersion;
        private string _hldVersion;
        private string _host;
        private ushort _port;
        private string _tcpHost;
        private ushort _tcpPort;
        private string _protocol;
        private string _baseUrl;
        private bool _useSecureComm;
        private bool _useDefaultPort;
        private bool _isSecure;
        private bool _isSslCapable;
        private bool _isSslRequired;
        private bool _isAuthRequired;
        private Security _security;
        private bool _isConnected;
        /// <summary>
        /// Backing helpers for ModelKey and ConnKey; each keeps the last non-blank key its pipeline
        /// produced, starting from the key computed in the constructor.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _modelKey;
        private readonly ObservableAsPropertyHelper<string> _connKey;
        /// <summary>
        /// Flipping either toggle makes WhenAnyValue emit again, so the keys are recomputed even
        /// when meter type, serial number and connection type are unchanged; the bool values
        /// themselves carry no meaning.
        /// </summary>
        private bool _modelKeyToggle;
        private bool _connKeyToggle;
        private JObject _connectJsonObject;
        private ConnectionParams _connParams;
        private HttpMessageHandler _handler;
        private HttpClient _client;
        private string _sessionId;
        private LDCookie _sessionCookie;
        private TimeSpan _timeout;
        private JObject _userInfo;
        /// <summary>
        /// Collects the key, sanitization and cookie subscriptions so Dispose can end them
        /// together; it is set to null after disposal.
        /// </summary>
        private CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Backing helper for Sanitization, recomputed from FirmwareVersion and MeterType and
        /// starting at JsonSanitization.None.
        /// </summary>
        private ObservableAsPropertyHelper<JsonSanitization> _sanitization;

        /// <summary>
        /// Defaults used by the parameterless constructor: undefined types, empty identity strings,
        /// SlmConstants.IPv4Localhost on the non-secure default port, and no security flags. Being
        /// static, the same connectJsonObject instance is handed to every instance built from these
        /// defaults.
        /// </summary>
        protected static ConnectionParams DefaultParams = new ConnectionParams
        {
            connectionType = ConnectionType.eUndefined,
            deviceType = DeviceType.eUndefined,
            meterType = MeterType.Unknown,
            serialNumber = "",
            firmwareVersion = "",
            hldVersion = "",
            host = SlmConstants.IPv4Localhost,
            port = SlmConstants.DefaultNonSecurePort,
            useSecure = false,
            useDefaultPort = true,
            isSslCapable = false,
            isSslRequired = false,
            isAuthRequired = false,
            security = Security.eUndefined,
            daemonPath = "",
            daemonArgs = "",
            connectJsonObject = new JObject()
        };

        /// <summary>
        /// Connection setup is left to derived classes; the overloads take an optional query string
        /// and cancellation token, in blocking and async forms.
        /// </summary>
        public abstract JsonResponse Connect();
        public abstract JsonResponse Connect(string query);
        public abstract JsonResponse Connect(string query, CancellationToken ct);
        public abstract Task<JsonResponse> ConnectAsync();
        public abstract Task<JsonResponse> ConnectAsync(string query);
        public abstract Task<JsonResponse> ConnectAsync(string query, CancellationToken ct);

        /// <summary>Returns async init task of service</summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public virtual Task Initialization { get => _initialization; }

        /// <summary>
        /// Sets debug defaults and wires two header subscriptions. It awaits nothing and returns a
        /// completed task, so Initialization is finished as soon as the constructor returns.
        /// Exceptions while wiring are logged rather than thrown, which leaves CookieUpdated null
        /// if the failure comes before it is assigned.
        /// </summary>
        private Task InitializeAsync()
        {
            Task retVal = Task.CompletedTask;

            ShowDebug = false;
            ClassAndKey = string.Empty;

            try
            {
                // Each time SessionId changes, and once on subscribing with its current value, the
                // X-SessionId default header is replaced. Changes made while Client is null are
                // dropped, so a client assigned later gets the header only when SessionId changes
                // again.
                this.WhenAnyValue(x => x.SessionId)
                    .Where(_ => Client != null)
                    .Subscribe(_ =>
                    {
                        // Remove comes before Add because DefaultRequestHeaders.Add appends a
                        // further value instead of overwriting, which would send several session
                        // ids.
                        Client?.DefaultRequestHeaders.Remove("X-SessionId");
                        Client?.DefaultRequestHeaders.Add("X-SessionId", SessionId);
                    });

                // Publish().RefCount() shares one subscription to SessionCookie changes between
                // the handler below and any outside subscriber to CookieUpdated.
                CookieUpdated = this.WhenAnyValue(x => x.SessionCookie)
                    .Publish()
                    .RefCount();
                // Mirrors the cookie into the default Cookie header and into the shared cookie jar
                // keyed by BaseUrl; a null cookie removes the header and deletes the jar entry.
                // BaseUrl is read at the moment the cookie changes, so the jar key is whatever
                // RefreshBaseUrl last produced.
                CookieUpdated.Subscribe(_ =>
                {
                    string? cookie = SessionCookie?.ToString();
                    Client?.DefaultRequestHeaders.Remove("Cookie");
                    if (!string.IsNullOrEmpty(cookie))
                        Client?.DefaultRequestHeaders.Add("Cookie", cookie);

                    if (BribeLio.CookieJar != null)
                    {
                        if (SessionCookie != null)
                            BribeLio.CookieJar.SetSessionCookie(BaseUrl, SessionCookie);
                        else
                            BribeLio.CookieJar.DeleteSessionCookie(BaseUrl);
                    }
                }).DisposeWith(_disposables);
            }
            catch (Exception ex)
            {
                var exStr = ex.ToFullExceptionString();
                LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): Exception: {exStr}");
            }

            return retVal;
        }

        /// <summary>
        /// Builds an undefined, non-secure connection from DefaultParams.
        /// </summary>
        protected ConnectionBase()
            : this(DefaultParams) { }

        /// <summary>
        /// Copies the parameters into the observable properties, then derives the secure-related
        /// values in a fixed order: UseSecureComm, UseDefaultPort, IsSecure, the final Port and
        /// Protocol. Each step reads the one before it, so reordering them changes the result. The
        /// key and sanitization pipelines are created last, so they start from the settled values.
        /// </summary>
        protected ConnectionBase(ConnectionParams connParams)
        {
            this.ConnParams = connParams;

            this.ConnectionType = connParams.connectionType;
            this.DeviceType = connParams.deviceType;
            this.MeterType = connParams.meterType;
            this.SerialNumber = connParams.serialNumber;
            this.FirmwareVersion = connParams.firmwareVersion;
            this.HldVersion = connParams.hldVersion;
            this.Host = connParams.host;
            this.Port = connParams.port;
            // Secure communication is requested only for UI and LD connection types, and then only
            // when the caller asked for it or SSL is required; every other type starts with
            // UseSecureComm false.
            this.UseSecureComm = ((ConnectionType.UI == this.ConnectionType) || (ConnectionType.LD == this.ConnectionType))
                                    && (connParams.useSecure || connParams.isSslRequired);
            // UseDefaultPort is judged against the default for the chosen mode. With UseSecureComm
            // false, a port equal to DefaultNonSecurePort counts as default and DefaultSecurePort
            // does not.
            this.UseDefaultPort = this.UseSecureComm ? (SlmConstants.DefaultSecurePort == this.Port) : (SlmConstants.DefaultNonSecurePort == this.Port);
            this.IsSslCapable = connParams.isSslCapable;
            this.IsSslRequired = connParams.isSslRequired;
            this.IsAuthRequired = connParams.isAuthRequired;
            this.Security = connParams.security;
            // A timeOutMS of zero means unset and becomes 60000 ms, that is 60 seconds; any other
            // value is used as given.
            this.Timeout = TimeSpan.FromMilliseconds(connParams.timeOutMS == 0 ? 60000:connParams.timeOutMS);
            this.Id = connParams.id;
            // The cached connect JSON is the same object as in the parameters, not a copy.
            this.CachedStatusJsonObject = connParams.connectJsonObject;

            // IsSslRequired alone makes the connection secure, even for types where UseSecureComm
            // was forced false; otherwise both capability and request are needed.
            this.IsSecure = (this.IsSslCapable && this.UseSecureComm) || this.IsSslRequired;
            // When the port counted as default, it is rewritten to the default of the final
            // security mode. Example: useSecure false, isSslRequired true, a type other than UI or
            // LD, and port DefaultNonSecurePort. This gives UseSecureComm false, UseDefaultPort
            // true and IsSecure true, so Port becomes DefaultSecurePort. A non-default port is
            // kept unchanged.
            this.Port = UseDefaultPort ? (IsSecure ? SlmConstants.DefaultSecurePort : SlmConstants.DefaultNonSecurePort) : Port;

            // LD connections always use http, even when IsSecure is true; UI and every other type
            // follow IsSecure.
            switch (this.ConnectionType)
            {
                case ConnectionType.LD:
                    {
                        Protocol = "http";
                        break;
                    }
                case ConnectionType.UI:
                default:
                    {
                        Protocol = IsSecure ? "https" : "http";
                        break;
                    }
            }

            // The key is computed once up front to serve as the initial property value, so
            // ModelKey is readable before the pipeline emits.
            var meterKey = MeterKeyProvider.GetMeterKey(this.MeterType, this.SerialNumber);
            // ModelKey is recomputed from MeterType and SerialNumber whenever any watched property
            // changes; ConnectionType and ModelKeyToggle act only as triggers here. Blank results
            // are filtered out, so ModelKey keeps its previous value rather than becoming empty.
            // Updates are delivered on RxApp.MainThreadScheduler.
            _modelKey = this.WhenAnyValue(
                    x => x.MeterType,
                    x => x.SerialNumber,
                    x => x.ConnectionType,
                    x => x.ModelKeyToggle)
                .Select(y =>
                {
                    return MeterKeyProvider.GetMeterKey(this.MeterType,
                        this.SerialNumber);
                })
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToProperty(this, x => x.ModelKey, meterKey, false, RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);

            // The local variable is reused to hold the initial ConnKey.
            meterKey = MeterKeyProvider.GetConnectionKey(this.MeterType, this.SerialNumber, this.ConnectionType);
            // ConnKey follows the same rules as ModelKey, except that the key itself includes
            // ConnectionType and ConnKeyToggle forces the recomputation.
            _connKey = this.WhenAnyValue(
                    x => x.MeterType,
                    x => x.SerialNumber,
                    x => x.ConnectionType,
                    x => x.ConnKeyToggle)
                .Select(y =>
                {
                    return MeterKeyProvider.GetConnectionKey(this.MeterType,
                        this.SerialNumber,
                        this.ConnectionType);
                })
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToProperty(this, x => x.ConnKey, meterKey, false, RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);

            // Sanitization is recomputed whenever FirmwareVersion or MeterType changes; unlike the
            // keys, no scheduler is passed and no values are filtered.
            _sanitization = this.WhenAnyValue(
                x => x.FirmwareVersion,
                x => x.MeterType)
                .Select(y =>
                {
                    return this.DetermineNeededSanitization(y.Item1, y.Item2);
                })
                .ToProperty(this, x => x.Sanitization,
                    JsonSanitization.None)
                .DisposeWith(_disposables);

            // Runs last, after every property is set. Client is still null here, so the first
            // emission of each subscription changes no headers; with SessionCookie also null, the
            // cookie subscription asks the cookie jar, when one exists, to delete the entry for
            // the still unset BaseUrl.
            _initialization = InitializeAsync();
        }

        /// <summary>Connection Type AKA NetworkConnection, USBConnection, Offline</summary>
        [DataMember]
        public ConnectionType ConnectionType { get => _connectionType; set => this.RaiseAndSetIfChanged(ref _connectionType, value); }

        /// <summary>Device Type returned by 'Who'?</summary>
        [DataMember]
        public DeviceType DeviceType { get => _deviceType; set => this.RaiseAndSetIfChanged(ref _deviceType, value); }

        /// <summary>Meter Type Returned by 'Who'?</summary>
        [DataMember]
        public MeterType MeterType { get => _meterType; set => this.RaiseAndSetIfChanged(ref _meterType, value); }

        /// <summary>Serial Number returned by 'Who'?</summary>
        [DataMember]
        public string SerialNumber { get => _serialNumber; set => this.RaiseAndSetIfChanged(ref _serialNumber, value); }

        /// <summary>Firmware version returned by 'Who'?</summary>
        [DataMember]
        public string FirmwareVersion { get => _firmwareVersion; set => this.RaiseAndSetIfChanged(ref _firmwareVersion, value); }

        /// <summary>HLD Version returned by 'Who'?</summary>
        [DataMember]
        public string HldVersion { get => _hldVersion; set => this.RaiseAndSetIfChanged(ref _hldVersion, value); }

        [DataMember]
        public string Host { get => _host; set => this.RaiseAndSetIfChanged(ref _host, value); }

        [DataMember]
        public ushort Port { get => _port; set => this.RaiseAndSetIfChanged(ref _port, value); }

        [DataMember]
        public string TcpHost { get => _tcpHost; set => this.RaiseAndSetIfChanged(ref _tcpHost, value); }

        [DataMember]
        public ushort TcpPort { get => _tcpPort; set => this.RaiseAndSetIfChanged(ref _tcpPort, value); }

        [DataMember]
        public string Protocol { get => _protocol; set => this.RaiseAndSetIfChanged(ref _protocol, value); }

        /// <summary>
        /// Not serialized; RefreshBaseUrl rebuilds it from Protocol, Host and Port, and it is null
        /// until that runs or a caller sets it.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public string BaseUrl { get => _baseUrl; set => this.RaiseAndSetIfChanged(ref _baseUrl, value); }

        [DataMember]
        public bool UseSecureComm { get => _useSecureComm; set => this.RaiseAndSetIfChanged(ref _useSecureComm, value); }

        [DataMember]
        public bool UseDefaultPort { get => _useDefaultPort; set => this.RaiseAndSetIfChanged(ref _useDefaultPort, value); }

        /// <summary>Is true based on Connection Params</summary>
        [DataMember]
        public bool IsSecure { get => _isSecure; set => this.RaiseAndSetIfChanged(ref _isSecure, value); }

        [DataMember]
        public bool IsSslCapable { get => _isSslCapable; set => this.RaiseAndSetIfChanged(ref _isSslCapable, value); }

        [DataMember]
        public bool IsSslRequired { get => _isSslRequired; set => this.RaiseAndSetIfChanged(ref _isSslRequired, value); }

        [DataMember]
        public bool IsAuthRequired { get => _isAuthRequired; set => this.RaiseAndSetIfChanged(ref _isAuthRequired, value); }

        [DataMember]
        public Security Security { get => _security; set => this.RaiseAndSetIfChanged(ref _security, value); }

        [DataMember]
        public bool IsConnected { get => _isConnected; set => this.RaiseAndSetIfChanged(ref _isConnected, value); }

        /// <summary>
        /// Reads the helper's last accepted value; after Dispose the pipeline is gone and the value
        /// no longer follows property changes.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public virtual string ModelKey { get => _modelKey.Value; }

        [JsonIgnore]
        [IgnoreDataMember]
        public virtual string ConnKey { get => _connKey.Value; }

        [JsonIgnore]
        [IgnoreDataMember]
        public virtual bool ModelKeyToggle { get => _modelKeyToggle; set => this.RaiseAndSetIfChanged(ref _modelKeyToggle, value); }

        [JsonIgnore]
        [IgnoreDataMember]
        public virtual bool ConnKeyToggle { get => _connKeyToggle; set => this.RaiseAndSetIfChanged(ref _connKeyToggle, value); }

        /// <summary>
        /// Fed from connectJsonObject of ConnectionParams in the constructor and written back by
        /// GetConnParamsFromProperties.
        /// </summary>
        [DataMember]
        public JObject CachedStatusJsonObject { get => _connectJsonObject; set => this.RaiseAndSetIfChanged(ref _connectJsonObject, value); }

        [DataMember]
        public ConnectionParams ConnParams { get => _connParams; set => this.RaiseAndSetIfChanged(ref _connParams, value); }

        [JsonIgnore]
        [IgnoreDataMember]
        public HttpMessageHandler Handler { get => _handler; set => this.RaiseAndSetIfChanged(ref _handler, value); }

        [JsonIgnore]
        [IgnoreDataMember]
        public HttpClient Client { get => _client; set => this.RaiseAndSetIfChanged(ref _client, value); }

        /// <summary>
        /// Setting this replaces the X-SessionId default header on Client, provided Client is not
        /// null at that moment.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public string SessionId { get => _sessionId; set => this.RaiseAndSetIfChanged(ref _sessionId, value); }

        /// <summary>
        /// Setting this updates the Cookie default header and the cookie jar through CookieUpdated;
        /// GetRawAsync sets it from Set-Cookie headers.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public LDCookie SessionCookie { get => _sessionCookie; set => this.RaiseAndSetIfChanged(ref _sessionCookie, value); }

        /// <summary>
        /// Set from timeOutMS in the constructor; nothing in this class passes it to Client.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public TimeSpan Timeout { get => _timeout; set => this.RaiseAndSetIfChanged(ref _timeout, value); }

        [JsonIgnore]
        [IgnoreDataMember]
        public JObject LoginUserInfo { get => _userInfo; set => this.RaiseAndSetIfChanged(ref _userInfo, value); }

        /// <summary>
        /// Plain auto property without change notification, unlike the others; it is copied to and
        /// from ConnectionParams.id and compared by IsEquivalent.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Shared stream of SessionCookie values, including the current value on subscribing; it is
        /// null if InitializeAsync failed before assigning it.
        /// </summary>
        public IObservable<LDCookie> CookieUpdated { get; protected set; }
        public bool ShowDebug { get; set; }

        public string ClassAndKey { get; set; }

        /// <summary>
        /// Raised by GetRawAsync for every failed or missing response. A handler sets Retry on the
        /// args to send the request again and may replace its cancellation token.
        /// </summary>
        public event AsyncEventHandler HandleFailure;

        /// <summary>
        /// The argument is ignored; this default returns a new HttpClientHandler on each call.
        /// </summary>
        public virtual Task<HttpMessageHandler> GetHandler(HttpMessageHandler handler)
        {
            return Task.FromResult<HttpMessageHandler>(new HttpClientHandler());
        }

        /// <summary>
        /// Returns null here, so without an override there is no Client and every GetRawAsync call
        /// ends in the failure path.
        /// </summary>
        public virtual Task<HttpClient> CreateHttpClient(HttpMessageHandler handler)
        {
            return Task.FromResult<HttpClient>(null);
        }

        /// <summary>
        /// Does nothing by default; GetRawAsync calls it after an unexpected exception and
        /// SetToSecure after switching to secure settings.
        /// </summary>
        public virtual Task RefreshHttpClient()
        {
            return Task.CompletedTask;
        }

        public JsonSanitization Sanitization
        {
            get => _sanitization.Value;
        }

        /// <summary>
        /// Chooses how much JSON cleanup responses need. 730 meters with firmware at least
        /// "1.11306", and all X21 meters, get Firmware; every type that is neither 730 nor X21 gets
        /// None. A 730 below that version matches neither branch and keeps the initial All.
        /// </summary>
        private JsonSanitization DetermineNeededSanitization(string fwVersion, MeterType meterType)
        {
            JsonSanitization retVal = JsonSanitization.All;

            if (((meterType.Is730()) &&
                (fwVersion.VersionGreaterOrEqualTo("1.11306"))) ||
                meterType.IsX21())
            {
                retVal = JsonSanitization.Firmware;
            }
            else if( (!meterType.Is730()) &&
                     (!meterType.IsX21()))
            {
                retVal = JsonSanitization.None;
            }

            return retVal;
        }

        /// <summary>
        /// The synchronous overloads pass into the body-and-token overload, which runs GetRawAsync
        /// through AsyncHelper.RunSync and returns its result.
        /// </summary>
        public virtual RawResponse GetRaw(string query)
        {
            return GetRaw(query, null, CancellationToken.None);
        }

        public virtual RawResponse GetRaw(string query, byte[] body)
        {
            return GetRaw(query, body, CancellationToken.None);
        }

        public virtual RawResponse GetRaw(string query, byte[] body, CancellationToken ct)
        {
            return AsyncHelper.RunSync(() => GetRawAsync(query, body, ct));
        }

        public virtual Task<RawResponse> GetRawAsync(string query)
        {
            return GetRawAsync(query, null, CancellationToken.None);
        }

        public virtual Task<RawResponse> GetRawAsync(string query, byte[] body)
        {
            return GetRawAsync(query, body, CancellationToken.None);
        }

        /// <summary>
        /// Sends one request and repeats it only while a HandleFailure handler asks for a retry. An
        /// HttpRequestException is counted and logged, then treated as a failed response with a
        /// null Response, so without a handler it ends the loop at once. Any other exception,
        /// cancellation included, ends the loop, calls RefreshHttpClient and returns Success false
        /// with LDError.NetworkException.
        /// </summary>
        public virtual async Task<RawResponse> GetRawAsync(string query, byte[] body, CancellationToken ct)
        {
            var retVal = new RawResponse();
            bool done = false;
            var exceptionCnt = 0;
            var cr = Environment.NewLine;

            // Three exceptions end the loop even if the handler keeps asking for a retry. Retries
            // after failures without an exception are not counted, so they continue as long as the
            // handler sets Retry.
            while ((!done) && (exceptionCnt < 3))
            {
                try
                {
                    HttpResponseMessage response = null;
                    HttpRequestMessage req = null;
                    ByteArrayContent content = null;
                    try
                    {
                        // A null or empty body sends GET; any other body sends POST with the bytes
                        // as content.
                        if (body == null || body.Length == 0)
                        {
                            req = new HttpRequestMessage(HttpMethod.Get, query);
                        }
                        else
                        {
                            content = new ByteArrayContent(body);
                            req = new HttpRequestMessage(HttpMethod.Post, query) { Content = content };
                        }

                        // With no Client, response stays null and the request falls through to the
                        // failure handling below.
                        if (Client != null)
                        {
                            // Adds the current session cookie to this request only, alongside any
                            // Cookie default header.
                            var cookie = SessionCookie?.ToString();
                            if (!string.IsNullOrEmpty(cookie))
                                req.Headers.Add("Cookie", cookie);
                            response = await Client.SendAsync(req, ct).ConfigureAwait(false);
                        }
                    }
                    catch (HttpRequestException hre)
                    {
                        exceptionCnt++;
                        var hreStr = hre.ToFullExceptionString();
                        LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): GetRawAsync({Client?.BaseAddress}): query = {query}{cr} Exception count = {exceptionCnt}:{cr}HttpRequestException: {hreStr}");
                    }
                    finally
                    {
                        // Request and content are disposed after sending, whether or not sending
                        // threw; the response is a separate object and is read afterwards.
                        req?.Dispose();
                        content?.Dispose();
                    }

                    // Comparing with true treats a null response, from an exception or a missing
                    // Client, as a failure.
                    if (response?.IsSuccessStatusCode == true)
                    {
                        if (response.Headers.Contains("Set-Cookie"))
                        {
                            foreach (var value in response.Headers.GetValues("Set-Cookie"))
                            {
                                // Only the first Set-Cookie value containing sessionid, in any
                                // letter case, is parsed. Assigning it fires the cookie
                                // subscription, which updates the default headers and the cookie
                                // jar.
                                if (value.ToLower().Contains("sessionid"))
                                {
                                    SessionCookie = LDCookie.Parse(value);
                                    break;
                                }
                            }
                        }

                        retVal.Data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        retVal.Success = true;
                        done = true;
                        exceptionCnt = 0;
                    }
                    else
                    {
                        // Copying the delegate to a local means a handler removed between the null
                        // check and the call cannot cause a null invocation.
                        var handler = HandleFailure;
                        if (handler != null)
                        {
                            var args = new HandleRequestFailureEventArgs()
                            {
                                Query = query,
                                Payload = body,
                                Response = response,
                                CancelationToken = ct
                            };

                            // Handlers are awaited before Retry is read, so any async work they do
                            // completes before the decision.
                            await handler.Invoke(this, args);

                            if (args.Retry)
                            {
                                // A retry leaves done false and may swap in the handler's token
                                // for the next SendAsync.
                                ct = args.CancelationToken;
                            }
                            else
                            {
                                done = true;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    }

                    response = null;
                    req = null;
                    content = null;
                }
                catch (Exception ex)
                {
                    // Any exception other than HttpRequestException, such as cancellation or a
                    // failure reading the body, ends the loop without a retry.
                    done = true;
                    // Called before logging, so a derived class can rebuild its client before the
                    // next request.
                    await RefreshHttpClient();
                    var exStr = ex.ToFullExceptionString();
                    LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): GetRawAsync(): Exception: {exStr}");
                    retVal.Success = false;
                    retVal.Error = LDError.NetworkException;
                    retVal.ErrorMsg = retVal.ErrorMsg.AppendMessage(exStr);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Streams the body of a GET for the query; a relative query is resolved against
        /// Client.BaseAddress.
        /// </summary>
        public virtual Task<Stream> GetStreamAsync(string query, CancellationToken ct)
        {
            return Client.GetStreamAsync(query);
        }

        public virtual JsonResponse GetJson(string query)
        {
            return GetJson(query, null, CancellationToken.None);
        }

        public virtual JsonResponse GetJson(string query, byte[] body)
        {
            return GetJson(query, body, CancellationToken.None);
        }

        /// <summary>
        /// Blocking counterpart of GetJsonAsync. A failed raw response gives an empty default
        /// JsonResponse, and an exception, usually from parsing, gives Success false with
        /// LDError.HttpLdInvalidJson.
        /// </summary>
        public virtual JsonResponse GetJson(string query, byte[] body, CancellationToken ct)
        {
            JsonResponse retVal = null;

            try
            {
                // The raw response is disposed once its data has been converted.
                using (var raw = GetRaw(query, body, ct))
                {
                    if (raw?.Success == true)
                    {
                        // Parsing applies the current Sanitization level, which depends on meter
                        // type and firmware.
                        retVal = raw.JsonResponseFromRawResponse(Sanitization);
                    }
                }
            }
            catch (Exception ex)
            {
                var exStr = ex.ToFullExceptionString();
                LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): GetJson(): Exception: {exStr}");
                retVal = new JsonResponse()
                {
                    Success = false,
                    Error = LDError.HttpLdInvalidJson,
                    ErrorMsg = $"Exception: {exStr}"
                };
            }

            // Never returns null: a failed raw request falls back to a new JsonResponse with its
            // default field values.
            return retVal ?? new JsonResponse();
        }

        public virtual Task<JsonResponse> GetJsonAsync(string query)
        {
            return GetJsonAsync(query, null, CancellationToken.None);
        }

        public virtual Task<JsonResponse> GetJsonAsync(string query, byte[] body)
        {
            return GetJsonAsync(query, body, CancellationToken.None);
        }

        /// <summary>
        /// Async form of GetJson with the same three outcomes: a parsed response, an empty default
        /// response when the raw request failed, or HttpLdInvalidJson on an exception.
        /// </summary>
        public virtual async Task<JsonResponse> GetJsonAsync(string query, byte[] body, CancellationToken ct)
        {
            JsonResponse retVal = null;

            try
            {
                using (var raw = await GetRawAsync(query, body, ct).ConfigureAwait(false))
                {
                    if (raw?.Success == true)
                    {
                        // Unlike the raw call, this await has no ConfigureAwait(false), so it
                        // resumes on the captured context.
                        retVal = await raw.JsonResponseFromRawResponseAsync(Sanitization);
                    }
                }
            }
            catch (Exception ex)
            {
                var exStr = ex.ToFullExceptionString();
                LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): GetJsonAsync(): Exception: {exStr}");
                retVal = new JsonResponse()
                {
                    Success = false,
                    Error = LDError.HttpLdInvalidJson,
                    ErrorMsg = $"Exception: {exStr}"
                };
            }

            return retVal ?? new JsonResponse();
        }

        public virtual string AppendQuery(string query)
        {
            return AppendQuery(this.BaseUrl, query);
        }

        public virtual string AppendQuery(string url, string query)
        {
            string retVal = query;
            string separator = string.Empty;

            if (!string.IsNullOrWhiteSpace(url))
            {
                if (!url.EndsWith("/"))
                {
                    separator = "/";
                }
                if (query.StartsWith("/"))
                {
                    if (string.IsNullOrEmpty(separator))
                    {
                        // Every leading slash is removed because the URL already ends with one.
                        while (query.StartsWith("/"))
                        {
                            query = query.Substring(1);
                        }
                    }
                    else
                    {
                        separator = string.Empty;
                    }
                }

                retVal = url + separator + query;
            }

            return retVal;
        }

        /// <summary>
        /// Awaits the construction-time task; because that task is already complete, this returns
        /// at once unless Initialization is overridden.
        /// </summary>
        public virtual async Task WaitForInit()
        {
            await this.Initialization;
        }

        /// <summary>
        /// Rebuilds BaseUrl from protocol, host and an optional port, then points Client at it if a
        /// client exists.
        /// </summary>
        public Task RefreshBaseUrl()
        {
            // The port is left out of the URL only when it is the default port of the protocol.
            // For example, http on DefaultSecurePort keeps the explicit port.
            var portStr = ("https" == Protocol ? SlmConstants.DefaultSecurePort : SlmConstants.DefaultNonSecurePort) == this.Port ? string.Empty : $":{Port}";

            BaseUrl = Protocol + "://" + Host + portStr;
            if (Client != null)
            {
                try
                {
                    var url = new Uri(BaseUrl);
                    // Uri equality decides whether to assign, so an unchanged address is not set
                    // again.
                    if (Client.BaseAddress != url)
                    {
                        Client.BaseAddress = url;
                    }
                }
                catch(Exception ex)
                {
                    // A malformed URL or a refused BaseAddress change is only logged; BaseUrl
                    // keeps the new string even then.
                    var exStr = ex.ToFullExceptionString();
                    LogFileStd.WriteLog($"{DateTime.Now:dd HH:mm:ss.fffff}: ConnectionBase({ModelKey}): RefreshBaseUrl(): Exception: {exStr}");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Flipping the toggles makes both key pipelines emit again, so ModelKey and ConnKey are
        /// recomputed from the current values; the new keys arrive through
        /// RxApp.MainThreadScheduler, not necessarily before this returns.
        /// </summary>
        public Task RefreshAllKeys()
        {
            ModelKeyToggle = !ModelKeyToggle;
            ConnKeyToggle = !ConnKeyToggle;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Converts the current settings with Newtonsoft's default object conversion.
        /// </summary>
        public virtual JObject GetConnParamsAsJson()
        {
            return JObject.FromObject(GetConnParamsFromProperties());
        }

        /// <summary>
        /// Snapshot of the current properties in the shape the constructor accepts. Daemon fields
        /// are always blank, and Protocol, BaseUrl, TcpHost, TcpPort and Timeout are not carried,
        /// so a connection rebuilt from it derives protocol and port again.
        /// </summary>
        public virtual ConnectionParams GetConnParamsFromProperties()
        {
            var retVal = new ConnectionParams()
            {
                connectionType = this.ConnectionType,
                deviceType = this.DeviceType,
                meterType = this.MeterType,
                serialNumber = this.SerialNumber,
                firmwareVersion = this.FirmwareVersion,
                hldVersion = this.HldVersion,
                host = this.Host,
                port = this.Port,
                useSecure = this.UseSecureComm,
                useDefaultPort = this.UseDefaultPort,
                isSslCapable = this.IsSslCapable,
                isSslRequired = this.IsSslRequired,
                isAuthRequired = this.IsAuthRequired,
                security = this.Security,
                daemonPath = string.Empty,
                daemonArgs = string.Empty,
                id = this.Id,
                connectJsonObject = CachedStatusJsonObject
            };

            return retVal;
        }

        /// <summary>
        /// Uses the cached ConnKey and computes the key directly only when the helper holds null.
        /// </summary>
        public override string ToString()
        {
            return ConnKey ?? MeterKeyProvider.GetConnectionKey(this.MeterType, this.SerialNumber, this.ConnectionType);
        }

        /// <summary>
        /// Switches to SSL-required security on the given protocol and the default secure port;
        /// IsSecure, UseDefaultPort and BaseUrl are not changed here.
        /// </summary>
        public void SetToSecure(string protocol)
        {
            UseSecureComm = true;
            Security = Security.SslRequired;
            Protocol = protocol;
            Port = SlmConstants.DefaultSecurePort;
            this.RefreshHttpClient();
        }

        /// <summary>
        /// Compares settings and state field by field and returns false for null. Meter type and
        /// serial number count only through ConnKey; Protocol, UseSecureComm, Security, Timeout and
        /// the session are not compared.
        /// </summary>
        public bool IsEquivalent(ILDConnection connection)
        {
            bool retVal = false;

            if (connection != null)
            {
                retVal = true;
                retVal &= connection.IsAuthRequired == this.IsAuthRequired;
                retVal &= connection.Id == this.Id;
                retVal &= connection.Host == this.Host;
                retVal &= connection.Port == this.Port;
                retVal &= connection.BaseUrl == this.BaseUrl;
                retVal &= connection.DeviceType == this.DeviceType;
                retVal &= connection.FirmwareVersion == this.FirmwareVersion;
                retVal &= connection.HldVersion == this.HldVersion;
                retVal &= connection.ConnectionType == this.ConnectionType;
                retVal &= connection.ConnKey == this.ConnKey;
                // Connection state counts too, so a connected and a disconnected copy of the same
                // device are not equivalent.
                retVal &= connection.IsConnected == this.IsConnected;
                retVal &= connection.IsSecure == this.IsSecure;
                retVal &= connection.IsSslCapable == this.IsSslCapable;
                retVal &= connection.IsSslRequired == this.IsSslRequired;
            }

            return retVal;
        }

        #region IDisposable

        private bool _isDisposed;

        public virtual bool IsDisposed { get => _isDisposed; set => this.RaiseAndSetIfChanged(ref _isDisposed, value); }

        /// <summary>
        /// Disposes the subscriptions, handler and client once; the fields are nulled in the
        /// finally block even if one Dispose throws. The base class is disposed on every call,
        /// including repeated ones.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        try
                        {
                            _disposables?.Dispose();
                            _handler?.Dispose();
                            _client?.Dispose();
                        }
                        finally
                        {
                            // With the fields nulled, a second call finds nothing to dispose, and
                            // later Client reads return null.
                            _disposables = null;
                            _handler = null;
                            _client = null;
                        }
                    }
                    // Runs for disposing false as well, so a finalizer call also marks the object
                    // disposed.
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion IDisposable
    }
}
