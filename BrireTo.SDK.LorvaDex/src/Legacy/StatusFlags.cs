using System;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Each bit reports one instrument state; several can be set at once, and None means no bit is
    /// set.
    /// </summary>
    [Flags]
    public enum StatusFlags : uint
    {
        None = 0,
        UiSettingSemaphore = (1 << 0),
        UsbSettingSemaphore = (1 << 1),
        UiAtBaseLevel = (1 << 2),
        UiNotReady = (1 << 3),
        AnalogSettingSemaphore = (1 << 4),
        RS232SettingSemaphore = (1 << 5),
        EdgeSettingSemaphore = (1 << 6),
        UiDataExpOpen = (1 << 7),
        SetupModeActive = (1 << 8), // no file states this bit; it follows the existing ones
    };
}
