/*
 * Public fields for a named series with a min–max value range and a column count.
 */
namespace BrireTo.SelmeVex.G4.Core
{
    public class HeatSeries
    {
        public double min;
        public double max;
        public int colCount;
        public string name;
    }
}
