using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.Tools.WinSpecific.Utilities
{
	/// <summary>
	/// Reports a service's state to the service control manager (SetServiceStatus) for a service
	/// that runs in its own process. A running service accepts stop and shutdown; a pending state
	/// asks the manager to wait for the next checkpoint. An instance is the service control an
	/// elevated G4 holds.
	/// </summary>
	public class ServiceControlUtility : IServiceControlUtility
	{
		private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
		private const uint SERVICE_ACCEPT_STOP = 0x00000001;
		private const uint SERVICE_ACCEPT_SHUTDOWN = 0x00000004;
		private const uint PendingWaitHintMs = 10000;

		[StructLayout(LayoutKind.Sequential)]
		private struct SERVICE_STATUS
		{
			public uint dwServiceType;
			public uint dwCurrentState;
			public uint dwControlsAccepted;
			public uint dwWin32ExitCode;
			public uint dwServiceSpecificExitCode;
			public uint dwCheckPoint;
			public uint dwWaitHint;
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool SetServiceStatus(IntPtr handle, ref SERVICE_STATUS status);

		public static bool SetStatus(IntPtr serviceHandle, int checkPoint, ServiceState state)
		{
			bool pending = state == ServiceState.START_PENDING || state == ServiceState.STOP_PENDING
				|| state == ServiceState.CONTINUE_PENDING || state == ServiceState.PAUSE_PENDING;
			var status = new SERVICE_STATUS
			{
				dwServiceType = SERVICE_WIN32_OWN_PROCESS,
				dwCurrentState = (uint)state,
				dwControlsAccepted = state == ServiceState.RUNNING ? SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN : 0,
				dwCheckPoint = pending ? (uint)checkPoint : 0,
				dwWaitHint = pending ? PendingWaitHintMs : 0,
			};
			return SetServiceStatus(serviceHandle, ref status);
		}
	}

	/// <summary>
	/// The service control a G4 without administrator rights holds: it may not change the service.
	/// </summary>
	public class NonElevatedServiceControlUtility : IServiceControlUtility
	{
	}
}
