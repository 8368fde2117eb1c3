/*
 * Three timers numbered 0 to 2, with One as 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum BlockTimer
    {
        One = 0,
        Two,
        Three
    }
}
