namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// The standard button sets of a message box. The values are those of the desktop message box
/// button sets, so a window can show them by a plain cast.
/// </summary>
public enum LDMessageBoxButton
{
    OK = 0,
    YesNoCancel = 3,
    YesNo = 4,
}
