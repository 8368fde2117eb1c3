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
			// A zoom factor of exactly 1 leaves the scale unchanged; a native UIView is needed to
			// raise the scale so zoomed content renders sharper.
			if (zoomFactor != 1 && view.Handler != null && (uiView = view.Handler.PlatformView as UIView) != null)
			{
				uiView.ContentScaleFactor = (nfloat)zoomFactor;
			}
		}
	}
}
