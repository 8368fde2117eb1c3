/*
 * Three label styles numbered 0 to 2, with NoHz as 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum LabelFormat
    {
        NoHz = 0,
        WithHz = 1,
        Abreviated = 2
    }

}
