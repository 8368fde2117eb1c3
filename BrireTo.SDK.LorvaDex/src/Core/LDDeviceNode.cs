/*
 * Abstract base for a meter, holding its serial number, display name, type and last connection
 * time. MeterTypeString folds model variants into a shared family label, so M831C shows as 831 and
 * LxTse as LxT. Types without a case, such as M821SE, give an empty string.
 */
namespace BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;
using System;

public abstract class LDDeviceNode
{
    public string? SerialNumber { get; set; }
    public string? MeterName { get; set; }
    public MeterType MeterType { get; set; }
    public DateTime LastConnected { get; set; }

    public LDDeviceNode(string sn, MeterType type)
    {
        this.SerialNumber = sn;
        this.MeterType = type;
    }

    public string MeterTypeString()
    {
        string text = string.Empty;
        switch (this.MeterType)
        {
            case MeterType.M831: text = "831"; break;
            case MeterType.M831C: text = "831"; break;
            case MeterType.LxT: text = "LxT"; break;
            case MeterType.LxTse: text = "LxT"; break;
            case MeterType.HVM200: text = "HVM200"; break;
            case MeterType.HVM100: text = "HVM100"; break;
            case MeterType.M730: text = "Dosi 730"; break;
            case MeterType.M821: text = "821"; break;
        }
        return text;
    }
}
