using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Syncfusion.Maui.Core;
using System.Collections.Generic;
using Syncfusion.Maui.Graphics.Internals;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core.Internals;
using Size = Microsoft.Maui.Graphics.Size;
using Rect = Microsoft.Maui.Graphics.Rect;
using Syncfusion.Maui.Graphics;

namespace Syncfusion.Maui.Toolbar
{
    /// <summary>
    /// Represents the default toolbar item view in a SfToolbar.
    /// </summary>
    internal class DefaultToolbarItemView : SfView, IKeyboardListener
    {
        #region  Fields

        /// <summary>
        /// The toolbar item.
        /// </summary>
        private readonly SfToolbarItem toolbarItem;

        /// <summary>
        /// The icon.
        /// </summary>
        private readonly FontImageSource? icon;

        /// <summary>
        /// The toolbar.
        /// </summary>
        private IToolbar? toolbar;

        /// <summary>
        /// Defines whether the mouse is over.
        /// </summary>
        private bool isMouseOver;

        /// <summary>
        /// The Effects view.
        /// </summary>
        internal SfEffectsView? EffectsView;

        /// <summary>
        /// The image font.
        /// </summary>
        private Label? imageFont;

        /// <summary>
        /// Defines whether the toolbar item is selected or not.
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// Defines whether the toolbar item is hovered or not.
        /// </summary>
        private bool isHovered;
        #endregion

        #region  Constructor                   
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultToolbarItemView"/> class.
        /// </summary>
        /// <param name="item">The ToolbarItem.</param>
        internal DefaultToolbarItemView(SfToolbarItem item, IToolbar toolbar)
        {
            this.toolbar = toolbar;
            toolbarItem = item;
            this.icon = item.Icon;
            DrawingOrder = DrawingOrder.AboveContent;
            isSelected = false;
            IsHovered = false;
            this.IsEnabled = item.IsEnabled;
            // The item is centred across the toolbar's flow: vertically in a horizontal toolbar
            // and horizontally in a vertical one.
            if (this.toolbar.Orientation == ToolbarOrientation.Horizontal)
                this.VerticalOptions = LayoutOptions.Center;
            else
                this.HorizontalOptions = LayoutOptions.Center;
            // The icon label is added before the effects view, so it comes first in Children.
            this.InitializeIconView();
            this.InitializeEffectsView();
        }
        #endregion    

        #region Properties

        /// <summary>
        /// Gets or sets the value to this view is first responder or not
        /// </summary>
        bool IKeyboardListener.CanBecomeFirstResponder { get => true; }

        /// <summary>
        /// Gets or sets a value indicating whether this item is selected.
        /// </summary>
        internal bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                // Setting the same value returns early, so no redraw is requested.
                if (isSelected == value)
                {
                    return;
                }

                this.isSelected = value;
                this.InvalidateDrawable();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item is hovered.
        /// </summary>
        internal bool IsHovered
        {
            get
            {
                return isHovered;
            }

            set
            {
                if (isHovered == value)
                {
                    return;
                }

                isHovered = value;
                this.InvalidateDrawable();
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Handles key down event
        /// </summary>
        /// <param name="e">The key event args</param>
        void IKeyboardListener.OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == KeyboardKey.Enter)
            {
                this.OnEnterKeyClicked();
            }
        }

        /// <summary>
        /// Handles key up event
        /// </summary>
        /// <param name="args">The key event args</param>
        void IKeyboardListener.OnKeyUp(KeyEventArgs args)
        {
        }

        /// <summary>
        /// This will clear the selection.
        /// </summary>
        internal void ClearSelection()
        {
            this.RemoveEffects();
            // The field is set directly, skipping the IsHovered setter's redraw; the single
            // InvalidateDrawable at the end covers both changes.
            this.isHovered = false;
            this.IsSelected = false;
            this.InvalidateDrawable();
        }

        /// <summary>
        /// This will update the text and icon position.
        /// </summary>
        internal void UpdateTextAndIconPosition()
        {
            // Text beside the icon (Right, Left or Auto) swaps sides with the flow direction, so
            // it is measured and drawn again; text at the top or bottom keeps its layout.
            if (toolbarItem.TextPosition != ToolbarItemTextPosition.Right && toolbarItem.TextPosition != ToolbarItemTextPosition.Auto && toolbarItem.TextPosition != ToolbarItemTextPosition.Left)
                return;
            this.InvalidateMeasure();
            this.InvalidateDrawable();
        }

