using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;
using SolreTix.Gatt;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SolreTix.Bluetooth
{
    /// <summary>
    /// The BLE adapter before Windows 10: it scans through the HCI socket to the USB dongle, takes the meters'
    /// advertising reports and reaches each meter with a BleNodeWin7.
    /// </summary>
    public class BleAdapterWin7 : BleAdapterBase
    {
        private readonly BluetoothHciSocket _socket = BluetoothHciSocket.Instance;

        /// <summary>
        /// Made by the connection server's loader with the services it hands every adapter; the nodes need only the log.
        /// </summary>
        public BleAdapterWin7(ILogProvider logProvider, IPersistenceManager persistenceManager) : base(logProvider)
        {
        }

        protected override Task<bool> OnStartScanning()
        {
            _socket.LeEvent += Socket_LeEvent;
            // Active scan, 10 ms interval and window, own public address, no filter list; then scanning on, duplicates kept.
            _socket.Command(Commands.LESetScanParameters, (byte)1, (ushort)0x0010, (ushort)0x0010, (byte)0, (byte)0);
            _socket.Command(Commands.LESetScanEnable, (byte)1, (byte)0);
            return Task.FromResult(_socket.IsOpen);
        }

        protected override void OnStopScanning()
        {
            _socket.Command(Commands.LESetScanEnable, (byte)0, (byte)0);
            _socket.LeEvent -= Socket_LeEvent;
        }

        protected override IBleNode BleNodeFactory(string address, string key)
        {
            return new BleNodeWin7(_logProvider, address, key);
        }

        /// <summary>
        /// An LE advertising report: subevent, report count (1), event type, address type, address, data length, data
        /// (AD structures: length, type, bytes), RSSI. The manufacturer-specific structure (0xFF: company id, then the
        /// meter's payload) is what LDBleAdvData reads.
        /// </summary>
        private void Socket_LeEvent(object sender, byte[] e)
        {
            if (e[0] != EventCode.EVT_LE_ADVERTISING_REPORT)
            {
                return;
            }
            byte[] data = e.Skip(11).Take(e[10]).ToArray();
            for (int i = 0; i + 1 < data.Length; i += data[i] + 1)
            {
                if (data[i + 1] == 0xFF)
                {
                    var ads = new LDBleAdvData();
                    ads.Update(data.Skip(i + 2).Take(data[i] - 1).ToArray());
                    ads.Rssi = (sbyte)e[11 + e[10]];
                    ads.Address = BleNodeBase.FormatBluetoothAddress(BitConverter.ToUInt64(e.Skip(4).Take(6).Concat(new byte[2]).ToArray(), 0));
                    AddOrUpdateDevice(ads);
                }
            }
        }
    }
}
