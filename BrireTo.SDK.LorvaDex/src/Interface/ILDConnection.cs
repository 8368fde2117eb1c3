/*
 * Defines a connection to a device: identity and firmware fields, HTTP and TCP host and port,
 * security and authentication flags, a session id and cookie, and the HttpClient with its handler.
 * Requests come in sync and async pairs that return JSON, raw bytes or a stream, with optional
 * body bytes and cancellation token. It is also disposable, async-initializable and an activatable
 * ReactiveUI view model, and WaitForInit can be awaited before requests. CookieUpdated is an
 * observable stream of LDCookie values, and HandleFailure is an async event carrying request
 * failure details.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILDConnection : IDisposable, IAsyncInitialization, IActivatableViewModel
{
	IObservable<LDCookie> CookieUpdated { get; }

	ConnectionType ConnectionType { get; set; }
	DeviceType DeviceType { get; set; }
	MeterType MeterType { get; set; }
	string SerialNumber { get; set; }
	string FirmwareVersion { get; set; }
	string HldVersion { get; set; }
	string Host { get; set; }
	ushort Port { get; set; }
	string TcpHost { get; set; }
	ushort TcpPort { get; set; }
	string Protocol { get; set; }
	string BaseUrl { get; set; }
		
	bool UseSecureComm { get; set; }
	bool UseDefaultPort { get; set; }
	bool IsSecure { get; set; }
	bool IsSslCapable { get; set; }
	bool IsSslRequired { get; set; }
	bool IsAuthRequired { get; set; }

	Security Security { get; set; }
	bool IsConnected { get; set; }
	bool IsDisposed { get; set; }
	int Id { get; }
	string ModelKey { get; }
	string ConnKey { get; }

	JObject CachedStatusJsonObject { get; set; }

	/// <summary>
	/// Marked JsonIgnore for Newtonsoft.Json; GetConnParamsAsJson and GetConnParamsFromProperties
	/// are the explicit routes to these parameters.
	/// </summary>
	[JsonIgnore]
	ConnectionParams ConnParams { get; set; }
	HttpMessageHandler Handler { get; set; }
	HttpClient Client { get; set; }
	string SessionId { get; set; }
	LDCookie SessionCookie { get; set; }
	TimeSpan Timeout { get; set; }

	JObject LoginUserInfo { get; set; }
	bool ShowDebug { get; set; }
	string ClassAndKey { get; set; }
	JsonSanitization Sanitization { get; }
	JsonResponse Connect();
	JsonResponse Connect(string query);
	JsonResponse Connect(string query, CancellationToken token);
	Task<JsonResponse> ConnectAsync();
	Task<JsonResponse> ConnectAsync(string query);
	Task<JsonResponse> ConnectAsync(string query, CancellationToken token);
	/// <summary>
	/// Each request kind has three overloads: query only, query with body bytes, and query with
	/// body plus a cancellation token.
	/// </summary>
	RawResponse GetRaw(string query);
	RawResponse GetRaw(string query, byte[] body);
	RawResponse GetRaw(string query, byte[] body, CancellationToken ct);
	Task<RawResponse> GetRawAsync(string query);
	Task<RawResponse> GetRawAsync(string query, byte[] body);
	Task<RawResponse> GetRawAsync(string query, byte[] body, CancellationToken ct);
	Task<Stream> GetStreamAsync(string query, CancellationToken ct);
	JsonResponse GetJson(string query);
	JsonResponse GetJson(string query, byte[] body);
	JsonResponse GetJson(string query, byte[] body, CancellationToken ct);
	Task<JsonResponse> GetJsonAsync(string query);
	Task<JsonResponse> GetJsonAsync(string query, byte[] body);
	Task<JsonResponse> GetJsonAsync(string query, byte[] body, CancellationToken ct);
	string AppendQuery(string query);
	string AppendQuery(string url, string query);
	Task WaitForInit();
	Task RefreshAllKeys();
	Task RefreshBaseUrl();
	JObject GetConnParamsAsJson();
	ConnectionParams GetConnParamsFromProperties();
	/// <summary>
	/// GetHandler maps a given handler to another asynchronously, and CreateHttpClient builds a
	/// client from a handler; RefreshHttpClient takes no arguments.
	/// </summary>
	Task<HttpMessageHandler> GetHandler(HttpMessageHandler handler);
	Task<HttpClient> CreateHttpClient(HttpMessageHandler handler);
	Task RefreshHttpClient();
	event AsyncEventHandler<HandleRequestFailureEventArgs> HandleFailure;
	void SetToSecure(string protocol);
	bool IsEquivalent(ILDConnection connection);
}
