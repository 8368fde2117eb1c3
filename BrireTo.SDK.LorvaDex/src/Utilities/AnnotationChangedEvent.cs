/*
 * Kinds of annotation change, and the handler signature that reports them.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public enum AnnotChange { Added, Removed, Modified }
    public delegate void AnnotationChangedEvent(object sender, AnnotationChangedEventArgs e);
}
