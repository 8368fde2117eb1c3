using System;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using UIKit;

namespace HybridWebView.Platforms.iOS;

/// <summary>
/// Renders print content into an in-memory PDF, with paper and printable rectangles fixed at
/// construction.
/// </summary>
internal class PrintPageRenderer : UIPrintPageRenderer
{
    private CGRect _paperRect;
    private CGRect _printableRect;

    // Tell UIPrintPageRenderer how large the paper is.
    public override CGRect PaperRect => _paperRect;

    // Tell UIPrintPageRenderer how large the content area is.
    public override CGRect PrintableRect => _printableRect;

    // Giving our renderer a constructor to set page and printable size.
    public PrintPageRenderer(CGSize pageSize, UIEdgeInsets margins)
    {
        _paperRect = new CGRect(0, 0, pageSize.Width, pageSize.Height);
        // With 612x792 paper and 36 on every margin, content sits at (36,36) sized 540x720.
        _printableRect = new CGRect(
            margins.Left,
            margins.Top,
            pageSize.Width - margins.Left - margins.Right,
            pageSize.Height - margins.Top - margins.Bottom);

        // Zero header and footer give the whole printable rectangle to page content.
        HeaderHeight = 0;
        FooterHeight = 0;
    }

    /// <summary>
    /// Returns the PDF in NSData format.
    /// </summary>
    /// <returns>PDF file NSData</returns>
    /// <exception cref="InvalidOperationException">Occurs when the printable area size is not valid.</exception>
    public NSData RenderToPdf()
    {
        // Validate the size of the printable area.
        if (PrintableRect.Width <= 0 || PrintableRect.Height <= 0)
            throw new InvalidOperationException("PrintableRect not set correctly.");

        NSData result = null;
        Exception captured = null;
        var done = new System.Threading.ManualResetEventSlim(false);

        // PDF drawing runs on the main thread while the caller blocks; calling from the main
        // thread would deadlock on the wait.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                using var data = new NSMutableData();
                UIGraphics.BeginPDFContext(data, PaperRect, null);

                // Pages must be prepared before NumberOfPages is read.
                PrepareForDrawingPages(new NSRange(0, 0));

                var pages = NumberOfPages;
                for (nint i = 0; i < pages; i++)
                {
                    UIGraphics.BeginPDFPage();
                    var pdfBounds = UIGraphics.PDFContextBounds;
                    DrawPage(i, pdfBounds);
                }

                UIGraphics.EndPDFContext();

                // Copies the bytes out before the using block disposes the buffer.
                result = NSData.FromArray(((NSData)data).ToArray());
            }
            catch (Exception ex)
            {
                captured = ex;
            }
            finally
            {
                done.Set();
            }
        });

        done.Wait();

        // Rethrows the main-thread failure on the calling thread.
        if (captured is not null)
            throw captured;

        return result!;
    }
}
