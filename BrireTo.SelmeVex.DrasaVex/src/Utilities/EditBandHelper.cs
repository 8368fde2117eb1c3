using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SelmeVex.DrasaVex;

/// <summary>
/// Edit-band ids of a record's metadata.
/// </summary>
internal static class EditBandHelper
{
    /// <summary>
    /// The lowest id not yet taken by an edit band of the record (gaps are reused; 0 when it has none).
    /// </summary>
    public static int GetNextEditBandId(ILDRecord record)
    {
        IDictionary<int, EditBandInfo> bands = record switch
        {
            SpartanRecord spartan => spartan.MetaRec?.EditBandBlock?.EditBands,
            SlmRecord slm => slm.MetaRec?.EditBandBlock?.EditBands,
            _ => null
        };
        if (bands == null)
            return 0;
        return Enumerable.Range(0, bands.Count + 1).Except(bands.Keys).First();
    }
}
