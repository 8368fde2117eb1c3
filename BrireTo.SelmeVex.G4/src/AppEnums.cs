/*
 * Declares two enums for view choices: showing all meters or one, and a normal or CalCheck history
 * view.
 */
namespace BrireTo.SelmeVex.G4
{
    public enum ShowMeter
    {
        All,
        One
    }

    public enum ViewHistory
    {
        Normal,
        CalCheck
    }
}
