/*
 * An Entry for text annotations, with spell check and prediction off, that on iOS selects all text
 * when editing begins and records the keyboard height. When the handler is assigned, it hooks the
 * UITextField's editing event and subscribes to the keyboard will-show notification. Each
 * notification passes the keyboard's final frame to CalculateKeyBoardHeight, which stores the
 * result in KeyboardHeight.
 */
using Microsoft.Maui.Handlers;
using ObjCRuntime;
using UIKit;

namespace Syncfusion.Maui.PdfViewer;

/// <summary>
/// Represents a customized entry control for text annotations.
/// </summary>
internal class CustomizedEntry: Entry
{
    #region Fields

    /// <summary>
    /// Holds the will-show observer token returned by ObserveWillShow.
    /// </summary>
    Foundation.NSObject? keyboardShowObserver;

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the height of the keyboard.
    /// </summary>
    /// <value>
    ///  The <see cref="KeyboardHeight"/> is a <see cref="int"/> to get or set the height of the keyboard.
    /// </value>
    internal int KeyboardHeight { get; set; } = 0;

    #endregion

    #region Constructor

    internal CustomizedEntry()
    {
        IsSpellCheckEnabled = false;
        IsTextPredictionEnabled = false;
    }

    #endregion

    #region Methods
    /// <inheritdoc/>
    protected override void OnHandlerChanged()
    {
        var handler = Handler as EntryHandler;

					if (handler is not null)
					{
							(handler.PlatformView as UITextField).EditingDidBegin += (s, e) =>
							{
									(handler.PlatformView as UITextField).PerformSelector(new Selector("selectAll"), null, 0.0);
							};

							keyboardShowObserver = UIKeyboard.Notifications.ObserveWillShow(OnKeyboardShow);
					}

        base.OnHandlerChanged();
    }

    void OnKeyboardShow(object sender, UIKeyboardEventArgs args)
    {
        CalculateKeyBoardHeight(args.FrameEnd);
    }

    void CalculateKeyBoardHeight(CoreGraphics.CGRect keyboardFrame)
    {
        var windowScene = UIApplication.SharedApplication.ConnectedScenes.OfType<UIWindowScene>().FirstOrDefault();
        if (windowScene != null)
        {
            var window = windowScene.Windows.FirstOrDefault(w => w.IsKeyWindow);

            if (window != null)
            {
                var windowFrame = window.Bounds;

                // Converts the keyboard frame into the key window's coordinates so its top can be
                // compared with the window height.
                var convertedKeyboardFrame = window.ConvertRectToView(keyboardFrame, window);

                nfloat keyboardTop = convertedKeyboardFrame.Top;
                nfloat windowHeight = windowFrame.Height;

                // The bottom safe-area inset is only subtracted on iOS 11 or later.
                if (UIDevice.CurrentDevice.CheckSystemVersion(11, 0))
                {
                    var safeAreaInsets = window.SafeAreaInsets;
                    windowHeight -= safeAreaInsets.Bottom;
                }

                // Example: a height of 800, less a 34 inset, gives 766; with keyboardTop 500 that
                // is 266, and a scale of 2 gives 133.
                int adjustedKeyboardHeight = (int)(windowHeight - keyboardTop);
                KeyboardHeight = (int)(adjustedKeyboardHeight / UIScreen.MainScreen.Scale);
                // Clamps negative results, such as a keyboard top below the adjusted height, to 0.
                KeyboardHeight = Math.Max(KeyboardHeight, 0);
            }
            else
            {
                // With no key window or no window scene, the height is reset to 0.
                KeyboardHeight = 0;
            }
        }
        else
        {
            KeyboardHeight = 0;
        }
    }

    #endregion
}
