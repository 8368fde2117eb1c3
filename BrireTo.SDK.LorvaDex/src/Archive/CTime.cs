/*
 * Holds a single 64-bit time value, which MfcArchive.Read(out CTime) sets from a long read from
 * the archive.
 */
namespace BrireTo.SDK.LorvaDex.Archive;

public class CTime
{
    #region Fields

    private long _time;

    #endregion

    #region Properties

    public long Time
    {
        get => _time;
        set => _time = value;
    }

    #endregion

    #region Constructors
    public CTime()
    { }

    #endregion
}
