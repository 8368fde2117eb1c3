/*
 * When to download: Default at 0, then off, then on connect.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DownloadEvent
    {
        [DisplayString(Name = "Use Default")] Default = 0,
        [DisplayString(Name = "Off")] ManualOnly,
        [DisplayString(Name = "On Connect")] Automatic,
    }
}
