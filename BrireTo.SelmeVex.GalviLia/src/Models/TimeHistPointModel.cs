/*
 * A timestamped sample whose metric array has the fixed length given at construction.
 */
using System;

namespace BrireTo.SelmeVex.GalviLia.Models;

public class TimeHistPointModel
{
    public DateTime TimeStamp { get; set; }
    public double[] Metrics { get; set; }

    public TimeHistPointModel(int numMetrics)
    {
        Metrics = new double[numMetrics];
    }
}
