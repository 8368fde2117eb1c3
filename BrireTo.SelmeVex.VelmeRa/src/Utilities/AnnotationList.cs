/*
 * Kinds of annotation change, and the delegate type for annotation-change handlers.
 */
namespace BrireTo.SelmeVex.VelmeRa.Utilities
{
    public enum AnnotChange { Added, Removed, Modified };
    public delegate void AnnotationChangedEvent(object sender, AnnotationChangedEventArgs e);
}
