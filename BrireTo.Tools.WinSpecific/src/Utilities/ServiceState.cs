namespace BrireTo.Tools.WinSpecific.Utilities
{
	/// <summary>
	/// The numeric values match the Windows service controller current-state codes, so a raw state
	/// value can be cast straight to this enum.
	/// </summary>
	public enum ServiceState : uint
	{
		/// <summary>
		/// The service is not running.
		/// </summary>
		STOPPED = 0x00000001,
		/// <summary>
		/// The service is starting.
		/// </summary>
		START_PENDING = 0x00000002,
		/// <summary>
		/// The service is stopping.
		/// </summary>
		STOP_PENDING = 0x00000003,
		/// <summary>
		/// The service is running.
		/// </summary>
		RUNNING = 0x00000004,
		/// <summary>
		/// The service continue is pending.
		/// </summary>
		CONTINUE_PENDING = 0x00000005,
		/// <summary>
		/// The service pause is pending.
		/// </summary>
		PAUSE_PENDING = 0x00000006,
		/// <summary>
		/// The service is paused.
		/// </summary>
		PAUSED = 0x00000007,
	}
}
