using Microsoft.Maui.Controls.Shapes;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Congifg = Syncfusion.Maui.PdfViewer.SfPdfViewerResources;
using Microsoft.Maui.Controls.PlatformConfiguration;
#if IOS || MACCATALYST
using UIKit;
#endif
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using Syncfusion.Maui.Themes;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a custom control that can be added to or removed from PdfViewer.
    /// </summary>
    internal class CustomStampListView : Border, IThemeElement
    {
        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty CustomStampListViewBackgroundColorProperty =
            BindableProperty.Create(nameof(CustomStampListViewBackgroundColor),
                typeof(Color),
                typeof(CustomStampListView),
                Color.FromArgb("#EEE8F4"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty CustomStampListViewTextColorProperty =
            BindableProperty.Create(nameof(CustomStampListViewTextColor),
                typeof(Color),
                typeof(CustomStampListView),
                Color.FromArgb("#49454F"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Gets or sets the custom stamp list view's stamp type.
        /// </summary>
        internal StampType StampType {get;set;}

        /// <summary>
        /// Gets or sets the custom stamp list view's custom stamp items.
        /// </summary>
        internal StampsData StampsData { get; set; }

        /// <summary>
        /// Gets or sets whether the stamp is added in view.
        /// </summary>
        internal bool IsAddedInView { get; set; } = false;

        /// <summary>
        /// Gets the custom stamp list view background color.
        /// </summary>
        internal Color CustomStampListViewBackgroundColor
        {
            get { return (Color)GetValue(CustomStampListViewBackgroundColorProperty); }
            set { SetValue(CustomStampListViewBackgroundColorProperty, value); }
        }

        /// <summary>
        /// Gets the custom stamp list view text color. 
        /// </summary>
        internal Color CustomStampListViewTextColor
        {
            get { return (Color)GetValue(CustomStampListViewTextColorProperty); }
            set { SetValue(CustomStampListViewTextColorProperty, value); }
        }

        /// <summary>
        /// Getting the pdf viewer.
        /// </summary>
        private SfPdfViewer pdfViewer { get; set; }

        /// <summary>
        /// Gets or sets the custom stamp data.
        /// </summary>
        internal StandardStamps CustomStampData { get; set; }

        /// <summary>
        /// Gets or sets whether the stamp is custom stamp.
        /// </summary>
        internal bool CustomStamp { get; set; }

        /// <summary>
        /// It is used to initialize the instance for the <see cref="Syncfusion.Maui.PdfViewer.CustomStampListView"/> class.
        /// </summary>
        /// <param name="pdfViewer">The pdfViewer.</param>
        public CustomStampListView(SfPdfViewer pdfViewer)
        {
            ApplyDynamicStyles();
            this.StampsData = new StampsData();
            if (this.StampsData.CustomStampItems != null)
            {
                this.StampsData.CustomStampItems.CollectionChanged += CustomStampItems_CollectionChanged;
            }
            this.pdfViewer = pdfViewer;
            this.BindingContext = this.StampsData;
            this.IsVisible = false;
            this.StrokeShape = new RoundRectangle()
            {
                CornerRadius = new CornerRadius(4)
            };
            this.BackgroundColor = CustomStampListViewBackgroundColor;
            PropertyChanged += CustomStampMenu_PropertyChanged;
            this.Stroke = Color.FromArgb("#33000000");
            this.Padding = new Thickness(0, 4, 0, 4);
            this.WidthRequest = 290;
            this.Shadow = new Microsoft.Maui.Controls.Shadow { Brush = Colors.Black, Offset = new Point(0, 0), Radius = 4, Opacity = 0.3f };

            customStampListView = new Syncfusion.Maui.ListView.SfListView { ItemSize = 44, BackgroundColor = CustomStampListViewBackgroundColor };
            customStampListView.SetBinding(Syncfusion.Maui.ListView.SfListView.ItemsSourceProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StampsData, ObservableCollection<StandardStamps>>("CustomStampItems", viewModel => viewModel.CustomStampItems));
            customStampListView.ItemTapped += CustomStampListView_ItemTapped;
            customStampListView.ItemLongPress += CustomStampListView_ItemLongPress;
            customStampListView.ItemsLayout = new Syncfusion.Maui.ListView.GridLayout { SpanCount = 1 };
            customStampListView.ItemTemplate = new DataTemplate(() =>
            {
                var selectionBorder = new Border
                {
                    StrokeThickness = 2,
                    HorizontalOptions = LayoutOptions.Start,
                    Padding = new Thickness(10, 0, 10, 0),
                };
                selectionBorder.SetBinding(Border.StrokeProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, Color>("BorderColor", viewModel => viewModel.BorderColor));
                selectionBorder.SetBinding(VisualElement.HeightRequestProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, double?>("BorderHeight", viewModel => viewModel.BorderHeight));
                selectionBorder.SetBinding(VisualElement.BackgroundProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, Color>("BorderBackground", viewModel => viewModel.BorderBackground));
                var label = new Label { CharacterSpacing = 0.1, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center, VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center, FontAutoScalingEnabled = false, FontAttributes = FontAttributes.Bold };
                label.SetBinding(Label.TextProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, string>("LabelText", viewModel => viewModel.LabelText));
                label.SetBinding(Label.TextColorProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, Color>("LabelTextColor", viewModel => viewModel.LabelTextColor));
                selectionBorder.Content = label;
                var selectionBordernew = new Border
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Stroke = Colors.Transparent,
                    StrokeThickness = 0,
                    Padding = new Thickness(10, 4, 10, 4),
                    Content = selectionBorder
                };
                selectionBordernew.SetBinding(Border.StrokeProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, Brush>("SelectionBorderColor", viewModel => viewModel.SelectionBorderColor));
                selectionBordernew.SetBinding(Border.StrokeThicknessProperty, Syncfusion.Maui.Core.Internals.BindingHelper.CreateBinding<StandardStamps, double?>("SelectionStrokeWidth", viewModel => viewModel.SelectionStrokeWidth));
                var viewItem = new StampListItemView(selectionBordernew);
                viewItem.DeleteClicked += Grid_DeleteClicked;
                return new ViewCell { View = viewItem };
            });
            this.Content = customStampListView;
        }

        /// <summary>
        /// Delete the grid view.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void Grid_DeleteClicked(object sender, EventArgs e)
        {
            if (sender is Grid grid && grid.BindingContext is StandardStamps customStamp)
            {
                if (this.pdfViewer?.CreatedCustomStamp == customStamp)
                {
                    this.pdfViewer.CreatedCustomStamp = null;
                }
                this.StampsData?.CustomStampItems?.Remove(customStamp);
            }

            if (this.StampsData?.CustomStampItems != null && this.StampsData?.CustomStampItems?.Count <= 0)
            {
                this.IsVisible = false;
            }
        }

        /// <summary>
        /// Custom stamp items collection changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CustomStampItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.pdfViewer?.StampContextMenu?.CustomStampIcon != null)
            {
                if ((sender as ObservableCollection<StandardStamps>)?.Count > 0)
                {
                    this.pdfViewer.StampContextMenu.CustomStampIcon.IsEnabled = true;
                }
                else
                {
                    this.pdfViewer.StampContextMenu.CustomStampIcon.IsEnabled = false;
                }
            }

            if (e.Action == NotifyCollectionChangedAction.Add && pdfViewer != null)
            {
                if (this.HeightRequest < this.pdfViewer.Bounds.Height / 1.5)
                {
                    if (this.HeightRequest <= 0)
                    {
                        this.HeightRequest = 52;
                    }
                    else
                    {
                        this.HeightRequest += 47;
                    }
                }
                else
                {
                    this.extendedHeight += 47;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                if (extendedHeight != null && extendedHeight > 0)
                {
                    this.extendedHeight -= 47;
                }
                else
                {
                    this.extendedHeight = 0;
                    this.HeightRequest -= 47;
                }
            }
        }
        /// <summary>
        /// Occurs when an item is tapped.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CustomStampListView_ItemTapped(object? sender, Syncfusion.Maui.ListView.ItemTappedEventArgs e)
        {
            if (pdfViewer != null)
                pdfViewer.AnnotationMode = AnnotationMode.Stamp;
            CustomStampData = (StandardStamps)e.DataItem;
            CustomStamp = true;
            this.IsVisible = false;
            pdfViewer?.ShowToast(Congifg.GetLocalizedString("AddStampToastMessage") ?? "Tap to add the Stamp", LayoutOptions.Center);
            if (pdfViewer?.StampMoreOptionLayoutViewDesktop != null && pdfViewer.StampMoreOptionLayoutViewDesktop.IsVisible)
            {
                pdfViewer.StampMoreOptionLayoutViewDesktop.IsVisible = false;
            }
        }

        /// <summary>
        /// Custom stamp list view property changed event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CustomStampMenu_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible" && customStampListView != null)
            {
                customStampListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Occurs when an item is long pressed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CustomStampListView_ItemLongPress(object? sender, Syncfusion.Maui.ListView.ItemLongPressEventArgs e)
        {
        }

        /// <summary>
        /// Applies the dynamic styles for the current SfPdfViewer instance.
        /// </summary>
        private void ApplyDynamicStyles()
        {
            ThemeElement.InitializeThemeResources(this, "SfPdfViewerTheme");
        }

        /// <summary>
        /// Called when the control theme is changed.
        /// </summary>
        /// <param name="oldTheme">The old theme.</param>
        /// <param name="newTheme">The new theme.</param>
        public void OnControlThemeChanged(string oldTheme, string newTheme)
        {
            this.SetDynamicResource(CustomStampListViewBackgroundColorProperty, "SfPdfViewerStampListViewBackgroundColor");
            this.SetDynamicResource(CustomStampListViewTextColorProperty, "SfPdfViewerStampListViewTextColor");
        }

        /// <summary>
        /// Called when the control theme is changed.
        /// </summary>
        /// <param name="oldTheme">The old theme.</param>
        /// <param name="newTheme">The new theme.</param>
        public void OnCommonThemeChanged(string oldTheme, string newTheme)
        {
        }

        /// <summary>
        /// Dispose item.
        /// </summary>
        internal void DisposeItem()
        {
            this.CustomStampData = null;

            if (this.customStampListView != null)
            {
                this.customStampListView.ItemTapped -= this.CustomStampListView_ItemTapped;
                this.customStampListView.ItemLongPress -= this.CustomStampListView_ItemLongPress;
                this.customStampListView.Children.Clear();
                this.customStampListView.ItemsSource = null;
                this.customStampListView = null;
            }

            this.StampsData = null;
            this.pdfViewer = null;
        }

        private Syncfusion.Maui.ListView.SfListView customStampListView;
        private int? extendedHeight = 0;
    }

    /// <summary>
    /// Represents an item of the stamp list that shows a delete button while the pointer is over it.
    /// </summary>
    internal class StampListItemView : Grid, IThemeElement
    {
        #region Private Fields

        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty StampListViewDeleteButtonTextColorProperty =
            BindableProperty.Create(nameof(StampListViewDeleteButtonTextColor),
                typeof(Color),
                typeof(StampListView),
                Color.FromArgb("#49454F"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty StampListViewItemHoverColorProperty =
            BindableProperty.Create(nameof(StampListViewItemHoverColor),
                typeof(Color),
                typeof(StampListView),
                Color.FromArgb("#49454F"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty StampListViewItemPressedColorProperty =
            BindableProperty.Create(nameof(StampListViewItemPressedColor),
                typeof(Color),
                typeof(StampListView),
                Color.FromArgb("#1C1B1E"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Using this method used to bind property.
        /// </summary>
        private static readonly BindableProperty StampListViewBackgroundColorProperty =
            BindableProperty.Create(nameof(StampListViewBackgroundColor),
                typeof(Color),
                typeof(StampListView),
                Color.FromArgb("#EEE8F4"),
                BindingMode.TwoWay,
                null,
                null,
                null,
                null,
                null);

        /// <summary>
        /// Delete the button.
        /// </summary>
        private Button deleteButton;

        #endregion

        #region Events

        /// <summary>
        /// Delete the clicked.
        /// </summary>
        internal event EventHandler DeleteClicked;

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes the constructor.
        /// </summary>
        internal StampListItemView(View selectionBorder)
        {
            ApplyDynamicStyles();
            this.Children.Add(selectionBorder);
            this.deleteButton = new Button
            {
                BackgroundColor = Colors.Transparent,
                CornerRadius = 0,
                BorderWidth = 0,
                FontFamily = "MauiMaterialAssets",
                FontSize = 16,
                FontAutoScalingEnabled = false,
                TextColor = StampListViewDeleteButtonTextColor,
                Text = "\uE70F",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 10, 0),
                Padding = 0,
                WidthRequest = 20,
                IsVisible = false
            };
            deleteButton.Clicked += this.DeleteButton_Clicked;
            this.Children.Add(deleteButton);
            var hoverGesture = new PointerGestureRecognizer();
            hoverGesture.PointerEntered += (s, e) => this.deleteButton.IsVisible = true;
            hoverGesture.PointerExited += (s, e) => this.deleteButton.IsVisible = false;
            this.GestureRecognizers.Add(hoverGesture);
        }
        #endregion

        #region Implementation of IThemeElement

        /// <summary>
        /// Applies the dynamic styles for the current item.
        /// </summary>
        private void ApplyDynamicStyles()
        {
            ThemeElement.InitializeThemeResources(this, "SfPdfViewerTheme");
        }

        /// <summary>
        /// Called when the control theme is changed.
        /// </summary>
        /// <param name="oldTheme">The old theme.</param>
        /// <param name="newTheme">The new theme.</param>
        public void OnControlThemeChanged(string oldTheme, string newTheme)
        {
            this.SetDynamicResource(StampListViewDeleteButtonTextColorProperty, "SfPdfViewerStampListDeleteButtonColor");
            this.SetDynamicResource(StampListViewItemHoverColorProperty, "SfPdfViewerStampListItemMouseHoverColor");
            this.SetDynamicResource(StampListViewItemPressedColorProperty, "SfPdfViewerStampListItemPressedColor");
            this.SetDynamicResource(StampListViewBackgroundColorProperty, "SfPdfViewerStampListViewBackgroundColor");
        }

        /// <summary>
        /// Called when the control theme is changed.
        /// </summary>
        /// <param name="oldTheme">The old theme.</param>
        /// <param name="newTheme">The new theme.</param>
        public void OnCommonThemeChanged(string oldTheme, string newTheme)
        {
        }

        #endregion

        #region Style properties

        /// <summary>
        /// Gets the colors used for text displayed in the SfListView.
        /// </summary>
        internal Color StampListViewDeleteButtonTextColor
        {
            get { return (Color)GetValue(StampListViewDeleteButtonTextColorProperty); }
            set { SetValue(StampListViewDeleteButtonTextColorProperty, value); }
        }

        /// <summary>
        ///  Gets the colors used for when SfListView hovered.
        /// </summary>
        internal Color StampListViewItemHoverColor
        {
            get { return (Color)GetValue(StampListViewItemHoverColorProperty); }
            set { SetValue(StampListViewItemHoverColorProperty, value); }
        }

        /// <summary>
        /// Gets the colors used for when SfListView press.
        /// </summary>
        internal Color StampListViewItemPressedColor
        {
            get { return (Color)GetValue(StampListViewItemPressedColorProperty); }
            set { SetValue(StampListViewItemPressedColorProperty, value); }
        }

        /// <summary>
        /// Gets the background color of the stamp list.
        /// </summary>
        internal Color StampListViewBackgroundColor
        {
            get { return (Color)GetValue(StampListViewBackgroundColorProperty); }
            set { SetValue(StampListViewBackgroundColorProperty, value); }
        }

        #endregion

        private void DeleteButton_Clicked(object sender, EventArgs e)
        {
            this.DeleteClicked?.Invoke(this, e);
        }
    }
}
