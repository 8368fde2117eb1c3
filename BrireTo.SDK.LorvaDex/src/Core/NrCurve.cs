
/*
 * Declares one enum member for each NR curve from NR-75 to NR-5. Each member carries a
 * DisplayString attribute whose text is that curve's "NR-" label. No member has an explicit value,
 * so declaration order alone ties each value to its label. The curve members are followed by
 * Count.
 */
namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Members run from NR-75 down to NR-5 in steps of 1, so the underlying value 0 is NR-75 and a
/// member's value is 75 minus its NR number. For example, Nr40 is 35.
/// </summary>
public enum NrCurve
{
    /// <summary>
    /// Nr75 comes first, so it is 0. This anchors the rule that a member's value is 75 minus its NR
    /// number.
    /// </summary>
    [DisplayString("NR-75", DisplayStringType.DisplayString)]
    Nr75,
    [DisplayString("NR-74", DisplayStringType.DisplayString)]
    Nr74,
    /// <summary>
    /// The member name differs from its neighbours' pattern, but the display string follows the
    /// sequence, and callers refer to it by this exact name.
    /// </summary>
    [DisplayString("NR-73", DisplayStringType.DisplayString)]
    Nrc73,
    /// <summary>
    /// Nr72 is 3 because Nrc73 just above it takes 2. A member's name plays no part in its
    /// numbering, only its position does.
    /// </summary>
    [DisplayString("NR-72", DisplayStringType.DisplayString)]
    Nr72,
    [DisplayString("NR-71", DisplayStringType.DisplayString)]
    Nr71,
    [DisplayString("NR-70", DisplayStringType.DisplayString)]
    Nr70,
    [DisplayString("NR-69", DisplayStringType.DisplayString)]
    Nr69,
    [DisplayString("NR-68", DisplayStringType.DisplayString)]
    Nr68,
    [DisplayString("NR-67", DisplayStringType.DisplayString)]
    Nr67,
    [DisplayString("NR-66", DisplayStringType.DisplayString)]
    Nr66,
    [DisplayString("NR-65", DisplayStringType.DisplayString)]
    Nr65,
    [DisplayString("NR-64", DisplayStringType.DisplayString)]
    Nr64,
    [DisplayString("NR-63", DisplayStringType.DisplayString)]
    Nr63,
    [DisplayString("NR-62", DisplayStringType.DisplayString)]
    Nr62,
    [DisplayString("NR-61", DisplayStringType.DisplayString)]
    Nr61,
    /// <summary>
    /// Nr60 is 15 (75 minus 60). Inserting or removing any member above this line would shift this
    /// value by one, along with every member below it and Count.
    /// </summary>
    [DisplayString("NR-60", DisplayStringType.DisplayString)]
    Nr60,
    [DisplayString("NR-59", DisplayStringType.DisplayString)]
    Nr59,
    [DisplayString("NR-58", DisplayStringType.DisplayString)]
    Nr58,
    [DisplayString("NR-57", DisplayStringType.DisplayString)]
    Nr57,
    [DisplayString("NR-56", DisplayStringType.DisplayString)]
    Nr56,
    [DisplayString("NR-55", DisplayStringType.DisplayString)]
    Nr55,
    [DisplayString("NR-54", DisplayStringType.DisplayString)]
    Nr54,
    [DisplayString("NR-53", DisplayStringType.DisplayString)]
    Nr53,
    [DisplayString("NR-52", DisplayStringType.DisplayString)]
    Nr52,
    [DisplayString("NR-51", DisplayStringType.DisplayString)]
    Nr51,
    /// <summary>
    /// Nr50 is 25. Each step down the list adds one to the value and takes one from the NR number,
    /// so Nr50 and Nr40 are 10 apart in both label and value.
    /// </summary>
    [DisplayString("NR-50", DisplayStringType.DisplayString)]
    Nr50,
    [DisplayString("NR-49", DisplayStringType.DisplayString)]
    Nr49,
    [DisplayString("NR-48", DisplayStringType.DisplayString)]
    Nr48,
    [DisplayString("NR-47", DisplayStringType.DisplayString)]
    Nr47,
    [DisplayString("NR-46", DisplayStringType.DisplayString)]
    Nr46,
    [DisplayString("NR-45", DisplayStringType.DisplayString)]
    Nr45,
    [DisplayString("NR-44", DisplayStringType.DisplayString)]
    Nr44,
    [DisplayString("NR-43", DisplayStringType.DisplayString)]
    Nr43,
    [DisplayString("NR-42", DisplayStringType.DisplayString)]
    Nr42,
    [DisplayString("NR-41", DisplayStringType.DisplayString)]
    Nr41,
    [DisplayString("NR-40", DisplayStringType.DisplayString)]
    Nr40,
    [DisplayString("NR-39", DisplayStringType.DisplayString)]
    Nr39,
    [DisplayString("NR-38", DisplayStringType.DisplayString)]
    Nr38,
    [DisplayString("NR-37", DisplayStringType.DisplayString)]
    Nr37,
    [DisplayString("NR-36", DisplayStringType.DisplayString)]
    Nr36,
    [DisplayString("NR-35", DisplayStringType.DisplayString)]
    Nr35,
    [DisplayString("NR-34", DisplayStringType.DisplayString)]
    Nr34,
    [DisplayString("NR-33", DisplayStringType.DisplayString)]
    Nr33,
    [DisplayString("NR-32", DisplayStringType.DisplayString)]
    Nr32,
    [DisplayString("NR-31", DisplayStringType.DisplayString)]
    Nr31,
    /// <summary>
    /// Nr30 is 45. A label and its member only stay paired while both sit on the same member, so
    /// reordering members moves values but not labels.
    /// </summary>
    [DisplayString("NR-30", DisplayStringType.DisplayString)]
    Nr30,
    [DisplayString("NR-29", DisplayStringType.DisplayString)]
    Nr29,
    [DisplayString("NR-28", DisplayStringType.DisplayString)]
    Nr28,
    [DisplayString("NR-27", DisplayStringType.DisplayString)]
    Nr27,
    [DisplayString("NR-26", DisplayStringType.DisplayString)]
    Nr26,
    [DisplayString("NR-25", DisplayStringType.DisplayString)]
    Nr25,
    [DisplayString("NR-24", DisplayStringType.DisplayString)]
    Nr24,
    [DisplayString("NR-23", DisplayStringType.DisplayString)]
    Nr23,
    [DisplayString("NR-22", DisplayStringType.DisplayString)]
    Nr22,
    [DisplayString("NR-21", DisplayStringType.DisplayString)]
    Nr21,
    [DisplayString("NR-20", DisplayStringType.DisplayString)]
    Nr20,
    [DisplayString("NR-19", DisplayStringType.DisplayString)]
    Nr19,
    [DisplayString("NR-18", DisplayStringType.DisplayString)]
    Nr18,
    [DisplayString("NR-17", DisplayStringType.DisplayString)]
    Nr17,
    [DisplayString("NR-16", DisplayStringType.DisplayString)]
    Nr16,
    [DisplayString("NR-15", DisplayStringType.DisplayString)]
    Nr15,
    [DisplayString("NR-14", DisplayStringType.DisplayString)]
    Nr14,
    [DisplayString("NR-13", DisplayStringType.DisplayString)]
    Nr13,
    [DisplayString("NR-12", DisplayStringType.DisplayString)]
    Nr12,
    [DisplayString("NR-11", DisplayStringType.DisplayString)]
    Nr11,
    [DisplayString("NR-10", DisplayStringType.DisplayString)]
    Nr10,
    /// <summary>
    /// From here the labels have a single digit with no padding, such as NR-9, while the values
    /// keep rising by one, so Nr9 is 66.
    /// </summary>
    [DisplayString("NR-9", DisplayStringType.DisplayString)]
    Nr9,
    [DisplayString("NR-8", DisplayStringType.DisplayString)]
    Nr8,
    [DisplayString("NR-7", DisplayStringType.DisplayString)]
    Nr7,
    [DisplayString("NR-6", DisplayStringType.DisplayString)]
    Nr6,
    /// <summary>
    /// Nr5 is the last curve, at 70, so the Count that follows is 71. A curve added after this line
    /// but before Count leaves every earlier value unchanged and raises Count by one.
    /// </summary>
    [DisplayString("NR-5", DisplayStringType.DisplayString)]
    Nr5,

    /// <summary>
    /// Count equals the number of curves (71) only while it stays last and every member keeps its
    /// implicit value.
    /// </summary>
    Count //make sure this is the last entry
}
