/*
 * Extends Connection with a local daemon process: after the HTTP setup finishes, InitializeAsync
 * launches the process through IStartProcess and subscribes to its Exited event. An unexpected
 * exit triggers Restart, which relaunches a limited number of times and then drops the process and
 * raises DiedCompletely. IsClosing and the static AllClosing flag suppress that restart loop
 * during deliberate shutdowns. Close asks the daemon to shut down over HTTP and can kill it, and
 * Dispose runs Close synchronously before Connection releases the client.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

using System.Reactive.Disposables;
using System.Runtime.Serialization;

using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Interface;

using CommunityToolkit.Mvvm.DependencyInjection;

using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Legacy;


using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

using Newtonsoft.Json;

using ReactiveUI;

namespace BrireTo.SDK.LDConnectionStd.Models
{
   [DataContract]
   public class DaemonConnection : Connection, IDaemonConnection
   {
      private readonly Task _initialization;

      /// <summary>
      /// Process handle of the launched daemon; null until a launch succeeds, and again after Close
      /// disposes it or restarts are exhausted.
      /// </summary>
      private Process? _daemon;
      private string? _resourcePath;
      private string? _connectionString;
      private int _usbDeviceId;
      private bool _isClosing;
      private CompositeDisposable? _disposables;

      /// <summary>
      /// Awaits the whole initialization chain, including the daemon launch, before returning the
      /// instance.
      /// </summary>
      public static Task<DaemonConnection> FactoryCreateAsync(IStartProcess startProcess, ConnectionParams connParams)
      {
         DaemonConnection conn = new(startProcess, connParams);
         return conn.FactoryInitializeAsync();
      }

      public static Task<DaemonConnection> FactoryCreateAsync(IStartProcess startProcess, ConnectionParams connParams, bool isDebug, bool showWindow)
      {
         DaemonConnection conn = new(startProcess, connParams, isDebug, showWindow);
         return conn.FactoryInitializeAsync();
      }

      private async Task<DaemonConnection> FactoryInitializeAsync()
      {
         await Initialization;
         return this;
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public override Task Initialization => _initialization;
      /// <summary>
      /// Runs after Connection's initialization, so the HTTP client exists before the daemon
      /// starts. A launch that throws leaves Daemon null without failing initialization.
      /// </summary>
      private async Task InitializeAsync()
      {
         await base.Initialization;
         try
         {
            Daemon = _startProcess.LaunchLDDaemon(_daemonPath, _daemonArgs, _isDebug, _showWindow, ModelKey);

            if (Daemon is not null)
            {
               // Process.Exited only fires when EnableRaisingEvents is set.
               Daemon.EnableRaisingEvents = true;
               Daemon.Exited += OnDaemonExited;
            }
         }
         catch (ArgumentNullException)
         {
            // ignore
         }
         catch (Exception ex)
         {
            ex.ToFullExceptionString();
         }
      }

      protected internal DaemonConnection(IStartProcess startProcess, ConnectionParams connParams) : this(startProcess, connParams, false, false) { }
      /// <summary>
      /// The base constructor, and with it Connection's initialization, has already started before
      /// these checks, so a blank daemonPath or daemonArgs throws ArgumentNullException after that
      /// work began.
      /// </summary>
      protected internal DaemonConnection(IStartProcess startProcess, ConnectionParams connParams, bool isDebug, bool showWindow) : base(connParams)
      {
         _disposables = [];

         if (string.IsNullOrWhiteSpace(connParams.daemonPath))
         {
            throw new ArgumentNullException("daemonPath");
         }

         _daemonPath = connParams.daemonPath;

         if (string.IsNullOrWhiteSpace(connParams.daemonArgs))
         {
            throw new ArgumentNullException("daemonArgs");
         }

         _daemonArgs = connParams.daemonArgs;

         _startProcess = startProcess;

         _isDebug = isDebug;
         _showWindow = showWindow;

         // Started last, once the path, arguments and launcher that InitializeAsync reads are
         // stored.
         _initialization = InitializeAsync();
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public Process? Daemon
      {
         get => _daemon;
         set => this.RaiseAndSetIfChanged(ref _daemon, value);
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public string? ResourcePath
      {
         get => _resourcePath;
         set => this.RaiseAndSetIfChanged(ref _resourcePath, value);
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public string? ConnectionString
      {
         get => _connectionString;
         set => this.RaiseAndSetIfChanged(ref _connectionString, value);
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public int UsbDeviceId
      {
         get => _usbDeviceId;
         set => this.RaiseAndSetIfChanged(ref _usbDeviceId, value);
      }

      [JsonIgnore]
      [IgnoreDataMember]
      public bool IsClosing
      {
         get => _isClosing;
         set => this.RaiseAndSetIfChanged(ref _isClosing, value);
      }

      public event EventHandler DiedCompletely = null!;

      /// <summary>
      /// Builds "&lt;type&gt;;S&lt;serial&gt;M&lt;model&gt;;&lt;timeout&gt;" after replacing M8 and
      /// M7 in the model with 8 and 7.
      /// </summary>
      public static string BuildConnectionString(ConnectionType ctype, string serial, string model, int timeOut = 300)
      {
         model = model.Replace("M8", "8").Replace("M7", "7");

         return $"{ctype.ToString()};S{serial}M{model};{timeOut}";
      }
      /// <summary>
      /// Same format with COM&lt;n&gt; as the first field, e.g. comPortNum 3, serial "123", model
      /// "M8X" gives "COM3;S123M8X;300".
      /// </summary>
      public static string BuildConnectionString(int comPortNum, string serial, string model, int timeOut = 300)
      {
         model = model.Replace("M8", "8").Replace("M7", "7");

         return $"COM{comPortNum};S{serial}M{model};{timeOut}";
      }

      /// <summary>
      /// Does nothing while a shutdown is in progress or after disposal. A running daemon is
      /// unhooked from Exited before being killed, so the kill does not re-enter Restart through
      /// OnDaemonExited.
      /// </summary>
      public void Restart()
      {
         if (!AllClosing && !IsClosing && !_isDisposed)
         {
            if (Daemon is not null && !Daemon.HasExited)
            {
               IsClosing = true;

               Daemon.Exited -= OnDaemonExited;
               Daemon.Kill();
            }

            // _restartCount grows only on a successful launch, so five relaunches succeed; the
            // next Restart disposes the process and raises DiedCompletely instead.
            if (_restartCount < MAX_RESTART_COUNT)
            {
               Daemon = _startProcess.LaunchLDDaemon(_daemonPath, _daemonArgs, _isDebug, _showWindow, ModelKey);
               if (Daemon is not null)
               {
                  Daemon.EnableRaisingEvents = true;
                  Daemon.Exited += OnDaemonExited;
                  _restartCount++;
               }
            }
            else
            {
               if (Daemon is not null)
               {
                  Daemon.Dispose();
               }

               Daemon = null;

               DiedCompletely?.Invoke(this, new EventArgs());
            }

            IsClosing = false;
         }
      }

      public void Kill()
      {
         try
         {
            Daemon?.Kill();
         }
         catch (Exception ex)
         {
            LogFileStd.Error(ex);
         }
      }

      /// <summary>
      /// Unhooks Exited and clears DiedCompletely subscribers so this shutdown cannot trigger a
      /// restart or report a death. It then sends closeDown and waits 4000 ms for the reply with
      /// waitForClose, otherwise 100 ms; errors and timeouts are swallowed.
      /// </summary>
      public async Task Close(bool waitForClose = false, bool force = false)
      {
         if (Daemon is not null)
         {
            IsClosing = true;

            Daemon.Exited -= OnDaemonExited;
            DiedCompletely = null!;

            try
            {
               string query = AppendQuery("/sdk?func=closeDown");

               int msToWait = waitForClose ? 4000 : 100;

               using (CancellationTokenSource cts = new(msToWait))
               {
                  using HttpResponseMessage response = await Client!.GetAsync(query, cts.Token);
               }
            }
            catch (OperationCanceledException ex)
            {
               ex.ToFullExceptionString();
            }
            catch (Exception ex)
            {
               ex.ToFullExceptionString();
            }
            finally
            {
               // An exited daemon is disposed; a running one is killed and disposed only when
               // force is set, after a 50 ms grace period, and otherwise stays in Daemon.
               // IsConnected and IsClosing are reset in every case.
               if (Daemon?.HasExited ?? false)
               {
                  Daemon.Dispose();
                  Daemon = null;
               }
               else if (force)
               {
                  try 
                  { 
                     await Task.Delay(50);
                     
                     if (Daemon?.HasExited == false)
                     {
                        Daemon.Kill();
                     }
                  }
                  catch (Exception ex)
                  {
                     ex.ToFullExceptionString();
                  }
                  finally
                  {
                     Daemon.Dispose();
                     Daemon = null;
                  }
               }

               IsConnected = false;
               IsClosing = false;
            }
         }
      }

      /// <summary>
      /// Snapshots the current properties into a ConnectionParams, including the daemon path and
      /// arguments that the DaemonConnection constructor requires.
      /// </summary>
      public override ConnectionParams GetConnParamsFromProperties()
      {
         return new ConnectionParams
         {
            connectionType = ConnectionType,
            deviceType = DeviceType,
            meterType = MeterType,
            serialNumber = SerialNumber,

            host = Host,
            port = Port,
            useSecure = UseSecureComm,
            useDefaultPort = UseDefaultPort,
            isSslCapable = IsSslCapable,
            isSslRequired = IsSslRequired,
            isAuthRequired = IsAuthRequired,

            daemonPath = _daemonPath,
            daemonArgs = _daemonArgs
         };
      }

      /// <summary>
      /// Unhooks itself first so one exit is handled once, then restarts only when neither this
      /// instance nor all connections are closing.
      /// </summary>
      private void OnDaemonExited(object? sender, EventArgs e)
      {
         if (Daemon is not null)
         {
            Daemon.Exited -= OnDaemonExited;
         }

         if (!AllClosing && !IsClosing)
         {
            Restart();
         }
      }

      private static readonly int MAX_RESTART_COUNT = 5;
      private readonly string? _daemonPath;
      private readonly string? _daemonArgs;
      private readonly IStartProcess? _startProcess;
      private readonly bool _isDebug;
      private readonly bool _showWindow;
      private int _restartCount;

      private bool _isDisposed;

      /// <summary>
      /// Static, so setting it stops restarts on every DaemonConnection at once, in both Restart
      /// and OnDaemonExited.
      /// </summary>
      [JsonIgnore]
      [IgnoreDataMember]
      public static bool AllClosing { get; set; } = false;

      public override bool IsDisposed
      {
         get => _isDisposed;
         set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
      }

      /// <summary>
      /// With a daemon still present, Close(true, true) runs synchronously, waiting up to 4 seconds
      /// for closeDown and then killing it. This happens before base.Dispose so the Client used for
      /// closeDown is still alive.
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

               if (Daemon is not null)
               {
                  // sync close..
                  AsyncHelper.RunSync(() => Close(true, true));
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
