/*
 * Holds fixed keyword and title strings as constants that do not vary with the selected language.
 * Because they are const, each value is compiled into every assembly that reads it, so changing
 * one requires rebuilding those callers.
 */
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.MimeMex
{
  /// <summary>
  /// Coverage tools skip this class, since it holds only constant fields.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class NoLocalize
  {
    // keywords
    public const string Hanning = "Hanning";
    public const string A = "A";
    public const string SYMpercent = "%";
    public const string E = "E";
    public const string R = "R";
    public const string W = "W";
    public const string T = "T";
    public const string already_belongs = "already belongs";
    public const string eq = "eq";
    /// <summary>
    /// N8 and N40 are strings of digits, so they behave as text, not numeric values.
    /// </summary>
    public const string N8 = "8";
    public const string N40 = "40";
    /// <summary>
    /// The value differs from the name: "pk (max)" has a space and parentheses, and begins with the
    /// same "pk" text as peak.
    /// </summary>
    public const string peak_PARmaxPAR = "pk (max)";
    public const string max = "max";
    public const string min = "min";
    public const string SEA = "SEA";
    public const string LAFTM5 = "LAFTM5";
    public const string peak = "pk";
    public const string Ieq = "Ieq";
    public const string V = "V";
    /// <summary>
    /// The values for Ldn and Lden are upper-case unlike their names, which matters for ordinal,
    /// case-sensitive comparisons.
    /// </summary>
    public const string Ldn = "LDN";
    public const string LDay = "LDay";
    public const string LNight = "LNight";
    public const string Lden = "LDEN";
    public const string LEvening = "LEvening";
    public const string LeDay = "LeDay";
    public const string LeNight = "LeNight";
    public const string LeEvening = "LeEvening";
    public const string Tms = "Tms";
    public const string BLE = "BLE";
    public const string CPM = "CPM";
    public const string dB = "dB";
    public const string dBA = "dBA";
    public const string FFT_RMS = "FFT RMS";
    public const string INT_ET = "INT-ET";
    public const string LepTime = "Lep (t)";
    public const string Ln = "Ln";
    public const string LNF = "LNF";
    public const string OBA = "OBA";
    public const string OBA_OVLD = "OBA OVLD";
    public const string OVLD = "OVLD";
    public const string THD = "THD";
    public const string TWAtime = "TWA (t)";
    public const string USB = "USB";
    public const string SIL = "SIL";
    public const string LMF = "LMF";
    public const string QAI = "QAI";

    public const string TimeHistory = "Time History";
    public const string MeasHistory = "Measurement History";
    public const string EventHistory = "Event History";
    public const string MM_EventHistory = "MM Event History";
    public const string Summary = "Summary";
    public const string BrireToName = "BrireTo";

    /// <summary>
    /// Rooms holds "Room Acoustics", so the name alone does not show the text.
    /// </summary>
    public const string Rooms = "Room Acoustics";
  }
}
