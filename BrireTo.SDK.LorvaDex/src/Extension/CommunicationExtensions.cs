/*
 * Tests whether an IPv4 address falls under a network address by checking bitwise containment byte
 * by byte, for a single network or for any of a set of addresses or endpoints.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class CommunicationExtensions
    {
        public static bool IsInNetwork(this IPAddress entry, IPAddress network)
        {
            bool ret = false;

            // If either address is not IPv4, the result stays false.
            if (entry.AddressFamily == AddressFamily.InterNetwork && network.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] network_ip = network.GetAddressBytes();
                byte[] entry_ip = entry.GetAddressBytes();
                ret = true;
                for (int i = 0; i < network_ip.Length; i++)
                {
                    byte b_n = network_ip[i];
                    byte b_i = entry_ip[i];

                    // Every bit set in the entry must also be set in the network byte. For
                    // example, 7 against 255 passes (255 & 7 = 7), but 10 against 192 fails (192 &
                    // 10 = 0).
                    if ((b_n & (b_i)) != (b_i))
                    {
                        ret = false;
                        break;
                    }
                }

            }

            return ret;
        }


        public static bool IsInNetworks(this IPAddress entry, IEnumerable<IPAddress> networks)
        {
            return networks.Any(n => entry.IsInNetwork(n));
        }

        public static bool IsInNetworks(this IPAddress entry, IEnumerable<IPEndPoint> networks)
        {
            // Only the endpoint addresses are compared; ports are ignored, and an empty set gives
            // false.
            return entry.IsInNetworks(networks.Select(ep => ep.Address));
        }
    }
}
