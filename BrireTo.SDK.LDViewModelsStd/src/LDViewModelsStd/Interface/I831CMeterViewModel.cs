/*
 * Extends the 831A view model with info-panel and multi-select firmware update support. It narrows
 * MyModel again, to I831CMeterModel, and adds four settable readings.
 */
using BrireTo.SDK.ObviRa.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface I831CMeterViewModel : I831AMeterViewModel, ISupportInfoPanel, IMultiSelectFirmwareUpdate
    {
        new I831CMeterModel MyModel { get; }

        float RunTime { get; set; }
        int NumEvents { get; set; }
        float Leq { get; set; }
        int RmsWeight { get; set; }


    }
}
