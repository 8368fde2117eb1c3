/*
 * Builds the mobile match-case bar: a horizontal, 56-unit-high row that holds a checkbox and then
 * a localized label. The checkbox is two-way bound to `IsMatchCase` on the viewer's
 * `SearchToolbarViewMobile`, which the constructor sets as the `BindingContext`. Each color comes
 * from a bindable property whose default is used until `OnControlThemeChanged` maps it to a theme
 * resource key. Whenever the label is resized, the left margin of the viewer's
 * `MatchCaseToolbarLayoutMobile` is moved by the new combined width of the row.
 */
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Themes;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a custom toolbar view for displaying match case tools.
    /// </summary>
    internal class MatchCaseToolbar : StackLayout, IThemeElement
    {
        #region Static property
        /// <summary>
        /// The default color here is the value a getter returns until `OnControlThemeChanged` ties
        /// the property to its `SfPdfViewer...` resource key.
        /// </summary>
        private static readonly BindableProperty MatchcaseLabelTextColorProperty =
            BindableProperty.Create(nameof(MatchcaseLabelTextColor), typeof(Color), typeof(StampListView), Color.FromArgb("#49454F"));

        private static readonly BindableProperty MatchcaseToolbarBackgroundColorProperty =
            BindableProperty.Create(nameof(MatchcaseToolbarBackgroundColor), typeof(Color), typeof(StampListView), Color.FromArgb("#EEE8F4"));

        private static readonly BindableProperty MatchcaseLabelCheckBoxNormalColorProperty =
            BindableProperty.Create(nameof(MatchcaseLabelCheckBoxNormalColor), typeof(Color), typeof(StampListView), Color.FromArgb("#302D38"));

        private static readonly BindableProperty MatchcaseLabelCheckboxIsCheckedColorProperty =
            BindableProperty.Create(nameof(MatchcaseLabelCheckboxIsCheckedColor), typeof(Color), typeof(StampListView), Color.FromArgb("#302D38"));
        #endregion

        #region Private Fields
        /// <summary>
        /// If no localized string is found, the English text "Match Case" is used instead.
        /// </summary>
        string matchcaseText = SfPdfViewerResources.GetLocalizedString("MatchCase") ?? "Match Case";
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MatchCaseToolbar"/> class.
        /// </summary>
        /// <param name="pdfviewer">SfPdfViewer instance.</param>
        public MatchCaseToolbar(SfPdfViewer pdfviewer)
        {
            // This runs before the color getters below are read. `TextColor` and `Background` copy
            // those values once, at construction, and are not bound to them.
            ApplyDynamicStyles();

            // The checkbox binding below resolves against this context. It must therefore be a
            // `SearchToolbar`, which is the source type the typed binding is built for.
            BindingContext = pdfviewer.SearchToolbarViewMobile;

            SfCheckBox matchCaseCheckBox = new SfCheckBox()
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 8, 4, 8),
                AutomationId = "SearchToolbarMatchCase"
            };

            SemanticProperties.SetDescription(matchCaseCheckBox, "SearchToolbarMatchCase");
            // The getter and setter lambdas make the binding two-way. Ticking the box writes
            // `IsMatchCase` on the search toolbar, and changes made there update the box.
            matchCaseCheckBox.SetBinding(SfCheckBox.IsCheckedProperty, Core.Internals.BindingHelper.CreateBinding<SearchToolbar, bool>(nameof(SearchToolbar.IsMatchCase),
                viewModel => viewModel.IsMatchCase,
                (viewModel, value) => viewModel.IsMatchCase = value));

            Label matchCaseLabel = new Label()
            {
                Text = matchcaseText,
                FontAutoScalingEnabled = false,
                HeightRequest = 25,
                FontSize = 16,
                FontFamily = "MauiMaterialAssets",
                Margin = new Thickness(0, 16, 16, 15),
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                MaximumWidthRequest = 312,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = MatchcaseLabelTextColor
            };

            // The viewer's match-case layout is shifted left by the full width of label and
            // checkbox with their margins. Only the change since the last applied shift is
            // added, so repeated size changes do not accumulate.
            double appliedWidth = 0;
            // For example, a label 100 wide with margins 0 and 16, plus a checkbox 40 wide with
            // margins 8 and 4, gives 168. The first event subtracts 168 from the left margin. If
            // the label later grows to 120, the total becomes 188 and only 20 more is subtracted.
            matchCaseLabel.SizeChanged += (sender, e) =>
            {
                double labelWidth = matchCaseLabel.Width + matchCaseLabel.Margin.Left + matchCaseLabel.Margin.Right +
                                   matchCaseCheckBox.Width + matchCaseCheckBox.Margin.Left + matchCaseCheckBox.Margin.Right;

                // When the layout is null, no shift is applied and `appliedWidth` keeps its old
                // value. The next event then applies the whole difference that has built up.
                if (pdfviewer.MatchCaseToolbarLayoutMobile != null)
                {
                    var margin = pdfviewer.MatchCaseToolbarLayoutMobile.Margin;
                    pdfviewer.MatchCaseToolbarLayoutMobile.Margin = new Thickness(
                        margin.Left - (labelWidth - appliedWidth),
                        margin.Top,
                        margin.Right,
                        margin.Bottom
                    );
                    appliedWidth = labelWidth;
                }
            };

            // This fixed height, and the background set next, use the values read at construction.
            HeightRequest = 56;
            Background = MatchcaseToolbarBackgroundColor;
            Orientation = StackOrientation.Horizontal;
            // The checkbox is added first, so it sits before the label in the horizontal row.
            Children.Add(matchCaseCheckBox);
            Children.Add(matchCaseLabel);
        }

        #region Internal dynamic properties
        internal Color MatchcaseLabelTextColor
        {
            get => (Color)GetValue(MatchcaseLabelTextColorProperty);
            set => SetValue(MatchcaseLabelTextColorProperty, value);
        }

        internal Color MatchcaseToolbarBackgroundColor
        {
            get => (Color)GetValue(MatchcaseToolbarBackgroundColorProperty);
            set => SetValue(MatchcaseToolbarBackgroundColorProperty, value);
        }

        internal Color MatchcaseLabelCheckBoxNormalColor
        {
            get => (Color)GetValue(MatchcaseLabelCheckBoxNormalColorProperty);
            set => SetValue(MatchcaseLabelCheckBoxNormalColorProperty, value);
        }

        internal Color MatchcaseLabelCheckboxIsCheckedColor
        {
            get => (Color)GetValue(MatchcaseLabelCheckboxIsCheckedColorProperty);
            set => SetValue(MatchcaseLabelCheckboxIsCheckedColorProperty, value);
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
            // Each property now follows its resource key, so a theme that defines these keys
            // overrides the defaults declared at the top of the class.
            this.SetDynamicResource(MatchcaseLabelTextColorProperty, "SfPdfViewerMatchcaseLabelTextColor");
            this.SetDynamicResource(MatchcaseToolbarBackgroundColorProperty, "SfPdfViewerMatchcaseToolbarBackgroundColor");
            this.SetDynamicResource(MatchcaseLabelCheckBoxNormalColorProperty, "SfPdfViewerMatchcaseLabelCheckBoxNormalColor");
            this.SetDynamicResource(MatchcaseLabelCheckboxIsCheckedColorProperty, "SfPdfViewerMatchcaseLabelCheckboxIsCheckedColor");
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

        #region Private methods
        private void ApplyDynamicStyles()
        {
            // This registers the toolbar with the "SfPdfViewerTheme" theme.
            ThemeElement.InitializeThemeResources(this, "SfPdfViewerTheme");
        }
        #endregion
    }
}
