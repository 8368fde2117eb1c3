/*
 * Names the two transfer directions: to the meter, or to the PC.
 */
using CommunityToolkit.Mvvm.Input;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public enum TransferDirection
    {
        ToMeter,
        ToPc
    }

}
