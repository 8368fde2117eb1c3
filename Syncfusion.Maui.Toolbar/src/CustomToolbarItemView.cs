using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Graphics.Internals;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Popup;
using Rect = Microsoft.Maui.Graphics.Rect;


namespace Syncfusion.Maui.Toolbar
{
    /// <summary>
    /// Represents the custom toolbar item view in a SfToolbar.
    /// </summary>
    internal class CustomToolbarItemView : SfContentView, IKeyboardListener
    {
        #region  Fields

        /// <summary>
        /// The toolbar item.
        /// </summary>
        private SfToolbarItem? toolbarItem;

        /// <summary>
        /// The toolbar.
        /// </summary>
        private IToolbar? toolbar;
        #endregion

        #region  Constructor                   
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomToolbarItemView"/> class.
        /// </summary>
        /// <param name="toolbarItem">The ToolbarItem.</param>
        internal CustomToolbarItemView(SfToolbarItem toolbarItem, IToolbar toolbar)
        {
            // The view starts enabled or disabled from the item's IsEnabled value at construction;
            // it is not re-read here later.
            this.toolbar = toolbar;
            this.toolbarItem = toolbarItem;
            this.IsEnabled = toolbarItem.IsEnabled;

            // With no View on the item, Content stays unset and this view shows nothing of its
            // own.
            if (this.toolbarItem.View != null)
                this.Content = this.toolbarItem.View;

            // Drawing above content keeps any canvas output on top of the hosted custom view.
            DrawingOrder = DrawingOrder.AboveContent;
        }
        #endregion    

        #region Methods

        /// <summary>
        /// Handles key down event
        /// </summary>
        /// <param name="e">The key event args</param>
        void IKeyboardListener.OnKeyDown(KeyEventArgs e)
        {
            // Only Enter acts; every other key is ignored, and key up does nothing.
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
        /// Disposing the resources used in ItemView
        /// </summary>
        internal void Dispose()
        {
            // Dropping the toolbar reference makes a later Enter press a no-op, because
            // OnEnterKeyClicked needs a non-null toolbar.
            if (toolbar != null)
            {
                toolbar = null;
            }

            if (this.Content != null)
            {
                // A handler is disconnected only while it still has a platform view.
                if (this.Content.Handler != null && this.Content.Handler.PlatformView != null)
                {
                    this.Content?.Handler?.DisconnectHandler();
                }
            }

            if (toolbarItem != null)
            {
                if(toolbarItem.View!=null){
                    if(toolbarItem.View.Handler != null && toolbarItem.View.Handler.PlatformView != null)
                        toolbarItem.View?.Handler?.DisconnectHandler();
                     // The item's View is cleared, so a view rebuilt from this item would have no
                     // content.
                     toolbarItem.View=null;
                }
            }
        }

        /// <summary>
        /// Invoke tapped event
        /// </summary>
        private void OnEnterKeyClicked()
        {
            if (toolbarItem != null && toolbar != null)
            {
                // The previous item is read before selection changes, so the Tapped event and the
                // selection update both see the old selection.
                SfToolbarItem previousSelectedItem = toolbar.GetPreviousSelectedItem();
                toolbar.InvokeTappedEvent(toolbarItem, previousSelectedItem);
                ToolbarHelper.UpdateItemSelection(toolbarItem, previousSelectedItem, toolbar);
                // The current item becomes the previous one only after the selection is updated.
                toolbar.UpdatePreviousSelectedItem(toolbarItem);
                if (toolbarItem.OverlayToolbar != null)
                {
                    // An item with an overlay toolbar shows it after every activation.
                    toolbarItem.OverlayToolbar.IsVisible = true;
                }
            }
        }
        #endregion
    }
}
