/*
 * Plain mutable pair of double coordinates, x and y, for one chart point.
 */
namespace BrireTo.SelmeVex.G4.Core
{
    public class ChartPoint
    {
        public double x { get; set; }
        public double y { get; set; }
    }
}
