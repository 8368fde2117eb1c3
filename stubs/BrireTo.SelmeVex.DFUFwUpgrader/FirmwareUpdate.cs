// Stand-in for the USB DFU firmware upgrader (BrireTo.SelmeVex.DFUFwUpgrader), which is not in the tree and drives
// a device: the DFU file check is real; a download finds no DFU device and reports the update as failed.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.DFUFwUpgrader;

/// <summary>
/// Progress of a firmware download: a message, a percentage and whether it failed.
/// </summary>
public class FirmwareUpdateProgressEventArgs : EventArgs
{
    public FirmwareUpdateProgressEventArgs(string message, double percentage, bool failed = false)
    {
        Message = message;
        Percentage = percentage;
        Failed = failed;
    }

    public string Message { get; }
    public double Percentage { get; }
    public bool Failed { get; }
}

/// <summary>
/// Checks a DFU firmware file and downloads it to a meter in USB DFU mode.
/// </summary>
public interface IFirmwareUpdate
{
    event EventHandler<FirmwareUpdateProgressEventArgs> OnFirmwareUpdateProgress;

    /// <summary>
    /// Checks the file's DFU suffix and CRC; returns whether it is a valid DFU file, with the
    /// vendor id, product id and alternate setting the file names (the values passed in are
    /// the ones returned when the file is not valid).
    /// </summary>
    Task<(bool Result, ushort VendorId, ushort ProductId, ushort AlternateSetting)> ParseDFU_File(string fileName, ushort vendorId, ushort productId, ushort alternateSetting);

    /// <summary>
    /// Downloads the file to the device; the outcome is reported through OnFirmwareUpdateProgress.
    /// </summary>
    Task UpdateFirmware(string fileName, bool leaveDfuMode);
}

/// <summary>
/// DFU file checks (DFU 1.1 suffix with CRC, and the DfuSe prefix and first target) are done
/// here. The USB DFU device driver is not part of this tree: UpdateFirmware finds no device and
/// reports the update as failed.
/// </summary>
public class FirmwareUpdate : IFirmwareUpdate
{
    private const int SuffixLength = 16;

    public event EventHandler<FirmwareUpdateProgressEventArgs> OnFirmwareUpdateProgress;

    public async Task<(bool Result, ushort VendorId, ushort ProductId, ushort AlternateSetting)> ParseDFU_File(string fileName, ushort vendorId, ushort productId, ushort alternateSetting)
    {
        if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            return (false, vendorId, productId, alternateSetting);

        byte[] data = await File.ReadAllBytesAsync(fileName).ConfigureAwait(false);
        if (data.Length < SuffixLength)
            return (false, vendorId, productId, alternateSetting);

        int suffix = data.Length - SuffixLength;
        bool signature = data[suffix + 8] == (byte)'U' && data[suffix + 9] == (byte)'F' && data[suffix + 10] == (byte)'D';
        bool length = data[suffix + 11] == SuffixLength;
        uint crc = BitConverter.ToUInt32(data, data.Length - 4);
        if (!signature || !length || crc != Crc(data, data.Length - 4))
            return (false, vendorId, productId, alternateSetting);

        ushort product = BitConverter.ToUInt16(data, suffix + 2);
        ushort vendor = BitConverter.ToUInt16(data, suffix + 4);
        ushort alternate = 0;
        // DfuSe files: "DfuSe" prefix (11 bytes), then the first target's "Target" signature and
        // its alternate setting.
        if (data.Length > 11 + 7 + SuffixLength && Encoding.ASCII.GetString(data, 0, 5) == "DfuSe"
            && Encoding.ASCII.GetString(data, 11, 6) == "Target")
        {
            alternate = data[17];
        }
        return (true, vendor, product, alternate);
    }

    public Task UpdateFirmware(string fileName, bool leaveDfuMode)
    {
        Raise("Searching for a device in DFU mode", 0, false);
        Raise("No device in DFU mode was found", 0, true);
        return Task.CompletedTask;
    }

    private void Raise(string message, double percentage, bool failed) =>
        OnFirmwareUpdateProgress?.Invoke(this, new FirmwareUpdateProgressEventArgs(message, percentage, failed));

    /// <summary>The DFU suffix CRC: CRC-32 (reflected, 0xEDB88320) without the final inversion.</summary>
    private static uint Crc(byte[] data, int count)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc;
    }
}
