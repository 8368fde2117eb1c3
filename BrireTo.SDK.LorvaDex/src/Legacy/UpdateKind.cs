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
        /// <summary>
        /// Members the meter view models use; no file states their values, so they follow on.
        /// </summary>
        Bootloader,
        Firmware,
        IntEt,
        Local,
        Meter,
        Mx21FirmwareMaintenanceMode,
        Mx21FirmwareUpload,
        Mx21HttpUpdate,
        Options,
        PreUpdateDownloadAndOrUpdate,
        Rebooting,
        ResumePreUpdateInstall,
        TableValues,
        Update,
    }
}
