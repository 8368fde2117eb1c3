using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.PrileNix.Interface
{
    /// <summary>
    /// Exporter for human-vibration meter (HVM100/HVM200) records.
    /// </summary>
    public interface IHvmXlsxExport : IXlsxExport<IHvmRecord>
    {
        void WriteTimeHistoryViaSax(string filename);
    }
}
