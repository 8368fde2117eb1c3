// Stand-in for ReactiveUI.WPF (not served by any registry here): the WPF view bases and the activation
// fetcher that WhenActivated needs for FrameworkElements, built on the served ReactiveUI package.
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ReactiveUI
{
    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel>
        where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(TViewModel),
            typeof(ReactiveUserControl<TViewModel>), new PropertyMetadata(null));

        public TViewModel BindingRoot => ViewModel;

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }
    }

    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel>
        where TViewModel : class
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(TViewModel),
            typeof(ReactiveWindow<TViewModel>), new PropertyMetadata(null));

        public TViewModel BindingRoot => ViewModel;

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }
    }

    /// <summary>A FrameworkElement is active while it is loaded and hit-test visible; a window stops being active when closed.</summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement fe)
                return Observable.Empty<bool>();

            var loaded = Observable.FromEvent<RoutedEventHandler, bool>(h => (s, e) => h(true), x => fe.Loaded += x, x => fe.Loaded -= x);
            var unloaded = Observable.FromEvent<RoutedEventHandler, bool>(h => (s, e) => h(false), x => fe.Unloaded += x, x => fe.Unloaded -= x);
            var hitTest = Observable.FromEvent<DependencyPropertyChangedEventHandler, bool>(h => (s, e) => h((bool)e.NewValue),
                x => fe.IsHitTestVisibleChanged += x, x => fe.IsHitTestVisibleChanged -= x);
            var closed = view is Window window
                ? Observable.FromEvent<EventHandler, bool>(h => (s, e) => h(false), x => window.Closed += x, x => window.Closed -= x)
                : Observable.Never<bool>();

            return loaded.Merge(unloaded).Merge(hitTest).Merge(closed)
                .Select(active => active && fe.IsHitTestVisible)
                .StartWith(fe.IsLoaded && fe.IsHitTestVisible)
                .DistinctUntilChanged();
        }
    }
}

namespace ReactiveUI.Wpf
{
    /// <summary>Found by ReactiveUI's platform registration under this name.</summary>
    public class Registrations : IWantsToRegisterStuff
    {
        /// <summary>
        /// Only the activation fetcher is registered here, while the package also registers its WPF
        /// property observers, binding converters and binding hook and sets RxApp's schedulers.
        /// </summary>
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        }
    }
}
