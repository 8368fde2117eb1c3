using System.Diagnostics;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Resolves and launches the HLD helper programs (HttpLD.exe, the Poseidon remote viewer).
	/// </summary>
	public interface IStartProcess
	{
		bool CanLaunchPoseidonViewer { get; }
		string ResolveHLDPath();
		string ResolveHLDResourcePath();
		string ResolveHLDLocalePath();
		string GetLocalHLDVersion();
		Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = null);
		Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title);
		string GetPoseidonRemoteViewVersion();
	}
}
