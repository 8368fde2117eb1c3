/*
 * A CefSharp WPF browser control that sets up a JavaScript bridge and request and lifespan
 * handlers when constructed, and offers helpers for running scripts in the page. The constructor
 * installs a name converter whose two delegates read UseExactNameInJS each time a name is
 * converted, so bound members are either camel-cased or keep their declared names. The script
 * helpers can wait on a JavaScript condition before running a script, read a page global, and push
 * a theme script chosen from App.ThemeColor. Dispose releases the bridge once and still hands off
 * to the base class.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CefSharp;
using CefSharp.JavascriptBinding;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.G4.Interface;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class LDChromiumWebBrowser : ChromiumWebBrowser, ILDWebBrowser
    {
        public static readonly DependencyProperty BridgeProperty =
            DependencyProperty.Register("Bridge", 
                typeof(CefBridge), 
                typeof(LDChromiumWebBrowser), 
                new PropertyMetadata(null));

        public static readonly DependencyProperty UseExactNameInJSProperty =
            DependencyProperty.Register("UseExactNameInJS", 
                typeof(bool), 
                typeof(LDChromiumWebBrowser), 
                new PropertyMetadata(false));

        /// <summary>
        /// Converter used whenever UseExactNameInJS is false. It is nulled on disposal.
        /// </summary>
        private IJavascriptNameConverter _camelCaseJavascript = new LegacyCamelCaseJavascriptNameConverter();
        private IRequestHandler _requestHandler;
        private bool _isDisposed;

        /// <summary>
        /// Exposed as JavascriptBridgeBase but stored in a CefBridge-typed dependency property, so
        /// the getter casts. The private setter means only this class replaces it.
        /// </summary>
        public JavascriptBridgeBase Bridge
        {
            get => (CefBridge)GetValue(BridgeProperty);
            private set => SetValue(BridgeProperty, value);
        }

        public bool UseExactNameInJS
        {
            get => (bool)GetValue(UseExactNameInJSProperty);
            set => SetValue(UseExactNameInJSProperty, value);
        }

        public LDChromiumWebBrowser()
        {
            // The delegates call back into this instance, so changing UseExactNameInJS later
            // affects names converted after the change.
            JavascriptObjectRepository.NameConverter = new NameConverter(ToName, ToJavascript);

            var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
            Bridge = new CefBridge(this, persistenceManager);

            var handlerHelper = Ioc.Default.GetService<IHandlerHelper>();
            _requestHandler = new BaseCefRequestHandler(handlerHelper);
            // A reference is also kept in the field so Dispose can drop it.
            RequestHandler = _requestHandler;
            LifeSpanHandler = new CustomLifeSpanHandler();
        }

        /// <summary>
        /// Supplies names for properties and fields of returned objects. For example, with
        /// UseExactNameInJS true, a member called Name stays "Name"; with it false, the legacy
        /// camel-case converter decides the name.
        /// </summary>
        private string ToName(System.Reflection.MemberInfo member)
        {
            if (!UseExactNameInJS)
                return _camelCaseJavascript.ConvertReturnedObjectPropertyAndFieldToNameJavascript(member);

            return member.Name;
        }

        private string ToJavascript(System.Reflection.MemberInfo member)
        {
            if (!UseExactNameInJS)
                return _camelCaseJavascript.ConvertToJavascript(member);

            return member.Name;
        }

        public async System.Threading.Tasks.Task<string> GetSessionId()
        {
            string encodedHtml = "";
            JavascriptResponse msg;
            // Reads the page's global SessionID through a self-invoking function. A failed
            // evaluation leaves the empty string as the result.
            msg = await this.EvaluateScriptAsync("(function(){return SessionID;})()");
            if (msg.Success)
            {
                encodedHtml = msg.Result.ToString();
            }
            return encodedHtml;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only exactly Ctrl+Shift+D opens DevTools; extra modifiers such as Alt do not match.
            // The event is marked handled, but the base handler still runs.
            if (e.Key == Key.D && e.KeyboardDevice.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                this.GetBrowser().ShowDevTools();
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// With an empty condition the script runs at once. Otherwise the condition is re-evaluated
        /// with a 100 ms pause between attempts until it is true or the timeout passes. With the
        /// default 10 seconds this gives at most about 100 attempts. The script runs even after a
        /// timeout and is not awaited.
        /// </summary>
        public async System.Threading.Tasks.Task ExecuteScriptWhenReady(string script, string condition = "", int timeoutSeconds = 10)
        {
            var startTime = DateTime.Now;
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            var isReady = false;

            if (!string.IsNullOrEmpty(condition))
            {
                while (!isReady && DateTime.Now < startTime + timeout)
                {
                    var response = await this.EvaluateScriptAsync(condition);
                    // Only a real boolean true counts; truthy values such as 1 or "yes" keep the
                    // loop polling.
                    isReady = response.Success && response.Result is bool &&(bool)response.Result;

                    if (!isReady)
                    {
                        await System.Threading.Tasks.Task.Delay(100);
                    }
                }
            }

            this.ExecuteScriptAsync(script);
        }

        public void SetHtmlColorTheme()
        {
            // These checks happen before queuing. The script itself runs later on the dispatcher,
            // and any exception it throws there is swallowed.
            if (!IsDisposed && CanExecuteJavascriptInMainFrame)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var script = this.GetHtmlColorThemeScript();

                    try
                    {
                        this.ExecuteScriptAsync(script);
                    }
                    catch (Exception)
                    {

                    }
                }));

            }
        }

        /// <summary>
        /// Dark gets setStyleIfChngd(0). Every other theme value sets the style cookie to 1 and
        /// switches the style through functions the page must define.
        /// </summary>
        public string GetHtmlColorThemeScript()
        {
            string script = "setStyleIfChngd(0);";
            if (App.ThemeColor != ColorTheme.Dark)
            {
                script = "setCookie(style_cookie_name, 1, lifespan_in_days);switch_style(1, swiClrs);";
            }

            return script;
        }

        public void ReloadPage()
        {
            this.Reload();
        }

        public async System.Threading.Tasks.Task PrintToPdfAsync(string savePath)
        {
            // Prints the PDF with no margins.
            PdfPrintSettings dlt = new PdfPrintSettings();
            dlt.MarginType = CefPdfPrintMarginType.None;
            await WebBrowser.PrintToPdfAsync(savePath, dlt);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The flag ensures the managed cleanup runs only once, however many times Dispose
                // is called.
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        Bridge?.Dispose();
                        Bridge = null;
                        _requestHandler = null;
                        _camelCaseJavascript = null;
                    }

                    _isDisposed = true;
                }
            }
            finally
            {
                // In finally, so the base control is disposed even if disposing the bridge throws.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Adapter that forwards both conversions to the supplied delegates. A null delegate yields
        /// a null name.
        /// </summary>
        private class NameConverter : IJavascriptNameConverter
        {
            private readonly Func<System.Reflection.MemberInfo, string> toName;
            private readonly Func<System.Reflection.MemberInfo, string> toJavascript;

            public NameConverter(Func<System.Reflection.MemberInfo, string> toName, Func<System.Reflection.MemberInfo, string> toJavascript)
            {
                this.toName = toName;
                this.toJavascript = toJavascript;
            }

            public string ConvertReturnedObjectPropertyAndFieldToNameJavascript(System.Reflection.MemberInfo memberInfo)
            {
                return toName?.Invoke(memberInfo);
            }

            public string ConvertToJavascript(System.Reflection.MemberInfo memberInfo)
            {
                return toJavascript?.Invoke(memberInfo);
            }
        }
    }
}
