using System;

namespace BrireTo.SelmeVex.GalviLia.Models;

/// <summary>
/// Contains DateTime and Double representations of a value, as well as a threshold property
/// above which the y value is replaced by NaN.
/// </summary>
public class TimeHistDataPoint
{
    public double xVal;

    public DateTime xDateTime { get; set; }
    
    public double yVal { get; set; }

    /// <summary>
    /// Static, so it applies to every point. It is read when a point is built, so changing it later
    /// leaves existing points as they were.
    /// </summary>
    public static double overRangeThreshold { get; set; }
    
    public TimeHistDataPoint(double x, double y)
    {
        xDateTime = DateTime.FromOADate(x);
        xVal = x;
        yVal = CheckOverRange(y);
    }

    public TimeHistDataPoint(DateTime x, double y)
    {
        xDateTime = x;
        xVal = x.ToOADate();
        yVal = CheckOverRange(y);
    }

    private double CheckOverRange(double val)
    {
        // NaN leaves a gap in the plotted series. A NaN input stays NaN.
        return val > overRangeThreshold ? double.NaN : val;
    }
}
