/*
 * Only SlmSummary has an explicit value, and the rest count up from 1 in declaration order, so Oba
 * is 1 and FftTonality is 21; inserting a member renumbers all that follow it.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum ExportType
    {
        SlmSummary = 0,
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
        FftTonality,
    }
    /// <summary>
    /// Has a single style, Legacy, which is also the default 0.
    /// </summary>
    public enum XlxsOutputStyle
    {
        Legacy = 0,
    }
}
