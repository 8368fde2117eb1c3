using BrireTo.SDK.LorvaDex.MetaData;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Edit bands held in a list sorted by their int key.
/// </summary>
public interface IEditBandMetaBlock: IMetaBlock
{
    SortedList<int, EditBandInfo> EditBands { get; set; }

    /// <summary>
    /// Picking an edit time won't say what the delta is. When an edit band is added,
    /// set this to false and it should adjust the end time accordingly
    /// </summary>
    bool EndAdjusted { get; set; }
}
