namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ExportFileType
{
    slmdl = 0x00,
    ldbin = 0x01,
    xlsx = 0x02,
    hvm2 = 0x03,
    hvm1 = 0x04,
    ld7 = 0x05,
    Unknown = 0x06
}
