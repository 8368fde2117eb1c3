// Device stand-in: BluetoothHciSocket's device part (IsOpen, Write) stands in for the HCI socket to a USB BLE dongle. No
// dongle driver is in the tree, so the socket never opens and nothing written reaches a radio. The GATT client over it
// (Peripheral, Service, Characteristic: ATT as the Bluetooth Core specification states it) is the project's own.
using SolreTix.Gatt;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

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
    /// The one HCI transport to the USB BLE dongle, shared by every peripheral. It carries H4 packets: a type byte (0x01
    /// command, 0x02 ACL data, 0x04 event), then the HCI packet. A packet from the device goes to OnPacket, which hands it
    /// on by connection handle.
    /// </summary>
    public class BluetoothHciSocket
    {
        public static BluetoothHciSocket Instance { get; protected set; } = new BluetoothHciSocket();

        protected BluetoothHciSocket()
        {
            AttReceived = new TargetedEvent<byte[]>(this);
            DisconnectComplete = new TargetedEvent(this);
        }

        public virtual bool IsOpen { get { return false; } }

        /// <summary>
        /// Writes one packet to the dongle; nothing goes out while the socket is closed.
        /// </summary>
        public virtual void Write(byte[] packet)
        {
        }

        /// <summary>ATT PDUs (L2CAP channel 4), by connection handle.</summary>
        public TargetedEvent<byte[]> AttReceived { get; }

        /// <summary>Disconnection Complete events, by connection handle.</summary>
        public TargetedEvent DisconnectComplete { get; }

        /// <summary>LE meta events: the subevent code, then its parameters.</summary>
        public event EventHandler<byte[]> LeEvent;

        /// <summary>
        /// Sends an HCI command: the opcode (OGF and OCF, see Commands), the parameters' length, the parameters.
        /// </summary>
        public void Command(ushort opcode, params object[] parameters)
        {
            var ms = new MemoryStream();
            GattCmd.AppendParameters(new BinaryWriter(ms), parameters);
            Write(GattCmd.Make(0x01, opcode, (byte)ms.Length, ms.ToArray()));
        }

        /// <summary>
        /// Takes one packet from the device. An ACL packet is [0x02, handle and flags, length, L2CAP length, channel, PDU];
        /// only first fragments are read, as an ATT PDU at the default MTU (23) fits one LE ACL packet.
        /// </summary>
        protected void OnPacket(byte[] packet)
        {
            if (packet[0] == 0x04 && packet[1] == EventCode.EVT_LE_META_EVENT)
            {
                LeEvent?.Invoke(this, packet.Skip(3).ToArray());
            }
            else if (packet[0] == 0x04 && packet[1] == EventCode.EVT_DISCONN_COMPLETE && packet[3] == 0)
            {
                DisconnectComplete.Invoke(BitConverter.ToUInt16(packet, 4));
            }
            else if (packet[0] == 0x02 && packet[2] >> 4 == Commands.ACL_START && BitConverter.ToUInt16(packet, 7) == Peripheral.AttCid)
            {
                AttReceived.Invoke(BitConverter.ToUInt16(packet, 1), packet.Skip(9).ToArray());
            }
        }
    }

    /// <summary>
    /// A BLE instrument reached through the HCI socket, known by its address and, once connected, by
    /// its connection handle.
    /// </summary>
    public class Peripheral
    {
        public const ushort AttCid = 0x0004;

        /// <summary>How long a link or an answer is waited for.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

        private readonly BluetoothHciSocket _socket;
        private readonly List<Service> _services = new List<Service>();
        private readonly object _sync = new object();
        private GattCmd _pending;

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
        /// Makes the LE link (LE Create Connection, then its LE Connection Complete) and discovers the primary services.
        /// False when the socket is not open or no link is made in time.
        /// </summary>
        public bool Connect()
        {
            if (_socket == null || !_socket.IsOpen)
            {
                return false;
            }
            byte[] address = Address.Split(':').Select(b => Convert.ToByte(b, 16)).Reverse().ToArray();
            var done = new ManualResetEventSlim();
            EventHandler<byte[]> complete = (s, e) =>
            {
                // Subevent, status, handle, role, peer address type, peer address.
                if (e[0] == EventCode.EVT_LE_CONN_COMPLETE && e[1] == 0 && e.Skip(6).Take(6).SequenceEqual(address))
                {
                    Handle = BitConverter.ToUInt16(e, 2);
                    done.Set();
                }
            };
            _socket.LeEvent += complete;
            // Scan interval and window, no filter list, public peer address, the address, own public address,
            // connection interval 7.5-15 ms, no latency, 2 s supervision timeout, connection event length.
            _socket.Command(Commands.LECreateConnection, (ushort)0x0060, (ushort)0x0030, (byte)0, (byte)0, address, (byte)0,
                (ushort)0x0006, (ushort)0x000C, (ushort)0, (ushort)0x00C8, (ushort)0x0004, (ushort)0x0006);
            Connected = done.Wait(Timeout);
            _socket.LeEvent -= complete;
            if (Connected)
            {
                _socket.AttReceived.Register(Att_Received);
                _socket.DisconnectComplete.Register(Link_Closed);
                // Entries: first handle, group end handle, service UUID.
                _services.AddRange(Discover(GattCmd.OP_READ_BY_GROUP_REQ, 0x0001, 0xFFFF, GattCmd.GATT_PRIM_SVC_UUID, 2)
                    .Select(e => new Service(this, BitConverter.ToUInt16(e, 0), BitConverter.ToUInt16(e, 2), ToUuid(e.Skip(4).ToArray()))));
            }
            return Connected;
        }

        public void Disconnect()
        {
            if (Connected)
            {
                // Reason: remote user terminated the connection.
                _socket.Command(Commands.Disconnect, Handle, (byte)0x13);
                Link_Closed(this, EventArgs.Empty);
            }
        }

        private void Link_Closed(object sender, EventArgs e)
        {
            if (Connected)
            {
                Connected = false;
                _socket.AttReceived.Unregister(Att_Received);
                _socket.DisconnectComplete.Unregister(Link_Closed);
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

        /// <summary>
        /// A UUID as ATT carries it: little-endian, a 16-bit one on the Bluetooth base UUID.
        /// </summary>
        internal static Guid ToUuid(byte[] value)
        {
            return new Guid(value.Length == 2
                ? new byte[] { 0, 0, value[1], value[0], 0, 0, 0x10, 0, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB }
                : value.Reverse().ToArray(), true);
        }

        /// <summary>
        /// Asks a Read By Group Type or Read By Type request over [start, end] until the device answers with an error
        /// (Attribute Not Found past the last) and gives the entries of the answers. Each next request starts after the
        /// last handle given, at lastAt in its entry.
        /// </summary>
        internal List<byte[]> Discover(byte op, ushort start, ushort end, ushort type, int lastAt)
        {
            var entries = new List<byte[]>();
            while (start != 0 && start <= end)
            {
                byte[] answer = Request(GattCmd.Make(op, start, end, type));
                if (answer == null || answer[0] != op + 1)
                {
                    break;
                }
                for (int i = 2; i + answer[1] <= answer.Length; i += answer[1])
                {
                    entries.Add(answer.Skip(i).Take(answer[1]).ToArray());
                }
                start = (ushort)(BitConverter.ToUInt16(entries.Last(), lastAt) + 1);
            }
            return entries;
        }

        /// <summary>
        /// Sends an ATT request and waits for its answer (ATT has one request out at a time); null when none comes in time.
        /// </summary>
        internal byte[] Request(byte[] pdu)
        {
            lock (_sync)
            {
                var cmd = new GattCmd(Handle, AttCid, pdu);
                _pending = cmd;
                _socket.Write(cmd.ToByteArray());
                return cmd.Reply.Wait(Timeout) ? cmd.Reply.Result : null;
            }
        }

        internal void Send(byte[] pdu)
        {
            _socket.Write(new GattCmd(Handle, AttCid, pdu, true).ToByteArray());
        }

        private void Att_Received(object sender, byte[] pdu)
        {
            if (pdu[0] == GattCmd.OP_HANDLE_NOTIFY || pdu[0] == GattCmd.OP_HANDLE_IND)
            {
                if (pdu[0] == GattCmd.OP_HANDLE_IND)
                {
                    Send(GattCmd.Make(GattCmd.OP_HANDLE_CNF));
                }
                ushort handle = BitConverter.ToUInt16(pdu, 1);
                foreach (var c in _services.SelectMany(s => s.Characteristics).Where(c => c.ValueHandle == handle))
                {
                    c.OnReceived(pdu);
                }
            }
            else
            {
                Interlocked.Exchange(ref _pending, null)?.Response(pdu);
            }
        }
    }

    public class Service
    {
        private readonly Peripheral _peripheral;
        private readonly ushort _start;
        private readonly ushort _end;
        private List<Characteristic> _characteristics;

        public Service(Peripheral peripheral, ushort start, ushort end, Guid uuid)
        {
            _peripheral = peripheral;
            _start = start;
            _end = end;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        internal IEnumerable<Characteristic> Characteristics
        {
            get { return _characteristics ?? Enumerable.Empty<Characteristic>(); }
        }

        /// <summary>
        /// The characteristic with the given UUID, or null. The first call discovers the service's characteristics (their
        /// declarations: handle, properties, value handle, UUID); each one's handles run to the next declaration.
        /// </summary>
        public Characteristic GetCharacteristic(Guid uuid)
        {
            if (_characteristics == null)
            {
                var d = _peripheral.Discover(GattCmd.OP_READ_BY_TYPE_REQ, _start, _end, GattCmd.GATT_CHARAC_UUID, 0);
                _characteristics = d.Select((e, i) => new Characteristic(_peripheral, e[2], BitConverter.ToUInt16(e, 3),
                    i + 1 < d.Count ? (ushort)(BitConverter.ToUInt16(d[i + 1], 0) - 1) : _end, Peripheral.ToUuid(e.Skip(5).ToArray()))).ToList();
            }
            return _characteristics.FirstOrDefault(c => c.Uuid == uuid);
        }
    }

    public class Characteristic
    {
        private readonly Peripheral _peripheral;
        private readonly ushort _end;

        public Characteristic(Peripheral peripheral, byte properties, ushort valueHandle, ushort end, Guid uuid)
        {
            _peripheral = peripheral;
            NoResponse = (properties & 0x04) != 0;
            ValueHandle = valueHandle;
            _end = end;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        internal ushort ValueHandle { get; }

        /// <summary>
        /// Set when the characteristic takes writes without response.
        /// </summary>
        public bool NoResponse { get; set; }

        public bool Notifying { get; private set; }

        /// <summary>
        /// Raised with each notification while notifying: its ATT PDU (opcode, handle, value).
        /// </summary>
        public event EventHandler<byte[]> Received;

        internal void OnReceived(byte[] pdu)
        {
            Received?.Invoke(this, pdu);
        }

        /// <summary>
        /// Writes the client characteristic configuration descriptor (0x2902, found among the characteristic's
        /// handles): 1 for notifications, 0 for none.
        /// </summary>
        public void SetNotify(bool enable)
        {
            var cccd = _peripheral.Discover(GattCmd.OP_READ_BY_TYPE_REQ, (ushort)(ValueHandle + 1), _end, GattCmd.GATT_CLIENT_CHARAC_CFG_UUID, 0).FirstOrDefault();
            if (cccd != null && _peripheral.Request(GattCmd.Make(GattCmd.OP_WRITE_REQ, BitConverter.ToUInt16(cccd, 0), (ushort)(enable ? 1 : 0)))?[0] == GattCmd.OP_WRITE_RESP)
            {
                Notifying = enable;
            }
        }

        /// <summary>
        /// Writes the value: with a response by Write Requests, each answered; without by Write Commands. Split, it goes
        /// in pieces of 20 bytes, the most one write carries at ATT's default MTU of 23.
        /// </summary>
        public void Write(byte[] data, bool withResponse, bool split)
        {
            foreach (byte[] piece in split ? data.Chunk(20) : new[] { data })
            {
                if (withResponse)
                {
                    _peripheral.Request(GattCmd.Make(GattCmd.OP_WRITE_REQ, ValueHandle, piece));
                }
                else
                {
                    _peripheral.Send(GattCmd.Make(GattCmd.OP_WRITE_CMD, ValueHandle, piece));
                }
            }
        }
    }
}
