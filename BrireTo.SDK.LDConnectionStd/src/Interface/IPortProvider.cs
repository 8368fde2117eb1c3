namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Ports reserved by name, so that every caller asking for one name gets the same port.
	/// </summary>
	public enum PortName
	{
		SetupManager,
		DogShelter,
	}

	/// <summary>
	/// Hands out free local TCP ports and takes them back.
	/// </summary>
	public interface IPortProvider
	{
		ushort GetNamedPort(PortName name);
		ushort GetNextAvailablePort();
		/// <summary>First free port from start to end; a provider without ranges hands out its next port.</summary>
		ushort GetNextAvailablePort(ushort start, ushort end = ushort.MaxValue) => GetNextAvailablePort();
		bool IsPortAvailable(ushort port);
		void ReturnPort(ushort port);
	}
}
