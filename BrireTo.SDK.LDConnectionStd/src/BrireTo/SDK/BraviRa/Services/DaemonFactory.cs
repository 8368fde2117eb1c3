using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
namespace BrireTo.SDK.BraviRa.Services;


/// <summary>
/// Factory implementation for creating daemon connections with proper resource management.
/// Ensures ports are returned to the pool if connection creation fails.
/// </summary>
public class DaemonFactory : IDaemonFactory
{
	private readonly IJobManager _jobManager;
	private readonly IStartProcess _startProcess;
	private readonly IPortProvider _portProvider;

	public IStartProcess StartProcess { get => _startProcess; }
	/// <summary>
	/// Initializes a new instance of the <see cref="DaemonFactory"/> class.
	/// </summary>
	/// <param name="portProvider">Provider for available network ports.</param>
	/// <param name="jobManager">Manager for child process lifecycle.</param>
	/// <param name="startProcess">Service for starting processes.</param>
	public DaemonFactory(IPortProvider portProvider, IJobManager jobManager, IStartProcess startProcess)
	{
		_portProvider = portProvider;
		_jobManager = jobManager;
		_startProcess = startProcess;
	}

	/// <summary>
	/// Creates a new daemon connection with the specified options (synchronous).
	/// Returns the port to the pool if creation fails.
	/// </summary>
	/// <param name="options">Connection parameters for the daemon.</param>
	/// <param name="isDebug">Whether to run in debug mode.</param>
	/// <param name="showHLD">Whether to show the HLD interface.</param>
	/// <returns>A new daemon connection instance.</returns>
	public IDaemonConnection? Create(ConnectionParams options, bool isDebug = false, bool showHLD = false)
	{
		IDaemonConnection? conn = null;
		try
		{
			if (options.port == 0)
			{
				options.port = _portProvider.GetNextAvailablePort();
				// The port is written into the launch arguments only when they contain the exact
				// text "-p 0 -d"; otherwise the daemon is launched without the assigned port.
				options.daemonArgs = options.daemonArgs.Replace($"-p 0 -d", $"-p {options.port} -d");
			}
			conn = new DaemonConnection(_startProcess, options, isDebug, showHLD);
		}
		catch
		{
			// Runs even when the port came from the caller rather than the pool, and when the
			// failure happened before a port was taken, in which case options.port is still 0.
			_portProvider.ReturnPort(options.port);
			conn?.Dispose();
			conn = null;
		}
		return conn;
	}
    /// <summary>
    /// Asynchronously creates a new daemon connection with the specified options.
    /// Returns the port to the pool if creation fails.
    /// </summary>
    /// <param name="options">Connection parameters for the daemon.</param>
    /// <param name="isDebug">Whether to run in debug mode.</param>
    /// <param name="showHLD">Whether to show the HLD interface.</param>
    /// <returns>A task that resolves to a new daemon connection instance.</returns>
    public async Task<IDaemonConnection?> CreateAsync(ConnectionParams options, bool isDebug = false, bool showHLD = false)
    {
		IDaemonConnection? conn = null;
        try
        {
			if (options.port == 0)
			{
				options.port = _portProvider.GetNextAvailablePort();
				// Same rewrite as Create: only the literal "-p 0 -d" is replaced, and the
				// ConnectionParams instance passed in is changed in place.
				options.daemonArgs = options.daemonArgs.Replace($"-p 0 -d", $"-p {options.port} -d");
			}
			conn = await DaemonConnection.FactoryCreateAsync(_startProcess, options, isDebug, showHLD);
			await conn.Initialization;
			// Registered only after Initialization completes, so a daemon that fails to initialize
			// is disposed here rather than tracked by the job manager.
			_jobManager.AddProcess(conn.Daemon.Handle);
		}
		catch
		{
			_portProvider.ReturnPort(options.port);
			// conn is still null if FactoryCreateAsync threw, so only a connection that was built
			// but failed to initialize or register is disposed.
			conn?.Dispose();
			conn = null;
		}
		return conn;
    }

	/// <summary>
	/// Returns a port to the available pool.
	/// </summary>
	/// <param name="port">Port number to return.</param>
	public void ReturnPort(ushort port) => _portProvider.ReturnPort(port);
}
