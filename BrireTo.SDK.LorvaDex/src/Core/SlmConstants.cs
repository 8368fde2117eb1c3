/*
 * Holds shared limits, frequency-band tables and id-keyed lookup tables for acoustic measurement
 * data, plus helpers that turn a table index into a label or a number. Field initializers run
 * first, and the static constructor then reassigns nearly every private field, deriving the
 * statistical-level bin layout from bins per dB and a dB span. The public properties only read
 * those fields. The band helpers map a full-octave index onto the 36-slot third-octave arrays as 1
 * + 3 × index. The generic getters scan a table for an id and return 0 or an empty string when
 * none matches, and string results can swap '.' for the current culture's decimal separator.
 */
using System.Globalization;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Core;

public static partial class SlmConstants
{
    /// <summary>
    /// C# runs every static field initializer before this body, so each assignment here replaces
    /// the initializer's value and is what the properties return. Where the two differ, this body
    /// wins: _numCommunityNoise ends at 7, not 10. Fields that are not assigned here,
    /// _maxSettingsFileLength and _overallLnTableOffByOneBinVersion, keep their initializer values.
    /// </summary>
    static SlmConstants()
    { 
        // These two are small integer codes for the two band widths, 0 and 1, not band counts.
        _fullOctave = 0;
        _thirdOctave = 1;
        _doseChannels = 2;
        _smsOutCount = 3;
        _magnitude4 = 4;
        _magnitude5 = 5;
        _numEventCounters = 5;
        _numCalibrators = 5;
        _numPreampTypes = 5;
        _numLns = 6;
        _numCommunityNoise = 7;
        // Several fields take their value from the internal constants further down, so changing a
        // constant such as NumMarkers_ (10) changes both the constant and the property.
        _numMarkers = NumMarkers_;
        _numUserFields = 3;
        _calTypes = 5;
        _calHists = CalHists_;
        _calDefs = 4;
        _windDirStatsBins = 8;
        _profileSize = ProfileSize_;
        _maxStringSize = 256;
        _sz8 = 8;
        _sz16 = 16;
        _sz32 = 32;
        _sz64 = 64;
        _sz128 = 128;
        _sz256 = 256;
        _sz512 = 512;
        // This sets _numStatBins from the constant (2000) so that the lines just below can use it.
        // It is set again from the dB span further down.
        _numStatBins = NumStatBins_;
        // The statistical table has two more bins than the regular ones: 2000 + 2 = 2002.
        _numLnStatBins = _numStatBins + 2;
        _maxFileLength = MaxFileNameLength_;
        _maxUserFileLength = 16;
        _fileOverallTitleLength = FileOverallTitleLength_;
        _maxStructVersion = 50;
        _maxFftLines = MaxFftLines_;
        _maxDecaysPerPosition = MaxDecaysPerPosition_;
        // This is computed from the constant-based 2000, giving 1995. It is not recomputed after
        // the bin count is derived from the dB span below, so a different span or bins per dB
        // leaves it at 1995.
        _numRt60TimeSamples = _numStatBins - 5;
        _percent05 = 0.05f;
        _percent10 = 0.1f;
        _percent90 = 0.9f;
        _percent95 = 0.95f;
        _percent100 = 1f;
        _permil05 = 5f;
        _permil10 = 10f;
        _permil05Raw = 0.005f;
        _permil10Raw = 0.01f;
        _btLowLimit = 16f;
        _T20BkLowLimitdB = 35f;
        _T30BkLowLimitdB = 45f;
        _coFairThreshold = 0.99f;
        _coGoodThreshold = 0.995f;
        _chunkSize = 5000;
        _maxCalScale = 1e+07f;
        _flashSD2MinVersion = 2.4f;
        _legacyLnTableVersion = 1;
        _newCalcLnVersion = 2;

        // Everything from here down is the statistical-level bin layout. Each value is derived
        // from bins per dB and the lower and upper dB limits, so changing those three changes the
        // whole layout.
        _lnBinsPerdB = 10; // Default to 10 bins per dB
        // The width of one bin: 1 / 10 = 0.1 dB.
        _lnBinResolutiondB = 1.0f / _lnBinsPerdB;
        _lnLowerdB = 0.0f;
        _lnUpperdB = 200f;
        // With the defaults the span is 200 − 0 = 200 dB.
        _lnSpandB = _lnUpperdB - _lnLowerdB;

        // Worked example: (int)(200 × 10) = 2000 bins. The cast truncates, so a span of 200.05 dB
        // at 10 bins per dB still gives 2000, not 2000.5.
        _numStatBins = (int)(_lnSpandB * _lnBinsPerdB);
        // This adds one extra bin at each end of the 2000 regular bins, making 2002.
        _numLnStatBins = _numStatBins + 2;
        // With the defaults, index 0 and index 2001 are the two end bins, and the regular bins
        // occupy indexes 1 through 2000.
        _lnUnderBin = 0;
        _lnOverBin = _numLnStatBins - 1;

        // The percentage range runs from 0 to 100 in percent units, not as fractions 0 to 1.
        _lnMinPercent = 0.0f;
        _lnMaxPercent = 100.0f; // New resolution percentages
    }

    /// <summary>
    /// These are the 36 third-octave labels from 6.3 Hz to 20 kHz. The index lines up with
    /// ObaFrequencyHz, ObaFrequencyAbreviated, ObaFrequencyCpm, ObaThirdOctaveNoHz,
    /// ObaFrequencyValues and ThirdOctaveFilters. A full-octave band k sits at index 1 + 3k.
    /// </summary>
    public static readonly string[] ObaFrequency = ["6.3", "8.0", "10.0", "12.5", "16.0", "20.0", "25.0", "31.5",
        "40.0", "50.0", "63.0", "80.0", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800", "1000",
        "1250", "1600", "2000", "2500", "3150", "4000", "5000", "6300", "8000", "10000", "12500", "16000", "20000"];
    /// <summary>
    /// These are the same 36 labels with " Hz" appended. The label helper picks this array for
    /// LabelFormat.WithHz.
    /// </summary>
    public static readonly string[] ObaFrequencyHz = ["6.3 Hz", "8.0 Hz", "10.0 Hz", "12.5 Hz", "16.0 Hz", "20.0 Hz", "25.0 Hz", "31.5 Hz", "40.0 Hz", "50.0 Hz",
        "63.0 Hz", "80.0 Hz", "100 Hz", "125 Hz", "160 Hz", "200 Hz", "250 Hz", "315 Hz", "400 Hz", "500 Hz",
        "630 Hz", "800 Hz", "1000 Hz", "1250 Hz", "1600 Hz", "2000 Hz", "2500 Hz", "3150 Hz", "4000 Hz", "5000 Hz",
        "6300 Hz", "8000 Hz", "10000 Hz", "12500 Hz", "16000 Hz", "20000 Hz"];
    /// <summary>
    /// This array uses the same 36 slots as ObaFrequency, but from 1000 Hz upward the labels are
    /// written in k, such as "1.25k". These labels also contain '.', so localizing turns "1.25k"
    /// into "1,25k" under a comma culture.
    /// </summary>
    public static readonly string[] ObaFrequencyAbreviated = ["6.3", "8.0", "10.0", "12.5", "16.0", "20.0", "25.0", "31.5", "40.0", "50.0",
        "63.0", "80.0", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800", "1k", "1.25k", "1.6k",
        "2.0k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k", "10k", "12.5k", "16k", "20k"];
    /// <summary>
    /// Each entry is the matching ObaFrequency value times 60, giving cycles per minute. For
    /// example, 6.3 × 60 = 378 and 20000 × 60 = 1,200,000.
    /// </summary>
    public static readonly string[] ObaFrequencyCpm = ["378", "480", "600", "750", "960", "1200", "1500", "1890", "2400", "3000", "3780", "4800", "6000", "7500", "9600", "12000", "15000", "18900", "24000", "30000", "37800", "48000", "60000", "75000", "96000", "120000", "150000", "189000", "240000", "300000", "378000", "480000", "600000", "750000", "960000", "1200000"];
    /// <summary>
    /// These 12 full-octave labels equal ObaFrequency at indexes 1, 4, 7, …, 34, which is the 1 +
    /// 3k mapping that the helpers compute.
    /// </summary>
    public static readonly string[] ObaFullOctaveNoHz = ["8.0", "16.0", "31.5", "63.0", "125", "250", "500",
        "1000", "2000", "4000", "8000", "16000"];
    /// <summary>
    /// This holds the same 36 strings as ObaFrequency, in the same order.
    /// </summary>
    public static readonly string[] ObaThirdOctaveNoHz = ["6.3", "8.0", "10.0", "12.5", "16.0", "20.0", "25.0", "31.5",
        "40.0", "50.0", "63.0", "80.0", "100", "125", "160", "200", "250", "315", "400", "500", "630", "800", "1000",
        "1250", "1600", "2000", "2500", "3150", "4000", "5000", "6300", "8000", "10000", "12500", "16000", "20000"];
    /// <summary>
    /// These are the nominal band frequencies as floats, with 36 entries in the same slots as
    /// ObaFrequency. GetObaFrequencyValue reads from this array.
    /// </summary>
    public static readonly float[] ObaFrequencyValues = [6.3f, 8.0f, 10.0f, 12.5f, 16.0f, 20.0f, 25.0f, 31.5f, 40.0f, 50.0f, 63.0f, 80.0f,
        100.0f, 125.0f, 160.0f, 200.0f, 250.0f, 315.0f, 400.0f, 500.0f, 630.0f, 800.0f, 1000.0f, 1250.0f, 1600.0f, 2000.0f,
        2500.0f, 3150.0f, 4000.0f, 5000.0f, 6300.0f, 8000.0f, 10000.0f, 12500.0f, 16000.0f, 20000.0f];

