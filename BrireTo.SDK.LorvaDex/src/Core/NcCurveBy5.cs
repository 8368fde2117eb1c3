
/*
 * Lists noise criterion curves from NC-70 down to NC-15 in steps of 5, each tagged with its
 * display text, and ends with a Count member.
 */
namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Members take values 0 to 11 in the declared order, so Nc70 is 0 and Nc15 is 11.
/// </summary>
public enum NcCurveBy5
{
    [DisplayString("NC-70", DisplayStringType.DisplayString)]
    Nc70,
    [DisplayString("NC-65", DisplayStringType.DisplayString)]
    Nc65,
    [DisplayString("NC-60", DisplayStringType.DisplayString)]
    Nc60,
    [DisplayString("NC-55", DisplayStringType.DisplayString)]
    Nc55,
    [DisplayString("NC-50", DisplayStringType.DisplayString)]
    Nc50,
    [DisplayString("NC-45", DisplayStringType.DisplayString)]
    Nc45,
    [DisplayString("NC-40", DisplayStringType.DisplayString)]
    Nc40,
    [DisplayString("NC-35", DisplayStringType.DisplayString)]
    Nc35,
    [DisplayString("NC-30", DisplayStringType.DisplayString)]
    Nc30,
    [DisplayString("NC-25", DisplayStringType.DisplayString)]
    Nc25,
    [DisplayString("NC-20", DisplayStringType.DisplayString)]
    Nc20,
    [DisplayString("NC-15", DisplayStringType.DisplayString)]
    Nc15,

    /// <summary>
    /// Count is 12 only while it stays last, because each member takes the next value after the one
    /// above it.
    /// </summary>
    Count //make sure this is the last entry
}
