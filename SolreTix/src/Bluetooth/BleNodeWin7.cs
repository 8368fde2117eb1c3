/*
 * Bluetooth LE node that opens a Peripheral on the shared HCI socket, looks up its service and its
 * transmit and receive characteristics, and subscribes to notifications. Connect runs
 * synchronously and returns an already completed task. Send connects on demand and then writes.
 * Received notifications are trimmed and passed on through RaiseReceive. The Connecting flag and
 * the device's Disconnected event together decide whether a connection attempt ends as Connected.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using SolreTix.Gatt;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolreTix.Bluetooth
{
    public class BleNodeWin7 : BleNodeBase
    {
        private Peripheral _device;
        private Service _gattService;
        private Characteristic _tx;
        private Characteristic _rx;

        /// <summary>
        /// 연결시도 중이냐
        /// </summary>
        private bool Connecting = false;

        public BleNodeWin7(ILogProvider logProvider, string address, string key) : base(logProvider, address, key)
        {
        }

        public override Task Connect()
        {
            if (!Connected)
            {
                // Set before connecting so that a Disconnected event during setup, which clears
                // it, stops the attempt from being marked Connected below.
                Connecting = true;
                _device = new Peripheral(BleAddress, BluetoothHciSocket.Instance);
                _device.Id = Id;
                _device.Disconnected += _device_Disconnected;
                if (_device.Connect())
                {
                    _gattService = _device?.GetService(ServiceUUID);
                    if (_gattService != null)
                    {   // 패킷을 보내고 받을 Char을 찾는다. 
                        _tx = _gattService.GetCharacteristic(TransmitUUID);
                        _rx = _gattService.GetCharacteristic(ReceiveUUID);
                        if (_rx != null && _tx != null)
                        {   // 패킷을 받을 Char을 찾았다! -- 함수에 등록한다. 
                            _rx.Received += _rx_Received;
                            _rx.SetNotify(true);
                            if (Connecting)
                            {
                                Connected = true;
                            }
                            LastTimeActive = DateTime.Now;
                            DisconnectTimer();
                        }
                    }
                    // If the link came up but the service or either characteristic was missing, or
                    // a disconnect cleared Connecting mid-setup, the link is dropped rather than
                    // left half open.
                    if (!Connected)
                    {
                        _device?.Disconnect();
                    }
                }
                Connecting = false;
            }

            return Task.CompletedTask;
        }

        private void _device_Disconnected(object sender, EventArgs e)
        {
            // The field is copied before the check. The handler is then detached and the device
            // cleared, so the next Connect builds a new Peripheral.
            Peripheral peripheral = _device;
            if (peripheral != null)
            {
                peripheral.Disconnected -= _device_Disconnected;
                _device = null;
            }
            Connected = false;
            Connecting = false;
        }

        private void _rx_Received(object sender, byte[] e)
        {
            LastTimeActive = DateTime.Now;
            
            // The first three bytes of each notification are dropped before it is passed on; a
            // notification of three bytes or fewer yields an empty array.
            RaiseReceive(e.Skip(3).ToArray());
        }

        public override void Disconnect()
        {
            if (Connected)
            {
                if (_device != null)
                {
                    _rx.Received -= _rx_Received;
                    _device.Disconnect();
                }
                Connected = false;
                Connecting = false;
            }
        }

        private static AutoResetEvent _are = new AutoResetEvent(true);
        public override async Task Send(ReadOnlyMemory<byte> data)
        {
            // While a Connect is in progress, the data is dropped, not queued.
            if (!Connecting)
            {
                if (!Connected)
                {   // 연결을 시도 하여 본다. 
                    await Connect();
                }

                if (Connected)
                {
                    LastTimeSent = DateTime.Now;
                    _tx.Write(data.ToArray(), false, true);
                }
            }
        }
    }
}
