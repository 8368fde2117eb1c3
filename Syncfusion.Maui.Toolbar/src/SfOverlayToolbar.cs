using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Popup;
using ITextElement = Syncfusion.Maui.Graphics.Internals.ITextElement;
using PointerEventArgs = Syncfusion.Maui.Core.Internals.PointerEventArgs;
using SemanticsNode = Syncfusion.Maui.Graphics.Internals.SemanticsNode;

namespace Syncfusion.Maui.Toolbar
{
    /// <summary>
    /// Represents the SfToolbar control, which provides overlay functionality for toggling its visibility.
    /// </summary>
    /// <remarks>
    /// The SfOverlayToolbar class is a specialized version of the SfToolbar that supports overlay behaviors.
    /// It includes support for back icons, positioning options, and custom templates for the back icon.
    /// Use BackIconColor to set the back icon color.
    /// Use BackIconAlignment to set the alignment of the back icon.
    /// Use BackIconTemplate to set the overlay back icon template.
    /// Use BackIconToolTipText to set the tooltip text for the back icon.
    /// </remarks>
    /// <example>
    /// The following code sample illustrates how to use the SfOverlayToolbar:
    /// <code>
    /// <![CDATA[
    /// var toolbar = new SfOverlayToolbar
    /// {
    ///     BackIconAlignment = OverlayToolbarBackIconPosition.Start,
    ///     BackIconColor = Colors.Black,
    /// };
    /// 
    /// Or
    /// <syncfusion:SfOverlayToolbar x:Name="overlayToolbar" BackIconAlignment="Start" BackIconColor="Gray">
    /// ]]>
    /// </code>
    /// </example>
    public class SfOverlayToolbar : SfToolbar, ITouchListener
    {
        #region Bindable properties

        /// <summary>
        /// Identifies the <see cref="BackIconColor"/> bindable property.
        /// </summary>
        public static readonly BindableProperty BackIconColorProperty = BindableProperty.Create(
            nameof(BackIconColor),
            typeof(Color),
            typeof(SfOverlayToolbar),
            null,
            BindingMode.OneWay,
            propertyChanged: OnBackIconColorChanged,
            defaultValueCreator: bindable => Color.FromArgb("#49454F"));

        /// <summary>
        /// Identifies the <see cref="BackIconAlignment"/> bindable property.
        /// </summary>
        public static readonly BindableProperty BackIconAlignmentProperty = BindableProperty.Create(
            nameof(BackIconAlignment),
            typeof(OverlayToolbarBackIconPosition),
            typeof(SfToolbar),
            OverlayToolbarBackIconPosition.Start,
            BindingMode.OneWay,
            propertyChanged: OnOverlayBackButtonPositionChanged);

        /// <summary>
        /// Identifies the <see cref="BackIconTemplate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty BackIconTemplateProperty = BindableProperty.Create(
            nameof(BackIconTemplate),
            typeof(DataTemplate),
            typeof(SfOverlayToolbar),
            null,
            BindingMode.OneWay,
            propertyChanged: OnOverlayBackIconTemplateChanged);

        /// <summary>
        /// Identifies the <see cref="BackIconToolTipText"/> bindable property.
        /// </summary>
        public static readonly BindableProperty BackIconToolTipTextProperty = BindableProperty.Create(
            nameof(BackIconToolTipText),
            typeof(string),
            typeof(SfOverlayToolbar),
            string.Empty,
            BindingMode.Default);

        #endregion

        #region Fields

        /// <summary>
        /// Indicates whether the tooltip is open.
        /// </summary>
        internal bool IsTooltipOpen;

        /// <summary>
        /// The items of the main toolbar.
        /// </summary>
        internal IList<BaseToolbarItem>? MainToolbarItems;

        /// <summary>
        /// The size reserved at the ends of the separator.
        /// </summary>
        private const int SeparatorSize = 28;

        /// <summary>
        /// The area size for the back button.
        /// </summary>
        private const int BackButtonAreaSize = 56;

        /// <summary>
        /// The popup that hosts the tooltip.
        /// </summary>
        private SfPopup? popup;

        /// <summary>
        /// The tooltip of the back icon.
        /// </summary>
        private SfTooltip? tooltip;

