using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Dispatcher for programs without a UI thread (services, console programs): the Begin
	/// variants run the work on the thread pool, the Check variants run it on the calling thread.
	/// </summary>
	public class ServiceDispatcherHelper : IDispatcherHelper
	{
		public Task BeginInvokeOnUi(Action action) => Task.Run(action);

		public Task<T> BeginInvokeOnUi<T>(Func<T> function) => Task.Run(function);

		public Task CheckBeginInvokeOnUi(Action action)
		{
			try
			{
				action();
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{
				return Task.FromException(ex);
			}
		}

		public Task<T> CheckBeginInvokeOnUi<T>(Func<T> function)
		{
			try
			{
				return Task.FromResult(function());
			}
			catch (Exception ex)
			{
				return Task.FromException<T>(ex);
			}
		}

		public void CheckInvokeOnUi(Action action) => action();

		public T CheckInvokeOnUi<T>(Func<T> function) => function();

		public void Initialize()
		{
		}
	}
}
