using System;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Ties child processes to the lifetime of this process.
	/// </summary>
	public interface IJobManager : IDisposable
	{
		bool AddProcess(IntPtr processHandle);
		bool AddProcess(int processId);
	}
}
