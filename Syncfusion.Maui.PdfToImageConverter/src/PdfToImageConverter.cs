using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using CoreGraphics;
using UIKit;
using Foundation;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;

namespace Syncfusion.Maui.PdfToImageConverter
{
    /// <summary>
    /// Represents the class for exporting the PDF Document to image.
    /// </summary>
    public class PdfToImageConverter : IDisposable
        {
            #region Fields

            Stream m_stream;

            string m_password;

            int m_pageCount = 0;

            CGPDFDocument m_document = null;

            #endregion
            /// <summary>
            /// Initializes a new instance of the <see cref="PdfToImageConverter"/> class.
            /// </summary>
            public PdfToImageConverter()
            {                
            }

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfToImageConverter"/> class.
        /// </summary>
        /// <param name="inputStream">pdf file stream to be converted to an image.</param>
        public PdfToImageConverter(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException("inputStream", "inputStream cannot be null");
            m_stream = inputStream;          
        }

            /// <summary>
            /// Initializes a new instance of the <see cref="PdfToImageConverter"/> class.
            /// </summary>
            /// <param name="inputStream">pdf file stream to be converted to an image.</param>
            /// <param name="password">password for the PDF file.</param>
            public PdfToImageConverter(Stream inputStream, string password)
            {
                if (inputStream == null)
                    throw new ArgumentNullException("inputStream", "inputStream cannot be null");
                m_stream = inputStream;
                // An empty password is not stored, so InitializeAsync will not try to unlock with
                // it.
                if (!string.IsNullOrEmpty(password))
                {
                    m_password = password;
                }
               
            }

            /// <summary>
            /// Gets the number of pages in the PDF Document and represents the number of pages bitmap to be loaded from a PDF stream.
            /// </summary>
            public int PageCount
            {
                get
                {
                    // The count is cached. Zero means not yet computed, so a document with no
                    // pages is queried again on every read.
                    if (m_pageCount == 0)
                    {
                        // With no stream loaded, the count stays 0.
                        if (m_stream != null)
                        {
                            //Return the page count based on the InputStream.
                            m_pageCount = GetPageCount(m_stream);
                        }
                    }
                    return m_pageCount;
                }
            }

            /// <summary>
            /// Loads the inputStream.
            /// </summary>
            /// <param name="inputStream">pdf file stream to be converted to an image.</param>
            /// <exception cref="ArgumentNullException">thrown if inputStream is null.</exception>
            public void Load(Stream inputStream)
            {
                //Sets page count value by 0, so that the page count value will be calculated for the newly loaded stream.
                m_pageCount = 0;
                //Dispose the existing document for the each stream.
                DisposeDocument();
                if (inputStream == null)
                    throw new ArgumentNullException("inputStream", "inputStream cannot be null");
                // Any password given earlier through a constructor or Load stays in effect for
                // this stream.
                m_stream = inputStream;
            }

            /// <summary>
            /// Loads the inputStream with password.
            /// </summary>
            /// <param name="inputStream">pdf file stream to be converted to an image.</param>
            /// <param name="password">Password for the PDF Document file.</param>
            /// <exception cref="ArgumentException">thrown if inputStream is null.</exception>
            public void Load(Stream inputStream, string password)
            {
                //Sets page count value by 0, so that the page count value will be calculated for the newly loaded stream.
                m_pageCount = 0;
                //Dispose the existing document for the each stream.
                DisposeDocument();
                if (inputStream == null)
                    throw new ArgumentNullException("inputStream", "inputStream cannot be null");
                m_stream = inputStream;
                // Unlike the constructor, an empty or null password is stored here as given, and
                // it replaces any earlier one.
                m_password = password;
            }

            /// <summary>
            /// Converts PDF to PNG images based on the specified scale factor. 
            /// </summary>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns> the PDF Document pages as a separate seekable PNG image streams.</returns>
            public Stream[] Convert(float scaleFactor = 1)
            {
                // With no stream loaded, null is returned instead of throwing.
                return m_stream != null ? ExportAsImage(m_stream, null, null, null, null, scaleFactor) : null;
            }

