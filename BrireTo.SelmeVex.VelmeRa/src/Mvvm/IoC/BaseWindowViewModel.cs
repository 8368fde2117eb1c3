/*
 * Base window view model that makes itself the window's data context on construction and follows
 * the standard dispose pattern, with a finalizer calling Dispose(false).
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Mvvm.IoC
{
    public class BaseWindowViewModel : ObservableObject, IWindowViewModel, IDisposable
    {
        private bool _disposed;

        public BaseWindowViewModel(IWindow window)
        {
            Window = window;
            // A null window throws here because DataContext is set on it immediately.
            Window.DataContext = this;
        }

        public IView View { get; set; }
        public IWindow Window { get; set; }

        public virtual string DisplayName { get; protected set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        ~BaseWindowViewModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) after an
            // explicit dispose.
            GC.SuppressFinalize(this);
        }
    }
}
