using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

/// <summary>
/// A Spartan meter view model seen through the common Spartan model interface.
/// </summary>
public interface ISpartanMeterViewModel : ISpartanMeterViewModel<ISpartanMeterModel>
{
}
