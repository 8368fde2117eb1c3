/*
 * Value kinds numbered 0 to 12 by explicit values, with Unknown as 0, the default of an unset
 * field, so inserting a member shifts no other.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum DataType
    {
        Unknown = 0,
        Int = 1,
        UInt = 2,
        Float = 3,
        FloatSeries = 4,
        FloatWithFlags = 5,
        String = 6,
        ByteSeries = 7,
        UIntSeries = 8,
        Enumeration = 9,
        UIntWithFlags = 10,
        AnyDataSeries = 11,
        B64String = 12,
    }
}
