/*
 * A plain data holder with no behaviour: twelve doubles grouped by Max, Mean and Med suffixes,
 * four cumulative or summed SEL doubles, a Count, and integers for a worksheet column and row and
 * for event trigger and peak timing settings, all exposed as auto-properties.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public class MarineMammalsSummaryData
{
    public double RmsMax { get; set; }
    public double RmsMean { get; set; }
    public double RmsMed { get; set; }

    public double SelMax { get; set; }
    public double SelMean { get; set; }
    public double SelMed { get; set; }

    public double PeakMax { get; set; }
    public double PeakMean { get; set; }
    public double PeakMed { get; set; }

    public double P90Max { get; set; }
    public double P90Mean { get; set; }
    public double P90Med { get; set; }

    public double MammalsCumSEL { get; set; }
    public double FishCumSEL { get; set; }

    public double MammalSelSummation { get; set; }
    public double FishSelSummation { get; set; }

    public int Count { get; set; }

    public int MarineColumn { get; set; }
    public int SummaryWorksheetRow { get; set; }

    public int EventTriggerLevel { get; set; }
    public int PrePeakTime { get; set; }
    public int PostPeakTime { get; set; }
}
