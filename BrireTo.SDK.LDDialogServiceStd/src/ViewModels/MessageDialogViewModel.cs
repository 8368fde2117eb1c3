using BrireTo.SDK.LDDialogServiceStd.Interface;

namespace BrireTo.SDK.LDDialogServiceStd.ViewModels;

/// <summary>
/// A message box to show through DialogService.InvokeDialog.
/// </summary>
public class MessageDialogViewModel : IMessageDialogViewModel
{
    public string? Message { get; set; }
    public string? Title { get; set; }
    public LDMessageBoxImage Image { get; set; }
    public LDMessageBoxButton Button { get; set; }
    public IEnumerable<ButtonDescription>? Buttons { get; set; }
    public DontShowList DontShowType { get; set; }
    public LDMsgBoxResultTrigger? ResultTrigger { get; set; }
    public LDMessageBoxResult Result { get; set; }

    /// <summary>
    /// Shows a standard message box and blocks until it is answered.
    /// </summary>
    public static LDMessageBoxResult Show(string message, string title = "", LDMessageBoxButton button = LDMessageBoxButton.OK,
        LDMessageBoxImage image = LDMessageBoxImage.None, DontShowList dontShow = DontShowList.Never)
    {
        return Show(new MessageDialogViewModel { Message = message, Title = title, Button = button, Image = image, DontShowType = dontShow });
    }

    /// <summary>
    /// Shows a message box with the given buttons and blocks until it is answered.
    /// </summary>
    public static LDMessageBoxResult Show(string message, string title, LDMessageBoxImage image, DontShowList dontShow,
        params ButtonDescription[] buttons)
    {
        return Show(new MessageDialogViewModel { Message = message, Title = title, Image = image, DontShowType = dontShow, Buttons = buttons });
    }

    private static LDMessageBoxResult Show(MessageDialogViewModel viewModel)
    {
        return DialogService.InvokeDialog(viewModel).GetAwaiter().GetResult();
    }
}
