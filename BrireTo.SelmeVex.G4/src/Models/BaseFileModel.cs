using CommunityToolkit.Mvvm.ComponentModel;

namespace BrireTo.SelmeVex.G4.Models;

/// <summary>
/// Common base of the data-file models a file tab is built on (<see cref="XlsxFileModel"/>,
/// <see cref="TranslatorModel"/>); the tab view model keeps the one it was opened with.
/// </summary>
public class BaseFileModel : ObservableObject
{
    /// <summary>Set while the model is being shut down; a tab that finishes loading then closes itself.</summary>
    public bool CloseDown { get; set; }
}
