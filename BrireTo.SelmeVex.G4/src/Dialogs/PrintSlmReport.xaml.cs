/*
 * Hosts an embedded browser that renders a record report from a page on the local server and feeds
 * it through injected JavaScript objects: the view model as DataSource, an optional chart provider
 * as ChartSource, and a PDF bridge as SavePDF. The buttons call page functions to save or print.
 * The provider's height reports resize the browser, and closing the window drops that
 * subscription.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using CefSharp;

using CommunityToolkit.Mvvm.DependencyInjection;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex;

namespace BrireTo.SelmeVex.G4.Dialogs
{
	/// <summary>
	/// Interaction logic for PrintSlmReport.xaml
	/// </summary>
	[SupportedOSPlatform("windows10.0.19041")]
	public partial class PrintSlmReport : Window
	{
		private HtmlChartsBridge? _provider;

		#region Constructor = OnDestroy
		/// <summary>
		/// Builds the window without a view model or any injected objects.
		/// </summary>
		public PrintSlmReport()
		{
			InitializeComponent();
		}

		public PrintSlmReport(SlmRecord record, SlmRecord? modifiedRecord = null, HtmlChartsBridge? provider = null)
		{
			_provider = provider;

			InitializeComponent();
			if(provider != null)
			{
				Browser.Bridge.InjectObjectIntoJavascript("ChartSource", provider);
				provider.HeightChanged += HtmlChartsBridge_HeightChanged;
			}

			PrintSlmReportViewModel printVm = new PrintSlmReportViewModel(record, modifiedRecord)
			{
				BrowserAddress = $"http://{SlmConstants.IPv4Localhost}:{MainWindowViewModel.SetupManager.Port}/{Lang.Language}/reports/SlmReportTemplate.html",
			};
			DataContext = printVm;

			Browser.Bridge.InjectObjectIntoJavascript("DataSource", printVm);
			Browser.Bridge.InjectObjectIntoJavascript("SavePDF", Ioc.Default.GetService<IPdfBridgeCollection>()!["slmReportDir"].Value);
			Browser.PreviewMouseWheel += Browser_PreviewMouseWheel;
			Cef.DoMessageLoopWork();
		}
		#endregion

		#region Button Events
		private void SavePDF_Click(object sender, RoutedEventArgs e)
		{
			// Both buttons do nothing until the browser is ready to run script in its main frame.
			if(Browser.IsBrowserInitialized && Browser.CanExecuteJavascriptInMainFrame)
			{
				Browser.WebBrowser.GetBrowser().FocusedFrame.ExecuteJavaScriptAsync("getPDF()");
			}
		}

		private void PrintReport_Click(object sender, RoutedEventArgs e)
		{
			if(Browser.IsBrowserInitialized && Browser.CanExecuteJavascriptInMainFrame)
			{
				Browser.WebBrowser.GetBrowser().FocusedFrame.ExecuteJavaScriptAsync("print()");
			}
		}

		/// <summary>
		/// Forwards wheel movement to the enclosing ScrollViewer. The cast requires the browser's
		/// parent to be one.
		/// </summary>
		private void Browser_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			((ScrollViewer)Browser.Parent).ScrollToDelta(e.Delta);
		}
		#endregion

		#region Browser Helpers
		private void HtmlChartsBridge_HeightChanged(object? sender, BrowserHeightNeedsChangedEventArgs e)
		{
			// BeginInvoke queues the resize onto the window's dispatcher thread, where the browser
			// control can be changed.
			Dispatcher.BeginInvoke(() => SetBrowserHeight(e.NewHeight));
		}

		private void SetBrowserHeight(double newHeight)
		{
			// Zero or negative heights are ignored. Otherwise 20 units of room are added, so a
			// reported 600 becomes 620.
			if(newHeight > 0) Browser.Height = newHeight + 20;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// Unsubscribes so the provider no longer calls into this closed window.
			if(_provider != null) _provider.HeightChanged -= HtmlChartsBridge_HeightChanged;
		}
		#endregion
	}
}
