/*
 * Contract for a view model holding a settable reference to its view.
 */
namespace BrireTo.SelmeVex.VelmeRa.Mvvm.IoC
{
    public interface IViewModel
    {
        IView View { get; set; }
    }
}
