/*
 * Constants for building HCI packets: ACL packet-boundary flag values, raw command OCFs, and full
 * command opcodes packed as OCF | (OGF << 10), grouped by OGF.
 */
using System;

namespace SolreTix.Gatt
{
    public class Commands
    {
        //ACL
        public const byte ACL_START_NO_FLUSH = 0;
        /// <summary>
        /// These are values for the two-bit packet-boundary flag at bits 12–13 of the ACL handle
        /// field. GattCmd ORs ACL_START_NO_FLUSH into that field.
        /// </summary>
        public const byte ACL_CONT = 1;
        public const byte ACL_START = 2;

        //Link levl commands

        // OCF
        public const UInt16 OCF_SET_EVENT_MASK = 0x0001;
        public const UInt16 OCF_RESET = 0x0003;

        /// <summary>
        /// This same OCF, 0x0006, packed with OGF 0x01 gives the Disconnect opcode 0x0406 below.
        /// </summary>
        public const UInt16 OCF_DISCONNECT = 0x006;

        public const UInt16 OCF_READ_LE_HOST_SUPPORTED = 0x006C;
        public const UInt16 OCF_WRITE_LE_HOST_SUPPORTED = 0x006D;
        public const UInt16 OCF_READ_LOCAL_VERSION = 0x0001;
        public const UInt16 OCF_READ_BD_ADDR = 0x0009;
        public const UInt16 OCF_READ_RSSI = 0x0005;
        public const UInt16 OCF_LE_SET_SCAN_PARAMETERS = 0x000B;
        public const UInt16 OCF_LE_SET_SCAN_ENABLE = 0x000C;
        public const UInt16 OCF_LE_CREATE_CONN = 0x000D;
        public const UInt16 OCF_LE_CONN_UPDATE = 0x0013;
        public const UInt16 OCF_LE_START_ENCRYPTION = 0x0019;
        //Link Control

        public const UInt16 Disconnect = 0x0006 | (0x01 << 10);

        /// <summary>
        /// Controller and baseband commands use OGF 0x03, so Reset is 0x0003 | 0x0C00 = 0x0C03.
        /// </summary>
        public const UInt16 SetEventMask = 0x0001 | (0x03 << 10);
        public const UInt16 Reset = 0x0003 | (0x03 << 10);

        public const UInt16 ReadLEHostSupported = 0x006C | (0x03 << 10);
        public const UInt16 WriteLEHostSupported = 0x006D | (0x03 << 10);

        //Read information
        public const UInt16 ReadLocalVersion = 0x0001 | (0x04 << 10);
        public const UInt16 ReadBDAddress = 0x0009 | (0x04 << 10);

        //Get information
        public const UInt16 ReadRSSI = 0x0005 | (0x05 << 10);

        //  LE Controller Commands
        public const UInt16 LESetEventMask = 0x0001 | (0x08 << 10);
        /// <summary>
        /// LE controller commands use OGF 0x08, so LESetScanEnable is 0x000C | 0x2000 = 0x200C.
        /// </summary>
        public const UInt16 LESetScanParameters = 0x000b | (0x08 << 10);
        public const UInt16 LESetScanEnable = 0x000c | (0x08 << 10);
        public const UInt16 LECreateConnection = 0x000d | (0x08 << 10);
        public const UInt16 LEConnectionUpdate = 0x0013 | (0x08 << 10);
        public const UInt16 LEStartEncryption = 0x0019 | (0x08 << 10);
    }
}
