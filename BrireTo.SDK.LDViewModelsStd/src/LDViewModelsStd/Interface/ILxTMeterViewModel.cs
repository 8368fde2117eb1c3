/*
 * Adds a typed MyModel accessor, an ILxTMeterModel, to ISlmMeterViewModel.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ILxTMeterViewModel : ISlmMeterViewModel
{
    ILxTMeterModel MyModel { get; }
}
