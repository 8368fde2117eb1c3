namespace BrireTo.SDK.LDUpdateManager.Managers;

/// <summary>
/// The kinds of upload an instrument can receive; order sets each value, so new kinds go at the
/// end.
/// </summary>
public enum SlmUploadType
{
    /// <summary>
    /// The wizard
    /// </summary>
    Wizard,
    /// <summary>
    /// The int et
    /// </summary>
    IntEt,
    /// <summary>
    /// The firmware
    /// </summary>
    Firmware,
    /// <summary>
    /// The options
    /// </summary>
    Options
}
