/*
 * Mirrors the connection server's meter list inside this process over one JSON message channel.
 * Initialize hooks the channel; each received object is split into its properties, and each
 * property name first completes a waiting Request, else it is handled as server news that changes
 * the connection map or raises a relay event. ConnectionChange fires only while Listening is on.
 * Requests go out through Post, which does not wait, or Request, which waits for a reply under the
 * same name. Losing the channel drops every connection and releases every waiter with null.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Services
{
    /// <summary>
    /// A program's view of the connection server (JalbeLix): it keeps the meters the server reports
    /// ("full", "added", "removed") as connections, relays the known-meter news ("resolved",
    /// "discovered", "duplicate_found") and the export and auto-download requests, and sends the
    /// user's requests on. Every message is one JSON object whose single key names it; a request the
    /// server answers is answered under the same key.
    /// </summary>
    public class ConnectionService : IConnectionServiceExt
    {
        /// <summary>
        /// Request gives up and returns null after this long with no reply under its key.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

        private readonly ILogFile _log;
        /// <summary>
        /// Holds the meters the server reported, keyed as KeyOf gives them. Only Found adds entries
        /// and only Lost removes them, and Lost disposes what it removes.
        /// </summary>
        private readonly ConcurrentDictionary<string, ILDConnection> _connections = new();
        /// <summary>
        /// Holds the requests waiting for their reply, keyed by message name, so at most one waiter
        /// per name is held. Handle checks this map before giving a key any other meaning.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending = new();
        private ILDMessageChannel<JObject> _channel;
        private bool _listening;
        private bool _pause;
        private bool _registerForExit;
        private bool _disposed;

        private EventHandler<ConnectionAggregationEventArgs> _connectionChange;

        /// <summary>
        /// A handler added while listening gets the meters known so far as found (as 028's service replays them): the
        /// device panel subscribes on activation, after it switched listening on.
        /// </summary>
        public event EventHandler<ConnectionAggregationEventArgs> ConnectionChange
        {
            add
            {
                _connectionChange += value;
                // Only the new handler gets the replay, so earlier subscribers do not see the same
                // meters twice. While not listening nothing is replayed here, because the
                // Listening setter replays to all handlers later.
                foreach (var connection in _listening ? _connections.Values : Enumerable.Empty<ILDConnection>())
                {
                    value?.Invoke(this, new ConnectionAggregationEventArgs { Id = connection.Id, NewConnection = connection });
                }
            }
            remove => _connectionChange -= value;
        }
        public event EventHandler<DuplicateResolutionEventArgs> DuplicateFound;
        public event EventHandler<KnownMeterEntry> Resolved;
        public event EventHandler<KnownMeterEntry> Discovered;
        public event EventHandler Disconnected;
        public event EventHandler UpdateAutoDownloadState;
        public event EventHandler<JObject> ExportRequested;

        public ConnectionService(ILogProvider logProvider)
        {
            _log = logProvider?.GetLog(LogType.ConnServerComm);
        }

        /// <summary>
        /// Connection changes are held back until a listener switches this on; it then gets every
        /// meter known so far as found.
        /// </summary>
        public bool Listening
        {
            get => _listening;
            set
            {
                // Replays only on a switch from false to true. Setting true again sends nothing,
                // and setting false just mutes RaiseChange.
                var replay = value && !_listening;
                _listening = value;
                if (replay)
                {
                    foreach (var kvp in _connections)
                    {
                        RaiseChange(kvp.Value.Id, null, kvp.Value);
                    }
                }
            }
        }

        public bool Pause
        {
            get => _pause;
            set
            {
                // The value is stored and sent to the server on every set, even when unchanged; a
                // send that fails is not retried.
                _pause = value;
                Post("pause", value);
            }
        }

        /// <summary>
        /// Starts talking to the server over the channel. On a restart the meters of the former
        /// server are dropped first; with registerForExit the server is asked to live as long as this
        /// process.
        /// </summary>
        public void Initialize(ILDMessageChannel<JObject> channel, LDProcessService processService, bool isRestart = false, bool registerForExit = true)
        {
            // Detaches and disposes any earlier channel so its late events cannot reach this
            // service or drop the meters of the new one.
            if (_channel != null)
            {
                _channel.Received -= Channel_Received;
                _channel.Connected -= Channel_Connected;
                _channel.Disconnected -= Channel_Disconnected;
                _channel.Dispose();
            }
            // Dropping first matters because Found skips keys already held, so meters from the
            // former server would otherwise stay as stale connection objects even when the new
            // server reports the same keys.
            if (isRestart)
            {
                DropAll();
            }
            _registerForExit = registerForExit;
            _channel = channel;
            _channel.Received += Channel_Received;
            _channel.Connected += Channel_Connected;
            _channel.Disconnected += Channel_Disconnected;
            // A channel that connected before these handlers were attached raised no Connected for
            // them, so the handler is run here to send registerForExit.
            if (_channel.IsConnected)
            {
                Channel_Connected(_channel, EventArgs.Empty);
            }
        }

        private void Channel_Connected(object sender, EventArgs e)
        {
            if (_registerForExit)
            {
                // Sends this process's id and is repeated on every reconnect of the channel, so a
                // restarted server hears it again.
                Post("registerForExit", Environment.ProcessId);
            }
        }

        private void Channel_Disconnected(object sender, EventArgs e)
        {
            // Drops every meter, raising removals if listening, and completes each waiter with
            // null, so an awaiting Request returns at once instead of after the timeout.
            DropAll();
            foreach (var pending in _pending.Values)
            {
                pending.TrySetResult(null);
            }
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Channel_Received(object sender, JObject json)
        {
            try
            {
                // One message may carry several keys. The property list is copied first; an
                // exception on any key is logged and skips the keys after it.
                foreach (var property in json.Properties().ToList())
                {
                    Handle(property.Name, property.Value);
                }
            }
            catch (Exception ex)
            {
                _log?.Error(ex);
            }
        }

        private void Handle(string key, JToken value)
        {
            // A key with a waiting request is treated as that reply, even when it is also a news
            // name.
            if (_pending.TryRemove(key, out var reply))
            {
                // Object replies pass as they are and any other value is wrapped, so a reply of
                // true becomes {"result": true}, which is what VerifyUserString reads.
                reply.TrySetResult(value as JObject ?? new JObject { ["result"] = value });
                return;
            }
            switch (key)
            {
                // A complete list: held keys absent from it are lost first, then each item is
                // found. For example, holding A and B and receiving [B, C] removes A, skips B as
                // already held, and adds C.
                case "full":
                    var items = ((JArray)value).OfType<JObject>().ToList();
                    var keys = items.Select(KeyOf).ToHashSet();
                    foreach (var gone in _connections.Keys.Where(k => !keys.Contains(k)).ToList())
                    {
                        Lost(gone);
                    }
                    items.ForEach(Found);
                    break;
                case "added":
                    foreach (var item in ((JArray)value).OfType<JObject>())
                    {
                        Found(item);
                    }
                    break;
                case "removed":
                    foreach (var item in ((JArray)value).OfType<JObject>())
                    {
                        Lost(KeyOf(item));
                    }
                    break;
                // These three cases only relay the server's entry to subscribers and leave the
                // connection map untouched.
                case "resolved":
                    Resolved?.Invoke(this, value.ToObject<KnownMeterEntry>());
                    break;
                case "discovered":
                    Discovered?.Invoke(this, value.ToObject<KnownMeterEntry>());
                    break;
                case "duplicate_found":
                    DuplicateFound?.Invoke(this, value.ToObject<DuplicateResolutionEventArgs>());
                    break;
                case "exportRequested":
                    ExportRequested?.Invoke(this, value as JObject);
                    break;
                case "autoDownload":
                    UpdateAutoDownloadState?.Invoke(this, EventArgs.Empty);
                    break;
                // The server's device notices go on to the program's listeners: a meter waiting for DFU mode is marked
                // so (else the device panel hears of it), and a meter found in its boot loader goes to the device panel.
                case "dfu":
                    _ = DfuSwitchboard.FoundDfuModeDevice();
                    break;
                case "meterInBootLoader":
                    CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default,
                        new MessagePayload(Messages.FoundMeterInBootLoader, (object)value));
                    break;
            }
        }

        /// <summary>
        /// ConnKey wins over Id. With neither, the key is null and Found ignores the item.
        /// </summary>
        private static string KeyOf(JObject item) => (string)item["ConnKey"] ?? (string)item["Id"];

        private void Found(JObject item)
        {
            var key = KeyOf(item);
            // Null keys and keys already held are skipped, so a repeated added or full entry never
            // replaces or duplicates a connection.
            if (key == null || _connections.ContainsKey(key))
            {
                return;
            }
            // The server sends the connection itself (JObject.FromObject): its fields sit at the top level.
            var connParams = item.ToObject<ConnectionParams>();
            // Secure mode and the cached status are copied by hand from their server field names;
            // a missing or null UseSecureComm counts as not secure.
            connParams.useSecure = (bool?)item["UseSecureComm"] ?? false;
            connParams.connectJsonObject = item["CachedStatusJsonObject"] as JObject;
            ILDConnection connection = new Connection(connParams);
            // TryAdd guards against another thread having added the key since the check, and only
            // the thread that adds it raises the change.
            if (_connections.TryAdd(key, connection))
            {
                RaiseChange(connection.Id, null, connection);
            }
        }

        private void Lost(string key)
        {
            // Unknown keys are ignored. The change is raised before disposal, so listeners get the
            // old connection before it is disposed.
            if (_connections.TryRemove(key, out var connection))
            {
                RaiseChange(connection.Id, connection, null);
                connection.Dispose();
            }
        }

        private void DropAll()
        {
            foreach (var key in _connections.Keys.ToList())
            {
                Lost(key);
            }
        }

        private void RaiseChange(int id, ILDConnection oldConnection, ILDConnection newConnection)
        {
            // While not listening, changes are dropped, not queued; the Listening setter later
            // replays the resulting map instead.
            if (_listening)
            {
                _connectionChange?.Invoke(this, new ConnectionAggregationEventArgs { Id = id, OldConnection = oldConnection, NewConnection = newConnection });
            }
        }

        /// <summary>Sends a request that has no answer; a closed channel is logged.</summary>
        private void Post(string key, JToken value)
        {
            try
            {
                // With no channel yet the message is dropped silently; only a closed channel is
                // logged.
                _channel?.Send(new JObject { [key] = value });
            }
            catch (ConnectionClosedException)
            {
                _log?.Write(LogLevel.Warning, $"Connection server not reachable, '{key}' not sent.");
            }
        }

        /// <summary>Sends a request and waits for the answer under the same key; null when none comes.</summary>
        private async Task<JObject> Request(string key, JToken value)
        {
            // Continuations run asynchronously, so completing the reply inside Handle does not run
            // the caller's code on the thread that delivers messages.
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before sending, so a fast reply cannot arrive unclaimed.
            _pending[key] = reply;
            Post(key, value);
            var done = await Task.WhenAny(reply.Task, Task.Delay(ReplyTimeout));
            // Removes the entry only if it is still this request's, so a newer request under the
            // same key keeps its waiter.
            _pending.TryRemove(new KeyValuePair<string, TaskCompletionSource<JObject>>(key, reply));
            return done == reply.Task ? reply.Task.Result : null;
        }

        public async Task<int> AddToMonitoring(string host, ushort port = SlmConstants.DefaultNonSecurePort, bool? secure = null, int parentId = 0, bool fixedSite = false, string nickname = "")
        {
            var reply = await Request("addToMonitoring", new JObject
            {
                ["host"] = host, ["port"] = port, ["secure"] = secure, ["parentId"] = parentId, ["fixedSite"] = fixedSite, ["nickname"] = nickname
            });
            // Gives the server's new id, or 0 when no reply came within the timeout or the reply
            // had no id.
            return (int?)reply?["id"] ?? 0;
        }

        /// <summary>
        /// These calls only post and return a completed task. They neither wait for nor report the
        /// server's handling.
        /// </summary>
        public Task QueryUdp() { Post("queryUdp", true); return Task.CompletedTask; }
        public Task RefreshConnections() { Post("refresh", true); return Task.CompletedTask; }
        public Task RefreshFileList(string key) { Post("refreshFileList", key); return Task.CompletedTask; }
        public Task Include(int id) => Include(new[] { id });
        public Task Include(IEnumerable<int> ids) { Post("include", new JArray(ids)); return Task.CompletedTask; }
        public Task Exclude(int id) => Exclude(new[] { id });
        public Task Exclude(IEnumerable<int> ids) { Post("exclude", new JArray(ids)); return Task.CompletedTask; }
        public void SerializeKnownMeters() => Post("serializeKnownMeters", true);
        /// <summary>
        /// Returns a snapshot list, so later changes to the map do not alter the caller's copy.
        /// </summary>
        public IEnumerable<ILDConnection> GetActiveConnections() => _connections.Values.ToList();

        public Task ChangeTcpSettings(int id, string host, ushort port, bool? secure, bool fixedSite = false)
        {
            Post("changeTcpSettings", new JObject { ["id"] = id, ["host"] = host, ["port"] = port, ["secure"] = secure, ["fixedSite"] = fixedSite });
            return Task.CompletedTask;
        }

        public Task MoveItem(int id, int projectId, int targetId)
        {
            Post("move", new JObject { ["id"] = id, ["projectId"] = projectId, ["targetId"] = targetId });
            return Task.CompletedTask;
        }

        public Task UpdateItemsList(int oldIndex, int newIndex)
        {
            Post("reorder", new JObject { ["oldIndex"] = oldIndex, ["newIndex"] = newIndex });
            return Task.CompletedTask;
        }

        public Task Forget(int id) { Post("forget", id); return Task.CompletedTask; }
        public Task Hide(int id) { Post("hide", id); return Task.CompletedTask; }
        public Task Unhide(int id) { Post("unhide", id); return Task.CompletedTask; }

        public Task SetNickname(int id, string nickname)
        {
            Post("nickname", new JObject { ["id"] = id, ["nickname"] = nickname });
            return Task.CompletedTask;
        }

        public Task G4Restarting() { Post("g4Restarting", Environment.ProcessId); return Task.CompletedTask; }

        public Task SetAutoDownload(int id, DownloadEvent autoDownload, bool autoDelete)
        {
            Post("setAutoDownload", new JObject { ["id"] = id, ["autoDownload"] = (int)autoDownload, ["autoDelete"] = autoDelete });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives false both when the server answers false and when no answer comes.
        /// </summary>
        public async Task<bool> VerifyUserString(int id) => (bool?)(await Request("verifyUserString", id))?["result"] ?? false;

        public Task ResetUsbDetection() { Post("resetUsbDetection", true); return Task.CompletedTask; }

        /// <summary>
        /// Both auto-download calls identify this process by its id and return the server's reply
        /// object, or null after the timeout.
        /// </summary>
        public Task<JObject> ExcludeForAutoDownload() => Request("excludeForAutoDownload", Environment.ProcessId);

        public Task<JObject> IncludeForAutoDownload() => Request("includeForAutoDownload", Environment.ProcessId);

        public void Dispose()
        {
            // Repeated calls return at once. The first call unhooks and disposes the channel, then
            // removes and disposes every held meter.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_channel != null)
            {
                _channel.Received -= Channel_Received;
                _channel.Connected -= Channel_Connected;
                _channel.Disconnected -= Channel_Disconnected;
                _channel.Dispose();
                _channel = null;
            }
            DropAll();
        }
    }
}
