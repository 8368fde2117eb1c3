using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Core.Primitives;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.Themes;
using System.Collections.Generic;
using Ellipse = Microsoft.Maui.Controls.Shapes.Ellipse;
#if __IOS__||MACCATALYST
using Foundation;
using UIKit;
#elif __ANDROID__
using Android.Content;
using Android.Views;
using AView = Android.Views.View;
#endif

namespace Syncfusion.Maui.PdfViewer
{
    internal class StampListView : Border, IThemeElement
    {
        private SfListView? standardStampListView;

        internal StampType StampType { get; set; }

        #region Binding Properties

        internal StampsData? StampsData { get; set; }

        #endregion

        internal bool IsAddedInView { get; set; } = false;
        private SfPdfViewer? pdfViewer { get; set; }
        
        public StampListView(SfPdfViewer pdfViewer)
        {
            ApplyDynamicStyles();
            this.StampsData = new StampsData();
            this.pdfViewer = pdfViewer;
            this.BindingContext = StampsData;
            this.IsVisible = false;
            this.StrokeShape = new RoundRectangle() { CornerRadius = new CornerRadius(4) };
            this.BackgroundColor = StampListViewBackgroundColor;
            this.PropertyChanged += StandardStampMenu_PropertyChanged;
            this.Stroke = Color.FromArgb("#33000000");
            this.HeightRequest = 400;
            this.WidthRequest = 286;
            this.Shadow = new Shadow { Brush = Colors.Black, Offset = new Point(0, 0), Radius = 4, Opacity = 0.3f };

            standardStampListView = new SfListView()
            {
                ItemSize = 40,
                BackgroundColor = StampListViewBackgroundColor,
            };

            standardStampListView.SetBinding(SfListView.ItemsSourceProperty, BindingHelper.CreateBinding<StampsData, List<StandardStamps>>(nameof(StampsData.StandardStampItems), static (viewModel) =>
            {
                return viewModel.StandardStampItems;
            }));

            standardStampListView.ItemTapped += StandardStampsListView_ItemTapped;
            standardStampListView.ItemsLayout = new GridLayout() { SpanCount = 1 };
            standardStampListView.ItemTemplate = new DataTemplate(() =>
            {
                var border = new Border
                {
                    StrokeThickness = 2,
                    HorizontalOptions = LayoutOptions.Start
                };

                border.SetBinding(Border.StrokeProperty, BindingHelper.CreateBinding<StandardStamps, Color>("BorderColor", static (viewModel) =>
                {
                    return viewModel.BorderColor;
                }));
                border.SetBinding(VisualElement.HeightRequestProperty, BindingHelper.CreateBinding<StandardStamps, double?>("BorderHeight", static (viewModel) =>
                {
                    return viewModel.BorderHeight;
                }));
                border.SetBinding(VisualElement.WidthRequestProperty, BindingHelper.CreateBinding<StandardStamps, double?>("BorderWidth", static (viewModel) =>
                {
                    return viewModel.BorderWidth;
                }));
                border.SetBinding(VisualElement.BackgroundProperty, BindingHelper.CreateBinding<StandardStamps, Color>("BorderBackground", static (viewModel) =>
                {
                    return viewModel.BorderBackground;
                }));
                
                var labelNormal = new Label
                {
                    CharacterSpacing = 0.1,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontAutoScalingEnabled = false,
                    FontAttributes = FontAttributes.Bold
                };

                labelNormal.SetBinding(Label.TextProperty, BindingHelper.CreateBinding<StandardStamps, string>("LabelText", static (viewModel) =>
                {
                    return viewModel.LabelText;
                }));

                labelNormal.SetBinding(Label.TextColorProperty, BindingHelper.CreateBinding<StandardStamps, Color>("LabelTextColor", static (viewModel) =>
                {
                    return viewModel.LabelTextColor;
                }));

                border.Content = labelNormal;
                
                ViewCell rtl = new ViewCell
                {
                    View = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        Padding = new Thickness(10, 4, 10, 0),
                        Spacing = 0,

                        Children =
                        {
                            border
                        }
                    }
                };

                return rtl;
            });
            this.Content = standardStampListView;
        }
        private void StandardStampsListView_ItemTapped(object? sender, Syncfusion.Maui.ListView.ItemTappedEventArgs e)
        {
            if (pdfViewer == null)
                return;
                
            if (e.DataItem is StandardStamps standardStamps && standardStamps.LabelText != null)
            {
                pdfViewer.AnnotationMode = AnnotationMode.Stamp;
                this.StampType = standardStamps.GetStampType(standardStamps.LabelText);
                pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddStampToastMessage") ?? "Tap to add the Stamp", Microsoft.Maui.Controls.LayoutOptions.Center);
            }
            IsVisible = false;
            // To hide properties view when another stamp item is clicked
            if (pdfViewer.StampMoreOptionLayoutViewDesktop != null && pdfViewer.StampMoreOptionLayoutViewDesktop.IsVisible)
            {
                pdfViewer.StampMoreOptionLayoutViewDesktop.IsVisible = false;
            }
        }

        private void StandardStampMenu_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible" && standardStampListView != null)
                standardStampListView.SelectedItem = null;
        }

        internal Color StampListViewBackgroundColor
        {
            get { return (Color)GetValue(StampListViewBackgroundColorProperty); }
            set { SetValue(StampListViewBackgroundColorProperty, value); }
        }
        private static readonly BindableProperty StampListViewBackgroundColorProperty = BindableProperty.Create(nameof(StampListViewBackgroundColor), typeof(Color), typeof(StampListView), Color.FromArgb("#EEE8F4"), BindingMode.OneWay);

        internal Color StampListViewMouseHoverColor
        {
            get { return (Color)GetValue(StampListViewMouseHoverColorProperty); }
            set { SetValue(StampListViewMouseHoverColorProperty, value); }
        }
        private static readonly BindableProperty StampListViewMouseHoverColorProperty = BindableProperty.Create(nameof(StampListViewMouseHoverColor), typeof(Color), typeof(StampListView), Color.FromArgb("#141C1B1F"), BindingMode.OneWay);

        internal Color StampListViewPressedColor
        {
            get { return (Color)GetValue(StampListViewPressedColorProperty); }
            set { SetValue(StampListViewPressedColorProperty, value); }
        }
        private static readonly BindableProperty StampListViewPressedColorProperty = BindableProperty.Create(nameof(StampListViewPressedColor), typeof(Color), typeof(StampListView), Color.FromArgb("#261C1B1E"), BindingMode.OneWay);

        #region Theme

        void ApplyDynamicStyles()
        {
            this.InitializeThemeResources("SfPdfViewerTheme");
        }

        public void OnControlThemeChanged(string oldTheme, string newTheme)
        {
            SetDynamicResource(StampListViewBackgroundColorProperty, "SfPdfViewerStampListViewBackgroundColor");
            SetDynamicResource(StampListViewMouseHoverColorProperty, "SfPdfViewerStampListViewMouseHoverColor");
            SetDynamicResource(StampListViewPressedColorProperty, "SfPdfViewerStampListViewPressedColor");
        }

        public void OnCommonThemeChanged(string oldTheme, string newTheme)
        {

        }

        #endregion

        internal void DisposeItem()
        {
            if (standardStampListView != null)
            {
                standardStampListView.ItemTapped -= StandardStampsListView_ItemTapped;
                standardStampListView.Children.Clear();
                ((IElementHandler)standardStampListView.Handler)?.DisconnectHandler();
                standardStampListView.ItemsSource = null;
                standardStampListView = null;
            }
            StampsData = null;
            pdfViewer = null;
        }
    }
}
