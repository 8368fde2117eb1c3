/*
 * Carries what describes and opens a meter connection: identity (types, serial number, versions),
 * the daemon server endpoint, security and authentication flags, the daemon's path and arguments,
 * a timeout, an id and the raw connect JSON.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Services;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public struct ConnectionParams
    {
        public ConnectionType connectionType;
        public DeviceType deviceType;
        public MeterType meterType;
        public string serialNumber;
        public string firmwareVersion;
        public string hldVersion;

        // host and port denote the DAMEON SERVER, specifically the IP:PORT that the Damemon Server is listening on
        public string host;
        /// <summary>
        /// A ushort, so the port is limited to 0–65535.
        /// </summary>
        public ushort port;
        public bool useSecure;
        public bool useDefaultPort;
        public bool isSslCapable;
        public bool isSslRequired;
        public bool isAuthRequired;
        public Security security;
        public string daemonPath;
        public string daemonArgs;
        public double timeOutMS;
        public int id;
        public JObject connectJsonObject;
    }
}
