/*
 * HCI event codes, with the LE meta subevent codes 0x01–0x03 mixed in. EVT_WRITE_RESPONSE has the
 * same value as GattCmd.OP_WRITE_RESP.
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
        public const byte EVT_CMD_COMPLETE = 0x0e;
        public const byte EVT_CMD_STATUS = 0x0f;
        public const byte EVT_LE_META_EVENT = 0x3e;

        public const byte EVT_WRITE_RESPONSE = 0x13;
    }
}
