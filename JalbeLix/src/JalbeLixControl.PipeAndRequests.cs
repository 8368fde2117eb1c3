/*
 * Serves a named pipe and answers JSON requests that arrive on message channels. StartPipeLoop
 * keeps a background task accepting one pipe client at a time, reading a single line and acting on
 * it. The register action it is given is kept in _register, so the "registerForExit" request
 * reaches the same callback. MessageReceived passes each property of an incoming object to
 * HandleRequest, which drives the device manager and the monitors and returns an answer only for
 * some requests; answers go back on the sending channel under the request's key. The auto-download
 * exclusion set and the dependents count together decide the "autoDownload" flag broadcast to all
 * clients.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeLix
{
    /// <summary>
    /// The singleton pipe, the message loop and the clients' requests. A request is one JSON object
    /// whose single key names it (as 025's ConnectionService sends them); an answered request is
    /// answered under the same key.
    /// </summary>
    public partial class JalbeLixControl
    {
        public event EventHandler UsbDetectionReset;
        public event EventHandler<int> Restarting;

        private readonly ScheduleMonitor _scheduleMonitor;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;
        /// <summary>
        /// Values sent by "excludeForAutoDownload"; while the set holds any, the broadcast
        /// autoDownload flag is false. Every reader and writer locks the set itself.
        /// </summary>
        private readonly HashSet<int> _autoDownloadExcluded = new HashSet<int>();
        /// <summary>
        /// The register action from StartPipeLoop, reused by the "registerForExit" request; it
        /// stays null until StartPipeLoop runs, so that request does nothing before then.
        /// </summary>
        private Action<int> _register;

        /// <summary>
        /// Serves the named pipe on a background task: "ping" is answered with the channel port
        /// ("closing" once the server stops), "removeDependent:&lt;pid&gt;" deregisters a dependent, and
        /// a bare number registers that process as a dependent.
        /// </summary>
        public void StartPipeLoop(string pipeName, Action<int> register, Action<int> deregister = null)
        {
            _register = register;
            // The loop runs on a thread-pool task, so StartPipeLoop returns at once. ShouldStop
            // and disposedValue are checked only at the top of an iteration, so a pending
            // WaitForConnectionAsync keeps waiting until a client connects.
            Task.Run(async () =>
            {
                while (!ShouldStop && !disposedValue)
                {
                    try
                    {
                        // A new server instance is made for each connection, and
                        // MaxAllowedServerInstances lets it exist beside other instances of the
                        // same name. The using declarations dispose the pipe, reader and writer at
                        // the end of each iteration, so a client gets one line read and at most
                        // one line answered.
                        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                        await pipe.WaitForConnectionAsync();
                        using var reader = new StreamReader(pipe);
                        using var writer = new StreamWriter(pipe) { AutoFlush = true };
                        // A client that disconnects without sending a line gives null, which
                        // becomes empty, matches no branch and is ignored.
                        string line = (await reader.ReadLineAsync())?.Trim() ?? string.Empty;

                        if (line == "ping")
                        {
                            // The port is reported only while the server is a JsonTcpServer and is
                            // not stopping; otherwise the client is told "closing".
                            await writer.WriteLineAsync(ShouldStop || !(_server is JsonTcpServer tcp) ? "closing" : tcp.Port.ToString());
                        }
                        else if (line.StartsWith("removeDependent:") && int.TryParse(line.Substring("removeDependent:".Length), out int gone))
                        {
                            // For example, "removeDependent:1234" calls deregister with 1234. A
                            // bad number after the prefix fails the bare-number test as well, so
                            // nothing happens.
                            deregister?.Invoke(gone);
                        }
                        else if (int.TryParse(line, out int pid))
                        {
                            // A bare "1234" registers process 1234; any other text is ignored.
                            register?.Invoke(pid);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.Error(ex);
                        // After an error is logged the loop waits 100 ms before trying again, so a
                        // pipe that keeps failing does not spin.
                        await Task.Delay(100);
                    }
                }
            });
        }

        /// <summary>Pumps the thread's messages until ShouldStop is set.</summary>
        public void MessageLoop(Action doEvents)
        {
            // This polls every 10 ms; with a null doEvents it only sleeps until ShouldStop is set.
            while (!ShouldStop)
            {
                doEvents?.Invoke();
                Thread.Sleep(10);
            }
        }

        public void BroadcastDependentProcessesChanged()
        {
            // The flag goes to all clients, not just to one.
            SendToClients(new JObject { ["dependentProcessesChanged"] = true });
        }

        /// <summary>
        /// The service form (015) turns the automation client's auto-download off while any of its
        /// dependent processes runs, through the same "autoDownload" message the clients handle.
        /// </summary>
        public void PauseAutoDownloadService(int dependents)
        {
            // The dependents count is not used here; auto-download is switched off in every case.
            SendToClients(new JObject { ["autoDownload"] = false });
        }

        /// <summary>Turns auto-download back on once no dependent is left and no one excludes it.</summary>
        public void ResumeAutoDownloadService(int dependents)
        {
            lock (_autoDownloadExcluded)
            {
                // Holding the lock stops the exclusion count from changing between the test and
                // the send. For example, 0 dependents and no exclusions send true, while one
                // exclusion left sends false.
                SendToClients(new JObject { ["autoDownload"] = dependents == 0 && _autoDownloadExcluded.Count == 0 });
            }
        }

        private async void MessageReceived(object sender, JObject json)
        {
            var channel = sender as ILDMessageChannel<JObject>;
            // ToList takes a snapshot of the properties before the first await, so the requests
            // run one after another in the order of the object.
            foreach (var property in json.Properties().ToList())
            {
                try
                {
                    // Each request has its own try, so an exception in one, such as a failed cast
                    // of its arguments, is logged and the remaining properties are still handled.
                    JToken reply = await HandleRequest(property.Name, property.Value, channel);
                    if (reply != null)
                    {
                        // When the sender is not a message channel, the request is still carried
                        // out but no answer is sent.
                        channel?.Send(new JObject { [property.Name] = reply });
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error(ex);
                }
            }
        }

        /// <summary>Carries out one request; returns the answer, or null when it has none.</summary>
        private async Task<JToken> HandleRequest(string name, JToken args, ILDMessageChannel<JObject> channel)
        {
            switch (name)
            {
                case "registerForExit":
                    _register?.Invoke((int)args);
                    break;
                case "addToMonitoring":
                    var host = (string)args["host"];
                    // A missing port defaults to 80, parentId to 0, fixedSite to false and
                    // nickname to empty. secure stays nullable for MonitorItem but becomes false
                    // for the ping.
                    var port = (ushort?)args["port"] ?? 80;
                    var secure = (bool?)args["secure"];
                    var id = _deviceManager.MonitorItem(host, port, secure, (int?)args["parentId"] ?? 0, (bool?)args["fixedSite"] ?? false, (string)args["nickname"] ?? "");
                    // The ping is started without being awaited, so the new id is answered at
                    // once.
                    _ = PingDevice(id, host, port, secure ?? false);
                    return new JObject { ["id"] = id };
                case "queryUdp":
                    _udpMonitor?.Ping();
                    break;
                case "refresh":
                    _tcpMonitor?.Refresh();
                    _udpMonitor?.Refresh();
                    _usbMonitor?.Refresh();
                    _bleMonitor?.Refresh();
                    // Only the requesting channel receives the full item list.
                    if (channel != null) SendAllItems(channel);
                    break;
                case "include":
                    // Ids accepts a single id or an array, and the includes are awaited one at a
                    // time.
                    foreach (var i in Ids(args)) await _deviceManager.Include(i);
                    break;
                case "exclude":
                    foreach (var i in Ids(args)) _deviceManager.Exclude(i);
                    break;
                case "serializeKnownMeters":
                    _deviceManager.SerializeItems(true);
                    break;
                case "move":
                    _deviceManager.MoveItem((int)args["id"], (int)args["targetId"], (int)args["projectId"]);
                    break;
                case "reorder":
                    _deviceManager.UpdateItemsList((int)args["oldIndex"], (int)args["newIndex"]);
                    break;
                case "forget":
                    _deviceManager.ForgetItem((int)args);
                    break;
                case "hide":
                    _deviceManager.HideItem((int)args);
                    break;
                case "unhide":
                    _deviceManager.UnhideItem((int)args);
                    break;
                case "nickname":
                    _deviceManager.NicknameItem((int)args["id"], (string)args["nickname"]);
                    break;
                case "setAutoDownload":
                    var entry = _deviceManager.GetEntry((int)args["id"]);
                    if (entry != null)
                    {
                        // The integer is cast to DownloadEvent and saved at once. An unknown id is
                        // ignored without an answer.
                        entry.AutoDownload = (DownloadEvent)(int)args["autoDownload"];
                        entry.DeleteStaleFiles = (bool)args["autoDelete"];
                        _deviceManager.SerializeItems(true);
                    }
                    break;
                case "verifyUserString":
                    // This answers false when there is no TCP monitor.
                    return _tcpMonitor != null && await _tcpMonitor.VerifyUserField((int)args);
                case "g4Restarting":
                    Restarting?.Invoke(this, (int)args);
                    break;
                case "resetUsbDetection":
                    UsbDetectionReset?.Invoke(this, EventArgs.Empty);
                    break;
                case "excludeForAutoDownload":
                case "includeForAutoDownload":
                    // Both requests share one branch. For example, excluding 5 from an empty set
                    // makes the count 1, broadcasts autoDownload false and answers {"excluded":1}.
                    // Excluding 5 again leaves the count at 1, because the set holds no
                    // duplicates.
                    lock (_autoDownloadExcluded)
                    {
                        if (name == "excludeForAutoDownload") _autoDownloadExcluded.Add((int)args);
                        else _autoDownloadExcluded.Remove((int)args);
                        SendToClients(new JObject { ["autoDownload"] = _autoDownloadExcluded.Count == 0 });
                        return new JObject { ["excluded"] = _autoDownloadExcluded.Count };
                    }
                case "exportRequested":
                    // The request is relayed to all clients under the same key, with its arguments
                    // unchanged.
                    SendToClients(new JObject { [name] = args });
                    break;
                case "changeTcpSettings":
                    // Unlike addToMonitoring, the port has no default here.
                    _deviceManager.UpdateTcpItem((int)args["id"], (string)args["host"], (ushort)args["port"], (bool?)args["secure"], (bool?)args["fixedSite"] ?? false);
                    break;
                case "pause":
                    // true stops all monitors at once over a snapshot of _monitors; false starts
                    // them again through StartAllMonitors.
                    if ((bool)args) await Task.WhenAll(_monitors.ToList().Select(m => m.StopMonitoring()));
                    else await StartAllMonitors();
                    break;
                case "refreshFileList":
                    // The server holds no file lists; as in 028's service there is nothing to refresh.
                    break;
            }
            // Requests with no answer, and names not in the switch, end here with null, so nothing
            // is sent back.
            return null;
        }

        /// <summary>
        /// For example, [3,4] gives 3 and 4, and a bare 7 gives 7.
        /// </summary>
        private static IEnumerable<int> Ids(JToken args) => args is JArray list ? list.Select(t => (int)t) : new[] { (int)args };
    }
}
