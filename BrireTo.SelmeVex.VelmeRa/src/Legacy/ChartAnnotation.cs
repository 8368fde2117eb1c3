/*
 * Holds a chart note's text and its x and y axis positions, set through the constructor or the
 * public fields.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public class ChartAnnotation
    {
        public double xAxisLoc;
        public double yAxisLoc;
        public string noteText;

        public ChartAnnotation() { }
        public ChartAnnotation(double _xAxisLoc, double _yAxisLoc, string _noteText)
        {
            xAxisLoc = _xAxisLoc;
            yAxisLoc = _yAxisLoc;
            noteText = _noteText;
        }
    }
}
