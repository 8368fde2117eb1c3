namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// The answer of a message box. None..No carry the values of the desktop message box results;
/// Custom and Custom2 are answers of custom buttons.
/// </summary>
public enum LDMessageBoxResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Yes = 6,
    No = 7,
    Normal = 8,
    Custom = 9,
    Custom2 = 10,
}
