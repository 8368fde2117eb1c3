/*
 * Lists the measures an alarm can be based on, with fixed int values 0 to 9. Each value carries a
 * DisplayString attribute with a literal Name and a resource key, taken by nameof from SR, the
 * alias of the MimeMex resources. Each P-prefixed value is followed by an unprefixed one whose
 * resource key ends in Measured.
 */
using BrireTo.SDK.LorvaDex.Interface;
using SR = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SDK.LorvaDex.Core;

public enum AlarmSource : int
{
    [DisplayString(nameof(SR.Dose), DisplayStringType.DisplayString, Name = "P. Dose")]  
    PDose = 0,

    [DisplayString(nameof(SR.DoiseMeasured), DisplayStringType.DisplayString, Name = "Dose")]
    Dose = 1,

    [DisplayString(nameof(SR.Twa), DisplayStringType.DisplayString, Name = "P. Twa")]
    PTwa = 2,

    [DisplayString(nameof(SR.TwaMeasured), DisplayStringType.DisplayString, Name = "Twa")]
    Twa = 3,

    [DisplayString(nameof(SR.LepD), DisplayStringType.DisplayString, Name = "P. Lep,d")]
    PLepd = 4,  

    [DisplayString(nameof(SR.LepDMeasured), DisplayStringType.DisplayString, Name = "Lep,d")]
    Lepd = 5,   

    [DisplayString(nameof(SR.LAeq), DisplayStringType.DisplayString, Name = "LAeq")]
    LAeq = 6,

    [DisplayString(nameof(SR.Lavg), DisplayStringType.DisplayString, Name = "Lavg")]
    Lavg = 7,

    [DisplayString(nameof(SR.C_Peak), DisplayStringType.DisplayString, Name = "LCpk")]
    LCpk = 8,

    [DisplayString(nameof(SR.Z_Peak), DisplayStringType.DisplayString, Name = "LZpk")]
    LZpk = 9
}