    /// <summary>
    /// These initial values all get overwritten by the static constructor, because it assigns each
    /// field from here to _sz512.
    /// </summary>
    private static readonly int _fullOctave = 0;
    private static readonly int _thirdOctave = 1;
    private static readonly int _doseChannels = 2;
    private static readonly int _smsOutCount = 3;
    private static readonly int _magnitude4 = 4;
    private static readonly int _magnitude5 = 5;
    private static readonly int _numEventCounters = 5;
    private static readonly int _numCalibrators = 5;
    private static readonly int _numPreampTypes = 5;
    private static readonly int _numLns = 6;
    /// <summary>
    /// The static constructor later sets this field to 7, so NumCommunityNoise returns 7, not this
    /// 10.
    /// </summary>
    private static readonly int _numCommunityNoise = 10;
    private static readonly int _numMarkers = NumMarkers_;
    private static readonly int _numUserFields = 3;
    private static readonly int _calTypes = 5;
    private static readonly int _calHists = CalHists_;
    private static readonly int _calDefs = 4;
    private static readonly int _windDirStatsBins = 8;
    private static readonly int _profileSize = ProfileSize_;
    /// <summary>
    /// The field and the MaxStringSize property end at 256, while the internal constant
    /// MaxStringSize_ further down is 255. The two are separate values.
    /// </summary>
    private static readonly int _maxStringSize = 256;
    private static readonly int _sz8 = 8;
    private static readonly int _sz16 = 16;
    private static readonly int _sz32 = 32;
    private static readonly int _sz64 = 64;
    private static readonly int _sz128 = 128;
    private static readonly int _sz256 = 256;
    private static readonly int _sz512 = 512;

    /// <summary>
    /// These fields have no initializer, so they stay 0 until the static constructor fills them.
    /// That matters for any initializer that reads them, such as _numRt60TimeSamples.
    /// </summary>
    private static readonly int _lnBinsPerdB; 
    private static readonly float _lnBinResolutiondB;
    private static readonly float _lnLowerdB;
    private static readonly float _lnUpperdB;
    private static readonly float _lnSpandB;
    private static readonly int _numStatBins;
    private static readonly int _numLnStatBins;
    private static readonly int _lnUnderBin;
    private static readonly int _lnOverBin;
    private static readonly float _lnMinPercent;
    private static readonly float _lnMaxPercent;

    private static readonly int _maxFileLength = MaxFileNameLength_;
    /// <summary>
    /// This field is set only here, because the static constructor does not touch it, so
    /// MaxSettingsFileLength returns 10.
    /// </summary>
    private static readonly int _maxSettingsFileLength = 10;
    private static readonly int _maxUserFileLength = 16;
    private static readonly int _fileOverallTitleLength = FileOverallTitleLength_;

    private static readonly int _maxStructVersion = 50;
    private static readonly int _maxFftLines = MaxFftLines_;
    private static readonly int _maxDecaysPerPosition = MaxDecaysPerPosition_;
    /// <summary>
    /// When this initializer runs, _numStatBins is still 0, so the value is briefly −5. The static
    /// constructor then replaces it with 2000 − 5 = 1995.
    /// </summary>
    private static readonly int _numRt60TimeSamples = _numStatBins - 5;

    private static readonly float _percent05 = 0.05f;
    private static readonly float _percent10 = 0.1f;
    private static readonly float _percent90 = 0.9f;
    private static readonly float _percent95 = 0.95f;
    private static readonly float _percent100 = 1f;
    /// <summary>
    /// The Permil values are in per mille units (5 and 10), while the Raw values are the same
    /// amounts as fractions: 5 ‰ = 0.005.
    /// </summary>
    private static readonly float _permil05 = 5f;
    private static readonly float _permil10 = 10f;
    private static readonly float _permil05Raw = 0.005f;
    private static readonly float _permil10Raw = 0.01f;

    /// <summary>
    /// T30BkLowLimitdB is 10 dB above T20BkLowLimitdB, at 45 dB against 35 dB.
    /// </summary>
    private static readonly float _btLowLimit = 16f;
    private static readonly float _T20BkLowLimitdB = 35f;
    private static readonly float _T30BkLowLimitdB = 45f;
    /// <summary>
    /// The two thresholds are ordered: CoGoodThreshold (0.995) is above CoFairThreshold (0.99).
    /// </summary>
    private static readonly float _coFairThreshold = 0.99f;
    private static readonly float _coGoodThreshold = 0.995f;

    private static readonly int _chunkSize = 5000;

    private static readonly float _maxCalScale = 1e+07f;
    private static readonly float _flashSD2MinVersion = 2.4f;
    private static readonly int _legacyLnTableVersion = 1;
    private static readonly int _newCalcLnVersion = 2;
    /// <summary>
    /// This field is set only here, because the static constructor does not touch it. The three
    /// table version numbers then run 1, 2, 3.
    /// </summary>
    private static readonly int _overallLnTableOffByOneBinVersion = 3;

    // Full Octave Constants
    internal const int FullOctaveBins_ = 12;
    // Third Octave Constants
    internal const int ThirdOctaveBins_ = 36;
    // SLM
    internal const int DoseChannels_ = 2;
    internal const int SmsOutCount_ = 3;
    internal const int NtpServerCount_ = 4;
    internal const int NumWeights_ = 3;
    internal const int NumEventCounters_ = 5;
    internal const int NumCalibrators_ = 5;
    internal const int NumPreampTypes_ = 5;
    internal const int NumLns_ = 6;
    internal const int NumMarkers_ = 10;
    internal const int CalTypes_ = 5;
    internal const int CalHists_ = 11;
    internal const int WindDirStatsBins_ = 8;
    internal const int ProfileSize_ = 120;
    internal const int MaxStringSize_ = 255;
    internal const int Sz16_ = 16;
    internal const int NumStatBins_ = 2000;
    /// <summary>
    /// This compile-time constant is NumStatBins_ + 2. It agrees with the runtime NumLnStatBins
    /// only while the constructor's default span and bins per dB give 2000.
    /// </summary>
    internal const int NumLnStatBins_ = 2002;
    internal const int HoursPerDay_ = 24;
    internal const int MaxFileNameLength_ = 13;
    /// <summary>
    /// This is the only constant in the group that is public. The private field _maxUserFileLength
    /// repeats its value, 16, as a literal.
    /// </summary>
    public const int MaxUserFileNameLength_ = 16;
    internal const int FileOverallTitleLength_ = 30;

