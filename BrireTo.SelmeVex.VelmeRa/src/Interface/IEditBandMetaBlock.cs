/*
 * Edit bands kept in a SortedList keyed by int, so keys stay ordered and unique.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.MetaData;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IEditBandMetaBlock : IMetaBlock
    {
        SortedList<int, EditBandInfo> EditBands { get; set; }
    }
}
