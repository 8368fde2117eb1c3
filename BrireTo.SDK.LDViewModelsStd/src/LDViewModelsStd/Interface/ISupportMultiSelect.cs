/*
 * Multi-select contract for a tab: a checked flag, check and warning visibility, a warning icon
 * and tooltip, a per-event check decision, and a meter-type grouping test.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ISupportMultiSelect
{
    #region Properties

    /// <summary>
    /// IMeterViewModel.IsBusy is true only when this flag and IsMultiSelectCheckVisible are both
    /// true.
    /// </summary>
    bool IsMultiSelectChecked { get; set; }
    bool IsMultiSelectCheckVisible { get; }
    VisibleState MultiSelectCheckVisibility { get; }
    ImageId MultiSelectWarningIcon { get; set; }
    VisibleState MultiSelectWarningVisibility { get; }
    string MultiSelectWarningTooltip { get; set; }

    #endregion Properties

    Task SetMultiSelectCheckVisibilityAsync();

    Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType);

    bool IsSameMultiGroupType(MeterType left, MeterType right);
}
