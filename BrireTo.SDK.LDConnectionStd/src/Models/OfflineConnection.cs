/*
 * Stands in for a device connection without touching the network: every connect and request method
 * completes at once with a default response, and none of them changes IsConnected. The constructor
 * sets the offline state, then starts initialization, which only waits for the base class. The
 * static factories return the instance once that task has finished. Disposal releases only the
 * local disposable collection before handing over to the base class.
 */
using System.Reactive.Disposables;
using System.Runtime.Serialization;

using BrireTo.SDK.LorvaDex.Interface;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ReactiveUI;

using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDConnectionStd.Models
{
   [DataContract]
   public class OfflineConnection : BrireTo.SDK.LDConnectionStd.Base.ConnectionBase, ILDConnection
   {
      /// <summary>
      /// Assigned in the constructor and completes when the base initialization does.
      /// </summary>
      private readonly Task _initialization;
      private CompositeDisposable? _disposables;

      static OfflineConnection()
      {
      }

      /// <summary>
      /// Use the factories so callers get an instance whose base initialization is already
      /// complete.
      /// </summary>
      public static Task<OfflineConnection> FactoryCreateAsync()
      {
         OfflineConnection conn = new();
         return conn.FactoryInitializeAsync();
      }

      public static Task<OfflineConnection> FactoryCreateAsync(ConnectionParams connParams)
      {
         OfflineConnection conn = new(connParams);
         return conn.FactoryInitializeAsync();
      }

      private async Task<OfflineConnection> FactoryInitializeAsync()
      {
         await Initialization;
         return this;
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public override Task Initialization => _initialization;
      private async Task InitializeAsync()
      {
         await base.Initialization;
      }

      public OfflineConnection() : this(DefaultParams) { }
      /// <summary>
      /// No handler or HTTP client is created here.
      /// </summary>
      public OfflineConnection(ConnectionParams connParams) : base(connParams)
      {
         _disposables = new CompositeDisposable();

         IsSecure = false;

         Protocol = "http";

         IsConnected = false;

         // Assigned last so the fields above are already set when InitializeAsync starts.
         _initialization = InitializeAsync();
      }


      public override JsonResponse Connect()
      {
         // Blocks the caller on ConnectAsync, which ends at the same default response as the
         // asynchronous path.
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

      public override async Task<JsonResponse> ConnectAsync()
      {
         // Interpolated without a cast, so the flag enters the query as the enum's ToString text
         // rather than its integer value. The query is then ignored by the overload it reaches.
         StatusInfoFlag queryFlags = StatusInfoFlag.LegacyMin;

         string query = $"/sdk?func=getStatusInfo&flags={queryFlags}";

         return await ConnectAsync(query);
      }

      public override Task<JsonResponse> ConnectAsync(string query)
      {
         return ConnectAsync(query, CancellationToken.None);
      }

      /// <summary>
      /// Ignores query and token. Returns a default JsonResponse and leaves IsConnected unchanged.
      /// </summary>
      public override Task<JsonResponse> ConnectAsync(string query, CancellationToken ct)
      {
         // pretend...
         return Task.FromResult<JsonResponse>(new JsonResponse());
      }

      /// <summary>
      /// Ignores all arguments and returns a default RawResponse.
      /// </summary>
      public override Task<RawResponse> GetRawAsync(string query, byte[]? body, CancellationToken ct)
      {
         // pretend...
         return Task.FromResult<RawResponse>(new RawResponse());
      }

      /// <summary>
      /// Json is an empty object rather than null, so callers that index into it do not hit null.
      /// </summary>
      public override Task<JsonResponse> GetJsonAsync(string query, byte[]? body, CancellationToken ct)
      {
         // pretend...
         return Task.FromResult<JsonResponse>(new JsonResponse
         {
            Json = new JObject()
         });
      }

      /// <summary>
      /// Separate from the base class's own state, so it guards only the block in Dispose below.
      /// </summary>
      private bool _isDisposed;

      public override bool IsDisposed
      {
         get => _isDisposed;
         set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
      }

      /// <summary>
      /// Disposes only _disposables, once. base.Dispose always runs, even if that throws.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         try
         {
            // A second Dispose skips the managed cleanup but still reaches base.Dispose.
            if (!_isDisposed)
            {
               if (disposing)
               {
                  // dispose managed state (managed objects)
                  {
                     try
                     {
                        _disposables?.Dispose();
                     }
                     finally
                     {
                        _disposables = null;
                     }
                  }
               }

               // Goes through the property so ReactiveUI raises a change notification.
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
