/*
 * Shows a list box field as a ScrollView holding a vertical stack of labels, one per item, with
 * selected items highlighted. The scroll view, labels and event handlers are built on the first
 * size allocation, not in the constructor. Changes to the field's selection arrive through the
 * SelectedItems collection or a SelectedItems property change. Both are dispatched to the UI
 * thread, where SetSelectedItems recolors each label and scrolls the first selected item into
 * view. IsInEditMode is mirrored onto the field.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Syncfusion.Maui.Core.Internals;
using Color = Microsoft.Maui.Graphics.Color;

namespace Syncfusion.Maui.PdfViewer
{
    internal class ListBoxWidgetView : FormWidgetView
    {
        private ScrollView scrollView;
        private VerticalStackLayout stackLayout;
        private bool isInEditMode;
        /// <summary>
        /// Highlight color for selected items when the labels are first built.
        /// </summary>
        private Color selectedItemColor = Color.FromArgb("#7ba5e1");

        internal bool IsInEditMode
        {
            get { return isInEditMode; }
            set
            {
                // Acts only on an actual change, passing the new value to the list box field
                // before SetScrollViewState runs.
                if (isInEditMode != value)
                {
                    isInEditMode = value;

                    if (this.Widget.Field is ListBoxFormField listBoxFormField)
                        listBoxFormField.IsInEditMode = value;

                    SetScrollViewState();
                }
            }
        }

        private void SetScrollViewState()
        {
        }

        private ListBoxFormField? GetListBoxField()
        {
            return this.Widget.Field as ListBoxFormField;
        }
        internal ListBoxWidgetView(Widget widget) : base(widget)
        {
            this.stackLayout = new VerticalStackLayout();
            this.scrollView = new ScrollView();
        }

        /// <summary>
        /// This runs on every size allocation, but the scroll view, labels and handlers are set up
        /// only on the first call.
        /// </summary>
        void Initialize()
        {
            // The presence of the scroll view in Children marks that setup is done. This keeps the
            // widget and selection handlers from being subscribed again on each later size
            // allocation.
            if (this.Children.Contains(scrollView))
                return;
            // The scroll view ignores input, so taps and scrolling reach the widget view rather
            // than the inner ScrollView.
            scrollView.InputTransparent = true;
            float borderWidth = (float)(this.Widget.BorderWidth * AnnotationConstants.PageSizeMultiplier);
            this.Widget.PropertyChanged += Widget_PropertyChanged;
            scrollView.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
            // Padding equal to the scaled border width keeps the item labels inside the border
            // drawn by the base view.
            stackLayout.Padding = borderWidth;
            stackLayout.Spacing = 0;
            var listBoxField = this.GetListBoxField();
            if (listBoxField != null)
            {
                listBoxField.SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;
                for (int i = 0; i < listBoxField.Items.Count; i++)
                {
                    var label = new Label();
                    label.LineBreakMode = LineBreakMode.NoWrap;
                    // Each label's text starts with a space, which gives a small left margin.
                    var text = " " + listBoxField.Items[i];
                    label.Text = text;
                    // Item height is DefaultItemHeight scaled to the page, and the font is 75% of
                    // that, so a 20-unit row uses a 15-unit font.
                    label.HeightRequest = FormConstants.DefaultItemHeight * AnnotationConstants.PageSizeMultiplier;
                    label.VerticalOptions = LayoutOptions.Center;
                    label.VerticalTextAlignment = TextAlignment.Center;
                    label.FontSize = label.HeightRequest * 0.75;

                    if (listBoxField.SelectedItems.Contains(listBoxField.Items[i]))
                    {
                        label.BackgroundColor = selectedItemColor;
                    }
                    // Binding to the widget keeps each label's text color in step with the
                    // widget's ForegroundColor.
                    label.BindingContext = this.Widget;
                    label.SetBinding(Label.TextColorProperty, BindingHelper.CreateBinding<Widget, Color>("ForegroundColor", widget => widget.ForegroundColor));
                    stackLayout.Add(label);
                }
            }
            scrollView.Content = stackLayout;
            this.Children.Add(scrollView);
        }

        private void Widget_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.BackgroundColor = this.Widget.BackgroundColor;
        }

        private void SelectedItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection changes may come from off the UI thread, so label updates are dispatched
            // to it.
            DispatcherUtils.Dispatch(this, () =>
            {
                SetSelectedItems();
            });
        }

        internal override void OnFieldPropertyChanged(string propertyName)
        {
            base.OnFieldPropertyChanged(propertyName);
            if (propertyName == "SelectedItems")
            {
                // A replaced SelectedItems collection gets the change handler attached, so later
                // edits to the new collection are also seen.
                if (this.Widget.Field is ListBoxFormField listBoxField)
                    listBoxField.SelectedItems.CollectionChanged += SelectedItems_CollectionChanged;

                DispatcherUtils.Dispatch(this, () =>
                {
                    SetSelectedItems();
                });
            }
        }

        private void SetSelectedItems()
        {
            var listBoxField = GetListBoxField();
            bool hasScrolled = false;
            // Label index i matches Items[i] because Initialize adds exactly one label per item,
            // in item order.
            for (int i = 0; i < this.stackLayout.Children.Count; i++)
            {
                if (this.stackLayout.Children[i] is Label label && listBoxField != null)
                {
                    string text = listBoxField.Items[i];
                    if (listBoxField.SelectedItems.Contains(text))
                    {
                        label.BackgroundColor = Color.FromArgb("#7ba5e1");
                        // A row's top is its index times the label height. With 20-unit rows, item
                        // 5 sits at y=100. If the view shows ScrollY 0 to 60, the row ends at 120,
                        // which is out of view, so the scroll view jumps to y=100 without
                        // animation.
                        var yPosition = i * label.Height;
                        if ((yPosition < this.scrollView.ScrollY || yPosition + label.Height > this.scrollView.ScrollY + this.Height) && !hasScrolled)
                        {
                            var xPosition = this.scrollView.ScrollX;
                            this.scrollView.ScrollToAsync(xPosition, yPosition, false);
                        }
                        // The flag is set after the first selected item even if no scroll was
                        // needed, so later selected items never move the view.
                        hasScrolled = true;
                    }
                    else
                    {
                        label.BackgroundColor = Colors.Transparent;
                    }
                }
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Called on every allocation; the guard inside Initialize limits the setup to the
            // first call.
            Initialize();
        }
    }
}
