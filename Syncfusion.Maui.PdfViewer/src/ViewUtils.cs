using Microsoft.Maui.Controls;
using UIKit;

namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a utility class for view related operations.
	/// </summary>
	internal class ViewUtils
	{
		/// <summary>
		/// Preserves Quality during Zooming.
		/// </summary>
		/// <param name="view">The MAUI view.</param>
		/// <param name="zoomFactor">Factor for Zooming.</param>
		internal static void PreserveQualityOnZoom(View view, double zoomFactor)
		{
			UIView? uiView = null;
			// The scale follows the zoom factor, and a return to 1 restores the screen's own scale;
			// a native UIView is needed to raise the scale so zoomed content renders sharper.
			if (view.Handler != null && (uiView = view.Handler.PlatformView as UIView) != null)
			{
				uiView.ContentScaleFactor = zoomFactor != 1 ? (nfloat)zoomFactor : UIScreen.MainScreen.Scale;
			}
		}
	}
}
