using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.PrileNix.Interface
{
    /// <summary>
    /// Picks the exporter for a record and returns the workbook it writes.
    /// </summary>
    public interface IExportManager
    {
        string ExportToXlsx(SlmRecord record);
        string ExportToXlsx(HvmRecord record);
        string ExportToXlsx(SpartanRecord record);
    }
}
