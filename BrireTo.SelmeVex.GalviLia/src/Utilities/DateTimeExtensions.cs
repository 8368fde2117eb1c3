using System;

namespace BrireTo.SelmeVex.GalviLia;

public static class DateTimeExtensions
{
    /// <summary>
    /// The chart's DateTime axis values are OLE Automation dates; this turns one back into a DateTime.
    /// </summary>
    public static DateTime FromOADate(this double value) => DateTime.FromOADate(value);
}
