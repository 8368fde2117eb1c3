/*
 * Wraps an HTTP JSON status connection to a device on top of ConnectionBase. Constructors start
 * InitializeAsync at once, and the static factories return an instance only once that task
 * completes. Initialization refreshes keys and the base URL, settles on a message handler, then
 * builds the HttpClient for that URL. ConnectAsync sends a status query, caches the returned
 * JObject, turns an "Error" result into a failed response and mirrors status fields under long and
 * short names. Failures come back as JsonResponse values carrying an LDError code rather than as
 * exceptions.
 */
using System.Reactive.Disposables;
using System.Runtime.Serialization;

using BrireTo.SDK.LorvaDex.Interface;

using CommunityToolkit.Mvvm.DependencyInjection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ReactiveUI;

using System.Net.Http;

using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LDConnectionStd.Models
{
   [DataContract]
   public class Connection : BrireTo.SDK.LDConnectionStd.Base.ConnectionBase
   {
      private readonly Task _initialization;

      private bool _isDisposed;
      private CompositeDisposable? _disposables;

      /// <summary>
      /// Completes only after the new connection's initialization has finished, so the caller gets
      /// a connection whose HttpClient is already built; the other overloads differ only in the
      /// constructor they call.
      /// </summary>
      public static Task<Connection> FactoryCreateAsync()
      {
         Connection conn = new();
         return conn.FactoryInitializeAsync();
      }

      public static Task<Connection> FactoryCreateAsync(ConnectionParams connParams)
      {
         Connection conn = new(connParams);
         return conn.FactoryInitializeAsync();
      }

      public static Task<Connection> FactoryCreateAsync(ConnectionParams connParams, HttpMessageHandler handler)
      {
         Connection conn = new(connParams, handler);
         return conn.FactoryInitializeAsync();
      }

      /// <summary>
      /// Awaits the stored initialization task and returns this instance, so construction plus
      /// initialization form one Task&lt;Connection&gt;; an exception from initialization surfaces
      /// here.
      /// </summary>
      private async Task<Connection> FactoryInitializeAsync()
      {
         await Initialization;
         return this;
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public override Task Initialization => _initialization;
      /// <summary>
      /// Order matters: base initialization finishes first, and keys and the base URL are refreshed
      /// next because CreateHttpClient reads BaseUrl; only then is the handler chosen and the
      /// client built from it.
      /// </summary>
      private async Task InitializeAsync()
      {
         await base.Initialization;

         await RefreshAllKeys();
         await RefreshBaseUrl();

         Handler = await GetHandler(Handler);

         Client = await CreateHttpClient(Handler);
      }

      public Connection() : this(DefaultParams) { }
      public Connection(ConnectionParams connParams) : this(connParams, null) { }
      /// <summary>
      /// The handler, possibly null, is stored before initialization starts so InitializeAsync can
      /// pass it to GetHandler; the initialization task is created last.
      /// </summary>
      public Connection(ConnectionParams connParams, HttpMessageHandler? handler) : base(connParams)
      {
         Handler = handler;

         _disposables = [];

         _initialization = InitializeAsync();
      }

      public override bool IsDisposed
      {
         get => _isDisposed;
         set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
      }

      /// <summary>
      /// Prefers the supplied handler, then what the registered IHttpClientFactory yields through
      /// GetHttpClientHandler, and finally a new HttpClientHandler with cookies disabled; the
      /// returned task is already complete.
      /// </summary>
      public override Task<HttpMessageHandler?> GetHandler(HttpMessageHandler? handler) 
         => Task.FromResult<HttpMessageHandler?>(handler ?? Ioc.Default.GetService<IHttpClientFactory>()?.GetHttpClientHandler() ?? new HttpClientHandler
         {
            UseCookies = false
         });

      /// <summary>
      /// Uses the given handler only when it is an HttpClientHandler; any other value, including
      /// null, is replaced by one from GetHandler(null). Exceptions, such as a BaseUrl that is not
      /// an absolute URI, are swallowed and null is returned.
      /// </summary>
      public override async Task<HttpClient?> CreateHttpClient(HttpMessageHandler handler)
      {
         HttpClient? client = null;

         try
         {
            bool createdLocal = false;

            if (handler is not HttpClientHandler)
            {
               handler = await GetHandler(null);
               createdLocal = true;
            }

            // The second argument is disposeHandler: a caller's HttpClientHandler survives
            // disposal of the client, while a handler created here is owned and disposed with it.
            client = new(handler, createdLocal)
            {
               Timeout = Timeout,
               BaseAddress = new Uri(BaseUrl)
            };

            client.DefaultRequestHeaders.ConnectionClose = false;
         }
         catch (Exception ex)
         {
            ex.ToFullExceptionString();
         }

         return client;
      }

      /// <summary>
      /// Disposes any current client, waits a second, re-reads the base URL and builds a new
      /// client; passing null makes CreateHttpClient create and own a fresh handler instead of
      /// reusing Handler. Callers resume a second after the new client exists.
      /// </summary>
      public override async Task RefreshHttpClient()
      {
         if (Client is not null)
         {
            Client.Dispose();

            await Task.Delay(1000);

            Client = null;
         }

         await RefreshBaseUrl();

         Client = await CreateHttpClient(null!);

         await Task.Delay(1000);
      }

      public override JsonResponse Connect()
      {
         return AsyncHelper.RunSync<JsonResponse>(() => ConnectAsync());
      }
      public override JsonResponse Connect(string query)
      {
         return Connect(query, CancellationToken.None);
      }

      public override JsonResponse Connect(string query, CancellationToken ct)
      {
         return AsyncHelper.RunSync<JsonResponse>(() => ConnectAsync(query, ct));
      }

      /// <summary>
      /// Probes the device with a status query under a 15-second budget shared by the first query
      /// and any fallback. Cancellation maps to ETIMEDOUT and other exceptions to ECONNREFUSED, and
      /// a non-null response is returned.
      /// </summary>
      public override async Task<JsonResponse> ConnectAsync()
      {
         CancellationTokenSource cts = new(15000);

         JsonResponse? resp;

         StatusInfoFlag queryFlags = Constants.MINIMIZE_CONNECTION_FLAGS;

         string query = $"/sdk?func=getStatusInfo&flags={(int)queryFlags}";

         try
         {
            resp = await ConnectAsync(query, cts.Token);
         }
         catch (OperationCanceledException ex)
         {
            string fault = ex.ToFullExceptionString();

            resp = new()
            {
               Success = false,
               Error = LDError.ETIMEDOUT,
               ErrorMsg = "OperationCanceledException: " + fault
            };

         }
         catch (Exception ex)
         {
            string fault = ex.ToFullExceptionString();

            resp = new()
            {
               Success = false,
               Error = LDError.ECONNREFUSED,
               ErrorMsg = "Exception: " + fault
            };
         }

         // When the status query fails with exactly this error code, getpagestatus is tried on the
         // same token, so it only gets what remains of the 15 seconds.
         if (resp is not null && !resp.Success && -2147266530 == (int)resp.Error)
         {
            try
            {
               query = $"/sdk?func=getpagestatus";

               resp = await ConnectAsync(query, cts.Token);
            }
            catch (Exception ex)
            {
               string fault = ex.ToFullExceptionString();

               resp = new()
               {
                  Success = false,
                  Error = LDError.ECONNREFUSED,
                  ErrorMsg = "Exception: " + fault
               };
            }
         }

         if (resp is not null && !resp.Success && (int)LDError.ECONNREFUSED == (int)resp.Error)
         {
            _ = $"Failed to establish a connection to {BaseUrl}{Environment.NewLine}Exception: {resp.ErrorMsg}";
         }

         return resp ?? new();
      }

      public override Task<JsonResponse> ConnectAsync(string query)
      {
         return ConnectAsync(query, CancellationToken.None);
      }

      /// <summary>
      /// On transport success the body is cached as CachedStatusJsonObject and its own Result field
      /// is checked, since a successful request can still carry a device-level error. Any
      /// exception, including cancellation through ct, is caught and returned as an ECONNREFUSED
      /// response.
      /// </summary>
      public override async Task<JsonResponse> ConnectAsync(string query, CancellationToken ct)
      {
         JsonResponse? resp;

         try
         {
            resp = await GetJsonAsync(query, null, ct).ConfigureAwait(false);

            // This could have been a Json body but the semantics are not for a device status...
            //    { "Result": "{Information|Warning|Error}", "ResultCode": 0 }
            if (resp?.Success == true)
            {
               CachedStatusJsonObject = resp.Json as JObject;

               // The version may appear as sHldVersion or hldVer; the first found wins, and
               // HldVersion keeps its previous value when neither exists.
               JToken? t = CachedStatusJsonObject?["Status"]?["sHldVersion"] ?? CachedStatusJsonObject?["Status"]?["hldVer"];
               if (t is not null)
               {
                  HldVersion = (string)t;
               }

               // { "Result": "Information", "ResultCode": 210, "Status": {...} }
               // { "Result": "Warning", "ResultCode": 402, "Status": {...} }
               // { "Result": "Error", "ResultCode": 211, "Status": {...} }
               // { "Result": "Error", "ResultCode": 409 }
               if (((string?)CachedStatusJsonObject["Result"] ?? "").Contains("Error"))
               {
                  resp.Success = false;
                  // A Result containing "Error" fails the response with ResultCode cast to
                  // LDError, e.g. ResultCode 409 gives Error = (LDError)409; a missing ResultCode
                  // falls back to ECONNREFUSED.
                  resp.Error = ((LDError?)(int?)CachedStatusJsonObject["ResultCode"]) ?? LDError.ECONNREFUSED;
               }

            }

            if (resp?.Success == true)
            {
               IsConnected = true;

               // The four identity fields are lifted to the top level under short names,
               // preferring the long name, and written back into Status under the long names. For
               // example, a Status holding only serial "A1" ends with serial and sSerialNumber
               // both "A1".
               if (CachedStatusJsonObject.ContainsKey("Status"))
               {
                  JObject status = (JObject)CachedStatusJsonObject["Status"];

                  CachedStatusJsonObject["serial"] = status["sSerialNumber"] ?? status["serial"];
                  CachedStatusJsonObject["model"] = status["sModel"] ?? status["model"];
                  CachedStatusJsonObject["fwVer"] = status["fw_ver"] ?? status["fwVer"];
                  CachedStatusJsonObject["hldVer"] = status["sHldVersion"] ?? status["hldVer"];

                  status["sSerialNumber"] = CachedStatusJsonObject["serial"];
                  status["sModel"] = CachedStatusJsonObject["model"];
                  status["fw_ver"] = CachedStatusJsonObject["fwVer"];
                  status["sHldVersion"] = CachedStatusJsonObject["hldVer"];

                  Replicate(status, "sSerialNumber", "serial");
                  Replicate(status, "sModel", "model");
                  Replicate(status, "fw_ver", "fwVer");
                  Replicate(status, "sHldVersion", "hldVer");
                  Replicate(status, "nErrorFlags", "errorFlags");
                  Replicate(status, "nMode", "mode");
                  Replicate(status, "uiStatusFlags", "statusFlags");
                  Replicate(status, "uiRunFlags", "runFlags");
                  Replicate(status, "free_mem_kb", "freeMem");
                  Replicate(status, "total_mem_kb", "totalMem");
                  Replicate(status, "file_count", "fileCount");
                  Replicate(status, "fBatVolt", "batVolt");
                  Replicate(status, "fExtVolt", "extVolt");
                  Replicate(status, "LockMode", "lockMode");
                  Replicate(status, "sPreamp", "preamp");
               }
            }
         }
         catch (Exception ex)
         {
            string fault = ex.ToFullExceptionString();

            resp = new()
            {
               Success = false,
               Error = LDError.ECONNREFUSED,
               ErrorMsg = "Exception: " + fault
            };
         }

         return resp ?? new();
      }
      
      /// <summary>
      /// Makes a key available under both names: a missing name is filled from the other; when both
      /// exist neither is overwritten, and when neither exists nothing is added.
      /// </summary>
      private void Replicate(JObject json, string a, string b)
      {
         if (!json.ContainsKey(a) && json.ContainsKey(b))
         {
            json[a] = json[b];
         }

         if (!json.ContainsKey(b) && json.ContainsKey(a))
         {
            json[b] = json[a];
         }
      }

      /// <summary>
      /// Cleanup runs once, guarded by _isDisposed, and managed resources are released only when
      /// disposing is true; the finally blocks null the fields even if a Dispose call throws, and
      /// base.Dispose runs in every case.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         try
         {
            if (!_isDisposed)
            {
               if (disposing)
               {
                  // dispose managed state (managed objects)
                  try
                  {
                     // The handler is disposed separately because CreateHttpClient does not give
                     // the client ownership of a passed-in HttpClientHandler.
                     _disposables?.Dispose();
                     Handler?.Dispose();
                     Client?.Dispose();
                  }
                  finally
                  {
                     _disposables = null;
                     Handler = null;
                     Client = null;
                  }
               }

               IsDisposed = true;
            }
         }
         finally
         {
            base.Dispose(disposing);
         }
      }
   }
}
