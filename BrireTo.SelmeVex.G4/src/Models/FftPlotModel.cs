namespace BrireTo.SelmeVex.G4.Models;

/// <summary>
/// A spectrum leaf of the FFT tab's tree: the overall spectrum (SlmRecMeasIndex -1) or one FFT
/// history entry, as its average or max levels.
/// </summary>
public class FftPlotModel : Leaf
{
    public FftPlotModel(string caption, LeafType type, int slmRecMeasIndex)
    {
        Caption = caption;
        Type = type;
        SlmRecMeasIndex = slmRecMeasIndex;
    }

    public LeafType Type { get; }

    /// <summary>Index into SlmRecord.FftHistory; -1 for the overall spectrum.</summary>
    public int SlmRecMeasIndex { get; }
}