        /// <summary>
        /// This will update the selection.
        /// </summary>
        internal void UpdateSelection()
        {
            this.RemoveEffects();
            this.isHovered = false;
            this.IsSelected = true;
            this.InvalidateDrawable();
        }

        /// <summary>
        /// This will clear the hover.
        /// </summary>
        internal void ClearHover()
        {
            this.RemoveEffects();
            this.IsHovered = false;
            this.InvalidateDrawable();
        }

        /// <summary>
        /// This will update the hover.
        /// </summary>
        internal void UpdateHover()
        {
            this.IsHovered = true;
            this.InvalidateDrawable();
        }

        /// <summary>
        /// This will update the mouse hover.
        /// </summary>
        /// <param name="isMouseOver">Defines whether the mouse is over</param>
        internal void UpdateMouseHover(bool isMouseOver)
        {
            this.isMouseOver = isMouseOver;
            this.InvalidateDrawable();
            if (isMouseOver)
            {
                // Pointer hover plays a centred highlight effect as well as the redraw; leaving
                // the item resets that effect.
                this.EffectsView?.ApplyEffects(SfEffects.Highlight, RippleStartPosition.Center);
            }
            else
            {
                this.RemoveEffects();
            }
        }

        /// <summary>
        /// This will provide icon view color.
        /// </summary>
        internal void UpdateIconViewColor()
        {
            if (icon != null && icon is FontImageSource imageSource && this.imageFont != null)
            {
                if (!toolbarItem.IsEnabled)
                {
                    imageFont.TextColor = toolbarItem.DisabledTextColor;
                }
                else if (imageSource.Color == null || (imageSource.Color != null && imageSource.Color.Equals(null)))
                {
                    // Hover is checked before selection, so a hovered selected item takes the
                    // hover icon color.
                    if (IsHovered)
                    {
                        imageFont.TextColor = toolbarItem.ItemHoverIconColor == null ? imageSource.Color : toolbarItem.ItemHoverIconColor;
                    }
                    else if (IsSelected)
                    {
                        imageFont.TextColor = toolbarItem.ItemSelectionIconColor == null ? imageSource.Color : toolbarItem.ItemSelectionIconColor;
                    }
                    else
                    {
                        imageFont.TextColor = toolbarItem.IconColor == null ? imageSource.Color : toolbarItem.IconColor;
                    }
                }
                else
                {
                    imageFont.TextColor = imageSource.Color;
                }
            }
        }

        /// <summary>
        /// Disposing the resources used in ItemView
        /// </summary>
        internal void Dispose()
        {
            // Children.Contains guards against a second Dispose or a view that was already
            // removed.
            if (EffectsView != null && this.Children.Contains(EffectsView))
            {
                this.Remove(EffectsView);
                if (EffectsView.Handler != null && EffectsView.Handler.PlatformView != null)
                    (EffectsView.Handler).DisconnectHandler();
                // The handler is detached so the effects view no longer holds a reference back to
                // this item view.
                EffectsView.AnimationCompleted -= this.EffectsView_AnimationCompleted;
                this.EffectsView = null;
            }

            if (imageFont != null && this.Children.Contains(imageFont))
            {
                this.Remove(imageFont);
                if (imageFont.Handler != null && imageFont.Handler.PlatformView != null)
                    (imageFont.Handler).DisconnectHandler();
                imageFont = null;
            }
            if (toolbar != null)
            {
                toolbar = null;
            }
        }

        /// <summary>
        /// Called while measuring content
        /// </summary>
        /// <param name="widthConstraint">Provides width constraint</param>
        /// <param name="heightConstraint">Provides height constraint</param>
        /// <returns>The measured size</returns>
        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            // The size always comes from the item's Size, whatever the constraints; the icon label
            // is measured as an IconSize square.
            var width = toolbarItem.Size.Width;
            var height = toolbarItem.Size.Height;
            foreach (var child in Children)
            {
                if (child is Label)
                {
                    child.Measure(toolbarItem.IconSize, toolbarItem.IconSize);
                }
                else
                    child.Measure(width, height);
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Called while arranging content 
        /// </summary>
        /// <param name="bounds">The Rect bounds</param>
        /// <returns>The arranged size</returns>
        protected override Size ArrangeContent(Rect bounds)
        {
            foreach (var child in Children)
            {
                if (child is Label)
                {
                    // Only the icon label is placed by text position; the effects view fills the
                    // whole bounds.
                    ArrangeContentItems(bounds, child);
                }
                else
                    child.Arrange(bounds);
            }

            return bounds.Size;
        }

        /// <summary>
        /// Called when on draw.
        /// </summary>
        /// <param name="canvas">Provides canvas to this control.</param>
        /// <param name="dirtyRect">Provides rect to this control.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            // Highlights are drawn first so the text is painted over them.
            this.UpdateEffects(canvas, dirtyRect, toolbarItem);
            this.DrawTextWithIcon(canvas, dirtyRect);
        }

