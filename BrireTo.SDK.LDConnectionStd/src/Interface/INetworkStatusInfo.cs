using System.Collections.Generic;
using System.Net;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Whether a network is up and which broadcast addresses the local interfaces reach.
	/// </summary>
	public interface INetworkStatusInfo
	{
		bool IsNetworkAvailable { get; }
		IEnumerable<IPAddress> AvailableBroadcastAddresses { get; }
	}
}
