/*
 * Holds a chart note's text and its x and y axis positions; the parameterless constructor leaves
 * the text null and both positions zero.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class ChartAnnotation
    {
        public double xAxisLoc;
        public double yAxisLoc;
        public string noteText;

        public ChartAnnotation()
        {
        }

        public ChartAnnotation(double _xAxisLoc, double _yAxisLoc, string _noteText)
        {
            xAxisLoc = _xAxisLoc;
            yAxisLoc = _yAxisLoc;
            noteText = _noteText;
        }
    }
}
