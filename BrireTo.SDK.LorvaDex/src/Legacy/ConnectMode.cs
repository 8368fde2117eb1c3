/*
 * Transport choices numbered 0 (None) through 8 with no gaps.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ConnectMode
{
    None = 0,
    USB = 1,
    RS232 = 2,
    Modem = 3,
    TCPIP = 4,
    TAPI = 5,
    IPSBC = 6,
    Direct = 7,
    IPC = 8
}
