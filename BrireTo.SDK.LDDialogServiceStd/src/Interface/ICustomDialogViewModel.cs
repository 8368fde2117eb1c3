namespace BrireTo.SDK.LDDialogServiceStd.Interface;

/// <summary>
/// A view model shown in its own dialog window; Result is the dialog's answer.
/// </summary>
public interface ICustomDialogViewModel : IDialogViewModel
{
    bool IsModal { get; }
    bool? Result { get; set; }
}
