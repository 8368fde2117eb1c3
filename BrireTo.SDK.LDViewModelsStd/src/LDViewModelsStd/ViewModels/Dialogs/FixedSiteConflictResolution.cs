/*
 * Choices for resolving a fixed-site conflict, with None as the zero value.
 */
namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;

    public enum FixedSiteConflictResolution
    {
        None,
        Cancel,
        RemoveThis,
        RemoveOther,
        Merge
    }