        /// <summary>
        /// Provide semantics for accessibility
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">Height</param>
        /// <returns>Returns list of semantics nodes</returns>
        protected override List<SemanticsNode> GetSemanticsNodesCore(double width, double height)
        {
            var node = new SemanticsNode()
            {
                Id = 0,
                Bounds = new Rect(0, 0, width, height),
                IsTouchEnabled = true,
            };
            if (toolbarItem.IsEnabled)
            {
                node.OnClick = this.OnSemanticsNodeClick;
            }
            // When Text is null or empty, the item's Name is used as the spoken text.
            string toolbarText = string.IsNullOrEmpty(toolbarItem.Text) ? toolbarItem.Name : toolbarItem.Text;

            if (!toolbarItem.IsEnabled)
            {
                // A disabled item reads only "Disabled", and it gets no click handler.
                node.Text = "Disabled";
            }
            else
            {
                node.Text = toolbarText;
            }

            return new List<SemanticsNode> { node };
        }

        /// <summary>
        /// This will arrange content items.
        /// </summary>
        /// <param name="bounds">The Rect bounds</param>
        /// <param name="child">The child</param>
        private void ArrangeContentItems(Rect bounds, IView child)
        {
            if (!string.IsNullOrEmpty(toolbarItem.Text))
            {
                Size textSize = ToolbarViewHelper.GetTextSize(toolbarItem.Text, toolbarItem.TextStyle);

                if (ToolbarViewHelper.IsTextPositionTopOrBottom(toolbarItem))
                {
                    // Example, text at top or bottom: Size.Height 60, IconSize 24 and text height
                    // 16 leave 20 spare, so the icon and text block is offset by 10. Negative
                    // spare space is treated as zero.
                    double extraHeight = (toolbarItem.Size.Height - (toolbarItem.IconSize + textSize.Height)) > 0
                        ? (toolbarItem.Size.Height - (toolbarItem.IconSize + textSize.Height)) : 0;
                    double yFactor = (extraHeight > 0 ? extraHeight / 2 : 0);
                    double height = (child.DesiredSize.Height < toolbarItem.Size.Height ? child.DesiredSize.Height : (toolbarItem.Size.Height));
                    // With the text at the bottom, the icon sits at the top offset; otherwise the
                    // icon is pushed to the bottom by the same offset.
                    double y = toolbarItem.TextPosition == ToolbarItemTextPosition.Bottom
                                        ? yFactor : (bounds.Height - (height + yFactor));
                    child.Arrange(new Rect(0, y, bounds.Width, height));
                }
                else
                {
                    bool isRTL = toolbar?.IsRTL ?? false;
                    // The 8-unit gap between icon and text must match the spacing in
                    // DrawTextWithIcon, or the icon and text overlap.
                    double spacing = 8;
                    double extraWidth = (toolbarItem.Size.Width - (toolbarItem.IconSize + spacing + textSize.Width)) > 0
                                        ? (toolbarItem.Size.Width - (toolbarItem.IconSize + spacing + textSize.Width)) : 0;
                    double xFactor = extraWidth > 0 ? extraWidth / 2 : 0;

                    double width = child.DesiredSize.Width < toolbarItem.Size.Width ? child.DesiredSize.Width : toolbarItem.Size.Width;
                    double x;
                    // In right-to-left layout, "Right" text puts the icon on the right edge side
                    // instead of the left.
                    if (isRTL)
                    {
                        x = toolbarItem.TextPosition == ToolbarItemTextPosition.Right
                                        ? bounds.Width - (width + (xFactor)) : xFactor;
                    }
                    else
                    {
                        x = toolbarItem.TextPosition == ToolbarItemTextPosition.Right
                                        ? xFactor : bounds.Width - (width + (xFactor));
                    }
                    child.Arrange(new Rect(x, 0, width, bounds.Height));
                }
            }
            else
            {
                // With no text, the icon fills the whole item and is centred by its layout
                // options.
                child.Arrange(new Rect(0, 0, bounds.Width, bounds.Height));
            }
        }

