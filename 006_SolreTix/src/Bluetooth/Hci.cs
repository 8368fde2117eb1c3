using System;
using System.Collections.Generic;
using System.Linq;

namespace SolreTix.Bluetooth
{
    /// <summary>
    /// A packet that can be written to the HCI socket.
    /// </summary>
    public interface ISendable
    {
        byte[] ToByteArray();
    }

    /// <summary>
    /// The one HCI transport to the USB BLE dongle, shared by every peripheral. The tree holds no
    /// dongle driver, so it never opens and peripherals cannot connect through it.
    /// </summary>
    public class BluetoothHciSocket
    {
        public static BluetoothHciSocket Instance { get; } = new BluetoothHciSocket();

        private BluetoothHciSocket()
        {
        }

        public bool IsOpen { get { return false; } }
    }

    /// <summary>
    /// A BLE instrument reached through the HCI socket, known by its address and, once connected, by
    /// its connection handle.
    /// </summary>
    public class Peripheral
    {
        private readonly BluetoothHciSocket _socket;
        private readonly List<Service> _services = new List<Service>();

        public Peripheral(string address, BluetoothHciSocket socket)
        {
            Address = address;
            _socket = socket;
        }

        public string Address { get; }
        public string Id { get; set; }
        public ushort Handle { get; private set; }
        public bool Connected { get; private set; }

        public event EventHandler Disconnected;

        /// <summary>
        /// False when the socket is not open, as no link can be made.
        /// </summary>
        public bool Connect()
        {
            Connected = _socket != null && _socket.IsOpen;
            return Connected;
        }

        public void Disconnect()
        {
            if (Connected)
            {
                Connected = false;
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The discovered service with the given UUID, or null.
        /// </summary>
        public Service GetService(Guid uuid)
        {
            return _services.FirstOrDefault(s => s.Uuid == uuid);
        }
    }

    public class Service
    {
        private readonly List<Characteristic> _characteristics = new List<Characteristic>();

        public Service(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        /// <summary>
        /// The discovered characteristic with the given UUID, or null.
        /// </summary>
        public Characteristic GetCharacteristic(Guid uuid)
        {
            return _characteristics.FirstOrDefault(c => c.Uuid == uuid);
        }
    }

    public class Characteristic
    {
        public Characteristic(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        /// <summary>
        /// Set when the characteristic takes writes without response.
        /// </summary>
        public bool NoResponse { get; set; }

        public bool Notifying { get; private set; }

        /// <summary>
        /// Raised with the value of each notification while notifying.
        /// </summary>
        public event EventHandler<byte[]> Received;

        public void SetNotify(bool enable)
        {
            Notifying = enable;
        }

        /// <summary>
        /// Writes the value; nothing goes out while the socket is closed.
        /// </summary>
        public void Write(byte[] data, bool withResponse, bool split)
        {
        }
    }
}
