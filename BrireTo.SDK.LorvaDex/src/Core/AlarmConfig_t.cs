/*
 * Holds one alarm's settings: two flags, the AlarmSource it uses, and action and limit levels.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core;
[Serializable]
public struct AlarmConfig_t : ISupportByteArrayConversion
{
    public bool Enabled;
    public bool LEDIndicator;
    public AlarmSource Source;
    public float ActionLevel;
    public float LimitLevel;
}
