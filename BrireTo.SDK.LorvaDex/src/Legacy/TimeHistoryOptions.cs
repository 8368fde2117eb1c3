/*
 * Holds a fixed catalogue of time-history metrics, each bound to one bit of one of three 32-bit
 * flag words, and turns a record's flags into value positions, types and display labels. A
 * record's enabled items are numbered from 1 in bit order, with word One first. GetSelectionIndex
 * walks the three words to an item's bit, and GetItemIndex maps that word and bit to an index into
 * the table. That index then drives the type, order, label and label-length lookups, and
 * GetValueIndex, BuildTHSelectionList and BuildTHItemInfoList repeat the resolution for every item
 * of a record. Labels are templates whose placeholder characters ConvertString fills from the
 * record's weighting, detector and integration settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using CommunityToolkit.Mvvm.DependencyInjection;

/// <summary>
/// Maps time history flags to display text
/// </summary>
namespace BrireTo.SDK.LorvaDex.Legacy {
    /// <summary>
    /// Nearly every member is static; an instance only carries the metric lists below and the
    /// BuildTHItemInfoList method.
    /// </summary>
    public class TimeHistoryOptions {
        /// <summary>
        /// Catalogue of every metric. Each entry ties an id to flag, the flag word (One, Two or
        /// Three) that holds its bit, and to option, the mask for that bit within the word. Type
        /// separates dB, normal and octave-band metrics, label is the unconverted template, and
        /// length is what GetTHOptionLabelLength reports. Lookups by flag and bit, or by id, return
        /// the first match, so each (flag, option) pair and each id must appear only once. An
        /// entry's position is also its order, so moving entries changes that order.
        /// </summary>
        static readonly stTHOptionInfo_t[] _thOptions =
        new stTHOptionInfo_t[] {
            new stTHOptionInfo_t() {
                // In this label '$' becomes the frequency-weighting letter and '*' the detector
                // letter, or nothing when integration is 0. With C weighting, the slow detector
                // and non-zero integration it therefore reads "LCSeq".
                id = THOptionId.Leq
                , flag = THOptionFlag.One
                , option = (uint)THOptions1.ID_TH_LEQ
                , type = THOptionType.dB
                , label = "L$*eq"
                , length = 7
            },
            new stTHOptionInfo_t() {
                id = THOptionId.Lmax
                , flag = THOptionFlag.One
                , option = (uint)THOptions1.ID_TH_LMAX
                , type = THOptionType.dB
                , label = "L$#max"
                , length = 7
            },
            new stTHOptionInfo_t() {
                id = THOptionId.Lpeak
                , flag = THOptionFlag.One
                , option = (uint)THOptions1.ID_TH_LPEAK
                , type = THOptionType.dB
                , label = "L^peak"
                , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Lmin
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_LMIN
                 , type = THOptionType.dB
                 , label = "L$#min"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_SPL
                , type = THOptionType.dB
                , label = "L$#"
                , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.CMinusA
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_CMINUSA
                 , type = THOptionType.dB
                 , label = "LC*eq-LA*eq"
                 , length = 12
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.LeqA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_ALEQ
                 , type = THOptionType.dB
                 , label = "LA*eq"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.PeakA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_APEAK
                 , type = THOptionType.dB
                 , label = "LApeak"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLmaxA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_ASLOWMAX
                 , type = THOptionType.dB
                 , label = "LASmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLmaxA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AFASTMAX
                 , type = THOptionType.dB
                 , label = "LAFmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLmaxA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AIMPLMAX
                 , type = THOptionType.dB
                 , label = "LAImax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLminA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_ASLOWMIN
                 , type = THOptionType.dB
                 , label = "LASmin",
                 length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLminA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AFASTMIN
                 , type = THOptionType.dB
                 , label = "LAFmin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLminA
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AIMPLMIN
                 , type = THOptionType.dB
                 , label = "LAImin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ASlowSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_ASLOWSPL
                 , type = THOptionType.dB
                 , label = "LAS"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.AFastSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AFASTSPL
                 , type = THOptionType.dB
                 , label = "LAF"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.AImplSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_AIMPLSPL
                 , type = THOptionType.dB
                 , label = "LAI"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.LeqC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CLEQ
                 , type = THOptionType.dB
                 , label = "LC*eq"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.PeakC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CPEAK
                 , type = THOptionType.dB
                 , label = "LCpeak"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLmaxC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CSLOWMAX
                 , type = THOptionType.dB
                 , label = "LCSmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLmaxC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CFASTMAX
                 , type = THOptionType.dB
                 , label = "LCFmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLmaxC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CIMPLMAX
                 , type = THOptionType.dB
                 , label = "LCImax"
                 , length = 7
             },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLminC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CSLOWMIN
                 , type = THOptionType.dB
                 , label = "LCSmin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLminC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CFASTMIN
                 , type = THOptionType.dB
                 , label = "LCFmin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLminC
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CIMPLMIN
                 , type = THOptionType.dB
                 , label = "LCImin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.CSlowSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CSLOWSPL
                 , type = THOptionType.dB
                 , label = "LCS"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.CFastSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CFASTSPL
                 , type = THOptionType.dB
                 , label = "LCF"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.CImplSPL
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_CIMPLSPL
                 , type = THOptionType.dB
                 , label = "LCI"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.LeqZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZLEQ
                 , type = THOptionType.dB
                 , label = "LZ*eq"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.PeakZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZPEAK
                 , type = THOptionType.dB
                 , label = "LZpeak"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLmaxZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZSLOWMAX
                 , type = THOptionType.dB
                 , label = "LZSmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLmaxZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZFASTMAX
                 , type = THOptionType.dB
                 , label = "LZFmax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLmaxZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZIMPLMAX
                 , type = THOptionType.dB
                 , label = "LZImax"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.SlowLminZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZSLOWMIN
                 , type = THOptionType.dB
                 , label = "LZSmin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.FastLminZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZFASTMIN
                 , type = THOptionType.dB
                 , label = "LZFmin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ImpLminZ
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZIMPLMIN
                 , type = THOptionType.dB
                 , label = "LZImin"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ZSlowSPL
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZSLOWSPL
                 , type = THOptionType.dB
                 , label = "LZS"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ZFastSPL
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZFASTSPL
                 , type = THOptionType.dB
                 , label = "LZF"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ZImplSPL
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ZIMPLSPL
                 , type = THOptionType.dB
                 , label = "LZI"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ltm5
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_LTM5
                 , type = THOptionType.dB
                 , label = "LAFtm5"
                 , length = 7
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.LTWA1
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_LTWA1
                 , type = THOptionType.dB
                 , label = "TWA1"
                 , length = 5
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.LTWA2
                 , flag = THOptionFlag.One
                 , option = (uint)THOptions1.ID_TH_LTWA2
                 , type = THOptionType.dB
                 , label = "TWA2"
                 , length = 5
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBALeq11
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBALEQ11
                 , type = THOptionType.FullOctave
                 , label = "1/1 L@*eq"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBAMax11
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBAMAX11
                 , type = THOptionType.FullOctave
                 , label = "1/1 L@#max"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBAMin11
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBAMIN11
                 , type = THOptionType.FullOctave
                 , label = "1/1 L@#min"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBALeq13
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBALEQ13
                 , type = THOptionType.ThirdOctave
                 , label = "1/3 L@*eq"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBAMax13
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBAMAX13
                 , type = THOptionType.ThirdOctave
                 , label = "1/3 L@#max"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBAMin13
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBAMIN13
                 , type = THOptionType.ThirdOctave
                 , label = "1/3 L@#min"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBASPL11
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBASPL11
                 , type = THOptionType.FullOctave
                 , label = "1/1 L@#"
                 , length = 8
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.OBASPL13
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_OBASPL13
                 , type = THOptionType.ThirdOctave
                 , label = "1/3 L@#"
                 , length = 8
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.AvgWindSpeed
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_WINDSPD
                 , type = THOptionType.Normal
                 , label = "Wind Spd."
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.GustDir
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_GUSTDIR
                 , type = THOptionType.Normal
                 , label = "Gust Dir."
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.GustSpeed
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_GUSTSPEED
                 , type = THOptionType.Normal
                 , label = "Gust Spd."
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC1Avg
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ADC1AVG
                 , type = THOptionType.Normal
                 , label = "ADC1Avg"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC1Max
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC1MAX
                 , type = THOptionType.Normal
                 , label = "ADC1Max"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC1Min
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC1MIN
                 , type = THOptionType.Normal
                 , label = "ADC1Min"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC2Avg
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_ADC2AVG
                 , type = THOptionType.Normal
                 , label = "ADC2Avg"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC2Max
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC2MAX
                 , type = THOptionType.Normal
                 , label = "ADC2Max"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC2Min
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC2MIN
                 , type = THOptionType.Normal
                 , label = "ADC2Min"
                 , length = 10
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.PreampHumidity
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_2102HUMIDITY
                 , type = THOptionType.Normal
                 , label = "PreampHum"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.PreampTemperature
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_2102TEMPERATURE
                 , type = THOptionType.Normal
                 , label = "PreampTemp"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ExtPower
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_EXTPOWER
                 , type = THOptionType.Normal
                 , label = "Ext. Power"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Battery
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_BATTERY
                 , type = THOptionType.Normal
                 , label = "Battery"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.IntTemp
                 , flag = THOptionFlag.Two
                 , option = (uint)THOptions2.ID_TH_INTTEMP
                 , type = THOptionType.Normal
                 , label = "Int. Temp"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC3Avg
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC3AVG
                 , type = THOptionType.Normal
                 , label = "ADC3Avg"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC3Max
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC3MAX
                 , type = THOptionType.Normal
                 , label = "ADC3Max"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.ADC3Min
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_ADC3MIN
                 , type = THOptionType.Normal
                 , label = "ADC3Min"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.AvgWindDir
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_AVG_WIN_DIR
                 , type = THOptionType.Normal
                 , label = "Avg Wind Dir."
                 , length = 14
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.RainMaxIntensity
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_RAIN_MAX_INTENSITY
                 , type = THOptionType.Normal
                 , label = "Weather5"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.HailMaxIntensity
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_HAIL_MAX_INTENSITY
                 , type = THOptionType.Normal
                 , label = "Weather6"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Dur_Frac
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_DUR_FRAC
                 , type = THOptionType.Normal
                 , label = "Tms"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Wslowspl
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_WSLOWSPL
                 , type = THOptionType.dB
                 , label = "L$S"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Wfastspl
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_WFASTSPL
                 , type = THOptionType.dB
                 , label = "L$F"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Wimplspl
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_WIMPLSPL
                 , type = THOptionType.dB
                 , label = "L$I"
                 , length = 4
            },
           new stTHOptionInfo_t() {
                 id = THOptionId.Wimplminusleq
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_WIMPLMINUSLEQ
                 , type = THOptionType.dB
                 , label = "L$Ieq-L$eq"
                 , length = 11
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln1
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN1
                 , type = THOptionType.Normal
                 , label = "Ln1"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln2
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN2
                 , type = THOptionType.Normal
                 , label = "Ln2"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln3
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN3
                 , type = THOptionType.Normal
                 , label = "Ln3"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln4
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN4
                 , type = THOptionType.Normal
                 , label = "Ln4"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln5
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN5
                 , type = THOptionType.Normal
                 , label = "Ln5"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.Ln6
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_LN6
                 , type = THOptionType.Normal
                 , label = "Ln6"
                 , length = 4
            },
            new stTHOptionInfo_t() {
                 id = THOptionId.RunningLeq
                 , flag = THOptionFlag.Three
                 , option = (uint)THOptions3.ID_TH_RUNNING_LEQ
                 , type = THOptionType.dB
                 , label = "RunningLeq"
                 , length = 11
            }

        };
        /// <summary>
        /// Returns the shared array itself rather than a copy. Callers therefore see the order
        /// values written by the static constructor, and any write to an element changes the table
        /// for every caller.
        /// </summary>
        public static stTHOptionInfo_t[] THOptions { get => _thOptions; }

        /// <summary>
        /// The table lists the metrics in their grouped order: a metric's order is its place in it.
        /// </summary>
        static TimeHistoryOptions() {
            // Runs once, before the class is first used, so every lookup below already sees
            // numbered entries. Order equals the array index: the entry at position 5
            // (LC*eq-LA*eq) gets order 5.
            for (int i = 0; i < _thOptions.Length; i++) {
                _thOptions[i].order = i;
            }
        }

        /// <summary>
        /// Settings assigned explicitly; this stays null until Cache is set.
        /// </summary>
        private static IPersistenceManager _cache;
        /// <summary>
        /// The application's settings (the registered IPersistenceManager unless one is set).
        /// </summary>
        public static IPersistenceManager Cache {
            // Without an assigned value, each read resolves the service from Ioc.Default again
            // instead of keeping the result. Assigning null falls back to that lookup.
            get => _cache ?? Ioc.Default.GetService<IPersistenceManager>();
            set => _cache = value;
        }

        /// <summary>
        /// Per recorded metric (in record order): its THOptions index and its grouped order.
        /// </summary>
        public List<int> MetricsArrayIndexes { get; } = new List<int>();
        public List<int> MetricsOrderMapping { get; } = new List<int>();
        /// <summary>
        /// Every metric in grouped order: (id, label).
        /// </summary>
        public List<Tuple<THOptionId, string>> MetricsAllOrdered { get; } = _thOptions.Select(o => Tuple.Create(o.id, o.label)).ToList();

        /// <summary>
        /// Maps a table index to its order and returns -1 for an index outside the table instead of
        /// throwing. Because order is the index, a valid ndx returns itself.
        /// </summary>
        public static int GetOrder(int ndx) {
            return ndx >= 0 && ndx < THOptions.Length ? THOptions[ndx].order : -1;
        }

        /// <summary>
        /// Resolves the item through the record's time-history manager; see the overload below.
        /// </summary>
        public static int GetSelectionIndex(SlmRecord rec, int item) {
            return GetSelectionIndex(rec.THMngr, item);
        }

        /// <summary>
        /// Converts a record's 1-based item number into a table index by counting enabled bits.
        /// Bits are scanned from low to high in THFlags1, then THFlags2, then THFlags3, and the bit
        /// at which the count reaches item is passed to GetItemIndex. Example: with THFlags1 =
        /// 0b101 and item 2, bit 0 counts as 1 and bit 2 as 2, so the result is the entry with flag
        /// One and option 4. Returns -1 when fewer than item bits are set or when the matching bit
        /// has no table entry.
        /// </summary>
        public static int GetSelectionIndex(TimeHistoryManager thMngr, int item) {
            //
            /* Given a 1-based item number, get the index into THOptions */
            //
            int ret = -1;
            bool done = false;
            // A uint holds 32 bits, so each flag word covers 32 scan positions.
            int num_bits = 8 * sizeof(uint);
            uint mask = 1;
            // Three words give 96 positions: j below 32 reads THFlags1, 32 to 63 reads THFlags2,
            // and 64 to 95 reads THFlags3.
            int num_rows = 3 * num_bits;
            int num_found = 0;
            THOptionFlag flag;
            // Stops as soon as the item is found or once all 96 positions have been scanned.
            for (int j = 0; j < num_rows && !done; j++) {
                if (j < num_bits) {
                    flag = THOptionFlag.One;
                    // The one running mask is tested against whichever word j selects, and only
                    // set bits advance the count.
                    if (0 < (thMngr.THFlags1 & mask)) {
                        num_found++;
                    }
                }
                else if (j < (2 * num_bits)) {
                    flag = THOptionFlag.Two;
                    if (0 < (thMngr.THFlags2 & mask)) {
                        num_found++;
                    }
                }
                else {
                    flag = THOptionFlag.Three;
                    if (0 < (thMngr.THFlags3 & mask)) {
                        num_found++;
                    }
                }

                // For item 1 or more, the count can reach item only on a set bit, so flag and mask
                // name that bit. The search stops here even if GetItemIndex finds no entry.
                if (num_found == item) {
                    ret = GetItemIndex(flag, mask);
                    done = true;
                }
                else {
                    // After bit 31 the shift overflows to 0, so mask restarts at 1 for the first
                    // bit of the next flag word. Without this reset, THFlags2 and THFlags3 would
                    // never be tested.
                    mask <<= 1;
                    if (0 == mask)
                        mask = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Linear scan for the first entry whose flag word and bit mask both match exactly. Returns
        /// -1 when no entry matches.
        /// </summary>
        public static int GetItemIndex(THOptionFlag flag, uint bitmask) {
            int ret = -1;
            for (int i = 0; i < THOptions.Length; i++) {
                if (THOptions[i].flag == flag
                    && THOptions[i].option == bitmask) {
                    ret = i;
                    break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Linear scan by id that returns the first matching position, or -1 when the id is not in
        /// the table.
        /// </summary>
        public static int GetItemIndex(THOptionId id) {
            int ret = -1;
            for (int i = 0; i < THOptions.Length; i++) {
                if (THOptions[i].id == id) {
                    ret = i;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// An index outside the table yields the enum's zero value instead of throwing.
        /// </summary>
        public static THOptionType GetTHOptionType(int ndx) {
            THOptionType rv = 0;
            if (ndx >= 0 && ndx < THOptions.Length) {
                rv = THOptions[ndx].type;
            }
            return rv;
        }

        /// <summary>
        /// Convenience overload that discards the table index reported by the full overload.
        /// </summary>
        public static int GetValueIndex(SlmRecord rec, THOptionId id) {
            int ndx = 0;
            return GetValueIndex(rec, id, ref ndx);
        }

        /// <summary>
        /// Finds where metric id sits among the record's non-octave values. It resolves items 1, 2,
        /// ... in record order, skips octave-band types and unresolvable items, and counts the rest
        /// from 0 until id appears. Example: items Leq, a 1/1 octave metric, then Lmax give 1 for
        /// Lmax. Returns -1 when id is not recorded or is an octave metric. On success ndx holds
        /// id's table index; otherwise it holds the result of the last item tried.
        /// </summary>
        public static int GetValueIndex(SlmRecord rec, THOptionId id, ref int ndx) { 
            //
            // return index into data element arrays
            //
            int ret = -1;
            bool done = false;
            // The bound is the table size, not the record's item count. Item numbers beyond the
            // enabled bits resolve to -1 and are passed over.
            for (int i = 0; i < THOptions.Length && !done; i++) {
                // Item numbers are 1-based, hence i + 1.
                ndx = GetSelectionIndex(rec, i + 1);
                if (ndx >= 0) {
                    
                    switch (GetTHOptionType(ndx)) {
                        case THOptionType.FullOctave:
                        case THOptionType.ThirdOctave:
                            break;
                        case THOptionType.dB:
                        case THOptionType.Normal:
                        default:
                            // ret starts at -1, so the first counted metric gets position 0.
                            ret++;
                            if (THOptions[ndx].id == id) {
                                done = true;
                            }
                            break;
                    }                    
                }
            }
            // done is true only when id matched. Running out of items therefore gives -1 even
            // though ret has counted other metrics.
            return done ? ret : -1;
        }
        
        /// <summary>
        /// Clears ids and refills it with the recorded metrics' ids in record order, then returns
        /// the count. Octave-band metrics are kept only when includeOba is true, and items that
        /// resolve to no table entry are dropped. The count can therefore be lower than
        /// NumTimeHistoryItems.
        /// </summary>
        public static int BuildTHSelectionList(SlmRecord rec, IList<THOptionId> ids, bool includeOba) {
            int nTH = 0;
            int ndx = 0;
            // The caller's list is emptied first, so it never keeps entries from an earlier call.
            ids.Clear();
            // Items 1 to NumTimeHistoryItems are resolved one by one, and each resolution rescans
            // the flag words from bit 0.
            nTH = rec.THMngr.NumTimeHistoryItems;
            for (int i = 0; i < nTH; i++) {
                ndx = GetSelectionIndex(rec, i + 1);
                if (ndx >= 0) {
                    switch (GetTHOptionType(ndx)) {
                        case THOptionType.FullOctave:
                        case THOptionType.ThirdOctave:
                            // continue moves on to the next item, leaving the octave metric out.
                            if (!includeOba) {
                                continue;
                            }
                            else {
                                ids.Add(THOptions[ndx].id);
                            }
                            break;
                        case THOptionType.dB:
                        case THOptionType.Normal:
                        default:
                            ids.Add(THOptions[ndx].id);
                            break;
                    }
                }
            }
            return ids.Count;
        }
        /// <summary>
        /// The recorded metrics; minimal leaves their labels as the table holds them (no weighting
        /// or detector filled in).
        /// </summary>
        public IList<stTHItemInfo_t> BuildTHItemInfoList(SlmRecord rec, bool includeOba = true, bool minimal = false) {
            // Follows the same walk as BuildTHSelectionList but builds full item descriptions.
            // Unlike that method, it is an instance method and returns a new list instead of
            // filling the caller's. Each item carries its table index, id, type, unit type and
            // order. Its label is converted with the record's settings, or left as the raw
            // template such as "L$*eq" when minimal is true.
            var ret = new List<stTHItemInfo_t>();
            int N = rec.THMngr.NumTimeHistoryItems;
            for (int i = 0; i < N; i++) {
                int ndx = GetSelectionIndex(rec, i + 1);
                // An item that resolves to no entry is skipped, and the rest of the list is still
                // built.
                if (ndx < 0) {
                    continue;
                }
                var type = GetTHOptionType(ndx);
                // Octave-band metrics pass only when includeOba is true; every other type always
                // passes.
                if (includeOba ||
                    (type != THOptionType.FullOctave 
                    && type != THOptionType.ThirdOctave)) {   
                    // order comes from the table, so sorting the result by it restores the table's
                    // grouped order whatever the record's bit order.
                    var item = new stTHItemInfo_t() {
                        ndx = ndx,
                        id = THOptions[ndx].id,
                        type = type,
                        unitType = THOptions[ndx].unitType,
                        label = minimal ? THOptions[ndx].label : GetTHOptionLabel(rec, ndx),
                        order = THOptions[ndx].order
                    };
                    ret.Add(item);
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the offset of id's numeric value from Ln1 when it lies between Ln1 and Ln6
        /// inclusive, so Ln1 gives 0. Any other id gives -1. The test compares enum values, so it
        /// depends on Ln1 to Ln6 being numbered within that range.
        /// </summary>
        public static int IsTHLnStatistic(THOptionId id) {
            //
            // return value is the statistic
            //
            int ret = -1;
            // The range check and the subtraction both use the ids' numeric values.
            if (id >= THOptionId.Ln1 && id <= THOptionId.Ln6) {
                ret = (int)id - (int)THOptionId.Ln1;
            }
            return ret;
        }

        /// <summary>
        /// Fills a label template with letters taken from the record. '$' becomes the
        /// frequency-weighting letter, '@' the octave-band weighting letter and '^' the
        /// peak-weighting letter. '#' and '*' become the detector letter, except that '*' is
        /// dropped when the record's integration value is 0. Example: "1/1 L@#max" with octave
        /// weighting Z and the fast detector becomes "1/1 LZFmax". All other characters pass
        /// through unchanged.
        /// </summary>
        public static string ConvertString(SlmRecord rec, string strIn) {
            //
            /*
				In this string # is fast, $ is slow, ^ is peak, and * is the current detector (used in level vs time
				overload records.) and @ is the weighting that's currently being used for the (#) and (*) detectors*/

            string sSlowWgt;
            // Frequency weightings other than A, C and Z fall back to A.
            switch (rec.FrequencyWeighting) {
                case RmsWeightId.A:
                    sSlowWgt = "A";
                    break;
                case RmsWeightId.C:
                    sSlowWgt = "C";
                    break;
                case RmsWeightId.Z:
                    sSlowWgt = "Z";
                    break;
                default:
                    sSlowWgt = "A";
                    break;
            }

            // Unlike the other weightings, an unknown peak weighting falls back to Z.
            string sPeakWgt;
            switch (rec.PeakWeighting) {
                case PeakWeightId.A:
                    sPeakWgt = "A";
                    break;
                case PeakWeightId.C:
                    sPeakWgt = "C";
                    break;
                case PeakWeightId.Z:
                    sPeakWgt = "Z";
                    break;
                default:
                    sPeakWgt = "Z";
                    break;
            }

            // Octave-band weightings other than A, C and Z fall back to A.
            string sObaWgt;
            switch (rec.ObaWeightIndex) {
                case WeightingNdx.A:
                    sObaWgt = "A";
                    break;
                case WeightingNdx.C:
                    sObaWgt = "C";
                    break;
                case WeightingNdx.Z:
                    sObaWgt = "Z";
                    break;
                default:
                    sObaWgt = "A";
                    break;
            }

            // Detectors other than impulse, fast and slow fall back to F.
            string sDetector;
            switch (rec.Detector) {
                case DetectorId.Impulse:
                    sDetector = "I";
                    break;
                case DetectorId.Fast:
                    sDetector = "F";
                    break;
                case DetectorId.Slow:
                    sDetector = "S";
                    break;
                default:
                    sDetector = "F";
                    break;
            }

            // StringBuilder.Replace substitutes every occurrence. The inserted letters are never
            // placeholder characters, so later replacements cannot alter earlier ones.
            var ret = new StringBuilder(strIn);
            // This removal must run before '*' is replaced with the detector below; otherwise no
            // '*' would be left to remove. With integration 0, "LC*eq-LA*eq" becomes "LCeq-LAeq".
            if (0 == (int)rec.Integration) {

                ret.Replace("*", "");
            }

            // '#' and '*' both take the detector letter, so with the impulse detector "L$#max"
            // reads "L$Imax" before the weighting step.
            ret.Replace("#", sDetector);
            ret.Replace("*", sDetector);

            /* need to determine of RMS weighting */
            ret.Replace("$", sSlowWgt);
            // In the table, only the octave-band labels carry '@'.
            ret.Replace("@", sObaWgt);
            // In the table, '^' appears only in the plain peak label, so with C peak weighting
            // "L^peak" reads "LCpeak".
            ret.Replace("^", sPeakWgt);
            return ret.ToString();
        }


        /// <summary>
        /// Returns the converted label for a table index, or null when the index is outside the
        /// table. ConvertString reads the record's settings, so the same index can give different
        /// text for different records.
        /// </summary>
        public static string GetTHOptionLabel(SlmRecord rec, int ndx) { 
            string rv = null;
            // Out-of-range indexes skip the conversion, so rv stays null.
            if (ndx >= 0 && ndx < THOptions.Length) {
                string label = THOptions[ndx].label;
                rv = ConvertString(rec, label);
            }
            return rv;
        }

        /// <summary>
        /// Returns the stored length for a table index, or 0 outside the table. The value is not
        /// recomputed from the converted label: it is fixed per entry, for example 7 for L$*eq and
        /// 12 for LC*eq-LA*eq.
        /// </summary>
        public static int GetTHOptionLabelLength(int ndx) {
            int rv = 0;
            if (ndx >= 0 && ndx < THOptions.Length) {
                rv = THOptions[ndx].length;
            }
            return rv;
        }
    }

}
