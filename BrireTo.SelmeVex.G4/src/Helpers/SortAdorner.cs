using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.Helpers
{
    /// <summary>
    /// List sort direction Ascending and Descending arrow adorners
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Track ascending or descending adorner
        /// </summary>
        public ListSortDirection Direction { get; private set; }

        // Create 2 geometries for the arrows
        private static readonly Geometry _AscGeometry =
                Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

        /// <summary>
        /// Both triangles are 10 units wide and 5 high; the ascending one points up and the
        /// descending one points down. One shared instance of each serves every header.
        /// </summary>
        private static readonly Geometry _DescGeometry =
                Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // if the column's width is too small don't render the adorner
            if (AdornedElement.RenderSize.Width < 20)
                return;

            // Position and render the adorner
            drawingContext.PushTransform(
                new TranslateTransform(AdornedElement.RenderSize.Width - 15,
                    (AdornedElement.RenderSize.Height - 5) / 2));

            // The arrow sits 15 units in from the right edge and is centred vertically. A 25-high
            // header gives a vertical offset of 10.
            drawingContext.DrawGeometry(Brushes.Black, null,
                Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);

            // This undoes the PushTransform above.
            drawingContext.Pop();
        }
    }
}
