using BrireTo.SDK.ObviRa.Models;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// What the device panel shows about the meter last updated.
    /// </summary>
    public class DevicePanelInformation
    {
        public MeterInformation Meter { get; set; } = new MeterInformation();
    }

    public partial class DevicePanelViewModel
    {
        public DevicePanelInformation Information { get; } = new DevicePanelInformation();

        public void UpdateMeterInformation(MeterInformation meter) => Information.Meter = meter;
    }
}
