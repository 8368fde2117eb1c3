/*
 * Drives a meter over its JSON connection: it forwards readiness from the base class, polls the
 * device panel status on a timer, reads system and measurement property blocks, maps a status flag
 * word to a run state and sends numbered commands. Most command methods build a sendCommand query
 * with their id, pass it to SendCommandAsync with the expected text "Success", then wait a fixed
 * settle time before returning the reply. Pause, restore, format, toggle and property-set requests
 * complete at once with default results and touch nothing on the meter. Disposal releases the
 * owned disposable group once and always defers to the base.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// Base class for all Meter types
    /// </summary>
    public abstract class HvmMeterModelBase : MeterModelBase, IHvmMeterModel
    {
        /// <summary>
        /// Both constructors assign this the task from InitializeAsync, so Initialization finishes
        /// exactly when the base class's initialization does and carries its failure.
        /// </summary>
        Task _initialization;

        private CompositeDisposable _disposables;
        public override Task Initialization => _initialization;
        private async Task InitializeAsync()
        {
            await base.Initialization;
        }

        /// <summary>
        /// Settle time in milliseconds after a command reply; RunAsync waits twice this, 300 ms.
        /// </summary>
        private readonly int _cmdDelay = 150; // Used when send commands to meter: wait to get ack

        public HvmMeterModelBase(ILDConnection conn)
            : base(conn)
        {
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }

        public HvmMeterModelBase(ILDConnection conn, ILogProvider logProvider)
            : base(conn, logProvider)
        {
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }


        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                Disposable
                     .Create(() =>
                     {})
                     .DisposeWith(d);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts refreshing the panel status at the given interval.
        /// Disposing the result stops the refresh.
        /// </summary>
        /// <param name="interval"></param>
        /// <returns></returns>
        public override Task<IDisposable> StartPanelInfoUpdate(int interval)
        {
            return StartPanelInfoUpdate(interval, CancellationToken.None);
        }
        public override Task<IDisposable> StartPanelInfoUpdate(int interval, CancellationToken token)
        {
            // Each tick of the thread-pool timer becomes a deferred RefreshStatus call, and Concat
            // runs these one at a time in tick order, so refreshes never overlap; if one outlasts
            // the interval, the next starts right after it finishes.
            var stop = Observable.Interval(TimeSpan.FromMilliseconds(interval), ThreadPoolScheduler.Instance)
                .Select(x => Observable.FromAsync(async () => await RefreshStatus(StatusInfo.DevicePanel)))
                .Concat().Subscribe();

            // Cancelling the token disposes the same subscription that is returned, so either path
            // stops polling; an already-cancelled token disposes it at once, and
            // CancellationToken.None never does.
            token.Register(() =>
            {
                stop.Dispose();
            });

            return Task.FromResult<IDisposable>(stop);
        }

        public override Task ExtractJsonProperty(
            KeyValuePair<string, JToken> pair)
        {
            base.ExtractJsonProperty(pair);
            return Task.CompletedTask;
        }

        public override async Task GetAllProperties()
        {
            // On failure both property objects keep their previous values; on success a missing
            // key yields null, and a value that isn't a JSON object makes the cast throw.
            JsonResponse jResp = await Connection.GetJsonAsync($"sdk?func=getproperties");

            if (jResp.Success)
            {
                SystemPropsJson = (JObject)jResp.Json["SysProperties"];
                MeasPropsJson = (JObject)jResp.Json["MeasProperties"];
            }
        }

        public override Task<JObject> GetProperties(PropSetType propSet) 
        {
            // Returns a new empty object whatever set is asked for; nothing is read from the
            // meter.
            return Task.FromResult(new JObject()); 
        }

        /// <summary>
        /// Get the current state of the meter from the given flags
        /// </summary>
        /// <returns></returns>
        public override Task<RunState> GetMeterRunState(uint flags)
        {
            var meterRS = MeterRunState;

            // The three masks test bits 0, 9 and 2 of the flag word; other bits don't affect the
            // result.
            uint downloadbit = 0b00000000000000000000000000000001; // FW downloading
            uint testRunOn = 0b00000000000000000000001000000000;
            uint testRunComplete = 0b00000000000000000000000000000100;

            bool fwDnldOn = ((downloadbit & flags) == downloadbit);
            bool testRunCompl = ((testRunComplete & flags) == testRunComplete);
            bool testRunIsOn = ((testRunOn & flags) == testRunOn);
            bool isInIdle = (((downloadbit | testRunOn | testRunComplete) & flags) > 0) ? false : true;

            // Checks run in priority order: 0x205 has all three bits and gives Maintenance, 0x204
            // gives Running, 0x200 gives Starting, and 0 or any word lacking these bits gives
            // Idle.
            RunState e = (fwDnldOn) ? RunState.Maintenance
                        : (testRunCompl) ? RunState.Running
                        : (testRunIsOn) ? RunState.Starting
                        : (isInIdle) ? RunState.Idle
                        : meterRS;

            return Task.FromResult(e);
        }

        /// <summary>
        /// Toggle the state state of the meter
        /// </summary>
        /// <returns></returns>
        public override Task ToggleMeterRunState(int option)
        {
            // Completes immediately; the option value is ignored.
            return Task.CompletedTask;
        }

        #region meter commands
        public override async Task<JsonResponse> RunAsync()
        {
            JsonResponse jsr = new JsonResponse();
            // Sends id 256 and checks the reply for "Success"; the doubled delay gives the meter
            // 300 ms before the caller proceeds.
            string cmd = string.Format("/sdk?func=sendCommand&id={0}", 256);
            jsr = await SendCommandAsync(cmd, "Success");

            await Task.Delay(_cmdDelay*2);
            return jsr;
        }


        public override Task<JsonResponse> PauseAsync()
        {
            // Completes with a default JsonResponse without contacting the meter; RestoreAsync and
            // FormatAsync below do the same.
            return Task.FromResult(new JsonResponse());
        }

        public override Task<JsonResponse> RestoreAsync() => Task.FromResult(new JsonResponse());

        public override Task<JsonResponse> FormatAsync() => Task.FromResult(new JsonResponse());

        public override async Task<JsonResponse> StopAsync()
        {
            JsonResponse jsr = new JsonResponse();
            string cmdstring = string.Format("/sdk?func=sendCommand&id={0}", 257);
            jsr = await SendCommandAsync(cmdstring, "Success");

            await Task.Delay(_cmdDelay);

            return jsr;
        }

        public override async Task<JsonResponse> StoreAsync()
        {
            JsonResponse jsr = new JsonResponse();
            string cmd = string.Format("/sdk?func=sendCommand&id={0}", 263);
            jsr = await SendCommandAsync(cmd, "Success");

            await Task.Delay(_cmdDelay);
            return jsr;
        }

        public override async Task<JsonResponse> ResetAsync()
        {
            JsonResponse jsr = new JsonResponse();
            string cmd = string.Format("/sdk?func=sendCommand&id={0}", 1);
            jsr = await SendCommandAsync(cmd, "Success");

            await Task.Delay(_cmdDelay);
            return jsr;
        }

        public override async Task<JsonResponse> RebootAsync()
        {
            JsonResponse jsr = new JsonResponse();
            string cmd = string.Format("/sdk?func=sendCommand&id={0}", 33699);
            jsr = await SendCommandAsync(cmd, "Success");

            await Task.Delay(_cmdDelay);
            return jsr;
        }

        /// <summary>
        ///  Delete all files in the File System.
        /// </summary>
        /// <returns></returns>
        public override async Task<JsonResponse> DeleteAllFiles()
        {
            // Returns as soon as the reply arrives, without the settle wait the other commands
            // use.
            string cmdstring = string.Format("/sdk?func=sendcommand&id={0}", 262164);
            // Unlike the other commands, no expected text is passed here.
            JsonResponse jResp = await SendCommandAsync(cmdstring);


            return jResp;

        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// Derived classes should override this method
        /// for the purpose of cleaning up managed and unmanaged resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated calls release _disposables only once, while base.Dispose
            // still runs on every call.
            if (!isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                }
                isDisposed = true;
            }

            // Let the base class release its resources
            base.Dispose(disposing);
        }

        #endregion
    }
}
