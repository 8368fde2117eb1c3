namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ExportFileType
{
    slmdl = 0x00,
    ldbin = 0x01,
    xlsx = 0x02,
    hvm2 = 0x03,
    hvm1 = 0x04,
    ld7 = 0x05,
    Unknown = 0x06,
    /// <summary>
    /// A factory-setup file, which the automation client and service export without translating
    /// (005 names it ExportFactorySetup, 003 Bin48); next value, stated nowhere.
    /// </summary>
    ExportFactorySetup = 0x07
}
