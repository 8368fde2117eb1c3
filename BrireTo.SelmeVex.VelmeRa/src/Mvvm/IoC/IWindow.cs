/*
 * Contract for a window exposing a settable, untyped data context.
 */
namespace BrireTo.SelmeVex.VelmeRa.Mvvm.IoC
{
    public interface IWindow
    {
        object DataContext { get; set; }
    }
}
