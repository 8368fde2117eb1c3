namespace BrireTo.SDK.LDViewModelsStd.Interface;

/// <summary>
/// This simple interface was created to provide
/// a common interface for both the MeterViewModel
/// and the ProjectViewModel, but still allow us
/// some type safety, since control of the ActualInfoPanel
/// view is through the TabViewModel, and the DevicePanel
/// viewmodel amongst other objects has access to it.
/// </summary>
public interface ITabInfoPanel
{
    string InfoPanelColor { get; }

    string InfoTag1 { get; set; }
    string InfoTag2 { get; set; }
    string InfoTag3 { get; set; }
    string InfoTag4 { get; set; }

    /// <summary>
    /// Read-only blocks are the values shown under InfoTag1 to InfoTag4.
    /// </summary>
    string InfoBlock1 { get; }
    string InfoBlock2 { get; }
    string InfoBlock3 { get; }
    string InfoBlock4 { get; }

    /// <summary>
    /// Refresh interval of the info panel.
    /// </summary>
    int InfoPanelInterval { get; set; }
}
