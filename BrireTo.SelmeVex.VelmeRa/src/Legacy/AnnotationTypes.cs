/*
 * Four annotation kinds numbered 0 to 3 in declaration order.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AnnotationTypes
    {
        MeterNote = 0,
        ChartNote,
        MissingData,
        RepeatedData
    }
}
