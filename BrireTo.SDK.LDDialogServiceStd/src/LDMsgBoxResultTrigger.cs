namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// Lets the code that opened a message box answer and close it from outside; the window that
/// shows the box listens to Triggered.
/// </summary>
public class LDMsgBoxResultTrigger
{
    public event Action<LDMessageBoxResult>? Triggered;

    public void Trigger(LDMessageBoxResult result)
    {
        Triggered?.Invoke(result);
    }
}