        /// <summary>
        /// The label shown in the tooltip.
        /// </summary>
        private Label? tooltipView;

        /// <summary>
        /// Indicates whether the back icon was pressed.
        /// </summary>
        private bool isPressed;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfOverlayToolbar"/> class.
        /// </summary>
        public SfOverlayToolbar()
        {
            this.popup = new SfPopup();
            this.tooltip = new SfTooltip();
            this.tooltipView = ToolbarHelper.InitializeToolTipView(this.tooltipView, this);
            this.tooltip = ToolbarHelper.InitializeTooltip(this.tooltip, this.tooltipView, this);
            this.popup = ToolbarHelper.InitializePopup(this.popup, this.tooltip, this);
            // A template is never set inside the constructor, so this runs for every new instance;
            // a template set later does not change DrawingOrder.
            if (this.BackIconTemplate == null)
            {
                this.DrawingOrder = DrawingOrder.BelowContent;
            }

            this.AddTouchListener(this);
            // A dynamic resource lets a theme key override the default colour given by
            // defaultValueCreator; a value set directly replaces the resource link.
            this.SetDynamicResource(BackIconColorProperty, "SfToolbarBackIconColor");
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the back icon color.
        /// </summary>
        public Color BackIconColor
        {
            get { return (Color)this.GetValue(BackIconColorProperty); }
            set { this.SetValue(BackIconColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets the alignment of the back icon.
        /// </summary>
        public OverlayToolbarBackIconPosition BackIconAlignment
        {
            get { return (OverlayToolbarBackIconPosition)this.GetValue(BackIconAlignmentProperty); }
            set { this.SetValue(BackIconAlignmentProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template of the back icon.
        /// </summary>
        public DataTemplate BackIconTemplate
        {
            get { return (DataTemplate)this.GetValue(BackIconTemplateProperty); }
            set { this.SetValue(BackIconTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tooltip text of the back icon.
        /// </summary>
        public string BackIconToolTipText
        {
            get { return (string)this.GetValue(BackIconToolTipTextProperty); }
            set { this.SetValue(BackIconToolTipTextProperty, value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handles the touch interaction on the toolbar.
        /// </summary>
        /// <param name="e">The pointer event arguments.</param>
        public void OnTouch(PointerEventArgs e)
        {
            if (this.BackIcon == null)
            {
                return;
            }

            var touchPoint = new Point(e.TouchPoint.X, e.TouchPoint.Y);
            bool isInsideBackIcon = this.BackIcon.Bounds.Contains(touchPoint);
            // Only a press that starts inside the back icon arms the tap; a press elsewhere
            // followed by a release over the icon does not hide the toolbar.
            if (e.Action == PointerActions.Pressed && isInsideBackIcon)
            {
                this.isPressed = true;
            }

            if (e.Action == PointerActions.Released)
            {
                // The release position is not tested, so a press on the icon followed by a release
                // anywhere still counts as a tap. The flag is cleared afterwards so one press
                // gives at most one tap.
                if (this.isPressed)
                {
                    this.OnBackIconTapped();
                    this.isPressed = false;
                }

                // Any release closes the tooltip, whether or not it follows a tap on the icon.
                this.UpdatePopup(false);
            }
        }

        /// <summary>
        /// Shows or hides the tooltip of the back icon.
        /// </summary>
        /// <param name="canShowTooltip">Indicates whether the tooltip can be shown.</param>
        internal void UpdatePopup(bool canShowTooltip)
        {
            // A hide request always wins; the tooltip and its popup are closed together so
            // IsTooltipOpen matches what is on screen.
            if (this.tooltip != null && this.popup != null && !canShowTooltip)
            {
                this.tooltip.Hide(false);
                this.popup.IsOpen = false;
                this.IsTooltipOpen = false;
            }
            else if (this.popup != null && !this.IsTooltipOpen)
            {
                // An empty or null BackIconToolTipText means no tooltip is shown, and
                // IsTooltipOpen stays false.
                if (this.tooltipView != null && this.tooltip != null && this.ToolbarLayout != null && this.BackIcon != null && !string.IsNullOrEmpty(this.BackIconToolTipText))
                {
                    // Position and text style are read from ToolTipSettings each time the tooltip
                    // is shown, so changes to the settings take effect at the next show.
                    this.tooltip.Position = ToolbarHelper.GetTooltipPosition(this);
                    this.tooltip.Background = this.ToolTipSettings.Background;
                    this.tooltipView.TextColor = this.ToolTipSettings.TextStyle.TextColor;
                    this.tooltipView.FontSize = this.ToolTipSettings.TextStyle.FontSize;
                    this.tooltipView.FontFamily = this.ToolTipSettings.TextStyle.FontFamily;
                    this.tooltipView.FontAttributes = this.ToolTipSettings.TextStyle.FontAttributes;
                    this.tooltipView.FontAutoScalingEnabled = this.ToolTipSettings.TextStyle.FontAutoScalingEnabled;
                    string text = this.BackIconToolTipText;
                    this.tooltipView.Text = text;
                    ToolbarHelper.ShowTooltip(text, this.tooltip, this.popup, this.BackIcon, this);
                    this.IsTooltipOpen = true;
                }
            }
        }

        /// <summary>
        /// Draws the separator beside the back icon.
        /// </summary>
        /// <param name="canvas">The canvas.</param>
        /// <param name="dirtyRect">The area to draw.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.SaveState();
            // A templated back icon draws no separator, and with no back icon there is nothing to
            // set it against.
            if (this.BackIcon == null || this.BackIconTemplate != null)
            {
                return;
            }

            bool isHorizontal = this.Orientation == ToolbarOrientation.Horizontal;
            // The separator is centred across the toolbar's thickness with SeparatorSize kept free
            // in total at its two ends; for a horizontal toolbar 56 high this gives (56 - 28) / 2
            // = 14 at top and bottom, so the line is 28 long.
            float padding = ((isHorizontal ? dirtyRect.Height : dirtyRect.Width) - SeparatorSize) / 2f;
            // A toolbar thinner than SeparatorSize would give a negative padding; clamping to zero
            // makes the line span the full thickness instead of overshooting it.
            padding = padding < 0f ? 0f : padding;
            canvas.FillColor = this.DividedLineStroke;
            float thickness = (float)this.DividedLineStrokeThickness;
            if (isHorizontal)
            {
                bool isRTL = ((IToolbar)this).IsRTL;
                if (this.BackIconAlignment == OverlayToolbarBackIconPosition.Start)
                {
                    // In right-to-left layout the start side is on the right, so the line sits
                    // BackButtonAreaSize in from the right edge, shifted left by its own thickness
                    // so it stays inside the back button area.
                    canvas.FillRectangle(isRTL ? dirtyRect.Width - BackButtonAreaSize - thickness : dirtyRect.X + BackButtonAreaSize, dirtyRect.Y + padding, thickness, dirtyRect.Height - (2f * padding));
                }
                else
                {
                    // End alignment mirrors the start case: on the right in left-to-right layout,
                    // and BackButtonAreaSize in from the left edge in right-to-left layout.
                    canvas.FillRectangle(isRTL ? dirtyRect.X + BackButtonAreaSize : dirtyRect.Width - BackButtonAreaSize - thickness, dirtyRect.Y + padding, thickness, dirtyRect.Height - (2f * padding));
                }
            }
            else
            {
                if (this.BackIconAlignment == OverlayToolbarBackIconPosition.Start)
                {
                    // A vertical toolbar draws a horizontal line below the back button area, inset
                    // by the same padding from both sides; right-to-left does not affect the
                    // vertical axis.
                    canvas.FillRectangle(dirtyRect.X + padding, dirtyRect.Y + BackButtonAreaSize, dirtyRect.Width - (2f * padding), thickness);
                }
                else
                {
                    // With end alignment the line sits just above the bottom back button area; the
                    // thickness is subtracted so the line ends where that area begins.
                    canvas.FillRectangle(dirtyRect.X + padding, dirtyRect.Height - BackButtonAreaSize - thickness, dirtyRect.Width - (2f * padding), thickness);
                }
            }

            canvas.RestoreState();
        }

        /// <summary>
        /// Creates the back icon and releases resources when the handler is removed.
        /// </summary>
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            // CreateBackIcon returns at once when a non-template icon already exists, so repeated
            // handler changes do not duplicate it. It also runs when the handler is removed.
            this.CreateBackIcon();
            // A null handler means the control has been detached, so the touch listener, tooltip,
            // popup and item views are released and the fields set to null. Later calls to
            // UpdatePopup then do nothing because of their null checks.
            if (this.Handler == null)
            {
                this.RemoveTouchListener(this);
                if (this.popup != null)
                {
                    this.popup.IsOpen = false;
                    // Setting an empty content template drops the popup's reference to its
                    // previous content before the popup itself is released.
                    this.popup.ContentTemplate = new DataTemplate(() => null);
                    this.popup = null;
                }

                if (this.tooltip != null)
                {
                    this.tooltip.Hide(false);
                    this.tooltip = null;
                }

                if (this.tooltipView != null)
                {
                    this.tooltipView.Handler?.DisconnectHandler();
                    this.tooltipView = null;
                }

                if (this.MainToolbarItems != null)
                {
                    // The item list is detached only once; setting it to null keeps a later detach
                    // from disposing the same views a second time.
                    this.RemoveLayoutChildren(this.MainToolbarItems);
                    this.MainToolbarItems = null;
                }
            }
        }

        /// <summary>
        /// Called when the back icon color changes.
        /// </summary>
        /// <param name="bindable">The bindable object.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void OnBackIconColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The colour is passed on only to an SfIconButton back icon; a templated icon keeps
            // its own colours.
            if (bindable is SfOverlayToolbar toolbar && toolbar.BackIcon is SfIconButton iconButton && newValue is Color color)
            {
                iconButton.UpdateIconColor(color);
            }
        }

        /// <summary>
        /// Called when the back icon alignment changes.
        /// </summary>
        /// <param name="bindable">The bindable object.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void OnOverlayBackButtonPositionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is SfOverlayToolbar toolbar)
            {
                // Alignment changes both the layout position of the icon and where OnDraw puts the
                // separator, so both measure and drawing are invalidated.
                toolbar.InvalidateMeasure();
                toolbar.InvalidateDrawable();
            }
        }

        /// <summary>
        /// Called when the back icon template changes.
        /// </summary>
        /// <param name="bindable">The bindable object.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        private static void OnOverlayBackIconTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is SfOverlayToolbar toolbar)
            {
                // The previous back icon, templated or not, is removed from Children and set to
                // null before CreateBackIcon runs, because CreateBackIcon keeps an existing
                // non-template icon as it is.
                if (toolbar.BackIcon != null)
                {
                    toolbar.Children.Remove(toolbar.BackIcon);
                    toolbar.BackIcon = null;
                }

                toolbar.CreateBackIcon();
                toolbar.InvalidateMeasure();
                toolbar.InvalidateDrawable();
            }
        }

        /// <summary>
        /// Creates the back icon.
        /// </summary>
        private void CreateBackIcon()
        {
            bool isHorizontal = this.Orientation == ToolbarOrientation.Horizontal;
            if (this.BackIconTemplate == null)
            {
                if (this.BackIcon != null)
                {
                    return;
                }

                Color iconColor = this.BackIconColor;
                ITextElement textStyle = new TextStyle() { TextColor = iconColor, FontSize = 24d };
                // The icon is chosen once from the orientation at creation time: Back for
                // horizontal and Up for vertical.
                SfIcon icon = isHorizontal ? SfIcon.Back : SfIcon.Up;
                var semanticsNode = new SemanticsNode()
                {
                    Id = 0,
                    Text = "Backward",
                    IsTouchEnabled = true,
                    OnClick = backwardButtonNode =>
                    {
                        this.OnBackIconTapped();
                    },
                };
                var iconView = new SfIconView(icon, textStyle, string.Empty, iconColor, iconColor, false, false, null, false, semanticsNode, null);
                iconView.SelectionCornerRadius = 24d;
                var backButton = new ToolbarIconButton(iconView, "OverlayButton", this, true, true, true);
                backButton.WidthRequest = 40d;
                backButton.HeightRequest = 40d;
                this.BackIcon = backButton;
            }
            else
            {
                View templateView = ToolbarHelper.CreateTemplateView(this.BackIconTemplate, this.MainToolbarItems);
                // A template view may be smaller than BackButtonAreaSize, but a width or height
                // above 56 is clamped to 56 so it fits inside the button.
                templateView.WidthRequest = templateView.WidthRequest > BackButtonAreaSize ? BackButtonAreaSize : templateView.WidthRequest;
                templateView.HeightRequest = templateView.HeightRequest > BackButtonAreaSize ? BackButtonAreaSize : templateView.HeightRequest;
                var backButton = new ToolbarIconButton(templateView, "OverlayButton", this, true, true, true);
                // A templated button always fills the full 56 by 56 back button area, while the
                // built-in icon button is requested at 40 by 40.
                backButton.WidthRequest = BackButtonAreaSize;
                backButton.HeightRequest = BackButtonAreaSize;
                this.BackIcon = backButton;
            }
        }

        /// <summary>
        /// Hides the toolbar when the back icon is tapped.
        /// </summary>
        private void OnBackIconTapped()
        {
            this.UpdatePopup(false);
            // Hiding the toolbar here is the only effect of a tap; the tooltip is closed first so
            // it does not stay open over content once the toolbar is gone.
            this.IsVisible = false;
        }

        /// <summary>
        /// Removes the views of the given items from the layout.
        /// </summary>
        /// <param name="items">The toolbar items.</param>
        private void RemoveLayoutChildren(IEnumerable<BaseToolbarItem> items)
        {
            foreach (BaseToolbarItem item in items)
            {
                if (item is SfToolbarItem toolbarItem)
                {
                    toolbarItem.DisposeToolBarItem();
                    // When the item's View is a direct child, only its handler is disconnected and
                    // the reference is cleared; otherwise the view from ToolbarHelper.GetView is
                    // disposed, removed from Children and then disconnected.
                    if (toolbarItem.View != null && this.Children.Contains(toolbarItem.View))
                    {
                        // Disconnecting is skipped when no platform view exists, since there is
                        // nothing on the platform side to release.
                        if (toolbarItem.View.Handler != null && toolbarItem.View.Handler.PlatformView != null)
                        {
                            toolbarItem.View.Handler.DisconnectHandler();
                        }

                        toolbarItem.View = null;
                    }
                    else
                    {
                        View itemView = ToolbarHelper.GetView(toolbarItem);
                        if (itemView != null && this.Children.Contains(itemView))
                        {
                            if (itemView is CustomToolbarItemView customView)
                            {
                                customView.Dispose();
                            }
                            else if (itemView is DefaultToolbarItemView defaultView)
                            {
                                defaultView.Dispose();
                            }

                            // The view is removed from Children before its handler is
                            // disconnected.
                            this.Remove(itemView);
                            if (itemView.Handler != null && itemView.Handler.PlatformView != null)
                            {
                                itemView.Handler.DisconnectHandler();
                            }
                        }
                    }

                    // The overflow view of an item is released separately from its main view,
                    // whichever of the two branches above ran.
                    View moreItemView = toolbarItem.MoreItemView;
                    if (moreItemView != null)
                    {
                        if (this.Children.Contains(moreItemView))
                        {
                            if (moreItemView is MoreItemView moreView)
                            {
                                moreView.Dispose();
                            }

                            this.Remove(moreItemView);
                            if (moreItemView.Handler != null && moreItemView.Handler.PlatformView != null)
                            {
                                moreItemView.Handler.DisconnectHandler();
                            }
                        }

                        if (toolbarItem.MoreItemView != null)
                        {
                            toolbarItem.MoreItemView = null;
                        }
                    }
                }
                else if (item is SeparatorToolbarItem separatorItem)
                {
                    View separatorView = separatorItem.DefaultView;
                    if (separatorView != null && this.Children.Contains(separatorView))
                    {
                        if (separatorView is SeparatorView separator)
                        {
                            separator.Dispose();
                        }

                        this.Remove(separatorView);
                        if (separatorView.Handler != null && separatorView.Handler.PlatformView != null)
                        {
                            separatorView.Handler.DisconnectHandler();
                        }
                    }

                    // The separator's reference is cleared even when its view was not a child of
                    // this toolbar.
                    if (separatorItem.DefaultView != null)
                    {
                        separatorItem.DefaultView = null;
                    }
                }
            }
        }

        #endregion
    }
}
