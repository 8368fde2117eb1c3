/*
 * A meta block holding a list of markers and session log notes keyed by uint.
 */
using BrireTo.SDK.LorvaDex.MetaData;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ICommentMetaBlock : IMetaBlock
{
    List<MarkerInfo> Markers { get; set; }

    IDictionary<uint, string> SessionLogNotes { get; set; }
}
