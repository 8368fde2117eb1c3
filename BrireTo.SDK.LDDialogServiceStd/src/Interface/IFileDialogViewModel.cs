namespace BrireTo.SDK.LDDialogServiceStd.Interface;

/// <summary>
/// An open (OpenFile) or save file picker. The window fills in the chosen path and Result.
/// </summary>
public interface IFileDialogViewModel : IDialogViewModel
{
    bool OpenFile { get; }
    string? FilePath { get; set; }
    string? FileName { get; set; }
    bool? Result { get; set; }
}
