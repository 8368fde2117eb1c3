namespace BrireTo.SDK.TelvoTec.Base;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Interface;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Utilities;

public abstract class FileMergeBase : IFileMerge
{
    /// <summary>
    /// Marshalled struct sizes, set once in the static constructor unless they were already
    /// assigned.
    /// </summary>
    public static int SpartanFileHeaderSize { get; set; }

    public static int SpartanBlockHeaderSize { get; set; }

    public static int SpartanBlockFooterSize { get; set; }

    static FileMergeBase()
    {
        if (SpartanFileHeaderSize == 0)
        {
            SpartanFileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>();
            SpartanBlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>();
            SpartanBlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>();
        }
    }
    /// <summary>
    /// Moves each dose exchange rate id down by 3 when it is 3 or more, and leaves lower ids as
    /// they are. For example, id 4 becomes 1.
    /// </summary>
    public virtual Task RevertExchangeRateAdjustment(ISpartanRecord record)
    {
        var settings = record.MeasSettings;
        var dos1Exch = (int)settings.Dos1ExchangeRate;
        if ((dos1Exch - 3) >= 0)
        {
            settings.Dos1ExchangeRate = (ExchangeRateId_t)((int)settings.Dos1ExchangeRate - 3);
        }
        var dos2Exch = (int)settings.Dos2ExchangeRate;
        if ((dos2Exch - 3) >= 0)
        {
            settings.Dos2ExchangeRate = (ExchangeRateId_t)((int)settings.Dos2ExchangeRate - 3);
        }
        var dos3Exch = (int)settings.Dos3ExchangeRate;
        if ((dos3Exch - 3) >= 0)
        {
            settings.Dos3ExchangeRate = (ExchangeRateId_t)((int)settings.Dos3ExchangeRate - 3);
        }
        var dos4Exch = (int)settings.Dos4ExchangeRate;
        if ((dos4Exch - 3) >= 0)
        {
            settings.Dos4ExchangeRate = (ExchangeRateId_t)((int)settings.Dos4ExchangeRate - 3);
        }
        // MeasSettings is assigned back, in case it is a value type that was copied.
        record.MeasSettings = settings;
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Merges two LDX files into one, with the second file full behind first file.
    /// </summary>
    /// <param name="in1">The input file.</param>
    /// <param name="in2">The file to append.</param>
    /// <param name="mergeFile">The output file.</param>
    /// <returns></returns>
    public abstract Task<JObject> MergeFiles(string in1, string in2, string mergeFile);

    /// <summary>
    ///     Verifies if the two files can be merged.
    /// </summary>
    /// <param name="record1">First record to verify.</param>
    /// <param name="record2">Second record to verify.</param>
    /// <returns>Success, reasons for failure.</returns>
    public abstract (bool, string) VerifyMergeCompatibility(ILDRecord record1, ILDRecord record2);
}
