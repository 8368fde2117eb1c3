namespace BrireTo.SDK.LorvaDex.Core;

public static partial class SlmConstants
{
    /// <summary>
    /// This machine, by address and by name; a connection whose host names either is local.
    /// </summary>
    public const string IPv4Localhost = "127.0.0.1";
    public const string LocalhostName = "localhost";

    /// <summary>
    /// Default ports of https and http; a connection on either leaves the port out of its URL.
    /// </summary>
    public const ushort DefaultSecurePort = 443;
    public const ushort DefaultNonSecurePort = 80;

    /// <summary>
    /// Folders under the data folder that hold project and meter data.
    /// </summary>
    public const string ProjectsHeader = "Projects";
    public const string MetersHeader = "Meters";

    /// <summary>
    /// The model key of a meter not yet identified, followed by its host.
    /// </summary>
    public const string NewMeterString = "New Meter";

    /// <summary>
    /// A negative time-history period is a sub-second one: -5 is 0.5 s.
    /// </summary>
    public const float SubSecondThFactor = 10f;

    /// <summary>
    /// A note line "[stamp] ^text" is an X21 marker; the 730's notes get the "^" put in after the
    /// stamp.
    /// </summary>
    public const string X21_MARKER_CHAR = "^";

    /// <summary>
    /// Date and time of the status panel, as a .NET and a NodaTime pattern alike (callers add " x"
    /// for the zone on an 831C).
    /// </summary>
    public const string DefaultStatusDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Option bits each model has by default, indexed by (int)MeterType; no model states any, so
    /// every entry is 0 and every option bit set on a meter is listed.
    /// </summary>
    public static readonly uint[] DefaultOptionFlags = new uint[(int)Enum.GetValues<Legacy.MeterType>().Max() + 1];
}
