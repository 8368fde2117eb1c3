/*
 * Drives one BLE peripheral over an HCI socket. Connect opens the link, looks up the service and
 * its transmit and receive characteristics, and turns on notifications. Send writes to the
 * transmit characteristic, connecting first when needed, and incoming notifications are trimmed
 * and passed on through RaiseReceive. The Connecting and Connected flags coordinate these paths,
 * and the device's Disconnected event clears both. TargetedEvent routes each event to handlers
 * bound to a Peripheral, keyed by its connection handle, and to general handlers that see every
 * event.
 */
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolreTix.Bluetooth
{
    public class BleNodeWin7 : BleNodeBase
    {

        Peripheral _device;

        Service _gattService;
        Characteristic _tx, _rx;
        static AutoResetEvent _are = new AutoResetEvent(true);
        /// <summary>
        /// Set only while Connect runs. Send returns without sending while it is set, and the
        /// disconnect handler clears it so that Connect can tell the link dropped during setup.
        /// </summary>
        bool Connecting = false;

        public BleNodeWin7(string address, string key) : base(address, key)
        {

        }


        /// <summary>
        /// Runs synchronously and returns an already completed task. Each call made while not
        /// connected builds a new Peripheral.
        /// </summary>
        public override Task Connect()
        {
            if (Connected == false)
            {
                Connecting = true;
                _device = new Peripheral(BleAddress, BluetoothHciSocket.Instance);
                _device.Id = Id;
                _device.Disconnected += _device_Disconnected;
                if (_device.Connect())
                {
                    _gattService = _device?.GetService(ServiceUUID);
                    if (_gattService != null)
                    {
                        _tx = _gattService.GetCharacteristic(TransmitUUID);
                        _rx = _gattService.GetCharacteristic(ReceiveUUID);
                        if (_rx != null && _tx != null)
                        {
                            _rx.Received += _rx_Received;
                            _rx.SetNotify(true);
                            // If the device dropped during setup, _device_Disconnected has already
                            // cleared Connecting, so the node is not marked connected and the
                            // cleanup below runs.
                            if (Connecting)
                                Connected = true;
                            _lastTimeActive = DateTime.Now;
                            DisconnectTimer();
                        }

                    }
                    // Reached when the link came up but the service or a characteristic was
                    // missing. The device is disconnected rather than left half set up.
                    if (Connected == false && _device != null)
                    {
                        _device.Disconnect();
                    }
                }

                Connecting = false;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unsubscribes and drops the device so the next Connect starts with a fresh Peripheral.
        /// </summary>
        private void _device_Disconnected(object sender, EventArgs e)
        {
            if (_device != null)
            {
                _device.Disconnected -= _device_Disconnected;
                _device = null;
            }
            Connected = false;
            Connecting = false;
        }

        private void _rx_Received(object sender, byte[] e)
        {
            _lastTimeActive = DateTime.Now;
            // Drops the first three bytes of each payload. A payload of three bytes or fewer
            // yields an empty array.
            RaiseReceive(e.Skip(3).ToArray());

        }

        public override void Disconnect()
        {
            // Does nothing unless connected, so a failed or in-progress Connect is not undone
            // here.
            if (Connected == true)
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

        public override async Task Send(byte[] data)
        {


            // While a Connect is in progress, the call returns without sending and without queuing
            // the data.
            if (Connecting == false)
            {
                if (Connected == false)
                {
                    await Connect();
                }

                if (Connected == true)
                {
                    _lastTimeSent = DateTime.Now;
                    _tx.Write(data, false, true);
                }

            }
        }
    }

    public class TargetedEvent<T>
    {
        private object _sender;
        private EventHandler<T> _general = null;
        private Dictionary<UInt16, EventHandler<T>> _targeted = new Dictionary<ushort, EventHandler<T>>();

        public TargetedEvent(object sender)
        {
            _sender = sender;
        }

        public void Register(EventHandler<T> handler)
        {
            // Handlers whose Target is a Peripheral instance go into the per-handle table. Static
            // handlers and handlers on any other target go to the general list.
            if (handler.Target is Peripheral device)
            {
                if (_targeted.ContainsKey(device.Handle))
                {
                    _targeted[device.Handle] += handler;
                }
                else
                {
                    _targeted.Add(device.Handle, handler);
                }
            }
            else
            {
                _general += handler;
            }
        }

        public void Unregister(EventHandler<T> handler)
        {
            // Removes the whole entry for that handle, including any other handlers combined into
            // it.
            if (handler.Target is Peripheral device)
            {
                if (_targeted.ContainsKey(device.Handle))
                {
                    _targeted.Remove(device.Handle);
                }
            }
            else
            {
                _general -= handler;
            }
        }

        public void Invoke(ushort handle, T data)
        {
            // Keeps the low 12 bits, which form the connection handle of an HCI ACL header. For
            // example, 0x2040 with a flag bit set becomes 0x040.
            handle &= 0xfff;
            if (_targeted.ContainsKey(handle))
            {
                _targeted[handle]?.Invoke(_sender, data);
            }
            // General handlers run for every handle, after any targeted ones.
            _general?.Invoke(_sender, data);
        }
    }

    public class TargetedEvent : TargetedEvent<EventArgs>
    {
        public TargetedEvent(object sender) : base(sender) { }
        /// <summary>
        /// Convenience overload that raises the event with a new, empty EventArgs.
        /// </summary>
        public void Invoke(ushort handle)
        {
            Invoke(handle, new EventArgs());
        }
    }
}
