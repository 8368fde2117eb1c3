/*
 * Handler signature for time-update events that carry TimeUpdateEventArgs.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public delegate void TimeUpdates(object sender, TimeUpdateEventArgs e);
}
