/*
 * Export tabs numbered 0 to 21 in declared order, so inserting a member shifts the value of every
 * member after it.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ExportTab
    {
        SlmSummary,
        Oba,
        ObaX,
        ObaY,
        ObaZ,
        ObaSum,
        SpectralLn,
        SessionLog,
        Statistics,
        MeasurementHistory,
        EventHistory,
        EventTimeHistory,
        TimeHistory,
        Rt60Summary,
        Rt60Detail,
        Rt60ByTimeAverage,
        Rt60DetailTimeSeries,
        FftSummary,
        FftOverall,
        FftHistoryAvg,
        FftHistoryMax,
        FftTonality
    }

}
