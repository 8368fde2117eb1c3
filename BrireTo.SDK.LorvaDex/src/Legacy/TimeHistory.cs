using Newtonsoft.Json;
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // enum that represents THM marker bits. The enum values for the markers should match the
    // constants in the firmware's HciDecode.cs file.
    [Flags]
    public enum TimeHistory : uint
    {
        /// <summary>
        /// Markers 1 to 10 take bits 0 to 9; MarkerMask also counts BackErase and Manual as
        /// markers.
        /// </summary>
        Marker1 = 0x1,
        Marker2 = 0x2,
        Marker3 = 0x4,
        Marker4 = 0x8,
        Marker5 = 0x10,
        Marker6 = 0x20,
        Marker7 = 0x40,
        Marker8 = 0x80,
        Marker9 = 0x100,
        Marker10 = 0x200,
        Overload = 0x400,
        ObaOverload = 0x800,
        Exceeded = 0x1000,
        T2Ready = 0x2000,
        /// <summary>
        /// Partial has the same value as T2Ready, so the two names cannot be told apart in a flag
        /// word.
        /// </summary>
        Partial = 0x2000,
        Sr = 0x4000,
        BackErase = 0x8000,
        Manual = 0x10000,

        /// <summary>
        /// Bit 31 lies above every time-history bit, so session log files can never be mistaken for
        /// a time-history marker.
        /// </summary>
        SessionLog = 0x80000000, // Set for all session log files - bit 31 in the legacy encoding, so as to not conflict with anything in TH files

        // TH masks
        MarkerMask = Marker1 | Marker2 | Marker3 | Marker4 | Marker5 | Marker6 | Marker7 | Marker8 | Marker9 | Marker10 | BackErase | Manual,

    }

    /// <summary>
    /// Values run from 0 for 6.3 Hz to 35 for 20 kHz, one per third-octave band, so the value is an
    /// array index.
    /// </summary>
    public enum ThirdOctaveSpectralIndex
    {
        F6_3, F8, F10, F12_5,
        F16, F20, F25, F31_5,
        F40, F50, F63, F80,
        F100, F125, F160, F200,
        F250, F315, F400, F500,
        F630, F800, F1000, F1250,
        F1600, F2000, F2500, F3150,
        F4000, F5000, F6300, F8000,
        F10000, F12500, F16000, F20000,
        // Bands above 20 kHz that the calibration history graph asks for; no band table or
        // spectrum here holds them, so their index lies past the stored bands.
        F22000, F44000, F71000,
    };

    /// <summary>
    /// Lpk, LApk, LCpk and LZpk are aliases, so they share their neighbour's value and do not move
    /// later members.
    /// </summary>
    public enum THOptionId
    {
        /// <summary>
        /// Members are numbered in order; inserting one renumbers every member after it.
        /// </summary>
        Leq, Lmax, Lpeak, Lpk = Lpeak, Lmin, SPL, CMinusA,
        LeqA, PeakA, LApk = PeakA, SlowLmaxA, FastLmaxA, ImpLmaxA, SlowLminA, FastLminA, ImpLminA, ASlowSPL, AFastSPL, AImplSPL,
        LeqC, PeakC, LCpk = PeakC, SlowLmaxC, FastLmaxC, ImpLmaxC, SlowLminC, FastLminC, ImpLminC, CSlowSPL, CFastSPL, CImplSPL,
        LeqZ, PeakZ, LZpk = PeakZ, SlowLmaxZ, FastLmaxZ, ImpLmaxZ, SlowLminZ, FastLminZ, ImpLminZ, ZSlowSPL, ZFastSPL, ZImplSPL,
        Ltm5, LTWA1, LTWA2,
        OBALeq11, OBAMax11, OBAMin11, OBALeq13, OBAMax13, OBAMin13, OBASPL11, OBASPL13,
        AvgWindSpeed, GustDir, GustSpeed,
        ADC1Avg, ADC1Max, ADC1Min, ADC2Avg, ADC2Max, ADC2Min, PreampHumidity, PreampTemperature, ExtPower, Battery, IntTemp, ADC3Avg, ADC3Max, ADC3Min, AvgWindDir,
        RainMaxIntensity, HailMaxIntensity, Dur_Frac,
        Wslowspl, Wfastspl, Wimplspl,
        Wimplminusleq,
        Ln1, Ln2, Ln3, Ln4, Ln5, Ln6,
        RunningLeq, RainAccumulation, RainDuration, HailAccumulation, HailDuration,
        CPB, LAmxN, LAmxNStopwatch,
        id_TH_THLUSeq, id_TH_THLUSmax, id_TH_THLUSmin, id_TH_THLUFmax, id_TH_THLUFmin, id_TH_THLUIeq, id_TH_THLUPk, id_TH_THLUeq, id_TH_THLULeq, id_TH_THLULmax, id_TH_THLULmin,
        id_TH_THT_Air, id_TH_THAM_Air, id_TH_THRH_Air, id_TH_THDP_Air, id_TH_THDNL_Air,
        id_TH_THT_xD, id_TH_THTM_xD, id_TH_THT_Air_x_D_Max, id_TH_THV_xD, id_TH_THVM_xD, id_TH_THD_Air_x_D_Max,
        id_TH_THPL_Air_x_D, id_TH_THPL_Air_x_D_Min, id_TH_THPL_Air_x_D_Max, id_TH_THLD_Air_x_D_Max, id_TH_THVG_xD, id_TH_THND_Air_x_D_Max,
        id_TH_THHNL_Air_x_D_Max, id_TH_THHD_Air_x_D_Max, id_TH_THNL_Air_x_D_Max,
        id_TH_THF_lp_stat_diff,
        THOP_SOUND_MET_SPEED_MAX_METRICS, THOP_SOUND_MET_DIREC_MAX_METRICS, THOP_SOUND_MET_DIREC_RAW_METRICS,
        THOP_METRICS_END_TAG
    };

    /// <summary>
    /// Numbering starts at 1, so 0 is not a valid option type.
    /// </summary>
    public enum THOptionType
    {
        dB = 1,
        FullOctave,
        ThirdOctave,
        Weather,
        Normal,
        LxT,
        /// <summary>
        /// An overall RT60 value: the parser reads -1e11 or lower as invalid and lets a NaN pass.
        /// </summary>
        RT60Overall,
        /// <summary>
        /// A time-history item that only holds a column's place; its name keeps its markers.
        /// </summary>
        ThttPlaceholder,
        /// <summary>
        /// A max-versus-min item, plotted raw like Normal (020's time-history chart).
        /// </summary>
        MaxVsMin
    };

    /// <summary>
    /// One is 1, Two is 2 and Three is 3; these count up and are not separate bits.
    /// </summary>
    public enum THOptionFlag
    {
        One = 0x1,
        Two,
        Three
    };

    /// <summary>
    /// Bits 0 to 31 of the first option word; bit 31 needs 1U because 1 &lt;&lt; 31 does not fit a
    /// positive int.
    /// </summary>
    [Flags]
    public enum THOptions1 : uint
    {
        ID_TH_LEQ = (1 << 0), // dB - available
        ID_TH_LPEAK = (1 << 1), //Lpk - available
        ID_TH_SPL = (1 << 2), //SPL - available
        ID_TH_LMAX = (1 << 3), //Lmax - available
        ID_TH_LMIN = (1 << 4), //Lmin - available
        ID_TH_LTM5 = (1 << 5), //Ltm5 - available
        ID_TH_LTWA1 = (1 << 6), //LTWA1 - available
        ID_TH_LTWA2 = (1 << 7), //LTWA2 - available
        ID_TH_LTWA3 = (1 << 8), //LTWA3 - available
        ID_TH_LTWA4 = (1 << 9), //LTWA4 - available

        ID_TH_ALEQ = (1 << 10), //LAeq - available
        ID_TH_APEAK = (1 << 11), //LApk - available
        ID_TH_ASLOWSPL = (1 << 12), //ASlowSPL
        ID_TH_ASLOWMAX = (1 << 13), //ASlowLmax
        ID_TH_ASLOWMIN = (1 << 14), //ASlowLmin
        ID_TH_AFASTSPL = (1 << 15), //AFastSPL
        ID_TH_AFASTMAX = (1 << 16), //AFastLmax
        ID_TH_AFASTMIN = (1 << 17), //AFastLmin
        ID_TH_AIMPLSPL = (1 << 18), //AImplSPL
        ID_TH_AIMPLMAX = (1 << 19), //AImpLmax
        ID_TH_AIMPLMIN = (1 << 20), //AImpLmin

        ID_TH_CLEQ = (1 << 21), //LCeq - available
        ID_TH_CPEAK = (1 << 22), //LCpk - available
        ID_TH_CSLOWSPL = (1 << 23), //CSlowSPL
        ID_TH_CSLOWMAX = (1 << 24), //CSlowLmax
        ID_TH_CSLOWMIN = (1 << 25), //CSlowLmin
        ID_TH_CFASTSPL = (1 << 26), //CFastSPL
        ID_TH_CFASTMAX = (1 << 27), //CFastLmax
        ID_TH_CFASTMIN = (1 << 28), //CFastLmin
        ID_TH_CIMPLSPL = (1 << 29), //CImplSPL
        ID_TH_CIMPLMAX = (1 << 30), //CImpLmax
        ID_TH_CIMPLMIN = (1U << 31), //CImpLmin
    }

    /// <summary>
    /// Second option word; bits 21 to 23 are kept reserved so later bits stay in place.
    /// </summary>
    [Flags]
    public enum THOptions2 : uint
    {
        ID_TH_ZLEQ = (1 << 0), //LZeq - available
        ID_TH_ZPEAK = (1 << 1), //LZpk - available
        ID_TH_ZSLOWSPL = (1 << 2), //ZSlowSPL
        ID_TH_ZSLOWMAX = (1 << 3), //ZSlowLmax
        ID_TH_ZSLOWMIN = (1 << 4), //ZSlowLmin
        ID_TH_ZFASTSPL = (1 << 5), //ZFastSPL
        ID_TH_ZFASTMAX = (1 << 6), //ZFastLmax
        ID_TH_ZFASTMIN = (1 << 7), //ZFastLmin
        ID_TH_ZIMPLSPL = (1 << 8), //ZImplSPL
        ID_TH_ZIMPLMAX = (1 << 9), //ZImpLmax
        ID_TH_ZIMPLMIN = (1 << 10), //ZImple

        //Adding new values to support weather sensor
        //Available
        ID_TH_BATTERY = (1 << 11), //Battery
        ID_TH_EXTPOWER = (1 << 12), //ExtPower
        ID_TH_INTTEMP = (1 << 13), //IntTemp
        ID_TH_2102TEMPERATURE = (1 << 14), //PreampTemperature
        ID_TH_2102HUMIDITY = (1 << 15), //PreampHumidity
        ID_TH_WINDSPD = (1 << 16), //AvgWindSpeed
        ID_TH_GUSTDIR = (1 << 17), //GustDir
        ID_TH_ADC1AVG = (1 << 18), //ADC1Avg
        ID_TH_ADC2AVG = (1 << 19), //ADC2Avg
        ID_TH_CMINUSA = (1 << 20),
        ID_TH_OBALEQ_UNUSED = (1 << 21),
        ID_TH_OBALMAX_UNUSED = (1 << 22),
        ID_TH_OBASPL_UNUSED = (1 << 23),//ID_TH_OBASPL has been moved to TH_Options3
        ID_TH_OBASPL11 = (1 << 24),
        ID_TH_OBALEQ11 = (1 << 25),
        ID_TH_OBAMAX11 = (1 << 26),
        ID_TH_OBAMIN11 = (1 << 27),
        ID_TH_OBASPL13 = (1 << 28),
        ID_TH_OBALEQ13 = (1 << 29),
        ID_TH_OBAMAX13 = (1 << 30),
        ID_TH_OBAMIN13 = (1U << 31)
    };

    /// <summary>
    /// Third option word, continuing past the 64 bits of the first two.
    /// </summary>
    [Flags]
    public enum THOptions3 : uint
    {
        //Available
        ID_TH_GUSTSPEED = (1 << 0),
        ID_TH_ADC1MAX = (1 << 1),
        ID_TH_ADC1MIN = (1 << 2),
        ID_TH_ADC2MAX = (1 << 3),
        ID_TH_ADC2MIN = (1 << 4),
        ID_TH_ADC3AVG = (1 << 5),
        ID_TH_ADC3MAX = (1 << 6),
        ID_TH_ADC3MIN = (1 << 7),
        ID_TH_AVG_WIN_DIR = (1 << 8),
        ID_TH_RAIN_MAX_INTENSITY = (1 << 9),
        ID_TH_HAIL_MAX_INTENSITY = (1 << 10),
        ID_TH_DUR_FRAC = (1 << 11),
        ID_TH_WSLOWSPL = (1 << 12),
        ID_TH_WFASTSPL = (1 << 13),
        ID_TH_WIMPLSPL = (1 << 14),
        ID_TH_WIMPLMINUSLEQ = (1 << 15),
        ID_TH_LN1 = (1 << 16),
        ID_TH_LN2 = (1 << 17),
        ID_TH_LN3 = (1 << 18),
        ID_TH_LN4 = (1 << 19),
        ID_TH_LN5 = (1 << 20),
        ID_TH_LN6 = (1 << 21),
        /// <summary>
        /// Mask covering the six Ln bits, 16 to 21; for example 0x3F0000.
        /// </summary>
        ID_TH_LN_ENABLES = (ID_TH_LN1 | ID_TH_LN2 | ID_TH_LN3 | ID_TH_LN4 | ID_TH_LN5 | ID_TH_LN6),
        ID_TH_RUNNING_LEQ = (1 << 22),
        ID_TH_RAIN_ACCUMULATION = (1 << 23),
        ID_TH_RAIN_DURATION = (1 << 24),
        ID_TH_HAIL_ACCUMULATION = (1 << 25),
        ID_TH_HAIL_DURATION = (1 << 26)
    };

    /// <summary>
    /// Each unit kind a time-history value may be shown in; None is 0.
    /// </summary>
    public enum UnitType
    {
        None = 0,
        Wind,
        Temp,
        Humidity,
        Barometer,
        RainAccum,
        RainMaxIntensity,
        RainDuration,
        HailAccum,
        HailMaxIntensity,
        HailDuration,
        Altitude,
        dB,
        Volts,
        Direction,
        /// <summary>
        /// Items only the Vaisala sensor reports; their units are stated nowhere, so they are
        /// shown as the sensor gives them.
        /// </summary>
        UT_WindNoise,
        UT_WindNoiseAlt,
        UT_Distance
    };

    /// <summary>
    /// SI is 0 and English is 1, the choice of unit system for display.
    /// </summary>
    public enum UnitConversion
    {
        SI = 0,
        English = 1
    }
}
