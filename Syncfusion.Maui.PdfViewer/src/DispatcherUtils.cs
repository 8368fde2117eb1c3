using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Holds methods for dispatching operations.
	/// </summary>
	internal class DispatcherUtils
	{
		/// <summary>
		/// Dispatches an operation for the specified view.
		/// </summary>
		/// <param name="view">The view on which the operation should be performed.</param>
		/// <param name="action">The action to be performed.</param>
		internal static void Dispatch(View view, Action action)
		{
			// Runs the action at once when already on the view's dispatcher thread; otherwise it
			// is queued and runs later.
			if (view.Dispatcher.IsDispatchRequired)
			{
				view.Dispatcher.Dispatch(action);
			}
			else
			{
				action.Invoke();
			}
		}
	}
}
