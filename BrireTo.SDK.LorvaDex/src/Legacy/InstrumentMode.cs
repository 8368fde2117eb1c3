namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Gaps leave room for more members.
/// </summary>
public enum InstrumentMode
{
    Slm = 0,
    RT60 = Slm + 1,
    Fft = Slm + 2,
    AudCal = Slm + 3,
    /// <summary>
    /// Legacy file kinds named by their extension: Report ".r", Fast ".f" (Slm ".s").
    /// </summary>
    Report = Slm + 4,
    Fast = Slm + 5,
    /// <summary>
    /// Ln time history: each record is an Ln record (next value in the block, stated nowhere).
    /// </summary>
    optLnTime = Slm + 6,
    /// <summary>
    /// Community noise: 020's file view charts its time history like an SLM one (next value in
    /// the block, stated nowhere).
    /// </summary>
    Community = Slm + 7,
    Hvm = 100,         // leave a gap for other future SlmStd types
    Dosi = 200,         // leave a gap for other future SlmStd types
    /// <summary>
    /// 10000 is outside every block.
    /// </summary>
    Unknown = 10000  // placeholder
}