    /// <summary>
    /// The value, 6401, is one more than the largest entry, 6400, in FftLinesLookup.
    /// </summary>
    internal const int MaxFftLines_ = 6401;
    internal const int MaxDecaysPerPosition_ = 100;
    /// <summary>
    /// This evaluates at compile time to 2000 − 5 = 1995, the same number the static constructor
    /// assigns.
    /// </summary>
    internal const int NumRt60TimeSamples_ = NumStatBins_ - 5;

    /// <summary>
    /// The array has three entries, matching NumWeights_ = 3.
    /// </summary>
    public static readonly string[] Weights = ["A", "C", "Z"];
    /// <summary>
    /// Detectors and DetectorsLong share their index, so index 0 is "I" and "Impulse", 1 is "F" and
    /// "Fast", and 2 is "S" and "Slow".
    /// </summary>
    public static readonly string[] Detectors = ["I", "F", "S"];
    public static readonly string[] DetectorsLong = ["Impulse", "Fast", "Slow"];
    /// <summary>
    /// These are 16 compass points starting at north and moving clockwise, so adjacent entries are
    /// 360 / 16 = 22.5° apart.
    /// </summary>
    public static readonly string[] WindDirs = ["N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"];
    public static readonly string[] WindDirUnits = ["Compass", "° Degrees", "% Percent", "V Volts"];
    public static readonly string[] RICorrections = ["Off", "RI:FF", "FF:RI", "FF:RI 2106/8", "FF:FF 2106/8", "FF:90 2106/8", "FF:RI 2116", "FF:FF 2116", "FF:90 2116", "P:RI 377A15"];

