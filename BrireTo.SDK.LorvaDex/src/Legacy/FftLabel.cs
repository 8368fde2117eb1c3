/*
 * FFT column labels numbered 0 to 8 in declaration order, RecordNum to Frequency.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftLabel
{
    RecordNum,
    Date,
    Time,
    Duration,
    Overload,
    OverloadDur,
    Count,
    Broadband,
    Frequency,
}
