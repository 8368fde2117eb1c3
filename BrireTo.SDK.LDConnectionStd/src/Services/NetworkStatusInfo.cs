using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Reads the network state from the local interfaces.
	/// </summary>
	public class NetworkStatusInfo : INetworkStatusInfo
	{
		public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

		/// <summary>
		/// The subnet broadcast address of every IPv4 address on an interface that is up,
		/// loopback included.
		/// </summary>
		public IEnumerable<IPAddress> AvailableBroadcastAddresses
		{
			get
			{
				var result = new List<IPAddress>();
				foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
				{
					foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
					{
						if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
							continue;
						var address = unicast.Address.GetAddressBytes();
						var mask = unicast.IPv4Mask.GetAddressBytes();
						var broadcast = new byte[4];
						for (int i = 0; i < 4; i++)
							broadcast[i] = (byte)(address[i] | ~mask[i]);
						result.Add(new IPAddress(broadcast));
					}
				}
				return result;
			}
		}
	}
}
