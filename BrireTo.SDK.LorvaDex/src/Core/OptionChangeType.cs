/*
 * Flag set naming which option areas changed, one bit each; General is 0, meaning no bit is set.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core;

[Flags]
public enum OptionChangeType
{
    General = 0,
    ConfigFolder = 1 << 0,
    DataFolder = 1 << 1,
    ConnServer = 1 << 2,
    AutomationServer = 1 << 3,
    DumpFileSettings = 1 << 4,
    ProjectMeter = 1 << 5
}
