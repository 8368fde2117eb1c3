using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Base.Bluetooth
{
    /// <summary>
    /// One BLE meter reached through the serial-over-GATT service: the platform subclasses open the
    /// link; this base holds the node's identity, its activity times and drops a link left idle.
    /// </summary>
    public abstract class BleNodeBase : IBleNode
    {
        // The meter's serial-over-GATT service: the host writes to TransmitUUID and is notified on ReceiveUUID.
        public static readonly Guid ServiceUUID = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid TransmitUUID = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid ReceiveUUID = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// An idle link is dropped after this long without data either way.
        /// </summary>
        public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        protected readonly ILogFile _log;
        protected readonly IPersistenceManager _persistenceManager;
        private bool _timerRunning;

        public event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>The key the adapter tracks the meter under.</summary>
        public string Id { get; }
        /// <summary>The radio address, "AA:BB:CC:DD:EE:FF".</summary>
        public string BleAddress { get; }
        public bool Connected { get; protected set; }
        public DateTime LastTimeActive { get; protected set; }
        public DateTime LastTimeSent { get; protected set; }
        public LDBleAdvData CurrentAdvertsingData { get; set; }

        protected BleNodeBase(ILogProvider logProvider, string address, string key)
        {
            _log = logProvider?.GetLog(LogType.BleComm);
            BleAddress = address;
            Id = key;
        }

        protected BleNodeBase(ILogProvider logProvider, IPersistenceManager persistenceManager, string address, string routeId)
            : this(logProvider, address, routeId)
        {
            _persistenceManager = persistenceManager;
        }

        public static string FormatBluetoothAddress(ulong address)
        {
            var hex = address.ToString("X12");
            return string.Join(":", hex.Substring(0, 2), hex.Substring(2, 2), hex.Substring(4, 2),
                hex.Substring(6, 2), hex.Substring(8, 2), hex.Substring(10, 2));
        }

        public abstract Task Connect();
        public abstract void Disconnect();
        public abstract Task Send(ReadOnlyMemory<byte> data);

        protected void RaiseReceive(byte[] data)
        {
            Receive?.Invoke(this, new BleDataIdEventArgs { Id = Id, Data = data, IsConnected = Connected });
        }

        /// <summary>
        /// Watches the link once connected and disconnects it when neither side has sent anything
        /// for IdleTimeout; one watcher runs per node.
        /// </summary>
        protected void DisconnectTimer()
        {
            if (_timerRunning)
            {
                return;
            }
            _timerRunning = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (Connected)
                    {
                        await Task.Delay(1000);
                        var last = LastTimeActive > LastTimeSent ? LastTimeActive : LastTimeSent;
                        if (Connected && DateTime.Now - last > IdleTimeout)
                        {
                            _log?.Write(LogLevel.Info, "Idle, disconnecting " + Id);
                            Disconnect();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error(ex);
                }
                finally
                {
                    _timerRunning = false;
                }
            });
        }
    }
}
