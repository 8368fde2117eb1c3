/*
 * Contract for a view exposing a settable, untyped data context.
 */
namespace BrireTo.SelmeVex.VelmeRa.Mvvm.IoC
{
    public interface IView
    {
        object DataContext { get; set; }
    }
}
