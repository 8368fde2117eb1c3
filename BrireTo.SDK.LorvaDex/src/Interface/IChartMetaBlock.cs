using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// The interface for a meta block that provides the charts to be shown in the app.
/// </summary>
public interface IChartMetaBlock: IMetaBlock
{
    /// <summary>
    /// The charts that should appear in the app
    /// </summary>
    IList<ChartInfo> Charts { get; set; }
}
