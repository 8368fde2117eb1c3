namespace BrireTo.SDK.LDDialogServiceStd.Interface;

/// <summary>
/// A message box. Without Buttons the standard set named by Button is shown; the window puts the
/// answer in Result.
/// </summary>
public interface IMessageDialogViewModel : IDialogViewModel
{
    string? Message { get; }
    string? Title { get; }
    LDMessageBoxImage Image { get; }
    LDMessageBoxButton Button { get; }
    IEnumerable<ButtonDescription>? Buttons { get; }
    DontShowList DontShowType { get; }
    LDMsgBoxResultTrigger? ResultTrigger { get; }
    LDMessageBoxResult Result { get; set; }
}
