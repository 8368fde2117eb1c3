/*
 * Narrows the Hvm meter view model to expose MyModel as an IHvm200MeterModel.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IHvm200MeterViewModel : IHvmMeterViewModel
{
    IHvm200MeterModel MyModel { get; }
}
