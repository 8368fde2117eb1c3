using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Toolbar view for rectangle secondary annotation in desktop.
    /// </summary>
    internal class RectangleSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RectangleSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public RectangleSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "RectangleAnnotationEditToolbar")
        {
            // The group button is hidden only when the rectangle button also exists, so the
            // toolbar never loses the group button without gaining its replacement. If either is
            // null, both keep the base visibility.
            if (this.ShapeButton != null && this.RectangleButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.RectangleButton.IsVisible = true;
            }

            // Finds the separator by its item name and takes the first match. OfType skips items
            // that are not toolbar items, and the null-conditional chain yields null when the
            // toolbar, its items or a matching item is missing, so the separator step is then
            // skipped.
            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            // Each option button is checked on its own, so a missing one is skipped and the rest
            // still appear.
            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for circle secondary annotation in desktop.
    /// </summary>
    internal class CircleSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CircleSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public CircleSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "CircleAnnotationEditToolbar")
        {
            // The swap happens only when both the shape and circle buttons exist, so the toolbar
            // never loses the group button without gaining the circle button.
            if (this.ShapeButton != null && this.CircleButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.CircleButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for line secondary annotation in desktop.
    /// </summary>
    internal class LineSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LineSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public LineSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "LineAnnotationEditToolbar")
        {
            // The swap happens only when both the shape and line buttons exist, so the group
            // button is never hidden without its replacement appearing.
            if (this.ShapeButton != null && this.LineButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.LineButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for arrow secondary annotation in desktop.
    /// </summary>
    internal class ArrowSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArrowSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public ArrowSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "ArrowAnnotationEditToolbar")
        {
            // The swap happens only when both the shape and arrow buttons exist, so the group
            // button is never hidden without its replacement appearing.
            if (this.ShapeButton != null && this.ArrowButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.ArrowButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for polygon secondary annotation in desktop.
    /// </summary>
    internal class PolygonSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PolygonSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public PolygonSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "PolygonAnnotationEditToolbar")
        {
            // Hides the shape group button only when the shape, polygon and cloud buttons all
            // exist, and shows the polygon button in its place. The cloud button keeps whatever
            // visibility the base constructor gave it.
            if (this.ShapeButton != null && this.PolygonButton != null && this.CloudButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.PolygonButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for polyline secondary annotation in desktop.
    /// </summary>
    internal class PolylineSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PolylineSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public PolylineSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "PolylineAnnotationEditToolbar")
        {
            // The swap happens only when both the shape and polyline buttons exist, so the group
            // button is never hidden without its replacement appearing.
            if (this.ShapeButton != null && this.PolylineButton != null)
            {
                this.ShapeButton.IsVisible = false;
                this.PolylineButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for ink secondary annotation in desktop.
    /// </summary>
    internal class InkSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InkSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public InkSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "InkAnnotationEditToolbar")
        {
            // Ink has no group button to swap, so this view only reveals its options.
            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for eraser annotation in desktop.
    /// </summary>
    internal class EraserSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EraserSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public EraserSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "EraserEditToolbar")
        {
            // The separator is shown even though the eraser offers no colour picker, so only the
            // thickness option follows it.
            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            // Thickness is the eraser's only option; the colour picker keeps the visibility the
            // base constructor gave it.
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for free text secondary annotation in desktop.
    /// </summary>
    internal class FreeTextSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FreeTextSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public FreeTextSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "FreeTextAnnotationEditToolbar")
        {
            // Free text is the only view here that reveals the font-size option as well as colour
            // and thickness.
            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            // Font size is shown together with colour and thickness, so all three options appear.
            if (this.FreeTextFontSizeButton != null)
                this.FreeTextFontSizeButton.IsVisible = true;
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for sticky note secondary annotation in desktop.
    /// </summary>
    internal class StickyNoteSecondaryAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StickyNoteSecondaryAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public StickyNoteSecondaryAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "StickyNoteAnnotationEditToolbar")
        {
            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
            // Thickness is switched off explicitly rather than left alone, so a sticky note never
            // shows the thickness option even if the base toolbar had it visible.
            if (this.ThicknessButton != null)
                this.ThicknessButton.IsVisible = false;
            // The icon picker stands in for thickness as this view's second option beside colour.
            if (this.StickyNoteIconsButton != null)
                this.StickyNoteIconsButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for highlight annotation in desktop.
    /// </summary>
    internal class HighlightAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HighlightAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public HighlightAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "HighlightAnnotationEditToolbar")
        {
            // The text markup group button gives way to the highlight button only when both exist,
            // so the toolbar always shows one of them.
            if (this.TextMarkupButton != null && this.HighlightButton != null)
            {
                this.TextMarkupButton.IsVisible = false;
                this.HighlightButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            // Text markup views reveal only colour; thickness keeps the visibility the base
            // constructor gave it.
            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for strikeout annotation in desktop.
    /// </summary>
    internal class StrikeOutAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StrikeOutAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public StrikeOutAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "StrikeOutAnnotationEditToolbar")
        {
            // The text markup group button gives way to the strikeout button only when both exist,
            // so the toolbar always shows one of them.
            if (this.TextMarkupButton != null && this.StrikeoutButton != null)
            {
                this.TextMarkupButton.IsVisible = false;
                this.StrikeoutButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            // Only colour is revealed for strikeout; thickness is left as the base constructor set
            // it.
            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
        }
    }

    /// <summary>
    /// Toolbar view for underline annotation in desktop.
    /// </summary>
    internal class UnderlineAnnotationToolbarViewDesktop : AnnotationsToolbarViewDesktop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnderlineAnnotationToolbarViewDesktop"/> class.
        /// </summary>
        /// <param name="pdfviewer">The PDF viewer.</param>
        public UnderlineAnnotationToolbarViewDesktop(SfPdfViewer pdfviewer) : base(pdfviewer, "UnderlineAnnotationEditToolbar")
        {
            // The text markup group button gives way to the underline button only when both exist,
            // so the toolbar always shows one of them.
            if (this.TextMarkupButton != null && this.UnderlineButton != null)
            {
                this.TextMarkupButton.IsVisible = false;
                this.UnderlineButton.IsVisible = true;
            }

            var seperator = this.ScrollableToolbar?.Items?.OfType<Toolbar.SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ColorPickerSeparator")?.View;
            if (seperator != null)
            {
                seperator.IsVisible = true;
            }

            // Only colour is revealed for underline; thickness is left as the base constructor set
            // it.
            if (this.ColorPickerButton != null)
                this.ColorPickerButton.IsVisible = true;
        }
    }
}
