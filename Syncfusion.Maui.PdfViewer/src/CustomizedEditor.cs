/*
 * An Editor for text annotations, with spell check and prediction off, that on iOS selects all of
 * its text when editing starts; the hook is attached when the platform handler is assigned.
 */
using Microsoft.Maui.Handlers;


namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a customized editor control for text annotations.
	/// </summary>
	internal class CustomizedEditor: Editor
    {
        #region Fields

        /// <summary>
        /// Read only in OnHandlerChanged, so later changes don't affect a handler already set up.
        /// </summary>
        internal bool SelectAllOnFocus { get; set; } = true;

        #endregion

        #region Constructor

        internal CustomizedEditor()
        {
            IsSpellCheckEnabled = false;
            IsTextPredictionEnabled = false;
        }

        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void OnHandlerChanged()
        {
            if (!SelectAllOnFocus)
                return;

            var handler = Handler as EditorHandler;

							// A range from BeginningOfDocument to EndOfDocument selects the whole
							// text each time the native view starts editing.
							if (handler is not null)
							{
									(handler.PlatformView as UIKit.UITextView).Started += (s, e) =>
									{
											(handler.PlatformView as UIKit.UITextView).SelectedTextRange = (handler.PlatformView as UIKit.UITextView).GetTextRange((handler.PlatformView as UIKit.UITextView).BeginningOfDocument, (handler.PlatformView as UIKit.UITextView).EndOfDocument);
									};
							}

            base.OnHandlerChanged();
        }

        #endregion
    }
}