    /// <summary>
    /// These are the 12 full-octave filters. filterFreq is the exact base-10 center and str is the
    /// nominal label. Each filterBand is close to filterFreq × (10^0.15 − 10^−0.15). For example,
    /// at 1000 Hz that gives 1000 × (1.4125 − 0.7079) ≈ 704.6, matching 704.59.
    /// </summary>
    public static readonly FilterFreqInfo_t[] FullOctaveFilters = [new FilterFreqInfo_t { id = Frequency.Freq_8, str    = "8.0 Hz", filterFreq = 7.9433f, filterBand = 5.6f },
        new FilterFreqInfo_t { id = Frequency.Freq_16, str   = "16.0 Hz", filterFreq = 15.8489f, filterBand = 11.17f },
        new FilterFreqInfo_t { id = Frequency.Freq_31_5, str = "31.5 Hz", filterFreq = 31.6228f, filterBand = 22.28f },
        new FilterFreqInfo_t { id = Frequency.Freq_63, str   = "63.0 Hz", filterFreq = 63.0957f, filterBand = 44.46f },
        new FilterFreqInfo_t { id = Frequency.Freq_125, str  = "125 Hz", filterFreq = 125.8925f, filterBand = 88.7f },
        new FilterFreqInfo_t { id = Frequency.Freq_250, str  = "250 Hz", filterFreq = 251.1886f, filterBand = 176.99f },
        new FilterFreqInfo_t { id = Frequency.Freq_500, str  = "500 Hz", filterFreq = 501.1872f, filterBand = 353.13f },
        new FilterFreqInfo_t { id = Frequency.Freq_1000, str = "1000 Hz", filterFreq = 1000.0f, filterBand = 704.59f },
        new FilterFreqInfo_t { id = Frequency.Freq_2000, str = "2000 Hz", filterFreq = 1995.2623f, filterBand = 1405.85f },
        new FilterFreqInfo_t { id = Frequency.Freq_4000, str = "4000 Hz", filterFreq = 3981.0718f, filterBand = 2805.03f },
        new FilterFreqInfo_t { id = Frequency.Freq_8000, str = "8000 Hz", filterFreq = 7943.282f, filterBand = 5596.77f },
        new FilterFreqInfo_t { id = Frequency.Freq_16000, str = "16000 Hz", filterFreq = 15848.932f, filterBand = 11167.03f }];
    /// <summary>
    /// These are the 36 third-octave filters, in the same slots as ObaFrequencyValues. Each
    /// filterBand is close to filterFreq × (10^0.05 − 10^−0.05). For example, at 1000 Hz that gives
    /// 1000 × (1.1220 − 0.8913) ≈ 230.7, matching 230.77.
    /// </summary>
    public static readonly FilterFreqInfo_t[] ThirdOctaveFilters = [new FilterFreqInfo_t { id = Frequency.Freq_6_3, str    = "6.3 Hz", filterFreq = 6.3096f, filterBand = 1.46f },
        new FilterFreqInfo_t { id = Frequency.Freq_8, str = "8.0 Hz", filterFreq = 7.9433f, filterBand = 1.83f },
        new FilterFreqInfo_t { id = Frequency.Freq_10, str = "10.0 Hz", filterFreq = 10.0f, filterBand = 2.31f },
        new FilterFreqInfo_t { id = Frequency.Freq_12_5, str = "12.5 Hz", filterFreq = 12.5893f, filterBand = 2.91f },
        new FilterFreqInfo_t { id = Frequency.Freq_16, str = "16.0 Hz", filterFreq = 15.8489f, filterBand = 3.66f },
        new FilterFreqInfo_t { id = Frequency.Freq_20, str = "20.0 Hz", filterFreq = 19.9526f, filterBand = 4.6f },
        new FilterFreqInfo_t { id = Frequency.Freq_25, str = "25.0 Hz", filterFreq = 25.1189f, filterBand = 5.8f },
        new FilterFreqInfo_t { id = Frequency.Freq_31_5, str = "31.5 Hz", filterFreq = 31.6228f, filterBand = 7.3f },
        new FilterFreqInfo_t { id = Frequency.Freq_40, str = "40.0 Hz", filterFreq = 39.8107f, filterBand = 9.19f },
        new FilterFreqInfo_t { id = Frequency.Freq_50, str = "50.0 Hz", filterFreq = 50.1187f, filterBand = 11.57f },
        new FilterFreqInfo_t { id = Frequency.Freq_63, str = "63.0 Hz", filterFreq = 63.0957f, filterBand = 14.56f },
        new FilterFreqInfo_t { id = Frequency.Freq_80, str = "80.0 Hz", filterFreq = 79.4328f, filterBand = 18.33f },
        new FilterFreqInfo_t { id = Frequency.Freq_100, str = "100 Hz", filterFreq = 100.0f, filterBand = 23.08f },
        new FilterFreqInfo_t { id = Frequency.Freq_125, str = "125 Hz", filterFreq = 125.8925f, filterBand = 29.05f },
        new FilterFreqInfo_t { id = Frequency.Freq_160, str = "160 Hz", filterFreq = 158.4893f, filterBand = 36.57f },
        new FilterFreqInfo_t { id = Frequency.Freq_200, str = "200 Hz", filterFreq = 199.5262f, filterBand = 46.04f },
        new FilterFreqInfo_t { id = Frequency.Freq_250, str = "250 Hz", filterFreq = 251.1886f, filterBand = 57.97f },
        new FilterFreqInfo_t { id = Frequency.Freq_315, str = "315 Hz", filterFreq = 316.2278f, filterBand = 72.98f },
        new FilterFreqInfo_t { id = Frequency.Freq_400, str = "400 Hz", filterFreq = 398.1072f, filterBand = 91.87f },
        new FilterFreqInfo_t { id = Frequency.Freq_500, str = "500 Hz", filterFreq = 501.1872f, filterBand = 115.66f },
        new FilterFreqInfo_t { id = Frequency.Freq_630, str = "630 Hz", filterFreq = 630.9573f, filterBand = 145.6f },
        new FilterFreqInfo_t { id = Frequency.Freq_800, str = "800 Hz", filterFreq = 794.3282f, filterBand = 183.31f },
        new FilterFreqInfo_t { id = Frequency.Freq_1000, str = "1000 Hz", filterFreq = 1000.0f, filterBand = 230.77f },
        new FilterFreqInfo_t { id = Frequency.Freq_1250, str = "1250 Hz", filterFreq = 1258.9254f, filterBand = 290.52f },
        new FilterFreqInfo_t { id = Frequency.Freq_1600, str = "1600 Hz", filterFreq = 1584.8932f, filterBand = 365.74f },
        new FilterFreqInfo_t { id = Frequency.Freq_2000, str = "2000 Hz", filterFreq = 1995.2623f, filterBand = 460.44f },
        new FilterFreqInfo_t { id = Frequency.Freq_2500, str = "2500 Hz", filterFreq = 2511.8865f, filterBand = 579.66f },
        new FilterFreqInfo_t { id = Frequency.Freq_3150, str = "3150 Hz", filterFreq = 3162.2776f, filterBand = 729.75f },
        new FilterFreqInfo_t { id = Frequency.Freq_4000, str = "4000 Hz", filterFreq = 3981.0718f, filterBand = 918.7f },
        new FilterFreqInfo_t { id = Frequency.Freq_5000, str = "5000 Hz", filterFreq = 5011.872f, filterBand = 1156.58f },
        new FilterFreqInfo_t { id = Frequency.Freq_6300, str = "6300 Hz", filterFreq = 6309.573f, filterBand = 1456.04f },
        new FilterFreqInfo_t { id = Frequency.Freq_8000, str = "8000 Hz", filterFreq = 7943.282f, filterBand = 1833.05f },
        new FilterFreqInfo_t { id = Frequency.Freq_10000, str = "10000 Hz", filterFreq = 10000.0f, filterBand = 2307.68f },
        new FilterFreqInfo_t { id = Frequency.Freq_12500, str = "12500 Hz", filterFreq = 12589.254f, filterBand = 2905.19f },
        new FilterFreqInfo_t { id = Frequency.Freq_16000, str = "16000 Hz", filterFreq = 15848.932f, filterBand = 3657.42f },
        new FilterFreqInfo_t { id = Frequency.Freq_20000, str = "20000 Hz", filterFreq = 19952.623f, filterBand = 4604.42f }];
    /// <summary>
    /// This is the display information for each of the 17 result columns, and GetRt60ColumnInfo
    /// searches it by id. The short names "BT", "BK", "NL", "Cu" and "Sd" appear for both T20 and
    /// T30, so use the id to identify a column, not str.
    /// </summary>
    public static readonly Rt60ColInfo_t[] Rt60Columns = [
        new Rt60ColInfo_t { id = Rt60RecType.Freq, str = "Frequency", units = "Hz", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.Leq, str = "Leq", units = "dB", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.Lmax, str = "Lmax", units = "dB", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.Lbk, str = "Lbk", units = "dB", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.T20, str = "T20", units = "ms", fmtId = FormatType.Fms },
        new Rt60ColInfo_t { id = Rt60RecType.BtT20, str = "BT", units = "", fmtId = FormatType.F00 },
        new Rt60ColInfo_t { id = Rt60RecType.BkT20, str = "BK", units = "dB SNR", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.CoT20, str = "NL", units = "‰", fmtId = FormatType.Permil },
        new Rt60ColInfo_t { id = Rt60RecType.CuT20, str = "Cu", units = "%", fmtId = FormatType.Percent },
        new Rt60ColInfo_t { id = Rt60RecType.SdT20, str = "Sd", units = "%", fmtId = FormatType.Percent },
        new Rt60ColInfo_t { id = Rt60RecType.T30, str = "T30", units = "ms", fmtId = FormatType.Fms },
        new Rt60ColInfo_t { id = Rt60RecType.BtT30, str = "BT", units = "", fmtId = FormatType.F00 },
        new Rt60ColInfo_t { id = Rt60RecType.BkT30, str = "BK", units = "dB SNR", fmtId = FormatType.dB },
        new Rt60ColInfo_t { id = Rt60RecType.CoT30, str = "NL", units = "‰", fmtId = FormatType.Permil },
        new Rt60ColInfo_t { id = Rt60RecType.CuT30, str = "Cu", units = "%", fmtId= FormatType.Percent },
        new Rt60ColInfo_t { id = Rt60RecType.SdT30, str = "Sd", units = "%", fmtId = FormatType.Percent },
        new Rt60ColInfo_t { id = Rt60RecType.Edt, str = "EDT", units = "ms", fmtId = FormatType.Fms } ];
    /// <summary>
    /// This lists 16 columns in display order. It holds every column in Rt60Columns except Edt. All
    /// alignment values are 0.
    /// </summary>
    public static readonly Rt60ColOrder_t[] Rt60SumAll = [
        new Rt60ColOrder_t { id = Rt60RecType.Freq, headerAlign = 0, dataAlign = 0 },   // 0
        new Rt60ColOrder_t { id = Rt60RecType.Leq, headerAlign = 0, dataAlign = 0 },    // 1
        new Rt60ColOrder_t { id = Rt60RecType.Lmax, headerAlign = 0, dataAlign = 0 },   // 2
        new Rt60ColOrder_t { id = Rt60RecType.Lbk, headerAlign = 0, dataAlign = 0 },    // 3
        new Rt60ColOrder_t { id = Rt60RecType.T20, headerAlign = 0, dataAlign = 0 },    // 4
        new Rt60ColOrder_t { id = Rt60RecType.BtT20, headerAlign = 0, dataAlign = 0 },  // 5
        new Rt60ColOrder_t { id = Rt60RecType.BkT20, headerAlign = 0, dataAlign = 0 },  // 6
        new Rt60ColOrder_t { id = Rt60RecType.CoT20, headerAlign = 0, dataAlign = 0 },  // 7
        new Rt60ColOrder_t { id = Rt60RecType.CuT20, headerAlign = 0, dataAlign = 0 },  // 8
        new Rt60ColOrder_t { id = Rt60RecType.SdT20, headerAlign = 0, dataAlign = 0 },  // 9
        new Rt60ColOrder_t { id = Rt60RecType.T30, headerAlign = 0, dataAlign = 0 },    // 10
        new Rt60ColOrder_t { id = Rt60RecType.BtT30, headerAlign = 0, dataAlign = 0 },  // 11
        new Rt60ColOrder_t { id = Rt60RecType.BkT30, headerAlign = 0, dataAlign = 0 },  // 12
        new Rt60ColOrder_t { id = Rt60RecType.CoT30, headerAlign = 0, dataAlign = 0 },  // 13
        new Rt60ColOrder_t { id = Rt60RecType.CuT30, headerAlign = 0, dataAlign = 0 },  // 14
        new Rt60ColOrder_t { id = Rt60RecType.SdT30, headerAlign = 0, dataAlign = 0 } ]; // 15
    /// <summary>
    /// This holds the first four level columns followed by the six T20 columns, ten in all.
    /// </summary>
    public static readonly Rt60ColOrder_t[] Rt60SumT20 = [
        new Rt60ColOrder_t { id = Rt60RecType.Freq, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Leq, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Lmax, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Lbk, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.T20, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.BtT20, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.BkT20, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.CoT20, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.CuT20, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.SdT20, headerAlign = 0, dataAlign = 0 } ];
    /// <summary>
    /// This mirrors Rt60SumT20, with the six T30 columns in place of the T20 ones.
    /// </summary>
    public static readonly Rt60ColOrder_t[] Rt60SumT30 = [
        new Rt60ColOrder_t { id = Rt60RecType.Freq, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Leq, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Lmax, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.Lbk, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.T30, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.BtT30, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.BkT30, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.CoT30, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.CuT30, headerAlign = 0, dataAlign = 0 },
        new Rt60ColOrder_t { id = Rt60RecType.SdT30, headerAlign = 0, dataAlign = 0 } ];
    /// <summary>
    /// In each grade id, the two numbers are srcMicPos × decays. For example, Precision12x3 has
    /// srcMicPos 12 and decays 3. The counts 12 and 36 reuse the band-count constants
    /// FullOctaveBins_ and ThirdOctaveBins_. Survey and InvalBand set both third-octave limits to
    /// Freq_Invalid.
    /// </summary>
    public static readonly IsoGrades_t[] IsoGrades = [ new IsoGrades_t { id = Rt60MeasurementGrade.Precision12x3, str = Resources.GIDS_Precision, srcMicPos = FullOctaveBins_, srcPos = 2, micPos = 3, decays = 3, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Precision36x1, str = Resources.GIDS_Precision, srcMicPos = ThirdOctaveBins_, srcPos = 2, micPos = 3, decays = 1, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Engineering6x2, str = Resources.GIDS_Engineering, srcMicPos = 6, srcPos = 2, micPos = 2, decays = 2, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Engineering12x1, str = Resources.GIDS_Engineering, srcMicPos = FullOctaveBins_, srcPos = 2, micPos = 2, decays = 1, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Survey, str = Resources.GIDS_Survey, srcMicPos = 2, srcPos = 1, micPos = 2, decays = 1, loOctave = Frequency.Freq_250, hiOctave = Frequency.Freq_2000, loThird = Frequency.Freq_Invalid, hiThird = Frequency.Freq_Invalid },
        new IsoGrades_t { id = Rt60MeasurementGrade.Unqualified, str = Resources.GIDS_Unqualified, srcMicPos = 2, srcPos = 1, micPos = 2, decays = 1, loOctave = Frequency.Freq_250, hiOctave = Frequency.Freq_2000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.InvalBand, str = Resources.GIDS_NotApplicable_Band, srcMicPos = 2, srcPos = 1, micPos = 1, decays = 1, loOctave = Frequency.Freq_250, hiOctave = Frequency.Freq_2000, loThird = Frequency.Freq_Invalid, hiThird = Frequency.Freq_Invalid },
        new IsoGrades_t { id = Rt60MeasurementGrade.InvalFreq, str = $"{Resources.GIDS_SettingsConflict} - Invalid Frequency", srcMicPos = 2, srcPos = 1, micPos = 1, decays = 1, loOctave = Frequency.Freq_250, hiOctave = Frequency.Freq_2000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Unqualified3rdOctave12x1, str = Resources.GIDS_Unqualified, srcMicPos = FullOctaveBins_, srcPos = 2, micPos = 2, decays = 1, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.Unqualified3rdOctave6x2, str = Resources.GIDS_Unqualified, srcMicPos = 6, srcPos = 2, micPos = 2, decays = 2, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.InvalFreq3rdOctave12x1, str = "Settings Conflict 12x1", srcMicPos = FullOctaveBins_, srcPos = 2, micPos = 2, decays = 1, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 },
        new IsoGrades_t { id = Rt60MeasurementGrade.InvalFreq3rdOctave6x2, str = "Settings Conflict 6x2", srcMicPos = 6, srcPos = 2, micPos = 2, decays = 2, loOctave = Frequency.Freq_125, hiOctave = Frequency.Freq_4000, loThird = Frequency.Freq_100, hiThird = Frequency.Freq_5000 }];

