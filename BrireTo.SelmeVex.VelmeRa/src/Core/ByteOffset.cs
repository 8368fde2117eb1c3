/*
 * Names byte offsets, and many share a value (0, 4 or 8), so turning a value back into a name is
 * ambiguous.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum ByteOffset
    {
        Zero = 0,
        FreeMemory = 0,
        TotalMemory = 4,
        NumberOfFiles = 8,
        RunTime = 0,
        ExternalVolts = 4,
        UsbVolts = 8,
        BatteryVolts = 12,
        FileName = 4,
        NumBlocks = 0,
        BlockSize = 4,
        OneInt = 4,
    }
}
