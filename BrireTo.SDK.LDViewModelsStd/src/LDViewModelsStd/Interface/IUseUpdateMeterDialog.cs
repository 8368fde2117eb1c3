/*
 * Update-dialog contract: result text, a downloads-complete flag, and the latest firmware, options
 * and IntEt file paths.
 */
namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IUseUpdateMeterDialog
{
    string ResultMessage { get; set; }
    bool AllFilesDownloaded { get; set; }

    string GetLatestFirmwareUpdateFilePath();
    string GetLatestOptionsUpdateFilePath();
    string GetLatestIntEtUpdateFilePath();
}
