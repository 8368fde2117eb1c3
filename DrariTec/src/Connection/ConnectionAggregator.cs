using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace DrariTec.Connection
{
    /// <summary>
    /// Joins the connections the monitors find into one per meter (by connection Id): the first
    /// connection of a meter is reported as found; a further one is held back, and takes over
    /// (reported as a change) when the current one is lost; the meter is reported lost with its
    /// last connection.
    /// </summary>
    public class ConnectionAggregator
    {
        private readonly ILogFile _log;
        private readonly object _lock = new object();
        private readonly Dictionary<int, List<ILDConnection>> _meters = new Dictionary<int, List<ILDConnection>>();

        public event EventHandler<ConnectionAggregationEventArgs> ConnectionChange;

        public ConnectionAggregator(ILogProvider logProvider)
        {
            _log = logProvider?.GetLog(LogType.Monitors);
        }

        public void FoundConnection(ILDConnection connection)
        {
            ConnectionAggregationEventArgs change = null;
            lock (_lock)
            {
                if (!_meters.TryGetValue(connection.Id, out var list))
                {
                    _meters[connection.Id] = list = new List<ILDConnection>();
                }
                if (!list.Contains(connection))
                {
                    list.Add(connection);
                    if (list.Count == 1)
                        change = new ConnectionAggregationEventArgs { Id = connection.Id, NewConnection = connection };
                }
            }
            Raise(change);
        }

        public void LostConnection(ILDConnection connection)
        {
            ConnectionAggregationEventArgs change = null;
            lock (_lock)
            {
                if (_meters.TryGetValue(connection.Id, out var list) && list.Contains(connection))
                {
                    var wasCurrent = list[0] == connection;
                    list.Remove(connection);
                    if (list.Count == 0)
                    {
                        _meters.Remove(connection.Id);
                        change = new ConnectionAggregationEventArgs { Id = connection.Id, OldConnection = connection };
                    }
                    else if (wasCurrent)
                    {
                        change = new ConnectionAggregationEventArgs { Id = connection.Id, OldConnection = connection, NewConnection = list[0] };
                    }
                }
            }
            Raise(change);
        }

        /// <summary>
        /// Replays the current connection of every meter, as found, to the given handler only.
        /// </summary>
        public void RefreshAllConnections(EventHandler<ConnectionAggregationEventArgs> handler)
        {
            List<ILDConnection> current;
            lock (_lock)
            {
                current = _meters.Values.Select(l => l[0]).ToList();
            }
            foreach (var connection in current)
            {
                handler?.Invoke(this, new ConnectionAggregationEventArgs { Id = connection.Id, NewConnection = connection });
            }
        }

        private void Raise(ConnectionAggregationEventArgs change)
        {
            if (change == null)
                return;
            _log?.Write(LogLevel.Debug, $"Connection {change.Type}: {change.Id} {(change.NewConnection ?? change.OldConnection)?.SerialNumber}");
            ConnectionChange?.Invoke(this, change);
        }
    }
}
