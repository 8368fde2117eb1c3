/*
 * Polls a caller's condition every 100 ms, either for a set number of tries, with no limit, or
 * until a deadline.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Polls a condition every 100 ms.
	/// </summary>
	public class AsyncConditional : IAsyncConditional
	{
		private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

		/// <summary>Evaluates func until it returns true, at most tries times.</summary>
		public async Task Run(Func<bool> func, int tries = 20)
		{
			// The default of 20 tries waits about 2 s in all. Zero or fewer tries return at once,
			// and the caller is not told whether func ever held.
			for (int i = 0; i < tries; i++)
			{
				if (func())
					return;
				await Task.Delay(PollInterval);
			}
		}

		public async Task WaitUntil(Func<bool> precondition)
		{
			while (!precondition())
				await Task.Delay(PollInterval);
		}

		public async Task<bool> WaitUntil(Func<bool> precondition, TimeSpan timeout)
		{
			var end = DateTime.UtcNow + timeout;
			while (!precondition())
			{
				// A zero timeout still checks once. The deadline is tested only between checks, so
				// a wait can run up to one interval past it.
				if (DateTime.UtcNow >= end)
					return false;
				await Task.Delay(PollInterval);
			}
			return true;
		}
	}
}
