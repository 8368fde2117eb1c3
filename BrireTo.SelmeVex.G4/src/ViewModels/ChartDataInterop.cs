/*
 * Sends scripts from the chart-data base class to a WPF Chromium browser, passing the block size
 * to that base unchanged.
 */
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SDK.LorvaDex.Base;

namespace BrireTo.SelmeVex.G4.ViewModels
{
	public class ChartDataInterop : BrireTo.SDK.LorvaDex.Base.ChartDataInteropBase
	{
		private IWpfWebBrowser _browser;
		public ChartDataInterop(IWpfWebBrowser browser, int blockSize)
			: base(blockSize)
		{
			_browser = browser;
		}

		protected override void ExecuteScriptAsync(string script)
		{
			// Scripts sent before the browser is ready are dropped.
			if (_browser.IsBrowserInitialized && _browser.CanExecuteJavascriptInMainFrame)
			{
				_browser.ExecuteScriptAsync(script);
			}
		}
	}
}
