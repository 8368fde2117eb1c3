/*
 * Declares a callback type that receives edit band entries sorted by integer key.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    /// <summary>
    /// The SortedList keeps entries in ascending key order and rejects duplicate keys.
    /// </summary>
    public delegate void AddEditBandsDelegate(SortedList<int, EditBandInfo> editBandsList);

}
