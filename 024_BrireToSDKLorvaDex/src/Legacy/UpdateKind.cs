namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// None is 0, meaning no update kind is selected.
    /// </summary>
    public enum UpdateKind
    {
        None,
        LegacySlm,
        Hvm,
        M831C,
        Dfu,
        Cal,
        Local,
        Firmware,
        Options,
        IntEt,
        Mx21HttpUpdate,
        Mx21FirmwareUpload,
        Mx21FirmwareMaintenanceMode,
        TableValues,
        PreUpdateDownloadAndOrUpdate,
        ResumePreUpdateInstall,
        Meter,
        Bootloader,
        Update,
        Rebooting,
    }
}
