/*
 * Plain mutable holder of a min/max range, column count, name, key and isOba13 flag.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public class HeatSeries
    {
        public double min, max;
        public int colCount;
        public string name;
        public string key;
        public bool isOba13;

        public HeatSeries()
        {

        }
    }
}
