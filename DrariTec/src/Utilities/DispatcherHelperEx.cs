/*
 * Implements IDispatcherHelper by posting work to the MAUI main thread and exposing its completion
 * as a Task. The BeginInvokeOnUi overloads forward to the CheckBeginInvokeOnUi pair. That pair
 * wraps each action so that a TaskCompletionSource receives either its result or its exception.
 * The CheckInvokeOnUi pair then blocks on those tasks.
 */
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;

namespace DrariTec.Utilities
{
	public class DispatcherHelperEx : IDispatcherHelper
	{
		public Task BeginInvokeOnUi(Action action)
		{
			return CheckBeginInvokeOnUi(action);
		}

		public Task<T> BeginInvokeOnUi<T>(Func<T> action)
		{
			return CheckBeginInvokeOnUi(action);
		}

		public Task<T> CheckBeginInvokeOnUi<T>(Func<T> action)
		{
			var tcs = new TaskCompletionSource<T>();
			MainThread.BeginInvokeOnMainThread(() =>
			{
				try
				{
					T result = action();
					tcs.SetResult(result);
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			});
			return tcs.Task;
		}

		public Task CheckBeginInvokeOnUi(Action action)
		{
			// The bool result only signals completion; the value true carries no meaning.
			var tcs = new TaskCompletionSource<bool>();
			MainThread.BeginInvokeOnMainThread(() =>
			{
				try
				{
					action();
					tcs.SetResult(true);
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			});
			return tcs.Task;
		}

		/// <summary>
		/// Wait, and Result in the generic form below, rethrow a failure from the action wrapped in
		/// an AggregateException.
		/// </summary>
		public void CheckInvokeOnUi(Action action)
		{
			this.CheckBeginInvokeOnUi(action).Wait();
		}

		public T CheckInvokeOnUi<T>(Func<T> action)
		{
			return this.CheckBeginInvokeOnUi(action).Result;
		}

		public void Initialize()
		{
		}
	}
}
