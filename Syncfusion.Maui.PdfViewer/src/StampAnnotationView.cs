#if !ANDROID && !IOS && !MACCATALYST

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a view for stamp annotations, encapsulating the visual elements and behaviors associated with a specific annotation.
    /// </summary>
    internal partial class StampAnnotationView : StampView, IAnnotationView
    {
        /// <inheritdoc/>
        public Annotation? Annotation { get; set; }
    }
}

#endif
