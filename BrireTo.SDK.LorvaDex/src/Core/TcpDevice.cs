/*
 * An LDDeviceNode reached over TCP: the constructor hands the serial number and meter type to the
 * base class and keeps the password, IP address and port unvalidated, all settable afterwards.
 */
using System;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class TcpDevice : LDDeviceNode
    {
        public String Password { get; set; }
        public String IpAddress { get; set; }
        public int Port { get; set; }

        public TcpDevice(String sn, String password, String ipAddress, int port, MeterType type)
            : base(sn, type)
        {
            this.Password = password;
            this.IpAddress = ipAddress;
            this.Port = port;
        }
    }
}
