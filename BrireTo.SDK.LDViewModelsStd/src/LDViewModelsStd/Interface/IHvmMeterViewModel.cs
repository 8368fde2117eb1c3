namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    /// <summary>
    /// Common view model contract of the HVM meters (HVM100, HVM200).
    /// </summary>
    public interface IHvmMeterViewModel : IMeterViewModel
    {
    }
}