        /// <summary>
        /// This will initialize the icon view.
        /// </summary>
        private void InitializeIconView()
        {
            if (icon == null)
            {
                return;
            }

            if (icon != null && icon is FontImageSource imageSource)
            {
                imageFont = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };

                // The glyph label is kept out of the accessibility tree; the semantics node
                // supplies the item's text instead.
                AutomationProperties.SetIsInAccessibleTree(imageFont, false);
                imageFont.FontSize = toolbarItem.IconSize;
                imageFont.FontFamily = imageSource.FontFamily;
                imageFont.FontAutoScalingEnabled = imageSource.FontAutoScalingEnabled;
                imageFont.Text = imageSource.Glyph;
                if (!toolbarItem.IsEnabled)
                {
                    imageFont.TextColor = toolbarItem.DisabledTextColor;
                }
                else if (imageSource.Color == null || (imageSource.Color != null && imageSource.Color.Equals(null)))
                {
                    imageFont.TextColor = toolbarItem.IconColor == null ? imageSource.Color : toolbarItem.IconColor;
                }
                else
                {
                    imageFont.TextColor = imageSource.Color;
                }

                this.Add(imageFont);
            }
        }

        /// <summary>
        /// This will initialize the effects view.
        /// </summary>
        private void InitializeEffectsView()
        {
            this.EffectsView = new SfEffectsView();
            EffectsView.ShouldIgnoreTouches = true;
            this.EffectsView.ClipToBounds = true;
            this.EffectsView.AnimationCompleted += this.EffectsView_AnimationCompleted;
            this.Children.Add(EffectsView);
        }

        /// <summary>
        /// This will trigger when the animation completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args.</param>
        private void EffectsView_AnimationCompleted(object? sender, EventArgs e)
        {
            // The ripple or highlight is reset when its animation finishes; a redraw is needed
            // only if a selection or hover fill is still due.
            this.EffectsView?.Reset();
            if (IsSelected || IsHovered)
            {
                this.InvalidateDrawable();
            }
        }

