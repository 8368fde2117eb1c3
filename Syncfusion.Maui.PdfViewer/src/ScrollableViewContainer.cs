using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a container for scrollable content.
    /// </summary>
    internal class ScrollableViewContainer : SfView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScrollableViewContainer"/> class.
        /// </summary>
        public ScrollableViewContainer()
        { }
    }
}