            /// <summary>
            /// Converts PDF to PNG images based on the specified size and scale factor. 
            /// </summary>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>the PDF Document pages as a separate seekable PNG image streams.</returns>
            public Stream[] Convert(Size size, float scaleFactor = 1)
            {
                return m_stream != null ? ExportAsImage(m_stream, null, null, size, null, scaleFactor) : null;
            }

            /// <summary>
            /// Converts PDF to PNG images based on the specified bounds and scale factor.
            /// </summary>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>the PDF Document pages as a separate seekable PNG image streams.</returns>
            public Stream[] Convert(Rect bounds, float scaleFactor = 1)
            {
            return m_stream != null ? ExportAsImage(m_stream, null, null, null, bounds, scaleFactor) : null;
            }

            /// <summary>
            /// Converts the PDF page to PNG image based on the specified page index and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns> the PDF Document page as seekable PNG image stream.</returns>
            public Stream Convert(int pageIndex, float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, pageIndex, null, null, null, scaleFactor) : null;
                // A null array (no stream, cancellation, or a document without pages) gives a null
                // result.
                if (image != null && image.Length > 0)
                    return image[0];
                return null;
            }

            /// <summary>
            /// Converts the PDF page to PNG image based on the specified page index, size and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns> the PDF Document page as seekable PNG image stream.</returns>
            public Stream Convert(int pageIndex, Size size, float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, pageIndex, null, size, null, scaleFactor) : null;
                if (image != null && image.Length > 0)
                    return image[0];
                return null;
            }

            /// <summary>
            /// Converts the PDF page to PNG image based on the specified page index, bounds and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns> the PDF Document page as seekable PNG image stream.</returns>
            public Stream Convert(int pageIndex, Rect bounds, float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, pageIndex, null, null, bounds, scaleFactor) : null;
                if (image != null && image.Length > 0)
                    return image[0];
                return null;
            }

           /// <summary>
           /// Converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index and scale factor.
           /// </summary>
           /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
           /// <param name="endPageIndex"> The zero-based end index of the PDF page to convert to an image.</param>
           /// <param name="scaleFactor">Increases the resolution of an image.</param>
           /// <returns>the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal Stream[] Convert(int startPageIndex, int endPageIndex, float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, startPageIndex, endPageIndex,null, null, scaleFactor) : null;
                if (image != null && image.Length > 0)
                    return image;
                return null;
            }

            /// <summary>
            /// Converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index, size and scale settings.
            /// </summary>
            /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
            /// <param name="endPageIndex">The zero-based end index of the PDF page to convert to an image.</param>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal Stream[] Convert(int startPageIndex, int endPageIndex, Size size, float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, startPageIndex, endPageIndex, size, null, scaleFactor) : null;
                if (image != null && image.Length > 0)
                    return image;
                return null;
            }

            /// <summary>
            /// Converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index, bounds and scale settings.
            /// </summary>
            /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
            /// <param name="endPageIndex">The zero-based end index of the PDF page to convert to an image.</param>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal Stream[] Convert(int startPageIndex, int endPageIndex, Rect bounds,  float scaleFactor = 1)
            {
                Stream[] image = m_stream != null ? ExportAsImage(m_stream, startPageIndex, endPageIndex, null, bounds, scaleFactor) : null;
                if (image != null && image.Length > 0)
                    return image;
                return null;
            }

            /// <summary>
            /// Asynchronously converts PDF to PNG images based on the specified scale factor. 
            /// </summary>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            public async Task<Stream[]> ConvertAsync(float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                return m_stream != null ? await ExportAsImageAsync(m_stream, null, null, null, null, scaleFactor, cancellationToken) : null;
            }

            /// <summary>
            /// Asynchronously converts PDF to PNG images based on the specified size and scale factor. 
            /// </summary>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            public async Task<Stream[]> ConvertAsync(Size size, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                return m_stream != null ? await ExportAsImageAsync(m_stream, null, null, size, null, scaleFactor, cancellationToken) : null;
            }

            /// <summary>
            /// Asynchronously converts PDF to PNG images based on the specified bounds and scale factor.
            /// </summary>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            public async Task<Stream[]> ConvertAsync(Rect bounds, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                return m_stream != null ? await ExportAsImageAsync(m_stream, null, null, null, bounds, scaleFactor, cancellationToken) : null;
            }

            /// <summary>
            /// Asynchronously converts the PDF page to PNG image based on the specified page index and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document page as seekable PNG image stream.</returns>
            public async Task<Stream> ConvertAsync(int pageIndex, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, pageIndex, null, null, null, scaleFactor, cancellationToken) : null;
                // The null-conditional only covers a null array. A non-null array always has at
                // least one slot here.
                return result?[0];
            }

            /// <summary>
            /// Asynchronously converts the PDF page to PNG image based on the specified page index, size and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document page as seekable PNG image stream.</returns>
            public async Task<Stream> ConvertAsync(int pageIndex, Size size, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, pageIndex, null, size, null, scaleFactor, cancellationToken) : null;
                return result?[0];
            }

            /// <summary>
            /// Asynchronously converts the PDF page to PNG image based on the specified page index, bounds and scale factor.
            /// </summary>
            /// <param name="pageIndex">The zero-based index of the PDF page to convert to an image.</param>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document page as seekable PNG image stream.</returns>
            public async Task<Stream> ConvertAsync(int pageIndex, Rect bounds, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, pageIndex, null, null, bounds, scaleFactor, cancellationToken) : null;
                return result?[0];
            }

            /// <summary>
            /// Asynchronously converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index and scale factor.
            /// </summary>
            /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
            /// <param name="endPageIndex"> The zero-based end index of the PDF page to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal async Task<Stream[]> ConvertAsync(int startPageIndex, int endPageIndex, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, startPageIndex, endPageIndex, null, null, scaleFactor, cancellationToken) : null;
                // The array is passed through unchanged, so null stays null.
                return result != null ? (result) : null;
            }

            /// <summary>
            /// Asynchronously converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index, size and scale settings.
            /// </summary>
            /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
            /// <param name="endPageIndex"> The zero-based end index of the PDF page to convert to an image.</param>
            /// <param name="size">The maximum dimensions (width and height) that the converted image can have. The actual image dimensions may be smaller if the content can fit within the specified size.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal async Task<Stream[]> ConvertAsync(int startPageIndex, int endPageIndex, Size size, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, startPageIndex, endPageIndex, size, null, scaleFactor, cancellationToken) : null;
                return result != null? (result) : null;
            }

            /// <summary>
            /// Asynchronously converts the PDF Document pages range as seekable PNG image streams based on the specified start and end page index, bounds and scale settings.
            /// </summary>
            /// <param name="startPageIndex"> The zero-based start index of the PDF page to convert to an image.</param>
            /// <param name="endPageIndex"> The zero-based end index of the PDF page to convert to an image.</param>
            /// <param name="bounds">Specifies the area in the PDF to convert to an image.</param>
            /// <param name="scaleFactor">Increases the resolution of an image.</param>
            /// <returns>A task that represents the asynchronous operation. The result is the PDF Document pages as a separate seekable PNG image streams.</returns>
            internal async Task<Stream[]> ConvertAsync(int startPageIndex, int endPageIndex, Rect bounds, float scaleFactor = 1, CancellationToken cancellationToken = default)
            {
                Stream[] result = m_stream != null ? await ExportAsImageAsync(m_stream, startPageIndex, endPageIndex, null, bounds, scaleFactor, cancellationToken) : null;
                return result != null ? (result) : null;
            }
            #region Dispose
            /// <summary>
            /// Releases the resources occupied by the <see cref="PdfToImageConverter"/> class.
            /// </summary>
            public void Dispose()
            {
            // The input stream is not disposed here. It belongs to the caller.
            m_pageCount = 0;
            //Dispose the CGPDF document instance.
            DisposeDocument();
            }
        #endregion

        #region Exporting / Converting Image

        #region Synchronous
        Stream[] ExportAsImage(Stream inputStream, int? pageIndex, int? endIndex, Size? size, Rect? cropRect, float scaleFactor = 1)
            {
            // The async path runs on the thread pool and the caller blocks until it finishes. No
            // cancellation token is passed, so this call cannot be cancelled.
            return Task.Run (() => ExportAsImageAsync(inputStream, pageIndex, endIndex, size, cropRect, scaleFactor)).GetAwaiter().GetResult(); 
        }
        #endregion

        #region Asynchronous
        async Task<Stream[]> ExportAsImageAsync(Stream inputStream, int? pageIndex,int? endIndex, Size? size, Rect? cropRect, float scaleFactor = 1, CancellationToken cancellationToken = default)
        {
            bool isCancellationRequested;
            // The document is parsed once and reused by later calls until Load or Dispose clears
            // it.
            if(m_document == null)
            {
                isCancellationRequested = await InitializeAsync(inputStream, cancellationToken);
                if (isCancellationRequested)
                    return null;
            }
            // This also covers a token cancelled while a document that was already loaded is being
            // reused.
            if (cancellationToken.IsCancellationRequested)
                return null;
            //Selected pages to convert as images.
            Stream[] image = null;
            // A document with zero pages makes this return null rather than an empty array.
            if (this.m_document != null && this.m_document.Pages > 0)
            {
                int noOfPages = (int)this.m_document.Pages;
                // With no page index every page is taken; with a start and end where start <= end,
                // the inclusive range is taken (start 2, end 4 gives pages 2, 3 and 4); otherwise,
                // including an end below the start, only the start page is converted.
                List<int> selectedPages = pageIndex == null ? Enumerable.Range(0, noOfPages).ToList() : pageIndex <= endIndex && pageIndex != null && endIndex != null ? Enumerable.Range((int)pageIndex, (int)(endIndex - pageIndex + 1)).ToList() : new List<int> { (int)pageIndex };
                MemoryStream? imgStream = null;
                image = new Stream[selectedPages.Count];
                int index = 0;
                //Based on the page index values, convert the area as images.
                foreach (var pageRange in selectedPages)
                {
                    UIImage? img = null;
                    // CGPDFDocument numbers pages from 1, so zero-based index 0 is page 1. The
                    // page is disposed at the end of each iteration.
                    using (CGPDFPage page = this.m_document.GetPage((nint)(pageRange + 1)))
                    {
                        // Cancellation is checked once per page. Streams already made for earlier
                        // pages are disposed and the whole call returns null, never a partial
                        // array.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            for (int i = 0; i < image.Length; i++)
                            {
                                if (image[i] != null)
                                    image[i]?.Dispose();
                            }
                            Array.Clear(image, 0, image.Length);
                            image = null;
                            return image;
                        }

                        nfloat width = 1;
                        nfloat height = 1;
                        // Converts PDF points (72 per inch) to pixels at 96 per inch: a 612 x 792
                        // point page at scale 1 renders at 816 x 1056.
                        nfloat dpi = (nfloat)1.333333333333333333333333333333;
                        nfloat factor = (nfloat)scaleFactor * dpi;
                        if(page != null)
                        {
                            CGRect rect = page.GetBoxRect(CGPDFBox.Crop);
                            CGRect cropsize = CGRect.Empty;
                            // The crop box origin is dropped so drawing starts at the box's own
                            // corner. An empty crop box falls back to the media box, which keeps
                            // its origin.
                            if (rect.Width > 0 && rect.Height > 0)
                            {

                                cropsize = new CGRect(CGPoint.Empty, new CGSize(rect.Width, rect.Height));
                            }
                            else
                            {
                                cropsize = page.GetBoxRect(CGPDFBox.Media);
                            }
                            // A page shown at 90 or 270 degrees is taller than it is wide on
                            // screen, so the box's width and height are swapped before the output
                            // size is worked out.
                            if (page.RotationAngle == 90 || page.RotationAngle == 270)
                                cropsize = new CGRect(cropsize.X, cropsize.Y, cropsize.Height, cropsize.Width);
                            nfloat factorX = cropsize.Width * factor;
                            nfloat factorY = cropsize.Height * factor;
                            if (size != null && size != Size.Zero)
                            {
                                // These are per-axis scales from page points to the requested
                                // pixel size: a 612-point-wide page asked for at 1224 wide with
                                // scale 1 gives 2.
                                width = (nfloat)size.Value.Width * (nfloat)scaleFactor / cropsize.Width;
                                height = (nfloat)size.Value.Height * (nfloat)scaleFactor / cropsize.Height;
                                factorX = (nfloat)size.Value.Width * (nfloat)scaleFactor;
                                factorY = (nfloat)size.Value.Height * (nfloat)scaleFactor;
                            }
                            else if (cropRect == null)
                            {
                                // Without a size or crop area this reduces to factor itself, for
                                // example 1.333 at scale 1.
                                width = factorX / cropsize.Width;
                                height = factorY / cropsize.Height;
                            }
                            // A scale under 1 is raised to 1, so the page content is never shrunk
                            // by these values. A requested size smaller than the page gives a
                            // smaller canvas, and content beyond it falls outside.
                            if (width < 1)
                                width = 1;
                            if (height < 1)
                                height = 1;
                            CGRect bounds = new CGRect(cropsize.X, cropsize.Y, factorX, factorY);
                            // With a crop area the canvas takes the crop rectangle's size in
                            // pixels, not the whole page's. A zero Rect counts as no crop area.
                            CGSize ctxSize = cropRect == null || cropRect == Rect.Zero ? new CGSize(factorX, factorY) : new CGSize(cropRect.Value.Width * factor, cropRect.Value.Height * factor);
                            UIGraphics.BeginImageContext(ctxSize);
                            CGContext? cgContext = UIGraphics.GetCurrentContext();
                            // The canvas is filled white first so pages without their own
                            // background do not come out transparent in the PNG.
                            cgContext.SetFillColor(1f, 1f, 1f, 1f);
                            cgContext.FillRect(bounds);
                            // UIKit contexts have their origin at the top left and PDF pages at
                            // the bottom left. Translating by the height and scaling y by a
                            // negative value flips the page upright.
                            cgContext.TranslateCTM(0, bounds.Height);
                            if (cropRect != null && cropRect != Rect.Zero)
                                cgContext.ScaleCTM(factor, -factor);
                            else
                                cgContext.ScaleCTM(width, -height);
                            // Arguments bind by position: the fourth and fifth parameters of
                            // BoundsCalculation receive factorX and factorY, and its last two
                            // receive width and height.
                            bounds = this.BoundsCalculation(bounds, cropsize, cropRect, factorX, factorY, factor, width, height);
                            cgContext.ConcatCTM(page.GetDrawingTransform(CGPDFBox.Crop, bounds, 0, false));
                            cgContext.SetRenderingIntent(CGColorRenderingIntent.Default);
                            cgContext.InterpolationQuality = CGInterpolationQuality.Default;
                            cgContext.DrawPDFPage(page);
                            img = UIGraphics.GetImageFromCurrentImageContext();
                            UIGraphics.EndImageContext();
                        }
                    }
                    if (img != null)
                    {
                        byte[] imgArray = null;
                        NSData? pngData = img.AsPNG();
                        if (pngData != null)
                        {
                            using(NSData nsdata = pngData)
                            {
                                imgArray = new byte[nsdata.Length];
                                // The PNG bytes are copied out of native memory into a managed
                                // array, so the returned stream does not depend on the NSData
                                // after it is disposed.
                                Marshal.Copy(nsdata.Bytes, imgArray, 0, System.Convert.ToInt32(nsdata.Length));
                                nsdata.Dispose();
                                img.Dispose();
                            }
                        }
                        if (imgArray != null)
                        {
                            // A MemoryStream built over an array starts at position 0. Each page
                            // gets its own stream, which the caller owns and must dispose.
                            imgStream = new MemoryStream(imgArray);
                            if (imgStream.Position != 0)
                                imgStream.Position = 0;
                            imgArray = null;
                        }
                        imgArray = null;
                        pngData = null;
                    }
         
                    // Results keep the order of the selected pages: slot 0 holds the first page of
                    // the range.
                    image[index++] = imgStream;
                    img = null;
                }
         
                selectedPages = null;
                imgStream = null;
            }
            return image;
        }

        /// <summary>
        /// Initializes a PDF document asynchronously.
        /// </summary>
        /// <param name="inputStream">The input stream containing the PDF document data.</param>
        /// <param name="cancellationToken">A token that can be used to cancel the initialization process.</param>
        /// <returns>
        /// A task representing the initialization process. The task result is true if the operation is canceled; otherwise, false.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// Thrown when the PDF file is password protected and the provided password is incorrect.
        /// </exception>
        private async Task<bool> InitializeAsync(Stream inputStream, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return true;
            // The whole stream is read from its start, so it must be seekable and have a known
            // Length. Its current position is moved to 0 and left at the end.
            inputStream.Position = 0;
            BinaryReader? reader = new BinaryReader(inputStream);
            byte[]? fileData = reader.ReadBytes((int)inputStream.Length);

            // The provider works on a copy of the bytes, so the caller's stream is not read again
            // after this.
            CGDataProvider provider = new CGDataProvider(fileData);
            
            // Parsing and unlocking run off the calling thread. A wrong or missing password for a
            // locked file throws ArgumentException out of this await.
            await Task.Run(() =>
            {
                m_document = new CGPDFDocument(provider);
                // An empty or null password is not tried. Unlocked files open without one.
                if (!string.IsNullOrEmpty(m_password))
                    m_document.Unlock(m_password);
                if (!m_document.IsUnlocked)
                    throw new ArgumentException("The PDF file is password protected. The value provided as the current password is incorrect");
            });
            // False means not cancelled. Cancellation is only checked before the stream is read.
            return false;
        }
        #endregion

        #endregion

        #region Private methods
        /// <summary>
        /// Dispose the existing document.
        /// </summary>
        private void DisposeDocument()
        {
            if (m_document != null)
                m_document.Dispose();
            // Cleared so the next conversion or PageCount read parses the stream again.
            m_document = null;
        }
        /// <summary>
        /// get the count 
        /// </summary>
        private int GetPageCount(Stream inputStream)
        {
            //Creates the PDF document based on the input stream.
            int pageCount = 0;
              if (inputStream != null)
              {
                  if (m_document == null)
                  {
                      // The property getter is synchronous, so loading blocks here on a
                      // thread-pool task. No token is passed, so this cannot be cancelled.
                      Task.Run(() => InitializeAsync(inputStream, default)).GetAwaiter().GetResult();
                  }
                    // If no document could be made, the count is 0, and PageCount will try again
                    // on the next read.
                    pageCount = m_document != null ? (int)m_document.Pages : 0;
                }
            return pageCount;
        }

        /// <summary>
        /// Calculates the bounding rectangle for drawing within a PDF page.
        /// </summary>
        /// <param name="bounds">The initial bounding rectangle.</param>
        /// <param name="rect">The rectangle used for calculations.</param>
        /// <param name="cropRect">Optional crop rectangle.</param>
        /// <param name="width">The width of the rectangle.</param>
        /// <param name="height">The height of the rectangle.</param>
        /// <param name="factor">The adjustment factor.</param>
        /// <param name="factorX">The horizontal adjustment factor.</param>
        /// <param name="factorY">The vertical adjustment factor.</param>
        /// <returns>The calculated bounding rectangle.</returns>
        private CGRect BoundsCalculation(CGRect bounds, CGRect rect, Rect? cropRect, nfloat width, nfloat height, nfloat factor, nfloat factorX, nfloat factorY)
        {
            // A crop area places its top-left corner at the canvas origin. When factor is above 1
            // the offset is measured from the centre of the scaled page instead.
            if (cropRect != null && cropRect != Rect.Zero)
            {
                bounds = factor <= 1 ? new CGRect(-cropRect.Value.X * factor, cropRect.Value.Y * factor, width, height) : new CGRect((double)(-(width / 2) + rect.Width / 2) - cropRect.Value.X, (double)(-(height / 2) + rect.Height / 2) + cropRect.Value.Y, width, height);
            }
            // When scaled larger than the page on one or both axes, the drawing rectangle is
            // centred on the page box on those axes: a 612-wide box drawn 816 wide is shifted left
            // by 102.
            if (factorX > 1 && factorY == 1)
                bounds = new CGRect(-(width - rect.Width) / 2, bounds.Y, width, height);
            else if (factorY > 1 && factorX == 1)
                bounds = new CGRect(bounds.X, -(height - rect.Height) / 2, width, height);
            else if (factorY > 1 && factorX > 1)
                bounds = new CGRect(-(width - rect.Width) / 2, -(height - rect.Height) / 2, width, height);
            return bounds;
        }
        #endregion
    }
}
