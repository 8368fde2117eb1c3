namespace BrireTo.SDK.LDDialogServiceStd.ViewModels;

/// <summary>
/// A picker for a file to open; with Multiselect the window also fills in FileNames.
/// </summary>
public class OpenFileDialogViewModel : FileDialogViewModel
{
    public OpenFileDialogViewModel() : base(true)
    {
    }

    public bool Multiselect { get; set; }
    public string[]? FileNames { get; set; }
    public string? SafeFileName { get; set; }
    public string[]? SafeFileNames { get; set; }
}
