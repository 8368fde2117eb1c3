/*
 * Byte codes for HCI events and LE meta subevents, kept as named constants; EVT_WRITE_RESPONSE
 * shares the value 0x13 with GattCmd.OP_WRITE_RESP.
 */
namespace SolreTix.Gatt
{
    public class EventCode
    {
        public const byte EVT_LE_CONN_COMPLETE = 0x01;
        public const byte EVT_LE_ADVERTISING_REPORT = 0x02;
        public const byte EVT_LE_CONN_UPDATE_COMPLETE = 0x03;
        public const byte EVT_DISCONN_COMPLETE = 0x05;
        public const byte EVT_ENCRYPT_CHANGE = 0x08;
        public const byte EVT_CMD_COMPLETE = 0x0E;
        public const byte EVT_CMD_STATUS = 0x0F;
        public const byte EVT_LE_META_EVENT = 0x3E;
        public const byte EVT_WRITE_RESPONSE = 0x13;
    }
}
