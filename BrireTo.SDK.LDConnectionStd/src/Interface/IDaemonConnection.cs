using System;
using System.Diagnostics;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// A connection to a meter through a local helper process (HttpLD.exe).
	/// </summary>
	public interface IDaemonConnection : ILDConnection
	{
		Process? Daemon { get; }
		/// <summary>Raised when the helper has died and could not be started again.</summary>
		event EventHandler DiedCompletely;
		void Restart();
		Task Close(bool waitForClose = false, bool force = false);
	}

	/// <summary>
	/// Creates daemon connections on ports from the port provider.
	/// </summary>
	public interface IDaemonFactory
	{
		IStartProcess StartProcess { get; }
		IDaemonConnection? Create(ConnectionParams options, bool isDebug = false, bool showHLD = false);
		Task<IDaemonConnection?> CreateAsync(ConnectionParams options, bool isDebug = false, bool showHLD = false);
		void ReturnPort(ushort port);
	}
}
