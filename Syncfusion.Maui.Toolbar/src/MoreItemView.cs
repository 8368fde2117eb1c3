using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Syncfusion.Maui.Core;
using System.Collections.Generic;
using Syncfusion.Maui.Graphics.Internals;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core.Internals;
using Size = Microsoft.Maui.Graphics.Size;
using Rect = Microsoft.Maui.Graphics.Rect;

namespace Syncfusion.Maui.Toolbar
{
    /// <summary>
    /// Represents the view for a specific toolbar item.
    /// </summary>
    internal class MoreItemView : SfView, IKeyboardListener
    {
        #region  Fields

        /// <summary>
        /// The toolbar item.
        /// </summary>
        private SfToolbarItem? toolbarItem;

        /// <summary>
        /// The icon.
        /// </summary>
        private FontImageSource? icon;

        /// <summary>
        /// The image font.
        /// </summary>
        private Label? imageFont;

        /// <summary>
        /// The toolbar.
        /// </summary>
        private IToolbar? toolbar;

        #endregion

        #region  Constructor                   
        /// <summary>
        /// Initializes a new instance of the <see cref="MoreItemView"/> class.
        /// </summary>
        /// <param name="toolbarItem">The ToolbarItem.</param>
        internal MoreItemView(SfToolbarItem toolbarItem, IToolbar toolbar)
        {
            this.toolbar = toolbar;
            this.toolbarItem = toolbarItem;
            this.icon = toolbarItem.Icon;
            DrawingOrder = DrawingOrder.AboveContent;
            this.InitializeIconView();
        }
        #endregion    

        #region Properties

        /// <summary>
        /// Gets or sets the value to this view is first responder or not
        /// </summary>
        bool IKeyboardListener.CanBecomeFirstResponder { get => true; }

        #endregion

        #region Methods

        /// <summary>
        /// Handles key down event
        /// </summary>
        /// <param name="args">The key event args</param>
        void IKeyboardListener.OnKeyDown(KeyEventArgs args)
        {
            if (args.Key == KeyboardKey.Enter)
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
                    imageFont.TextColor = toolbarItem.IconColor == null ? imageSource.Color : toolbarItem.IconColor;
                }
                else
                {
                    imageFont.TextColor = imageSource.Color;
                }
            }
        }

        /// <summary>
        /// This will update the icon position.
        /// </summary>
        internal void UpdateIconPosition()
        {
            if (this.imageFont != null)
            {
                // In right-to-left layout the icon moves to the end, mirroring the text offset
                // computed in OnDraw.
                this.imageFont.HorizontalOptions = (toolbar?.IsRTL ?? false) ? LayoutOptions.End : LayoutOptions.Start;
            }
        }

        /// <summary>
        /// Disposing the resources used in ItemView
        /// </summary>
        internal void Dispose()
        {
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
        /// Called when on draw.
        /// </summary>
        /// <param name="canvas">Provides canvas to this control.</param>
        /// <param name="dirtyRect">Provides rect to this control.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            // Text falls back to Name, so the row is left blank only when both are empty.
            if (string.IsNullOrEmpty(toolbarItem.Text) && string.IsNullOrEmpty(toolbarItem.Name))
            {
                return;
            }

            canvas.SaveState();

            canvas.Antialias = true;

            bool isRTL = toolbar?.IsRTL ?? false;

            Rect drawableTextBounds;
            string text = string.IsNullOrEmpty(toolbarItem.Text) ? toolbarItem.Name : toolbarItem.Text;
            Size textSize = ToolbarViewHelper.GetTextSize(text, toolbarItem.TextStyle);
            float padding = 16;
            float iconSize = 18;
            // This 16 and 18 must match the label's 16 left padding and font size of 18 in
            // InitializeIconView. Left to right, text starts at 16*2+18 = 50. Right to left, it
            // starts at the width less 50 less the text width, but not before 0, and ends 50 short of the row end.
            float x = (float)(isRTL ? Math.Max(0, dirtyRect.Width - (padding * 2) - iconSize - textSize.Width) : (padding * 2) + iconSize);
            drawableTextBounds = new RectF(x, 0, isRTL ? dirtyRect.Width - (padding * 2) - iconSize - x : dirtyRect.Width - x, dirtyRect.Height);
            string trimmedText = ToolbarViewHelper.TrimText(text, drawableTextBounds.Width, toolbarItem.TextStyle);

            if (toolbarItem.IsEnabled)
            {
                // The popup row shows selection by reading the state of the item's main toolbar
                // view, not any state of its own.
                if (toolbarItem.DefaultView is DefaultToolbarItemView defaultView && defaultView.IsSelected)
                {
                    canvas.FillColor = toolbarItem.SelectionHighlightColor;
                    canvas.FillRectangle(dirtyRect);
                }
            }

            ToolbarTextStyle toolbarTextStyle = this.UpdateTextColor(toolbarItem.TextStyle);
            ToolbarViewHelper.DrawText(canvas, trimmedText, toolbarTextStyle, drawableTextBounds, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center);
            canvas.RestoreState();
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
            string toolbarText = string.IsNullOrEmpty(toolbarItem.Text) ? toolbarItem.Name : toolbarItem.Text;

            if (!toolbarItem.IsEnabled)
            {
                node.Text = "Disabled";
            }
            else
            {
                node.Text = toolbarText;
            }

            return new List<SemanticsNode> { node };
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
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                };

                AutomationProperties.SetIsInAccessibleTree(imageFont, false);
                // Overflow rows use a fixed 18-unit icon, whatever the item's IconSize.
                imageFont.FontSize = 18;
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

                imageFont.Padding = new Microsoft.Maui.Thickness(16, 0, 10, 0);
                this.Add(imageFont);
            }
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
            }

            // The popup closes even when the toolbar reference is null or the activation did
            // nothing.
            toolbar?.HideMoreItemPopup();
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
