using Syncfusion.Maui.Themes;


namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a dialog view for displaying page count information.
	/// </summary>
	internal class PageCountLabelView : Border, IThemeElement
	{
		Grid? pageDialogGrid;
		Label? pageNumberLabel;
		Label? pageCountLabel;

		private static readonly BindableProperty PageCountLabelBackgroundColorProperty =
				BindableProperty.Create(nameof(PageCountLabelBackgroundColor), typeof(Color), typeof(PageCountLabelView), Color.FromArgb("#393D47"), BindingMode.TwoWay);

		private static readonly BindableProperty PageCountLabelTextColorProperty =
				BindableProperty.Create(nameof(PageCountLabelTextColor), typeof(Color), typeof(PageCountLabelView), Color.FromArgb("#F4EFF4"), BindingMode.TwoWay);

		internal PageCountLabelView()
		{
			// Theme resources are loaded before the child views are built so the colour properties
			// hold themed values when the labels read them.
			ApplyDynamicStyles();
			InitializeComponent();
			// Content must be set after InitializeComponent, since the grid is null until then.
			Content = pageDialogGrid;
			HeightRequest = 64;
			WidthRequest = 70;
			HorizontalOptions = LayoutOptions.Center;
			VerticalOptions = LayoutOptions.Center;
			// The background is copied once here; later colour changes do not reach this border or
			// the labels and divider.
			BackgroundColor = PageCountLabelBackgroundColor;
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle() { CornerRadius = new CornerRadius(4) };
		}

		#region Intialize Components


		/// <summary>
		/// Initializes the controls of the view that display the page number and the page count.
		/// </summary>

		private void InitializeComponent()
		{
			pageDialogGrid = new Grid()
			{ 
					Padding = 3, 
					HeightRequest = 64,
					WidthRequest = 70,
			};

			pageDialogGrid.RowDefinitions.Add(new RowDefinition { Height = 30 });
			pageDialogGrid.RowDefinitions.Add(new RowDefinition { Height = 5 });
			pageDialogGrid.RowDefinitions.Add(new RowDefinition { Height = 20 });

			pageNumberLabel = new Label()
			{
				TextColor = PageCountLabelTextColor,
				FontSize = 20,
				FontAutoScalingEnabled = false,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};

			pageDialogGrid.Add(pageNumberLabel, 0, 0);

			pageDialogGrid.Add(new BoxView { BackgroundColor = PageCountLabelTextColor, HeightRequest = 1, WidthRequest = 38, HorizontalOptions = LayoutOptions.FillAndExpand }, 0, 1);

			pageCountLabel = new Label()
			{
				FontSize = 16,
				FontAutoScalingEnabled = false,
				TextColor = PageCountLabelTextColor,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
			};

			pageDialogGrid.Add(pageCountLabel, 0, 2);
		}

		#endregion

		/// <summary>
		/// Sets the label text for the page number label in the dialog view.
		/// </summary>
		/// <param name="pageNumber">The page number to be displayed in the label.</param>
		public void SetPageNumberLabelText(int pageNumber)
		{
			if (pageNumberLabel != null)
				pageNumberLabel.Text = Convert.ToString(pageNumber);

		}

		/// <summary>
		/// Sets the label text for the page count label in the dialog view.
		/// </summary>
		/// <param name="pageCount">The total page count to be displayed in the label.</param>
		public void SetPageCountLabelText(int pageCount)
		{
			if (pageCountLabel != null)
				pageCountLabel.Text = SfPdfViewerResources.GetLocalizedString("of") + " " + Convert.ToString(pageCount);
		}

		#region Colors and Styles Updation

		/// <summary>
		/// Gets or sets a value that specifies the background color of the page count label.
		/// </summary>
		/// <value>
		/// A <see cref="Color"/> representing the background color of the label.
		/// </value>
		internal Color PageCountLabelBackgroundColor
		{
			get { return (Color)GetValue(PageCountLabelBackgroundColorProperty); }
			set { SetValue(PageCountLabelBackgroundColorProperty, value); }
		}

		/// <summary>
		/// Gets or sets a value that specifies the text color of the page count label.
		/// </summary>
		/// <value>
		/// A <see cref="Color"/> representing the text color of the label.
		/// </value>
		internal Color PageCountLabelTextColor
		{
			get { return (Color)GetValue(PageCountLabelTextColorProperty); }
			set { SetValue(PageCountLabelTextColorProperty, value); }
		}

		void ApplyDynamicStyles()
		{
			this.InitializeThemeResources("SfPdfViewerTheme");
		}

		/// <inheritdoc/>
		public void OnControlThemeChanged(string oldTheme, string newTheme)
		{
			// Both colours become dynamic resources only when the control theme changes, not in
			// the constructor.
			this.SetDynamicResource(PageCountLabelBackgroundColorProperty, "SfPdfViewerPageCountLabelBackgroundColor");
			this.SetDynamicResource(PageCountLabelTextColorProperty, "SfPdfViewerPageCountLabelTextColor");
		}

		/// <inheritdoc/>
		public void OnCommonThemeChanged(string oldTheme, string newTheme)
		{
		}
		#endregion
	}
}
