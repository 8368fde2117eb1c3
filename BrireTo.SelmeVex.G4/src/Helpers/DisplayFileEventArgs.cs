/*
 * Event data naming a file to translate, with flags for export formats, display, record merging
 * and whether it was downloaded.
 */
using System;

namespace BrireTo.SelmeVex.G4.Helpers;
public class DisplayFileEventArgs : EventArgs
{
    public string? FileToTranslate { get; set; }
    public bool ExportToXlsx { get; set; }
    public bool ExportToJson { get; set; }
    public bool ExportToCsv { get; set; }
    public bool ExportSoundRecs { get; set; }
    public bool DisplayXlsxFile { get; set; }
    public bool AutoMergeHvm100Recs { get; set; }
    public bool FileWasDownloaded { get; set; }
}
