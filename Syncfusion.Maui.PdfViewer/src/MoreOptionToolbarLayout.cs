using Syncfusion.Maui.Themes;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Rounded, shadowed card that holds the more-options menu and takes its background from the
    /// theme.
    /// </summary>
    internal class MoreOptionToolbarLayout : Border, IThemeElement
    {
        #region Static property
        /// <summary>
        /// The owner type passed here is StampViewDialog, not this class; the default color is used
        /// until the theme resource is bound.
        /// </summary>
        private static readonly BindableProperty MoreOptionToolbarLayoutBackgroundColorProperty =
          BindableProperty.Create(nameof(MoreOptionToolbarLayoutBackgroundColor), typeof(Color), typeof(StampViewDialog), Color.FromArgb("#F7F2FB"));

        #endregion

        #region Constructor
        public MoreOptionToolbarLayout() {

          // Theme resources are initialized before the background is read so the themed color can
          // apply.
          ApplyDynamicStyles();
          // Assigned once; a later theme change updates the property but not this background.
          Background = MoreOptionToolbarLayoutBackgroundColor;
          Stroke = Brush.Transparent;
          StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4d };

          // Add shadow for elevation effect
          Shadow = new Shadow
            {
              Brush = Colors.Black,
              Offset = new Point(2, 2), // Horizontal, vertical offset
              Radius = 12,               // Blur radius
              Opacity = 0.3f             // Shadow visibility
            };
          // Add spacing inside the card
            Padding = new Thickness(0, 8, 0, 8);
        }
        #endregion

        #region Internal dynamic properties
        internal Color MoreOptionToolbarLayoutBackgroundColor
        {
            get => (Color)GetValue(MoreOptionToolbarLayoutBackgroundColorProperty);
            set => SetValue(MoreOptionToolbarLayoutBackgroundColorProperty, value);
        }
        #endregion

        #region Private methods
        private void ApplyDynamicStyles()
        {
            ThemeElement.InitializeThemeResources(this, "SfPdfViewerTheme");
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Called when the control theme changed.
        /// </summary>
        /// <param name="oldTheme">The previous theme key (e.g., "Light", "Dark").</param>
        /// <param name="newTheme">The new theme key.</param>
        public void OnControlThemeChanged(string oldTheme, string newTheme)
        {
            // Binds the background color property to the current theme's resource.
            this.SetDynamicResource(MoreOptionToolbarLayoutBackgroundColorProperty, "SfPdfViewerMoreOptionToolbarLayoutBackgroundColor");
        }

        /// <summary>
        /// Called when the common theme changed.
        /// </summary>
        /// <param name="oldTheme">The previous theme key (e.g., "Light", "Dark").</param>
        /// <param name="newTheme">The new theme key.</param>
        public void OnCommonThemeChanged(string oldTheme, string newTheme)
        {
        }
        #endregion
    }
}
