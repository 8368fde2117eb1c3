// Stand-in for CefSharp.Wpf, which no registry here serves: a plain WPF control with the browser's
// properties and events; it renders nothing and never loads a page.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>
    /// Keeps the browser's state in dependency properties and plain properties that only setters
    /// change, so IsBrowserInitialized, IsLoading and Title stay at their defaults, and its own
    /// code never raises LoadingStateChanged, FrameLoadEnd or ConsoleMessage.
    /// </summary>
    public interface IWpfWebBrowser : IWebBrowser
    {
        System.Windows.Threading.Dispatcher Dispatcher { get; }
    }

    public class ChromiumWebBrowser : Control, IWpfWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(nameof(Address), typeof(string),
            typeof(ChromiumWebBrowser), new PropertyMetadata(null));
        public static readonly DependencyProperty WebBrowserProperty = DependencyProperty.Register(nameof(WebBrowser), typeof(IWebBrowser),
            typeof(ChromiumWebBrowser), new PropertyMetadata(null));
        public static readonly DependencyProperty IsBrowserInitializedProperty = DependencyProperty.Register(nameof(IsBrowserInitialized), typeof(bool),
            typeof(ChromiumWebBrowser), new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(nameof(IsLoading), typeof(bool),
            typeof(ChromiumWebBrowser), new PropertyMetadata(false));
        public static readonly DependencyProperty CleanupElementProperty = DependencyProperty.Register(nameof(CleanupElement), typeof(FrameworkElement),
            typeof(ChromiumWebBrowser), new PropertyMetadata(null));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string),
            typeof(ChromiumWebBrowser), new PropertyMetadata(null));

        public ChromiumWebBrowser()
        {
            WebBrowser = this;
        }

        public ChromiumWebBrowser(string initialAddress) : this()
        {
            Address = initialAddress;
        }

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public IWebBrowser WebBrowser
        {
            get => (IWebBrowser)GetValue(WebBrowserProperty);
            set => SetValue(WebBrowserProperty, value);
        }

        /// <summary>When this element unloads, the browser is disposed.</summary>
        public FrameworkElement CleanupElement
        {
            get => (FrameworkElement)GetValue(CleanupElementProperty);
            set
            {
                if (CleanupElement != null) CleanupElement.Unloaded -= OnCleanupElementUnloaded;
                SetValue(CleanupElementProperty, value);
                if (value != null) value.Unloaded += OnCleanupElementUnloaded;
            }
        }

        private void OnCleanupElementUnloaded(object sender, RoutedEventArgs e) => Dispose();

        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);
        public bool IsLoading => (bool)GetValue(IsLoadingProperty);
        public string Title => (string)GetValue(TitleProperty);
        public bool IsDisposed { get; private set; }
        public bool CanExecuteJavascriptInMainFrame => false;
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IResourceRequestHandlerFactory ResourceRequestHandlerFactory { get; set; }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public IBrowser GetBrowser() => null;

        public void Load(string url) => Address = url;

        public Task<LoadUrlAsyncResponse> LoadUrlAsync(string url)
        {
            Address = url;
            // Sets the address and at once returns a failed response with status 0, where
            // CefSharp's task completes only when the page load ends.
            return Task.FromResult(new LoadUrlAsyncResponse(CefErrorCode.Failed, 0));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only marks the control disposed, where CefSharp's Dispose also closes the underlying
            // browser.
            IsDisposed = true;
        }
    }
}
