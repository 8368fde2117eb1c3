/*
 * Mutable struct carrying the outcome of extracting a firmware archive: file paths, versions,
 * display and error messages, and BleValid and FlashValid flags.
 */
namespace BrireTo.SDK.LDViewModelsStd.Utilities;

/// <summary>
/// As a struct it is copied on every assignment or return, so edits to one copy do not appear in
/// another.
/// </summary>
public struct ExtractedFiles
{
    public string SelectedFilePath;
    public string ExtractPath;

    public string UpdateOrDfuFile;
    public string PatchOrBleFile;

    public string Bmd360BleFile;
    public string FactoryOrFlashFile;

    public string VersionsFile;

    public string UpdateOrDfuVersion;
    public string BaseOrBleVersion;
    public string Bmd360BleVersion;

    public string DisplayMessage;
    public string ErrorMessage;

    public bool BleValid;
    public bool FlashValid;
}
