/*
 * Internal meta block holding one GeneralInfo object beside its BlockTag.
 */
using BrireTo.SelmeVex.VelmeRa.MetaData;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    internal interface IGeneralMetaBlock : IMetaBlock
    {
        GeneralInfo GeneralInfo { get; set; }
    }
}