    /// <summary>
    /// The ids 0–3 and labels match Rt60PeriodLookup, so one id selects the same period in both
    /// tables.
    /// </summary>
    public static readonly GenericLookup_t[] MaxRunTimeLookup = [ new GenericLookup_t { id = 0, str = "2.5 ms", val = 4 },
        new GenericLookup_t { id = 1, str = "5 ms", val = 9 },
        new GenericLookup_t { id = 2, str = "10 ms", val = 18 },
        new GenericLookup_t { id = 3, str = "20 ms", val = 19 } ];
    /// <summary>
    /// Each val is the period from str converted from milliseconds to seconds, for example "2.5"
    /// becomes 0.0025.
    /// </summary>
    public static readonly GenericLookupFloat_t[] Rt60PeriodLookup = [ new GenericLookupFloat_t { id = 0, str = "2.5", val = 0.0025f },
        new GenericLookupFloat_t { id = 1, str = "5", val = 0.005f },
        new GenericLookupFloat_t { id = 2, str = "10", val = 0.01f },
        new GenericLookupFloat_t { id = 3, str = "20", val = 0.02f } ];
    public static readonly GenericLookupFloat_t[] FftWindowLookup = [ new GenericLookupFloat_t { id = 0, str = "Hanning", val = 1.5f },
        new GenericLookupFloat_t { id = 1, str = "Flat Top", val = 3.8f },
        new GenericLookupFloat_t { id = 2, str = "Rectangular", val = 1.0f } ];
    public static readonly GenericLookupFloat_t[] FftToneSeekDeltaLookup = [ new GenericLookupFloat_t { id = 0, str = "1.0 dB", val = 1.0f },
        new GenericLookupFloat_t { id = 1, str = "2.0 dB", val = 2.0f },
        new GenericLookupFloat_t { id = 2, str = "3.0 dB", val = 3.0f },
        new GenericLookupFloat_t { id = 3, str = "4.0 dB", val = 4.0f } ];
    public static readonly GenericLookupFloat_t[] FftRegressionRangeLookup = [ new GenericLookupFloat_t { id = 0, str = "0.5 x BCrit", val = 0.5f },
        new GenericLookupFloat_t { id = 1, str = "0.75 x BCrit", val = 0.75f },
        new GenericLookupFloat_t { id = 2, str = "1.0 x BCrit", val = 1.0f },
        new GenericLookupFloat_t { id = 3, str = "1.5 x BCrit", val = 1.5f },
        new GenericLookupFloat_t { id = 4, str = "2.0 x BCrit", val = 2.0f } ];
    /// <summary>
    /// Each val is the span in Hz. The ids 0–7 are the same ids that MinFftCountLookup is keyed by.
    /// </summary>
    public static readonly GenericLookup_t[] FftFreqSpanLookup = [ new GenericLookup_t { id = 0, str = "20.0kHz", val = 20000 },
        new GenericLookup_t { id = 1, str = "10.0kHz", val = 10000 },
        new GenericLookup_t { id = 2, str = "5.0kHz", val = 5000 },
        new GenericLookup_t { id = 3, str = "2.0kHz", val = 2000 },
        new GenericLookup_t { id = 4, str = "1.0kHz", val = 1000 },
        new GenericLookup_t { id = 5, str = "500Hz", val = 500 },
        new GenericLookup_t { id = 6, str = "200Hz", val = 200 },
        new GenericLookup_t { id = 7, str = "100Hz", val = 100 } ];
    /// <summary>
    /// The line counts halve from 6400 down to 400 as the id rises.
    /// </summary>
    public static readonly GenericLookup_t[] FftLinesLookup = [ new GenericLookup_t { id = 0, str = "6400", val = 6400 },
        new GenericLookup_t { id = 1, str = "3200", val = 3200 },
        new GenericLookup_t { id = 2, str = "1600", val = 1600 },
        new GenericLookup_t { id = 3, str = "800", val = 800 },
        new GenericLookup_t { id = 4, str = "400", val = 400 } ];
    /// <summary>
    /// Every val here is 0, so GetGenericIntValue cannot tell these modes apart. Only the ids and
    /// the resource strings differ.
    /// </summary>
    public static readonly GenericLookup_t[] FftRunModeLookup = [ new GenericLookup_t { id = 0, str = Resources.GIDS_manualStop, val = 0 },
        new GenericLookup_t { id = 1, str = Resources.GIDS_countStop, val = 0 },
        new GenericLookup_t { id = 2, str = Resources.GIDS_timedStop, val = 0 },
        new GenericLookup_t { id = 3, str = Resources.GIDS_continuous, val = 0 },
        new GenericLookup_t { id = 4, str = Resources.GIDS_singleBlockTimer, val = 0 },
        new GenericLookup_t { id = 5, str = Resources.GIDS_dailyTimer, val = 0 } ];
    /// <summary>
    /// Here each val equals its id: 0 for none, 1 for single and 2 for double.
    /// </summary>
    public static readonly GenericLookup_t[] FftIntegrationMethodLookup = [ new GenericLookup_t { id = 0, str = Resources.GIDS_none, val = 0 },
        new GenericLookup_t { id = 1, str = Resources.GIDS_single, val = 1 },
        new GenericLookup_t { id = 2, str = Resources.GIDS_double, val = 2 } ];
    /// <summary>
    /// These entries are keyed by the same ids 0–7 as FftFreqSpanLookup. For example, id 0
    /// (20.0kHz) needs a count of 20 and id 3 (2.0kHz) needs 2. The text holds a {0} placeholder
    /// for string.Format.
    /// </summary>
    public static readonly GenericLookup_t[] MinFftCountLookup = [ new GenericLookup_t { id = 0, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 20 },
        new GenericLookup_t { id = 1, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 10 },
        new GenericLookup_t { id = 2, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 5 },
        new GenericLookup_t { id = 3, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 2 },
        new GenericLookup_t { id = 4, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 1 },
        new GenericLookup_t { id = 5, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 1 },
        new GenericLookup_t { id = 6, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 1 },
        new GenericLookup_t { id = 7, str = "Settings conflict!\nCount must be a minimum of {0} for this Frequency Span.\nFix automatically?", val = 1 } ];
    /// <summary>
    /// The ids here start at 1, not 0. The generic getters accept any non-negative id and search
    /// the entries for it.
    /// </summary>
    public static readonly GenericLookup_t[] FftTonalityLookup = [ new GenericLookup_t { id = 1, str = "ISO 1996-2", val = 0 },
        new GenericLookup_t { id = 2, str = "ISO/PAS 20065", val = 1 } ];
    /// <summary>
    /// Ids 2 to 37 follow ObaFrequencyHz, with label index = id − 2. Both id 0 ("Z") and id 38
    /// (invalid) have val 0, so the int getter returns 0 for either.
    /// </summary>
    public static readonly GenericLookup_t[] SourceFrequency = [ new GenericLookup_t { id = 0, str = "Z", val = 0 },
        new GenericLookup_t { id = 1, str = "Mid Band", val = 1 },
        new GenericLookup_t { id = 2, str = "6.3 Hz", val = 2 },
        new GenericLookup_t { id = 3, str = "8.0 Hz", val = 3 },
        new GenericLookup_t { id = 4, str = "10.0 Hz", val = 4 },
        new GenericLookup_t { id = 5, str = "12.5 Hz", val = 5 },
        new GenericLookup_t { id = 6, str = "16.0 Hz", val = 6 },
        new GenericLookup_t { id = 7, str = "20.0 Hz", val = 7 },
        new GenericLookup_t { id = 8, str = "25.0 Hz", val = 8 },
        new GenericLookup_t { id = 9, str = "31.5 Hz", val = 9 },
        new GenericLookup_t { id = 10, str = "40.0 Hz", val = 10 },
        new GenericLookup_t { id = 11, str = "50.0 Hz", val = 11 },
        new GenericLookup_t { id = 12, str = "63.0 Hz", val = 12 },
        new GenericLookup_t { id = 13, str = "80.0 Hz", val = 13 },
        new GenericLookup_t { id = 14, str = "100 Hz", val = 14 },
        new GenericLookup_t { id = 15, str = "125 Hz", val = 15 },
        new GenericLookup_t { id = 16, str = "160 Hz", val = 16 },
        new GenericLookup_t { id = 17, str = "200 Hz", val = 17 },
        new GenericLookup_t { id = 18, str = "250 Hz", val = 18 },
        new GenericLookup_t { id = 19, str = "315 Hz", val = 19 },
        new GenericLookup_t { id = 20, str = "400 Hz", val = 20 },
        new GenericLookup_t { id = 21, str = "500 Hz", val = 21 },
        new GenericLookup_t { id = 22, str = "630 Hz", val = 22 },
        new GenericLookup_t { id = 23, str = "800 Hz", val = 23 },
        new GenericLookup_t { id = 24, str = "1000 Hz", val = 24 },
        new GenericLookup_t { id = 25, str = "1250 Hz", val = 25 },
        new GenericLookup_t { id = 26, str = "1600 Hz", val = 26 },
        new GenericLookup_t { id = 27, str = "2000 Hz", val = 27 },
        new GenericLookup_t { id = 28, str = "2500 Hz", val = 28 },
        new GenericLookup_t { id = 29, str = "3150 Hz", val = 29 },
        new GenericLookup_t { id = 30, str = "4000 Hz", val = 30 },
        new GenericLookup_t { id = 31, str = "5000 Hz", val = 31 },
        new GenericLookup_t { id = 32, str = "6300 Hz", val = 32 },
        new GenericLookup_t { id = 33, str = "8000 Hz", val = 33 },
        new GenericLookup_t { id = 34, str = "10000 Hz", val = 34 },
        new GenericLookup_t { id = 35, str = "12500 Hz", val = 35 },
        new GenericLookup_t { id = 36, str = "16000 Hz", val = 36 },
        new GenericLookup_t { id = 37, str = "20000 Hz", val = 37 },
        new GenericLookup_t { id = 38, str = Resources.GIDS_invalid, val = 0 } ];

