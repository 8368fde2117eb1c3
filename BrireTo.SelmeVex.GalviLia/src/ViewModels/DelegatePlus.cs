using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.GalviLia.ViewModels
{
    /// <summary>
    /// Action to exclude unwanted data.
    /// </summary>
    /// <param name="start">Row to start excluding</param>
    /// <param name="end">Row to stop excluding</param>
    public delegate void ExcludeAction(int start, int end, bool exclude);

    /// <summary>
    /// Action to modify the data
    /// </summary>
    /// <param name="bandId">The Id of the data band</param>
    /// <param name="startRow">The starting row of the bad</param>
    /// <param name="endRow">The ending row of the band</param>
    /// <param name="adjust">whether the data is to be adjusted</param>
    /// <param name="adjustment">the adjustment to be used in adjusting</param>
    /// <param name="devType">the mining selection (normally surface or underground)</param>
    public delegate IDataRange? ModifyAction(int bandId, int startRow, int endRow, bool adjust, float adjustment,
        DeviceType devType = DeviceType.Hvm, bool exclude = false, bool remove = false);

}
