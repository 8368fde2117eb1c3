/*
 * Holds Attribute Protocol opcodes, error codes and GATT declaration UUIDs, plus static helpers
 * that build a request as an opcode byte followed by serialized parameters. A GattCmd instance
 * carries one such message along with its device handle and channel id. It also holds a
 * TaskCompletionSource that Response completes with the reply unless NoResponse is set. Make and
 * AppendParameters need no instance.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace SolreTix.Gatt
{
    public class GattCmd
    {
        public const byte OP_ERROR = 0x01;
        public const byte OP_MTU_REQ = 0x02;
        public const byte OP_MTU_RESP = 0x03;
        public const byte OP_FIND_INFO_REQ = 0x04;
        public const byte OP_FIND_INFO_RESP = 0x05;
        public const byte OP_READ_BY_TYPE_REQ = 0x08;
        public const byte OP_READ_BY_TYPE_RESP = 0x09;
        public const byte OP_READ_REQ = 0x0A;
        public const byte OP_READ_RESP = 0x0B;
        public const byte OP_READ_BLOB_REQ = 0x0C;
        public const byte OP_READ_BLOB_RESP = 0x0D;
        public const byte OP_READ_BY_GROUP_REQ = 0x10;
        public const byte OP_READ_BY_GROUP_RESP = 0x11;
        public const byte OP_WRITE_REQ = 0x12;
        public const byte OP_WRITE_RESP = 0x13;
        public const byte OP_PREPARE_WRITE_REQ = 0x16;
        public const byte OP_PREPARE_WRITE_RESP = 0x17;
        public const byte OP_EXECUTE_WRITE_REQ = 0x18;
        public const byte OP_EXECUTE_WRITE_RESP = 0x19;
        public const byte OP_HANDLE_NOTIFY = 0x1B;
        public const byte OP_HANDLE_IND = 0x1D;
        public const byte OP_HANDLE_CNF = 0x1E;
        public const byte OP_WRITE_CMD = 0x52;
        
        public const byte ECODE_SUCCESS = 0x00;
        public const byte ECODE_INVALID_HANDLE = 0x01;
        public const byte ECODE_READ_NOT_PERM = 0x02;
        public const byte ECODE_WRITE_NOT_PERM = 0x03;
        public const byte ECODE_INVALID_PDU = 0x04;
        public const byte ECODE_AUTHENTICATION = 0x05;
        public const byte ECODE_REQ_NOT_SUPP = 0x06;
        public const byte ECODE_INVALID_OFFSET = 0x07;
        public const byte ECODE_AUTHORIZATION = 0x08;
        public const byte ECODE_PREP_QUEUE_FULL = 0x09;
        public const byte ECODE_ATTR_NOT_FOUND = 0x0a;
        public const byte ECODE_ATTR_NOT_LONG = 0x0b;
        public const byte ECODE_INSUFF_ENCR_KEY_SIZE = 0x0c;
        public const byte ECODE_INVAL_ATTR_VALUE_LEN = 0x0d;
        public const byte ECODE_UNLIKELY = 0x0e;
        public const byte ECODE_INSUFF_ENC = 0x0f;
        public const byte ECODE_UNSUPP_GRP_TYPE = 0x10;
        public const byte ECODE_INSUFF_RESOURCES = 0x11;

        /* Primary Service Declaration: 0x2800 */
        public const ushort GATT_PRIM_SVC_UUID = 0x2800;
        /* Include Declaration: 0x2802 */
        public const ushort GATT_INCLUDE_UUID = 0x2802;
        /* Characteristic Declaration: 0x2803 */
        public const ushort GATT_CHARAC_UUID = 0x2803;
        /* Client Characteristic Configuration: 0x2902 */
        public const ushort GATT_CLIENT_CHARAC_CFG_UUID = 0x2902;
        /* Server Characteristic Configuration: 0x2903 */
        public const ushort GATT_SERVER_CHARAC_CFG_UUID = 0x2903;

        /// <summary>
        /// Created once per command in the constructor. A TaskCompletionSource can complete only
        /// once, so a second Response call on a command that expects a reply throws
        /// InvalidOperationException.
        /// </summary>
        private TaskCompletionSource<byte[]> _tcs;

        private ushort _deviceHandle;
        private ushort _cid;

        /// <summary>
        /// Writes each parameter in order, by its runtime type, using BinaryWriter's little-endian
        /// layout for integers. Types not listed here, and null entries, are skipped without error,
        /// so a wrong argument type silently shortens the message.
        /// </summary>
        public static void AppendParameters(BinaryWriter bw, params object[] parameters)
        {
            if (parameters.Length > 0)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    switch (parameters[i])
                    {
                        case byte b:
                            bw.Write(b);
                            break;
                        case sbyte sb:
                            bw.Write(sb);
                            break;
                        case ushort us:
                            bw.Write(us);
                            break;
                        case short ss:
                            bw.Write(ss);
                            break;
                        case uint ui:
                            bw.Write(ui);
                            break;
                        case int si:
                            bw.Write(si);
                            break;
                        case ulong ul:
                            bw.Write(ul);
                            break;
                        case long sl:
                            bw.Write(sl);
                            break;
                        case bool bo:
                            bw.Write((byte)(bo ? 1 : 0));
                            break;
                        // Byte arrays, stream contents and strings are written raw with no length
                        // prefix, so the reader must already know their size.
                        case byte[] ba:
                            bw.Write(ba);
                            break;
                        case MemoryStream ms:
                            // ToArray takes the whole stream content regardless of its current
                            // Position.
                            bw.Write(ms.ToArray());
                            break;
                        case string str:
                            // Encoded by hand because BinaryWriter.Write(string) would add a
                            // length prefix.
                            byte[] bo2 = Encoding.UTF8.GetBytes(str);
                            bw.Write(bo2);
                            break;
                        default:
                            break;
                    }
                }

                bw.Flush();
            }
        }

        /// <summary>
        /// Example: Make(OP_READ_REQ, (ushort)0x0010) gives 0A 10 00, the opcode followed by the
        /// ushort in little-endian order; without the cast, the int literal would add four bytes
        /// instead of two.
        /// </summary>
        public static byte[] Make(byte op, params object[] args)
        {
            var ms = new MemoryStream();
            // The opcode goes straight into the stream at position 0, and the BinaryWriter created
            // next appends after it.
            ms.Write(new byte[] { op }, 0, 1);
            var bw = new BinaryWriter(ms);

            AppendParameters(bw, args);

            return ms.ToArray();
        }

        public byte[] Buffer { get; private set; }
        public System.Action<byte[]> Callback { get; private set; }
        public System.Action WriteCallback { get; private set; }

        public bool NoResponse { get; set; } = false;

        /// <summary>
        /// The message array is stored by reference, not copied.
        /// </summary>
        public GattCmd(ushort deviceHandle, ushort cid, byte[] message, bool noReponse = false)
        {
            Buffer = message;
            NoResponse = noReponse;
            _tcs = new TaskCompletionSource<byte[]>();
            _deviceHandle = deviceHandle;
            _cid = cid;
        }

        public void Response(byte[] data)
        {
            if (_tcs != null)
            {
                // With NoResponse set, the reply is ignored and the task is never completed here.
                if (NoResponse == false)
                {
                    _tcs.SetResult(data);
                }
            }
        }
    }
}
