namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// The icon of a message box, with the values of the desktop message box images.
/// </summary>
public enum LDMessageBoxImage
{
    None = 0,
    Error = 16,
    Question = 32,
    Warning = 48,
    Information = 64,
}
