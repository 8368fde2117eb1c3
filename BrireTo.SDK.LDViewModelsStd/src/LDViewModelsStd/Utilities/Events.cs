/*
 * Event argument types that carry an optional settings message or a progress-visibility flag.
 */
using System;

namespace BrireTo.SDK.LDViewModelsStd.Utilities
{
    public class SettingsPushArgs : EventArgs
    {
        public string? Message { get; set; }
    }

    public class ProgressPushArgs : EventArgs
    {
        public bool IsVisible { get; set; }
    }
}
