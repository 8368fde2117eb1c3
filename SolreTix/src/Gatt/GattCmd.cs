/*
 * Builds ATT (GATT) messages and wraps them for sending over an HCI connection. Make writes an
 * opcode followed by parameters serialized by AppendParameters. A GattCmd instance holds that
 * message together with the connection handle and L2CAP channel, and ToByteArray frames it as an
 * HCI ACL packet. Each instance also carries a TaskCompletionSource whose task, Reply, completes
 * when Response is called with the peer's answer, unless the command was created with NoResponse.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolreTix.Bluetooth;

namespace SolreTix.Gatt
{
    public class GattCmd : ISendable
    {
        /// <summary>
        /// These are ATT opcodes. Each request and its response differ by one, for example
        /// OP_READ_REQ 0x0a and OP_READ_RESP 0x0b.
        /// </summary>
        public const byte OP_ERROR = 0x01;
        public const byte OP_MTU_REQ = 0x02;
        public const byte OP_MTU_RESP = 0x03;
        public const byte OP_FIND_INFO_REQ = 0x04;
        public const byte OP_FIND_INFO_RESP = 0x05;
        public const byte OP_READ_BY_TYPE_REQ = 0x08;
        public const byte OP_READ_BY_TYPE_RESP = 0x09;
        public const byte OP_READ_REQ = 0x0a;
        public const byte OP_READ_RESP = 0x0b;
        public const byte OP_READ_BLOB_REQ = 0x0c;
        public const byte OP_READ_BLOB_RESP = 0x0d;
        public const byte OP_READ_BY_GROUP_REQ = 0x10;
        public const byte OP_READ_BY_GROUP_RESP = 0x11;
        public const byte OP_WRITE_REQ = 0x12;
        public const byte OP_WRITE_RESP = 0x13;
        public const byte OP_PREPARE_WRITE_REQ = 0x16;
        public const byte OP_PREPARE_WRITE_RESP = 0x17;
        public const byte OP_EXECUTE_WRITE_REQ = 0x18;
        public const byte OP_EXECUTE_WRITE_RESP = 0x19;
        public const byte OP_HANDLE_NOTIFY = 0x1b;
        public const byte OP_HANDLE_IND = 0x1d;
        public const byte OP_HANDLE_CNF = 0x1e;
        /// <summary>
        /// Write command is the write request opcode 0x12 with the 0x40 command bit set, so no
        /// response is sent for it.
        /// </summary>
        public const byte OP_WRITE_CMD = 0x52;

        // Error coodes for Error response
        public const byte ECODE_SUCCESS = 0x00;
        /// <summary>
        /// Error codes carried in an OP_ERROR response.
        /// </summary>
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

        /// <summary>
        /// These are 16-bit attribute type UUIDs for primary service, include and characteristic
        /// declarations, plus the client and server characteristic configuration descriptors.
        /// </summary>
        public const UInt16 GATT_PRIM_SVC_UUID = 0x2800;
        public const UInt16 GATT_INCLUDE_UUID = 0x2802;
        public const UInt16 GATT_CHARAC_UUID = 0x2803;

        public const UInt16 GATT_CLIENT_CHARAC_CFG_UUID = 0x2902;
        public const UInt16 GATT_SERVER_CHARAC_CFG_UUID = 0x2903;

        /// <summary>
        /// Created in the constructor and completed at most once by Response.
        /// TaskCompletionSource.SetResult throws if it is called a second time.
        /// </summary>
        private TaskCompletionSource<byte[]> _tcs;

        /// <summary>
        /// The connection handle written into the ACL header. _cid is the L2CAP channel id written
        /// after the L2CAP length.
        /// </summary>
        private UInt16 _deviceHandle;
        private UInt16 _cid;

        //Make GATT Packets
        #region PacketBuilder

        public static void AppendParameters(BinaryWriter bw, params object[] parameters)
        {

            if (parameters.Length > 0)
            {
                // Each value is written little-endian at its own width through BinaryWriter.
                // Values of any other type, including null, are skipped without error.
                for (int i = 0; i < parameters.Length; i++)
                {
                    //write in order but also account for arrays and streams.
                    if (parameters[i] is byte b)
                    {
                        bw.Write(b);
                    }
                    else if (parameters[i] is sbyte sb)
                    {
                        bw.Write(sb);
                    }
                    else if (parameters[i] is UInt16 ui16)
                    {
                        bw.Write(ui16);
                    }
                    else if (parameters[i] is Int16 i16)
                    {
                        bw.Write(i16);

                    }
                    else if (parameters[i] is UInt32 ui)
                    {
                        bw.Write(ui);
                    }
                    else if (parameters[i] is Int32 n)
                    {
                        bw.Write(n);
                    }
                    else if (parameters[i] is UInt64 ul)
                    {
                        bw.Write(ul);
                    }
                    else if (parameters[i] is Int64 l)
                    {
                        bw.Write(l);
                    }
                    else if (parameters[i] is bool B)
                    {
                        // Booleans become a single 0x01 or 0x00 byte.
                        bw.Write((byte)(B ? 0x01 : 0x00));
                    }
                    else if (parameters[i] is byte[] ba)
                    {
                        // Arrays are written raw with no length prefix, so the receiver must know
                        // their size from context.
                        bw.Write(ba);
                    }
                    else if (parameters[i] is MemoryStream ms)
                    {
                        bw.Write(ms.ToArray());
                    }
                    else if (parameters[i] is string s)
                    {
                        // Converting to bytes avoids the length prefix that
                        // BinaryWriter.Write(string) would add. Characters outside ASCII become
                        // '?'.
                        var bytes = System.Text.Encoding.ASCII.GetBytes(s);
                        bw.Write(bytes);
                    }
                }
                // Flush runs only when at least one parameter was given.
                bw.Flush();
            }
        }
        /// <summary>
        /// Creates an outbound GATT message conforming to the GATT specifications.
        /// </summary>
        /// <example> //Prepare Write Request
        ///  //       "Pdu" corresponds to final request expected.
        ///  //       Within the Pdu are:
        ///  //           1. Opcode   (0x16, assigned during call to create Pdu)
        ///  //           2. Handle   (handles[0])
        ///  //           3. Offset   (0x00)
        ///  //           4. Value    (data)
        ///  Make(OP_PREPARE_WRITE_REQ, handles[0], (UInt16)0x0000, data);
        /// </example>
        /// <returns>Byte array representing the result of writing inputs into a gatt packet.</returns>
        public static byte[] Make(byte op, params object[] args)
        {

            //Create buffer, write all concerning data in correct order as described by GATT
            MemoryStream ms = new MemoryStream();
            // The opcode goes straight into the stream before the writer exists, so it always
            // comes first. For example, Make(OP_WRITE_REQ, (UInt16)0x0010, new byte[]{1}) gives 12
            // 10 00 01.
            ms.Write(new byte[] { op }, 0, 1);
            BinaryWriter bw = new BinaryWriter(ms);
            AppendParameters(bw, args);

            return ms.ToArray();
        }

        #endregion
        /// <summary>
        /// The ATT message as built by Make, opcode first. ToByteArray wraps it without changing
        /// it.
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// The reply, once Response has given it.
        /// </summary>
        public Task<byte[]> Reply => _tcs.Task;

        /// <summary>
        /// The HCI ACL packet that carries the message: packet type 0x02, the connection handle with the first-packet
        /// flag, the data length, then the L2CAP header (length, channel) and the message.
        /// </summary>
        public byte[] ToByteArray()
        {
            var ms = new MemoryStream();
            // The layout is 0x02, then the handle with flags (unchanged, since ACL_START_NO_FLUSH
            // is 0), then the ACL length (message length plus 4 for the L2CAP header), the L2CAP
            // length, the channel id and the message. A 5-byte message gives a 14-byte packet with
            // ACL length 9.
            AppendParameters(new BinaryWriter(ms), (byte)0x02, (UInt16)(_deviceHandle | (Commands.ACL_START_NO_FLUSH << 12)),
                (UInt16)(Buffer.Length + 4), (UInt16)Buffer.Length, _cid, Buffer);
            return ms.ToArray();
        }

        public Action<byte[]> Callback { get; private set; }
        public Action WriteCallback { get; private set; }

        public bool NoResponse { get; set; } = false;
        /// <summary>
        /// The message array is stored by reference, not copied, so later changes to it show up in
        /// ToByteArray.
        /// </summary>
        public GattCmd(UInt16 deviceHandle, UInt16 cid, byte[] message, bool noReponse = false)
        {
            this.Buffer = message;
            this.NoResponse = noReponse;
            this._tcs = new TaskCompletionSource<byte[]>();
            this._deviceHandle = deviceHandle;
            this._cid = cid;
        }
        public void Response(byte[] data)
        {
            // With NoResponse set, the data is ignored and Reply does not complete through this
            // method.
            if (_tcs != null && !NoResponse)
                _tcs.SetResult(data);
        }


    }
}
