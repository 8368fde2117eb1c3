using BrireTo.SDK.LDDialogServiceStd.Interface;

namespace BrireTo.SDK.LDDialogServiceStd.ViewModels;

/// <summary>
/// A file picker to show through DialogService.InvokeFile. The window copies the properties that
/// share a name with its picker's (Filter, Title, ...) onto it, then fills in FilePath, FileName
/// and Result (true when a file was chosen).
/// </summary>
public class FileDialogViewModel : IFileDialogViewModel
{
    public FileDialogViewModel(bool pickOpen)
    {
        OpenFile = pickOpen;
    }

    public bool OpenFile { get; init; }
    public string? Title { get; set; }
    public string? Filter { get; set; }
    public string? DefaultExt { get; set; }
    public string? InitialDirectory { get; set; }
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    public bool? Result { get; set; }
}
