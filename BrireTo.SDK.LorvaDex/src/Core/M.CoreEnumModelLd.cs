
/*
 * Declares a block token, a meter's connection and selection state, and two enums for choosing
 * min, max or both.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public enum MetaToken
{
    Manifest = 0x4D465354, // MFST
}

public enum MeterVisibleState
{
    Unconnected,
    Connected,
    Selected
}

public enum MinMax
{
    [DisplayString("GIDS_off", DisplayStringType.DisplayString, Name = "GIDS_off")] Off,
    [DisplayString("GIDS_minOnly", DisplayStringType.DisplayString, Name = "GIDS_minOnly")] Min,
    [DisplayString("GIDS_maxOnly", DisplayStringType.DisplayString, Name = "GIDS_maxOnly")] Max,
    [DisplayString("GIDS_minAndMax", DisplayStringType.DisplayString, Name = "GIDS_minAndMax")] MinAndMax
}

/// <summary>
/// Members match MinMax one for one, with values 0 to 3 and the same display keys. Casting the
/// integer between the two enums therefore maps Off to MIN_MAX_OFF, Min to MIN_ONLY and so on.
/// </summary>
public enum MinMaxSelect_t
{
    [DisplayString("GIDS_off", DisplayStringType.DisplayString, Name = "GIDS_off")] MIN_MAX_OFF,
    [DisplayString("GIDS_minOnly", DisplayStringType.DisplayString, Name = "GIDS_minOnly")] MIN_ONLY,
    [DisplayString("GIDS_maxOnly", DisplayStringType.DisplayString, Name = "GIDS_maxOnly")] MAX_ONLY,
    [DisplayString("GIDS_minAndMax", DisplayStringType.DisplayString, Name = "GIDS_minAndMax")] MIN_AND_MAX
}