    /// <summary>
    /// These properties return what the static constructor computed. With its defaults,
    /// LnBinResolutiondB is 0.1, NumStatBins is 2000, NumLnStatBins is 2002 and LnOverBin is 2001.
    /// </summary>
    public static float LnBinResolutiondB => _lnBinResolutiondB;
    public static float LnLowerdB => _lnLowerdB;
    public static float LnUpperdB => _lnUpperdB;
    public static float LnSpandB => _lnSpandB;
    public static int NumStatBins => _numStatBins;
    public static int NumLnStatBins => _numLnStatBins;
    public static int LnUnderBin => _lnUnderBin;
    public static int LnOverBin => _lnOverBin;
    public static float LnMinPercent => _lnMinPercent;
    public static float LnMaxPercent => _lnMaxPercent;
    public static int LnBinsPerdB => _lnBinsPerdB;
    public static int FullOctave => _fullOctave;
    public static int ThirdOctave => _thirdOctave;
    public static int DoseChannels => _doseChannels;
    public static int SmsOutCount => _smsOutCount;
    public static int Magnitude4 => _magnitude4;
    public static int Magnitude5 => _magnitude5;
    public static int NumEventCounters => _numEventCounters;
    public static int NumCalibrators => _numCalibrators;
    public static int NumPreampTypes => _numPreampTypes;
    public static int NumLns => _numLns;
    /// <summary>
    /// This returns the constructor's value, 7.
    /// </summary>
    public static int NumCommunityNoise => _numCommunityNoise;
    public static int NumMarkers => _numMarkers;
    public static int NumUserFields => _numUserFields;
    public static int CalTypes => _calTypes;
    public static int CalHists => _calHists;
    public static int CalDefs => _calDefs;
    public static int WindDirStatsBins => _windDirStatsBins;
    public static int ProfileSize => _profileSize;
    public static int MaxStringSize => _maxStringSize;
    public static int Sz8 => _sz8;
    public static int Sz16 => _sz16;
    public static int Sz32 => _sz32;
    public static int Sz64 => _sz64;
    public static int Sz128 => _sz128;
    public static int Sz256 => _sz256;
    public static int Sz512 => _sz512;
    public static int MaxFileLength => _maxFileLength;
    public static int MaxSettingsFileLength => _maxSettingsFileLength;
    public static int MaxUserFileLength => _maxUserFileLength;
    public static int FileOverallTitleLength => _fileOverallTitleLength;

