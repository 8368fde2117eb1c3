/*
 * Renders the stamp's native iOS view into a PNG stream and stores it in the stamp annotation's
 * Stream. Each size allocation starts CaptureImage, which handles stamps whose view is a Border
 * holding a Label. Stamps with a custom view also queue CaptureImages on the dispatcher, which
 * renders the whole platform view. Both captures wait briefly first so the native view has been
 * laid out. Both render at twice the screen scale, and whichever finishes last sets the stored
 * stream.
 */
using CoreGraphics;
using Foundation;

using Syncfusion.Maui.Core.Annotations;

using UIKit;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a view for stamp annotations, encapsulating the visual elements and behaviors associated with a specific annotation.
    /// </summary>
    internal partial class StampAnnotationView : StampView, IAnnotationView
    {
        /// <inheritdoc/>
        public Annotation? Annotation { get; set; }

        #region Override methods

        /// <summary>
        /// Runs on every layout size change, so the captured image is rebuilt whenever the stamp is
        /// resized.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Not awaited: the method returns at its first delay and the capture finishes later on
            // its own.
            this.CaptureImage();
            if (this.Annotation is StampAnnotation stampAnnotation && stampAnnotation.CustomStampView != null)
            {
                // Dispatching queues the custom-view capture after the current layout work instead
                // of running it inside the size-allocation call.
                this.Dispatcher.Dispatch(() =>
                {
                    this.CaptureImages();
                });
            }
        }

        #endregion

        /// <summary>
        /// Captures the images for the stamp view.
        /// </summary>
        internal async void CaptureImages()
        {
            // Gives the native view time to reach its final bounds before it is rendered.
            await Task.Delay(AnnotationConstants.Delay100);
            if (this.Annotation is StampAnnotation { View.Handler.PlatformView: UIView view } stampAnnotation)
            {
                // Skips the capture while the view is detached from a window or still has a zero
                // size.
                if (view.Window != null && view.Bounds.Size != CGSize.Empty)
                {
                    UIImage? uiImage;
                    // iOS 10 and later use UIGraphicsImageRenderer; older systems fall back to the
                    // begin/end image-context API.
                    if (UIDevice.CurrentDevice.CheckSystemVersion(10, 0))
                    {
                        var format = UIGraphicsImageRendererFormat.DefaultFormat;
                        // Renders at twice the screen scale for a sharper image; on a 3x screen a
                        // 100×40 point view yields a 600×240 pixel image.
                        format.Scale = UIScreen.MainScreen.Scale * 2;
                        var renderer = new UIGraphicsImageRenderer(view.Bounds.Size, format);
                        uiImage = renderer.CreateImage((UIGraphicsImageRendererContext rendererContext) => view.Layer.RenderInContext(rendererContext.CGContext));
                    }
                    else
                    {
                        // BeginImageContextWithOptions must be paired with EndImageContext after
                        // the image is read, or the context stays on the graphics stack.
                        UIGraphics.BeginImageContextWithOptions(view.Bounds.Size, false, UIScreen.MainScreen.Scale * 2);
                        view.Opaque = false;
                        view.DrawViewHierarchy(view.Bounds, true);
                        view.Layer.RenderInContext(UIGraphics.GetCurrentContext());
                        uiImage = UIGraphics.GetImageFromCurrentImageContext();
                        UIGraphics.EndImageContext();
                    }

                    // If no image or PNG data was produced, Stream becomes null and replaces any
                    // earlier capture.
                    stampAnnotation.Stream = uiImage?.AsPNG()?.AsStream();
                }
            }
        }

        /// <summary>
        /// Captures the image of the label shown inside the stamp border and stores it in the stamp annotation.
        /// </summary>
        internal async void CaptureImage()
        {
            await Task.Delay(100);
            // Acts only when the stamp view is a Border whose content is a Label that already has
            // a native view.
            if (this.Annotation is StampAnnotation stampAnnotation && stampAnnotation.View is Border frame && frame.Content is Label label && label.Handler?.PlatformView is UIView view)
            {
                UIImage? uiImage;
                if (UIDevice.CurrentDevice != null && UIDevice.CurrentDevice.CheckSystemVersion(10, 0))
                {
                    var format = new UIGraphicsImageRendererFormat();
                    format.Scale = UIScreen.MainScreen.Scale * 2;
                    // The renderer size comes from the label's MAUI bounds, while the fallback
                    // branch uses the native view's bounds.
                    var renderer = new UIGraphicsImageRenderer(new CGSize(label.Bounds.Width, label.Bounds.Height), format);
                    uiImage = renderer.CreateImage((UIGraphicsImageRendererContext rendererContext) => view.Layer.RenderInContext(rendererContext.CGContext));
                }
                else
                {
                    UIGraphics.BeginImageContextWithOptions(view.Bounds.Size, false, UIScreen.MainScreen.Scale * 2);
                    view.Opaque = false;
                    view.DrawViewHierarchy(view.Bounds, true);
                    view.Layer.RenderInContext(UIGraphics.GetCurrentContext());
                    uiImage = UIGraphics.GetImageFromCurrentImageContext();
                    UIGraphics.EndImageContext();
                }

                // Replaces any stream stored by an earlier capture, including one from
                // CaptureImages.
                stampAnnotation.Stream = uiImage?.AsPNG()?.AsStream();
            }
        }
    }
}
