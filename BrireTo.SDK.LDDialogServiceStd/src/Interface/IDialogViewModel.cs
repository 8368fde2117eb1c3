namespace BrireTo.SDK.LDDialogServiceStd.Interface;

/// <summary>
/// Any view model that DialogService can hand to a registered window.
/// </summary>
public interface IDialogViewModel
{
}