    public static int MaxStructVersion => _maxStructVersion;
    public static int MaxFftLines => _maxFftLines;
    public static int MaxDecaysPerPosition => _maxDecaysPerPosition;
    /// <summary>
    /// This returns 1995 whatever the bin layout, because the constructor computes it before the
    /// span-based bin count.
    /// </summary>
    public static int NumRt60TimeSamples => _numRt60TimeSamples;

    public static float Percent05 => _percent05;
    public static float Percent10 => _percent10;
    public static float Percent90 => _percent90;
    public static float Percent95 => _percent95;
    public static float Percent100 => _percent100;
    public static float Permil05 => _permil05;
    public static float Permil10 => _permil10;
    public static float Permil05Raw => _permil05Raw;
    public static float Permil10Raw => _permil10Raw;

    public static float BtLowLimit => _btLowLimit;
    public static float T20BkLowLimitdB => _T20BkLowLimitdB;
    public static float T30BkLowLimitdB => _T30BkLowLimitdB;
    public static float CoFairThreshold => _coFairThreshold;
    public static float CoGoodThreshold => _coGoodThreshold;
    public static int ChunkSize => _chunkSize;
    public static float MaxCalScale => _maxCalScale;

    public static float FlashSD2MinVersion => _flashSD2MinVersion;
    public static int LegacyLnTableVersion => _legacyLnTableVersion;
    public static int NewCalcLnVersion => _newCalcLnVersion;
    public static int OverallLnTableOffByOneBinVersion => _overallLnTableOffByOneBinVersion;

    /// <summary>
    /// This returns the label for band ndx. It returns an empty string when the index is out of
    /// range or the bandwidth is not one of the three handled ones. A non-empty appendage is then
    /// added to the end.
    /// </summary>
    public static string GetObaFrequencyLabel(ObaBandwidth octave, int ndx, LabelFormat label = LabelFormat.NoHz, bool localize = true, string appendage = "")
    {
        string stFreq = "";
        string[] source;
        // The result stays at −1 for any bandwidth not matched below, and the range check then
        // rejects it.
        int num = -1;
        switch (octave)
        {
            case ObaBandwidth.FullOctave:
                // This maps a full-octave index to its third-octave slot. ndx 0 gives slot 1
                // ("8.0"), ndx 3 gives slot 10 ("63.0") and ndx 11 gives slot 34 ("16000"). ndx 12
                // gives slot 37, which fails the range check.
                num = 1 + ndx * 3;
                break;
            // LogSpline indexes the third-octave slots directly, just as ThirdOctave does.
            case ObaBandwidth.LogSpline:
            case ObaBandwidth.ThirdOctave:
                num = ndx;
                break;
        }

        switch(label)
        {
            case LabelFormat.NoHz: source = ObaFrequency; break;
            case LabelFormat.WithHz: source = ObaFrequencyHz; break;
            case LabelFormat.Abreviated: source = ObaFrequencyAbreviated; break;
            // Any other format falls back to the plain labels without Hz.
            default: source = ObaFrequency; break;
        }

        var invariant = CultureInfo.InvariantCulture.NumberFormat;
        var current = CultureInfo.CurrentCulture.NumberFormat;
        // A replacement happens only when the current separator differs from the invariant '.'.
        // Under a culture that uses ',', "31.5" becomes "31,5".
        localize = localize && (invariant.NumberDecimalSeparator != current.NumberDecimalSeparator);

        // make sure we've got a valid index
        if (num >= 0 && num < SlmConstants.ThirdOctaveBins)
        {
            // All three source arrays have 36 entries, so the bound of ThirdOctaveBins (36) fits
            // each of them.
            stFreq = localize ? source[num].Replace(".", current.NumberDecimalSeparator) : source[num];
        }
        // The appendage is added even when the index was rejected, so in that case the result is
        // the appendage alone.
        if (string.IsNullOrEmpty(appendage) == false)
        {
            stFreq += appendage;
        }
        return stFreq;
    }
    /// <summary>
    /// This uses the same index mapping as GetObaFrequencyLabel but returns the number. For
    /// example, FullOctave with ndx 2 gives slot 7, which is 31.5f. An out-of-range index returns
    /// 0f.
    /// </summary>
    public static float GetObaFrequencyValue(ObaBandwidth octave, int ndx)
    {
        float freq = 0f;
        float[] source = ObaFrequencyValues;
        int num = -1;
        switch (octave)
        {
            case ObaBandwidth.FullOctave:
                num = 1 + ndx * 3;
                break;
            case ObaBandwidth.LogSpline:
            case ObaBandwidth.ThirdOctave:
                num = ndx;
                break;
        }
        // make sure we've got a valid index
        if (num >= 0 && num < SlmConstants.ThirdOctaveBins)
        {
            freq = source[num];
        }
        return freq;
    }
    /// <summary>
    /// The first matching entry is returned, because the loop breaks on a match. An id with no
    /// entry, such as one absent from Rt60Columns, returns the default struct, whose string fields
    /// are null.
    /// </summary>
    public static Rt60ColInfo_t GetRt60ColumnInfo(Rt60RecType id)
    {
        Rt60ColInfo_t info = default;

        for (int ndx = 0; ndx < SlmConstants.Rt60Columns.Length; ++ndx)
        {
            if (id == SlmConstants.Rt60Columns[ndx].id)
            {
                info = SlmConstants.Rt60Columns[ndx];
                break;
            }
        }
        return info;
    }

    /// <summary>
    /// The id must be non-negative before the search runs. The last entry with a matching id
    /// wins. If nothing matches, the result is 0.
    /// </summary>
    public static int GetGenericIntValue(GenericLookup_t[] stLookup, int id)
    {
        int val = 0;
        if (id >= 0)
        {
            // Examples: FftFreqSpanLookup with id 2 returns 5000. FftTonalityLookup with id 0
            // returns 0, because its ids start at 1.
            for (int ndx = 0; ndx < stLookup.Length; ++ndx)
            {
                if (stLookup[ndx].id == id)
                {
                    val = stLookup[ndx].val;
                }
            }
        }
        return val;
    }
    /// <summary>
    /// The rules are the same as GetGenericIntValue. For example, Rt60PeriodLookup with id 1
    /// returns 0.005f, and an unmatched id returns 0f.
    /// </summary>
    public static float GetGenericFloatValue(GenericLookupFloat_t[] stLookup, int id)
    {
        float val = 0f;
        if (id >= 0)
        {
            for (int ndx = 0; ndx < stLookup.Length; ++ndx)
            {
                if (stLookup[ndx].id == id)
                {
                    val = stLookup[ndx].val;
                }
            }
        }
        return val;
    }
    /// <summary>
    /// This returns string.Empty when the id is negative or unmatched, and the last matching entry
    /// wins. Every '.' in the matched text is replaced, not only decimal points, and that includes
    /// text from resources. For example, "20.0kHz" becomes "20,0kHz" under a comma culture.
    /// </summary>
    public static string GetGenericStringValue(GenericLookup_t[] stLookup, int id, bool localize = true)
    {
        string val = string.Empty;
        var dotSeparator = CultureInfo.InvariantCulture.NumberFormat;
        var current = CultureInfo.CurrentCulture.NumberFormat;
        localize = localize && (dotSeparator.NumberDecimalSeparator != current.NumberDecimalSeparator);

        if (id >= 0)
        {
            for (int ndx = 0; ndx < stLookup.Length; ++ndx)
            {
                if (stLookup[ndx].id == id)
                {
                    val = localize ? stLookup[ndx].str.Replace(".", current.NumberDecimalSeparator) : stLookup[ndx].str;
                }
            }
        }
        return val;
    }
    /// <summary>
    /// This overload applies the same logic to float tables and returns only the str field. For
    /// example, Rt60PeriodLookup with id 0 gives "2.5", or "2,5" under a comma culture.
    /// </summary>
    public static string GetGenericStringValue(GenericLookupFloat_t[] stLookup, int id, bool localize = true)
    {
        string val = string.Empty;
        var dotSeparator = CultureInfo.InvariantCulture.NumberFormat;
        var current = CultureInfo.CurrentCulture.NumberFormat;
        localize = localize && (dotSeparator.NumberDecimalSeparator != current.NumberDecimalSeparator);

        if (id >= 0)
        {
            for (int ndx = 0; ndx < stLookup.Length; ++ndx)
            {
                if (stLookup[ndx].id == id)
                {
                    val = localize ? stLookup[ndx].str.Replace(".", current.NumberDecimalSeparator) : stLookup[ndx].str;
                }
            }
        }
        return val;
    }