        /// <summary>
        /// This will draw the text with an icon.
        /// </summary>
        /// <param name="canvas">The canvas</param>
        /// <param name="dirtyRect">The rect</param>
        private void DrawTextWithIcon(ICanvas canvas, RectF dirtyRect)
        {
            // An item without text draws no label; its icon is a child label and is not drawn
            // here.
            if (string.IsNullOrEmpty(toolbarItem.Text))
            {
                return;
            }

            canvas.SaveState();

            canvas.Antialias = true;

            Rect drawableTextBounds;
            Size textSize = ToolbarViewHelper.GetTextSize(toolbarItem.Text, toolbarItem.TextStyle);
            if (icon != null && imageFont != null)
            {
                if (ToolbarViewHelper.IsTextPositionTopOrBottom(toolbarItem))
                {
                    double extraHeight = (toolbarItem.Size.Height - (toolbarItem.IconSize + textSize.Height)) > 0
                        ? (toolbarItem.Size.Height - (toolbarItem.IconSize + textSize.Height)) : 0;
                    float yFactor = (float)(extraHeight > 0 ? extraHeight / 2 : 0);
                    double currentHeight = imageFont.DesiredSize.Width < toolbarItem.Size.Width ? imageFont.DesiredSize.Width : toolbarItem.Size.Width;
                    // This takes the icon's desired width as its height, which holds for a square
                    // glyph. Spare height is subtracted so the text is not centred across the
                    // icon's space.
                    float height = dirtyRect.Height - (float)currentHeight - (float)extraHeight;
                    float y = toolbarItem.TextPosition == ToolbarItemTextPosition.Bottom ? (float)imageFont.DesiredSize.Height + yFactor : 0 + yFactor;
                    drawableTextBounds = new RectF(0, y, dirtyRect.Width, height);
                }
                else
                {
                    bool isRTL = toolbar?.IsRTL ?? false;
                    double spacing = 8;
                    double extraWidth = (toolbarItem.Size.Width - (toolbarItem.IconSize + spacing + textSize.Width)) > 0
                                        ? (toolbarItem.Size.Width - (toolbarItem.IconSize + spacing + textSize.Width)) : 0;
                    float xFactor = extraWidth > 0 ? (float)extraWidth / 2 : 0;
                    double currentWidth = imageFont.DesiredSize.Width < toolbarItem.Size.Width ? imageFont.DesiredSize.Width : toolbarItem.Size.Width;
                    // Example: width 100, icon 24 and spare width 20 give 56 units for the text
                    // before trimming.
                    float width = dirtyRect.Width - (float)currentWidth - (float)extraWidth;
                    float x;
                    if (isRTL)
                    {
                        x = toolbarItem.TextPosition == ToolbarItemTextPosition.Right ? (0 + xFactor) : ((float)imageFont.DesiredSize.Width + xFactor);
                    }
                    else
                    {
                        x = toolbarItem.TextPosition == ToolbarItemTextPosition.Right ? (float)imageFont.DesiredSize.Width + xFactor : 0 + xFactor;
                    }

                    drawableTextBounds = new RectF(x, 0, width, dirtyRect.Height);
                }
            }
            else
            {
                drawableTextBounds = new RectF(0, 0, dirtyRect.Width, dirtyRect.Height);
            }

            string text = toolbarItem.Text;
            // The text is trimmed to fit the width left beside or below the icon.
            string trimmedText = ToolbarViewHelper.TrimText(text, drawableTextBounds.Width, toolbarItem.TextStyle);
            ToolbarTextStyle toolbarTextStyle = this.UpdateTextColor(toolbarItem.TextStyle);
            ToolbarViewHelper.DrawText(canvas, trimmedText, toolbarTextStyle, drawableTextBounds, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            canvas.RestoreState();
        }

        /// <summary>
        /// Draws the selection and hover effects of the toolbar item.
        /// </summary>
        /// <param name="canvas">The canvas.</param>
        /// <param name="dirtyRect">The drawing rect.</param>
        /// <param name="toolbarItem">The toolbar item.</param>
        private void UpdateEffects(ICanvas canvas, RectF dirtyRect, SfToolbarItem toolbarItem)
        {
            // A disabled view draws no selection or hover fill.
            if (!this.IsEnabled)
            {
                return;
            }

            if (IsSelected)
            {
                ToolbarViewHelper.DrawSelection(canvas, dirtyRect, toolbarItem);
            }

            // Selection takes precedence, so hover is never drawn over a selected item.
            if (IsHovered && !IsSelected)
            {
                ToolbarViewHelper.DrawHover(canvas, dirtyRect, toolbarItem);
            }
        }

        /// <summary>
        /// This will remove the effects.
        /// </summary>
        private void RemoveEffects()
        {
            if (this.EffectsView == null)
            {
                return;
            }

            EffectsView.Reset();
        }

        /// <summary>
        /// Trigger when semantics node clicked.
        /// </summary>
        /// <param name="node">The semantics node.</param>
        private void OnSemanticsNodeClick(SemanticsNode node)
        {
            this.OnEnterKeyClicked();
        }

        /// <summary>
        /// Invoke tapped event
        /// </summary>
        private void OnEnterKeyClicked()
        {
            if (toolbarItem != null && toolbar != null)
            {
                SfToolbarItem previousSelectedItem = toolbar.GetPreviousSelectedItem();
                toolbar.InvokeTappedEvent(toolbarItem, previousSelectedItem);
                ToolbarHelper.UpdateItemSelection(toolbarItem, previousSelectedItem, toolbar);
                toolbar.UpdatePreviousSelectedItem(toolbarItem);
                if (toolbarItem.OverlayToolbar != null)
                {
                    toolbarItem.OverlayToolbar.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Update toolbar item text color when they are disabled
        /// </summary>
        /// <returns>ToolbarTextStyle object</returns>
        private ToolbarTextStyle UpdateTextColor(ToolbarTextStyle oldToolbarTextStyle)
        {
            if (toolbarItem.IsEnabled)
            {
                return oldToolbarTextStyle;
            }

            // The copy keeps the item's own TextStyle unchanged while the disabled color is
            // applied for this draw only.
            ToolbarTextStyle toolbarTextStyle = new ToolbarTextStyle
            {
                TextColor = toolbarItem.DisabledTextColor,
                FontFamily = oldToolbarTextStyle.FontFamily,
                FontSize = oldToolbarTextStyle.FontSize,
                FontAutoScalingEnabled = oldToolbarTextStyle.FontAutoScalingEnabled,
                FontAttributes = oldToolbarTextStyle.FontAttributes
            };

            return toolbarTextStyle;
        }

        #endregion
    }
}
