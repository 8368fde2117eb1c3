/*
 * A meta block carrying one GeneralInfo object, which can be read and replaced through its
 * property.
 */
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IGeneralMetaBlock: IMetaBlock
{
    GeneralInfo GeneralInfo { get; set; }
}
