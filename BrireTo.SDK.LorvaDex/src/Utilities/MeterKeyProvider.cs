using BrireTo.SDK.LorvaDex.Extension;
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Builds string keys that identify meters by model and serial.
/// </summary>
public static class MeterKeyProvider
{
    /// <summary>
    /// Use this overload to ensure correct meter keys
    /// </summary>
    /// <param name="meterType"></param>
    /// <param name="serial"></param>
    /// <returns></returns>
    public static string? GetMeterKey(MeterType meterType, string? serial)
    {
        return GetMeterKey(meterType.GetModelFromMeterType(), serial);
    }

    /// <summary>
    /// Use this overload when you are sure of the meter type, or when you want a consistent key across versions
    /// e.g. a nickname generated when on SLM version 4.6.3 meter will have the same key for SLMv3
    /// </summary>
    /// <param name="model"></param>
    /// <param name="serial"></param>
    /// <returns></returns>
    public static string? GetMeterKey(string? model, string? serial)
    {
        // A leading "M" is removed, so models with and without the prefix share a key. A null
        // model throws.
        if (model!.StartsWith("M"))
            model = model[1..];
        // A missing serial becomes "0", so all meters with no serial share one key.
        if (string.IsNullOrEmpty(serial))
            serial = "0";
        return model.Trim() + " " + serial;
    }

    public static string GetConnectionKey(MeterType meterType, string? serialNumber, ConnectionType connType)
    {
        var meterKey = GetMeterKey(meterType, serialNumber);
        // Appends the connection type number, so the same meter has separate keys per connection.
        return $"{meterKey} {(int) connType}";
    }
}
