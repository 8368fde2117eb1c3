/*
 * Contract for a window view model holding a settable window reference.
 */
namespace BrireTo.SelmeVex.VelmeRa.Mvvm.IoC
{
    public interface IWindowViewModel
    {
        IWindow Window { get; set; }
    }
}
