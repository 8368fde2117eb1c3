using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Hands out local TCP ports that nothing listens on and that have not been handed out
	/// before; a returned port can be handed out again. Named ports are handed out once and
	/// kept for the life of the provider.
	/// </summary>
	public class PortProvider : IPortProvider
	{
		/// <summary>First port tried: the connection server's default channel port.</summary>
		public const ushort DefaultBasePort = 2501;

		private readonly object _lock = new object();
		private readonly HashSet<ushort> _inUse = new HashSet<ushort>();
		private readonly Dictionary<PortName, ushort> _named = new Dictionary<PortName, ushort>();

		public ushort GetNamedPort(PortName name)
		{
			lock (_lock)
			{
				if (!_named.TryGetValue(name, out ushort port))
				{
					port = GetNextAvailablePort();
					_named[name] = port;
				}
				return port;
			}
		}

		public ushort GetNextAvailablePort() => GetNextAvailablePort(DefaultBasePort);

		/// <summary>
		/// Returns the first free port from start to end (both included), or 0 when none is free.
		/// </summary>
		public ushort GetNextAvailablePort(ushort start, ushort end = ushort.MaxValue)
		{
			lock (_lock)
			{
				var used = GetPortsInUseBySystem();
				for (int port = start; port <= end && port > 0; port++)
				{
					if (!_inUse.Contains((ushort)port) && !used.Contains(port))
					{
						_inUse.Add((ushort)port);
						return (ushort)port;
					}
				}
				return 0;
			}
		}

		public bool IsPortAvailable(ushort port)
		{
			lock (_lock)
			{
				return !_inUse.Contains(port) && !GetPortsInUseBySystem().Contains(port);
			}
		}

		public void ReturnPort(ushort port)
		{
			lock (_lock)
			{
				if (!_named.ContainsValue(port))
					_inUse.Remove(port);
			}
		}

		private static HashSet<int> GetPortsInUseBySystem()
		{
			var properties = IPGlobalProperties.GetIPGlobalProperties();
			var ports = properties.GetActiveTcpListeners().Select(x => x.Port)
				.Concat(properties.GetActiveTcpConnections().Select(x => x.LocalEndPoint.Port));
			return new HashSet<int>(ports);
		}
	}
}
