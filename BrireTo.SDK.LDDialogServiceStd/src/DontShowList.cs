namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// The message boxes that offer "don't show again"; each value names the stored choice.
/// Never (also written None or ShowAlways) is a box that always shows and stores nothing.
/// </summary>
public enum DontShowList
{
    Never = 0,
    None = Never,
    ShowAlways = Never,
    HideHierarchyCheckDialog,
    HideFolderDialogs,
    G4NoThanksAutoUpdate,
    AutoUpdateG4Or821,
    AudCalSyncData,
    ObaIncorrectOrderInMeasHist,
    HideBLEUnsupportedDialog,
    Download,
    ConnectionIssues,
    ConfirmCloseG4AndMeters,
    ConfigBle,
    Does_CouldntRetrieveHistory,
}
