namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FullOctaveSpectralIndex
{
    /// <summary>
    /// A 0-based octave index, from 8 Hz to 16 kHz.
    /// </summary>
    F8 = 0,
    F16 = 1,
    F31_5 = 2,
    F63 = 3,
    F125 = 4,
    F250 = 5,
    F500 = 6,
    F1000 = 7,
    F2000 = 8,
    F4000 = 9,
    F8000 = 10,
    F16000 = 11,
    /// <summary>
    /// Bands above 16 kHz that the calibration history graph asks for; no band table or spectrum
    /// here holds them, so their index lies past the stored bands.
    /// </summary>
    F22000,
    F44000,
    F88000,
}
