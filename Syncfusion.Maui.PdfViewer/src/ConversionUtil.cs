using Microsoft.Maui.Graphics;
using Syncfusion.Pdf;

namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a type that is utility class for conversion operations.
	/// </summary>
	internal class ConversionUtil
	{
		#region Methods
		/// <summary>
		/// Maps a point in the viewer's visible area to page coordinates by undoing scroll offset,
		/// centering margin, zoom and page size factor, then subtracting the page's top.
		/// </summary>
		internal static PointF ConvertClientPointToPagePoint(PointF clientPoint, int pageNumber, Size scrollViewContentSize, double documentViewHeight, ViewportManager viewPortManager, double pageSizeFactor, PageLayoutMode pageLayoutMode)
		{
			// Returns (-1, -1) for a non-positive page number or when no page bounds are known
			// yet.
			if (pageNumber <= 0 || viewPortManager.PagesBoundsInfo == null)
			{
				return new PointF(-1, -1);
			}

			var horizontalOffset = viewPortManager.HorizontalOffset;
			var verticalOffset = viewPortManager.VerticalOffset;

			var pageBounds = viewPortManager.PagesBoundsInfo;
			Rect pageClientBounds = pageBounds[pageNumber - 1];

			// In single page layout only one page is laid out at a time, so its top is treated as
			// zero.
			if(pageLayoutMode == PageLayoutMode.Single)
			{
				pageClientBounds.Y = 0;
			}

			var pageTop = pageClientBounds.Top / pageSizeFactor;
			// When the zoomed page is narrower than the content, it is centered; half the spare
			// width is the left margin, and it never goes below zero.
			var normalizedWidth = scrollViewContentSize.Width - (pageClientBounds.Width * viewPortManager.ZoomFactor);
			normalizedWidth = normalizedWidth / 2;
			normalizedWidth = Math.Max(normalizedWidth, 0);
			// Vertical centering margin uses the whole document height, so it is zero once the
			// zoomed document is taller than the content.
			var normalizedHeight = scrollViewContentSize.Height - (documentViewHeight * viewPortManager.ZoomFactor);
			normalizedHeight = normalizedHeight / 2;
			normalizedHeight = Math.Max(normalizedHeight, 0);

			// Example: client X 150, margin 50, offset 0, factor 1, zoom 2 gives page X 50.
			var x = (clientPoint.X - normalizedWidth + horizontalOffset) / (pageSizeFactor * viewPortManager.ZoomFactor);
			var y = ((clientPoint.Y - normalizedHeight + verticalOffset) / (pageSizeFactor * viewPortManager.ZoomFactor)) - pageTop;
			return new PointF((float)x, (float)y);
		}

		/// <summary>
		/// Inverse of ConvertClientPointToPagePoint: scales page coordinates by zoom and page size
		/// factor, then subtracts scroll offset and adds the centering margin.
		/// </summary>
		internal static PointF ConvertPagePointToClientPoint(PointF pagePoint, int pageNumber, SfInteractiveScrollViewExt scrollView, double documentViewHeight, ViewportManager viewPortManager, double pageSizeFactor)
		{
			if (pageNumber <= 0 || viewPortManager.PagesBoundsInfo == null)
			{
				return new PointF(-1, -1);
			}

			// The extent size, when set, replaces the content size for the vertical margin only;
			// the horizontal margin still uses the content size.
			var scrollViewContentSize = scrollView.ContentSize;

			if (scrollView.ExtentSize != null)
				scrollViewContentSize = (Size)scrollView.ExtentSize;

			var scrllContentSize = scrollView.ContentSize;
			var horizontalOffset = viewPortManager.HorizontalOffset;
			var verticalOffset = viewPortManager.VerticalOffset;

			var pageBounds = viewPortManager.PagesBoundsInfo;
			Rect pageClientBounds = pageBounds[pageNumber - 1];

			// In single page view the page top is taken as zero, matching the single layout case
			// above.
			var pageTop = viewPortManager.IsSinglePageView ? 0 : pageClientBounds.Top / pageSizeFactor;
			var normalizedWidth = scrllContentSize.Width - (pageClientBounds.Width * viewPortManager.ZoomFactor);
			normalizedWidth = normalizedWidth / 2;
			normalizedWidth = Math.Max(normalizedWidth, 0);
			var normalizedHeight = scrllContentSize.Height - scrollViewContentSize.Height;
			normalizedHeight = normalizedHeight / 2;
			normalizedHeight = Math.Max(normalizedHeight, 0);

			var x = ((pagePoint.X * (pageSizeFactor * viewPortManager.ZoomFactor)) - horizontalOffset) + normalizedWidth;
			var y = (((pagePoint.Y + pageTop) * (pageSizeFactor * viewPortManager.ZoomFactor)) - verticalOffset) + normalizedHeight;

			return new PointF((float)x, (float)y);
		}

		/// <summary>
		/// This method returns the current page number based on the given client coordinate in pdfViewer.
		/// </summary>
		internal static int GetPageNumberFromClientPoint(PointF clientPoint, ViewportManager viewportManager, PageLayoutMode pageLayoutMode)
		{
			var pagesBounds = viewportManager.PagesBoundsInfo;
			// In single layout the current page's own Y replaces the scroll offset, since the page
			// list is not scrolled as one strip.
			var testPageIndex = viewportManager.CurrentPageNumber - 1;
			var verticalOffset = viewportManager.VerticalOffset;
			if (pagesBounds != null && pagesBounds.ContainsKey(testPageIndex) && pageLayoutMode == PageLayoutMode.Single)
			{
				verticalOffset = pagesBounds[testPageIndex].Y;
			}

			var scrollVoffset = verticalOffset / viewportManager.ZoomFactor;	
			// The touch Y is moved into unzoomed layout space so it can be compared against the
			// page bounds.
			var y3 = (clientPoint.Y / viewportManager.ZoomFactor) + scrollVoffset;
			var intersectingRect = viewportManager.GetViewPortInfo();
			if (intersectingRect != null && pagesBounds != null)
			{
				// Only pages reported by the viewport are tested; the first whose bounds strictly
				// contain the Y wins, and -1 means no page was hit.
				foreach (var item in intersectingRect)
				{
					if ((pagesBounds[item.Key].Top < y3) && (pagesBounds[item.Key].Bottom > y3))
					{
						return item.Key + 1;
					}
				}
			}

			return -1;
		}
	
		/// <summary>
		/// Adjusts the specified bounds to account for the given page rotation angle.
		/// </summary>
		/// <param name="pageWidth">The width of the page.</param>
		/// <param name="pageHeight">The height of the page.</param>
		/// <param name="pageRotationAngle">The rotation angle of the page.</param>
		/// <param name="bounds">The bounding rectangle to adjust.</param>
		/// <returns>The adjusted rectangle.</returns>
		internal static Rect AdjustForRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, Rect bounds)
		{
			// For 90 degrees the rectangle's height and width swap and X is measured back from the
			// page height.
			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
			{
				var x = pageHeight - bounds.Y - bounds.Height;
				var y = bounds.X;
				var width = bounds.Height;
				var height = bounds.Width;
				return new Rect(x, y, width, height);
			}
			else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle180)
			{
				var x = pageWidth - bounds.X - bounds.Width;
				var y = pageHeight - bounds.Y - bounds.Height;
				var width = bounds.Width;
				var height = bounds.Height;
				return new Rect(x, y, width, height);
			}
			else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
			{
				// For 270 degrees Y is measured back from the page width, mirroring the 90 degree
				// case.
				var x = bounds.Y;
				var y = pageWidth - bounds.X - bounds.Width;
				var width = bounds.Height;
				var height = bounds.Width;
				return new Rect(x, y, width, height);
			}
			else
			{
				return bounds;
			}
		}

		/// <summary>
		/// Adjusts the specified coordinates to account for the given page rotation angle.
		/// </summary>
		/// <param name="pageWidth">The width of the page.</param>
		/// <param name="pageHeight">The height of the page.</param>
		/// <param name="pageRotationAngle">The rotation angle of the page.</param>
		/// <param name="x">The x-coordinate to adjust.</param>
		/// <param name="y">The y-coordinate to adjust.</param>
		/// <returns>The adjusted point.</returns>
		internal static Point AdjustForRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, double x, double y)
		{
			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
			{
				var newX = pageHeight - y;
				var newY = x;
				return new Point(newX, newY);
			}
			else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle180)
			{
				var newX = pageWidth - x;
				var newY = pageHeight - y;
				return new Point(newX, newY);
			}
			else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
			{
				var newX = y;
				var newY = pageWidth - x;
				return new Point(newX, newY);
			}
			else
			{
				return new Point(x, y);
			}
		}

		/// <summary>
		/// Reverses the rotation adjustment for the given bounds.
		/// </summary>
		/// <param name="pageWidth">The width of the page.</param>
		/// <param name="pageHeight">The height of the page.</param>
		/// <param name="pageRotationAngle">The rotation angle of the page.</param>
		/// <param name="bounds">The bounding rectangle to adjust.</param>
		/// <returns>The adjusted rectangle.</returns>
		internal static Rect ReverseRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, Rect bounds)
		{
			var angle = pageRotationAngle;
			// The inverse of a 90 degree turn is a 270 degree turn on the rotated page, so width
			// and height are passed swapped; 180 and 0 are their own inverses.
			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
			{
				angle = PdfPageRotateAngle.RotateAngle270;
				return ConversionUtil.AdjustForRotation(pageHeight, pageWidth, angle, bounds);
			}

			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
			{
				angle = PdfPageRotateAngle.RotateAngle90;
				return ConversionUtil.AdjustForRotation(pageHeight, pageWidth, angle, bounds);
			}

			return ConversionUtil.AdjustForRotation(pageWidth, pageHeight, angle, bounds);
		}

		/// <summary>
		/// Reverses the rotation adjustment for the given coordinates.
		/// </summary>
		/// <param name="pageWidth">The width of the page.</param>
		/// <param name="pageHeight">The height of the page.</param>
		/// <param name="pageRotationAngle">The rotation angle of the page.</param>
		/// <param name="x">The x-coordinate to adjust.</param>
		/// <param name="y">The y-coordinate to adjust.</param>
		/// <returns>The adjusted point.</returns>
		internal static Point ReverseRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, double x, double y)
		{
			var angle = pageRotationAngle;
			// Same inversion as the rectangle overload: 90 and 270 swap and take the page sides in
			// swapped order.
			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
			{
				angle = PdfPageRotateAngle.RotateAngle270;
				return ConversionUtil.AdjustForRotation(pageHeight, pageWidth, angle, x, y);
			}

			if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
			{
				angle = PdfPageRotateAngle.RotateAngle90;
				return ConversionUtil.AdjustForRotation(pageHeight, pageWidth, angle, x, y);
			}

			return ConversionUtil.AdjustForRotation(pageWidth, pageHeight, angle, x, y);
		}

		/// <summary>
		/// Converts a <see cref="PdfPageRotateAngle"/> enum value to its corresponding double value.
		/// </summary>
		/// <param name="pageRotateAngle">The page rotation angle.</param>
		/// <returns>The double value representing the angle.</returns>
		internal static double ConvertPdfRotateAngleToDouble(PdfPageRotateAngle pageRotateAngle)
		{
			// Any angle other than 90, 180 or 270 gives 0.
			double angle = 0;
			if (pageRotateAngle == PdfPageRotateAngle.RotateAngle90)
				angle = 90;
			else if (pageRotateAngle == PdfPageRotateAngle.RotateAngle180)
				angle = 180;
			else if (pageRotateAngle == PdfPageRotateAngle.RotateAngle270)
				angle = 270;

			return angle;
		}

		internal static RectF ConvertRectangleFToRectF(Syncfusion.Drawing.RectangleF bounds)
		{
			return new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		/// <summary>
		/// Returns the smallest rectangle enclosing all given rectangles, or Rect.Zero for an empty
		/// list.
		/// </summary>
		internal static RectF GetBoundingBox(List<RectF> boundsCollection)
		{
			if(boundsCollection.Count > 0)
			{
				var left = boundsCollection[0].X;
				var top = boundsCollection[0].Y;
				var right = boundsCollection[0].Right;
				var bottom = boundsCollection[0].Bottom;
				for (var i = 1; i < boundsCollection.Count; i++)
				{
					left = Math.Min(boundsCollection[i].X, left);
					top = Math.Min(boundsCollection[i].Y, top);
					right = Math.Max(boundsCollection[i].Right, right);
					bottom = Math.Max(boundsCollection[i].Bottom, bottom);
				}
				return new Rect(left, top, right - left, bottom - top);
			}
			return Rect.Zero;
		}

		#endregion
	}
}
