namespace SolreTix.Gatt
{
    public class Commands
    {
        /// <summary>
        /// HCI ACL packet boundary flags.
        /// </summary>
        public const byte ACL_START_NO_FLUSH = 0x00;
        public const byte ACL_CONT = 0x01;
        public const byte ACL_START = 0x02;

        /// <summary>
        /// OCF values are unique only within one group, so OCF_SET_EVENT_MASK and
        /// OCF_READ_LOCAL_VERSION can both be 0x01.
        /// </summary>
        public const ushort OCF_SET_EVENT_MASK = 0x01;
        public const ushort OCF_RESET = 0x03;
        public const ushort OCF_DISCONNECT = 0x06;
        public const ushort OCF_READ_LE_HOST_SUPPORTED = 0x6C;
        public const ushort OCF_WRITE_LE_HOST_SUPPORTED = 0x6D;
        public const ushort OCF_READ_LOCAL_VERSION = 0x01;
        public const ushort OCF_READ_BD_ADDR = 0x09;
        public const ushort OCF_READ_RSSI = 0x05;
        public const ushort OCF_LE_SET_SCAN_PARAMETERS = 0x0B;
        public const ushort OCF_LE_SET_SCAN_ENABLE = 0x0C;
        public const ushort OCF_LE_CREATE_CONN = 0x0D;
        public const ushort OCF_LE_CONN_UPDATE = 0x13;
        public const ushort OCF_LE_START_ENCRYPTION = 0x19;

        //디바이스 연결 해제
        public const ushort Disconnect = (0x01 << 10) | OCF_DISCONNECT;
        public const ushort SetEventMask = (0x03 << 10) | OCF_SET_EVENT_MASK;
        // HCI 컨트롤러와 링크 레이어를 리셋 
        public const ushort Reset = (OCF_RESET | (0x03 << 10));
        public const ushort ReadLEHostSupported = (OCF_READ_LE_HOST_SUPPORTED | (0x03 << 10));
        public const ushort WriteLEHostSupported = (OCF_WRITE_LE_HOST_SUPPORTED | (0x03 << 10));
        // 로컬 디바이스의 HCI 버전, 리비젼, 제조사등의 정보 획득
        public const ushort ReadLocalVersion = (0x01 | (0x04 << 10));
        // BLE의 Address를 얻는다
        public const ushort ReadBDAddress = (OCF_READ_BD_ADDR | (0x04 << 10));
        // RSSI를 얻어 온다.  
        public const ushort ReadRSSI = (OCF_READ_RSSI | (0x05 << 10));

        // 로컬 디바이스의 LE 이벤트를 받을수 있게 한다.     
        public const ushort LESetEventMask = (0x01 | (0x08 << 10));

        // Scan을 수행하기 위한 파라미터를 설정한다   
        // 스캐닝타입, 스캐닝 간격, 활성화 여부 
        public const ushort LESetScanParameters = (OCF_LE_SET_SCAN_PARAMETERS | (0x08 << 10));

        // BLE 스캐닝을 시작하도록 설정한다.   
        public const ushort LESetScanEnable = (OCF_LE_SET_SCAN_ENABLE | (0x08 << 10));

        // 연결을 설정한다.   
        public const ushort LECreateConnection = (OCF_LE_CREATE_CONN | (0x08 << 10));
        // 연결 정보를 갱신한다. 
        public const ushort LEConnectionUpdate = (OCF_LE_CONN_UPDATE | (0x08 << 10));
        // 통신 암호화를 시작한다.  
        public const ushort LEStartEncryption = (OCF_LE_START_ENCRYPTION | (0x08 << 10));
    }
}
