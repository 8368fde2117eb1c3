using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.PdfViewer;

/// <summary>
/// Represents a class that contains the properties of the view.
/// </summary>
internal class InteractiveElement : SfView
{
    /// <summary>
    /// Gets or sets the bounds of the view without scaling applied.
    /// </summary>
    /// <value>
    /// A <see cref="UnscaledBounds"/> that represents the unscaled bounds of the view.
    /// </value>
    internal Rect UnscaledBounds { get; set; }

    /// <summary>
    /// Gets or sets the page number associated with the view.
    /// </summary>
    /// <value>
    /// An <see cref="int"/> indicates the page number associated with the view.
    /// </value>
    internal int PageNumber { get; set; }
}
