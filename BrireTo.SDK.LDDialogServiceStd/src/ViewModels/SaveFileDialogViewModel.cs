namespace BrireTo.SDK.LDDialogServiceStd.ViewModels;

/// <summary>
/// A picker for the file to save to.
/// </summary>
public class SaveFileDialogViewModel : FileDialogViewModel
{
    public SaveFileDialogViewModel() : base(false)
    {
    }
}
