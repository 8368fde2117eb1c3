/*
 * Runs chart scripts in a hybrid web view on mobile. The block size goes to the base class, and
 * each script is posted to the main thread for evaluation.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SelmeVex.HybridWebView;
using HybridWebView = BrireTo.SelmeVex.HybridWebView.HybridWebView;
using Microsoft.Maui.ApplicationModel;

namespace DrariTec.Utilities
{
	public class ChartDataInteropMobile : ChartDataInteropBase
	{
		readonly HybridWebView _webView;

		public ChartDataInteropMobile(HybridWebView webView, int blockSize) : base(blockSize)
		{
			_webView = webView;
		}

		protected override void ExecuteScriptAsync(string script)
		{
			// The evaluation task is neither awaited nor returned, so its result and any script
			// error do not reach the caller.
			MainThread.BeginInvokeOnMainThread(() =>
			{
				_webView.EvaluateJavaScriptAsync(script);
			});
		}
	}
}