    #region Shared constants (read by callers under the names SlmConstants and SlmConstants)

    /// <summary>
    /// Marker value for a missing reading. Compare it exactly, not as a level.
    /// </summary>
    public static float InvalidVal => -99.94f;
    /// <summary>
    /// This is the Unix epoch, marked DateTimeKind.Utc so that arithmetic against UTC times needs
    /// no conversion.
    /// </summary>
    public static DateTime Epoch { get; } = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Seconds from the Unix epoch to 2000-01-01 00:00:00 UTC.
    /// </summary>
    public const uint Y2K_SECS_SINCE_1970 = 946684800;
    /// <summary>
    /// These properties expose the internal constants for callers outside the assembly.
    /// </summary>
    public static int FullOctaveBins => FullOctaveBins_;
    public static int ThirdOctaveBins => ThirdOctaveBins_;
    public static int NumWeights => NumWeights_;
    public static int HoursPerDay => HoursPerDay_;
    public const int SecondsPerMinute = 60;
    public const int SecondsPerHour = 3600;
    /// <summary>
    /// These evaluate at compile time to 28,800 and 144,000 seconds. SecondsPerWeek is 604,800.
    /// </summary>
    public const int SecondsPer8Hours = 8 * SecondsPerHour;
    public const int SecondsPer40Hours = 40 * SecondsPerHour;
    public const int SecondsPerDay = 86400;
    public const int SecondsPerWeek = 7 * SecondsPerDay;
    /// <summary>
    /// These two are uint, unlike the int second constants above, so arithmetic that mixes them
    /// follows C#'s signed and unsigned conversion rules.
    /// </summary>
    public const uint MilliPerSecond = 1000;
    public const uint MicroPerMilli = 1000;
    public static int MaxExcelRows => 1048570;
    /// <summary>
    /// Sheet splitting: rows per sheet are rounded down to whole steps of CappedLimit, and a sheet
    /// holds at most ByteLimitPerSheet / (columns × EstimatedBytesPerCell) rows. The two byte
    /// figures are an estimate of the memory a cell takes while the workbook is built.
    /// </summary>
    public const int CappedLimit = 100;
    public const int EstimatedBytesPerCell = 100;
    /// <summary>
    /// Worked example: with 50 columns, a sheet holds at most 1,000,000,000 / (50 × 100) = 200,000
    /// rows. With 3 columns the limit is about 3,333,333 rows.
    /// </summary>
    public const int ByteLimitPerSheet = 1_000_000_000;
    /// <summary>
    /// The spectrum-class bits of an RC classification (its low 16 bits).
    /// </summary>
    public const int ClassificationMask = 0xFFFF;
    /// <summary>
    /// The micropascal unit symbol.
    /// </summary>
    public const string MicroPa = "µPa";
    /// <summary>
    /// Wind speeds (m/s) at or above this are no reading.
    /// </summary>
    public const float MaxValidWindSpeed = 100f;
    /// <summary>
    /// The square of the 20 µPa reference pressure, in Pa², turning a linear mean square into
    /// sound exposure.
    /// </summary>
    public const float TwentyMicroPaSquared = 4.0e-10f;
    public const int TwoDecimals = 2;
    /// <summary>
    /// Tolerance for comparing two stored float values as equal.
    /// </summary>
    public const float FloatFudgeFactor = 0.001f;

    /// <summary>
    /// CapitalLetterOffset is the code of 'A' (65), so adding 0 through 25 (LettersInAlphabet − 1)
    /// gives 'A' through 'Z'.
    /// </summary>
    public const int LettersInAlphabet = 26;
    public const int CapitalLetterOffset = 'A';
    public const int BitsPerByte = 8;

    /// <summary>
    /// The dose Q of each exchange rate, in the index order of SpartanExchangeRate (3, 4, 5, 6 dB).
    /// </summary>
    public static readonly float[] ExchangeRateConstant = [10.0f, 13.2877f, 16.60964f, 20.0f];

    /// <summary>
    /// Room acoustics ratings are compliant when the bands are measured Z-weighted with the slow
    /// detector.
    /// </summary>
    public const SpartanWeighting RaStandardsFreqWeighting = SpartanWeighting.Z;
    /// <summary>
    /// This is paired with RaStandardsFreqWeighting as the slow time weighting those ratings
    /// expect.
    /// </summary>
    public const DetectorSelect RaStandardsTimeWeighting = DetectorSelect.Slow;
    /// <summary>
    /// These are the lowest and highest Nc, Nr and Rc values, kept as three separate ranges.
    /// </summary>
    public const int MinNc = 15;
    public const int MaxNc = 70;
    public const int MinNr = 5;
    public const int MaxNr = 75;
    public const int MinRc = 25;
    public const int MaxRc = 50;

    /// <summary>
    /// Cumulative SEL (dB re 1 µPa²s) above which an underwater event harms fish.
    /// </summary>
    public const float FishSELThreshold = 187f;
    /// <summary>
    /// Defaults of the marine mammals event detector: the trigger level in dB and the times kept
    /// before and after each peak, in milliseconds.
    /// </summary>
    public const int MarineMammalsEventTriggerLevel = 150;
    public const int MarineMammalsPrePeakTime = 100;
    public const int MarineMammalsPostPeakTime = 400;

    /// <summary>
    /// Each constant is an instrument model name held as exact text, with its spaces, hyphen and
    /// letter case.
    /// </summary>
    public const string ModelNameLxT = "LxT";
    public const string ModelNameLxTse = "LxT SE";
    public const string ModelName831 = "831";
    public const string ModelName831C = "831C";
    public const string ModelNameHVM100 = "HVM100";
    public const string ModelNameHVM200 = "HVM200";
    public const string ModelName730 = "730";
    public const string ModelName730IS = "730IS";
    public const string ModelNameWD730 = "WD-730";
    public const string ModelName821 = "821";
    public const string ModelName821se = "821SE";
    public const string ModelName721 = "721";
    public const string ModelName721se = "721SE";
    public const string ModelNamePro616 = "Pro 616";
    public const string AudCal = "AudCal"; // the AudCal instrument mode as the meter status panel names it
    /// <summary>
    /// The HTML button panel's starting height, until the page sets its own through
    /// SetNavPanelHeight; no file states it, so one row of buttons.
    /// </summary>
    public const double BrowserButtonsHeight = 40;

    #endregion
}
