namespace BrireTo.SDK.LDDialogServiceStd.Interface;

/// <summary>
/// One custom message box button and the answer it gives.
/// </summary>
public class ButtonDescription
{
    public string Text { get; init; } = "";
    public LDMessageBoxResult Result { get; init; }
    public bool IsDefault { get; init; }
    public bool IsCancel { get; init; }
    public string? ToolTip { get; init; }
}
