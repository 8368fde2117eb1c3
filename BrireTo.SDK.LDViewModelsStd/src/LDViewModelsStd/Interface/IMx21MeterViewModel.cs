using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IMx21MeterViewModel : ISpartanMeterViewModel<IMx21MeterModel>, 
    IMultiSelectFirmwareUpdate,  IBridgeTarget
{

    /// <summary>
    /// True when the firmware and the flash on the meter do not match.
    /// </summary>
    bool IsFirmwareFlashMismatch { get;  }
}

/// <summary>
/// The Spartan M730 meter view model, as the device panel and the factory see it.
/// </summary>
public interface IM730MeterViewModel : ISpartanMeterViewModel<IM730MeterModel>
{
}
