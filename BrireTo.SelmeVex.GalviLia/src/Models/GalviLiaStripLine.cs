/*
 * A Syncfusion chart strip line that also carries a numeric Offset.
 */
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.GalviLia.Models;

public class GalviLiaStripLine : ChartStripLine
{
    public double Offset { get; set; }
}
