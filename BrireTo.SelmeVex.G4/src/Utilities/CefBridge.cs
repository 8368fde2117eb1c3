using CefSharp;
using Newtonsoft.Json.Linq;
using System;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Collections;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class CefBridge : JavascriptBridgeBase
    {
        private LDChromiumWebBrowser? _browser;
        private int _errorCount;
        private bool _isDisposed;

        protected override bool IsMobile => false;

        public CefBridge(LDChromiumWebBrowser browser, IPersistenceManager options) : base(options, browser)
        {
            _browser = browser;
            if (_browser != null)
            {
                _browser.LoadingStateChanged += _browser_LoadingStateChanged;
                _browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                _browser.JavascriptObjectRepository.Register("csBridge", this);
            }

            _errorCount = 0;
        }

        private void _browser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            if (sender is LDChromiumWebBrowser browser)
            {
                browser.Dispatcher.InvokeAsync(delegate
                {
                    if (browser.CanExecuteJavascriptInMainFrame)
                    {
                        RunInjectedScriptsIfLoaded();
                    }
                });
            }
        }

        public override void RunInjectedScriptsIfLoaded()
        {
            _browser?.Dispatcher.InvokeAsync(async () =>
            {
                if (_browser?.CanExecuteJavascriptInMainFrame == true)
                {
                    // Get the users current decimal separator and set it in the browser.
                    var setDec = "window.decimalSep = '" + CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator + "';";
                    var success = false;
                    var tries = 5;
                    while (!success && (tries-- > 0))
                    {
                        try
                        {
                            await _browser.EvaluateScriptAsync(setDec);
                            success = true;
                        }
                        catch
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(500));
                        }
                    }

                    // Try and run the javascript file
                    if (success)
                    {
                        try
                        {
                            await _browser.EvaluateScriptAsync(GetScriptWithChecking());
                        }
                        catch
                        {
                            success = false;
                        }
                    }

                    if (!success)
                    {
                        LogFileStd.WriteLog("Failed to execute RunInjectedStriptsIfLoaded after checking CanExecuteJavascriptInMainFrame.");
                    }

                    _errorCount = 0;
                }
            });
        }

        public async void Invoke(string data, IJavascriptCallback? resolve = null, IJavascriptCallback? reject = null,
            IJavascriptCallback? resolveWithObject = null)
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                var args = JObject.Parse(data);

                object? response = null;

                try
                {
                    response = await Invoke(args);

                    switch (response)
                    {
                        case Task<JArray> jArrayReply:
                            if (resolve != null)
                            {
                                var arrayReply = await jArrayReply;
                                await resolve.TryExecuteAsync(arrayReply.ToString());
                            }

                            break;
                        case Task<JObject> jObjectReply:
                            if (resolve != null)
                            {
                                var objectReply = await jObjectReply;
                                await resolve.TryExecuteAsync(objectReply.ToString());
                            }

                            break;
                        case JArray jArrayDirectReply:
                            resolve?.TryExecuteAsync(jArrayDirectReply.ToString());
                            break;
                        case JObject jObjectDirectReply:
                            resolve?.TryExecuteAsync(jObjectDirectReply.ToString());
                            break;
                        case Task taskReply:
                            await taskReply;
                            resolve?.TryExecuteAsync();
                            break;
                        case object result:
                        {
                            if (response is IEnumerable enumerableReply)
                            {
                                await resolveWithObject.TryExecuteAsync(enumerableReply);
                            }
                            else
                            {
                                _browser?.Dispatcher.BeginInvoke(() => resolveWithObject?.TryExecuteAsync(response));
                            }

                            break;
                        }
                        default:
                        {
                            JObject result = new JObject { ["Result"] = "Complete" };
                            resolve?.ExecuteAsync(result.ToString());
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _ = ex.ToFullExceptionString();

                    reject?.ExecuteAsync();
                }
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString();
            }
        }

        protected override string CreateEntry(string targetName, string methodName, string args, string data)
        {
            var entry =
                $"{methodName}:function({args}){{return new Promise(function(resolve,reject){{csBridge.invoke(JSON.stringify({{__key:\"{methodName}\", __target:\"{targetName}\", {data}}}), function(data){{resolve(JSON.parse(data));}}, reject, function(data){{resolve(data);}});}});}},\n";
            return entry;
        }

        protected override async Task EvaluateScript(string script)
        {
            try
            {
                await (await _browser?.Dispatcher.InvokeAsync(async () =>
                {
                    if (_browser?.IsDisposed == false && _browser?.IsBrowserInitialized == true && _browser?.CanExecuteJavascriptInMainFrame == true)
                    {
                        var t = _browser?.EvaluateScriptAsync(script);
                        if (script.Length > 32)
                        {
                            script = script[..32];
                        }

                        if (t != null) await t;
                        _errorCount = 0;
                    }
                    else
                    {
                        Console.WriteLine("Can't execute script");
                        if (_browser?.IsDisposed == false)
                        {
                            if (_errorCount++ > 10 && (_browser == null || _browser.GetBrowser() == null))
                            {
                                // We have errored too many times close the browser
                                CleanUp();
                            }
                        }
                        else
                        {
                            CleanUp();
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                string exceptionString = ex.ToFullExceptionString();
                LogFileStd.WriteLog($"EvaluateScript is crashing. {script}{Environment.NewLine} Exception: {exceptionString}");
            }
        }

        public override bool IsDisposed
        {
            get { return _isDisposed; }
            set { _isDisposed = value; }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        if (_browser != null)
                        {
                            _browser.LoadingStateChanged -= _browser_LoadingStateChanged;
                        }
                    }

                    _browser = null;
                    CleanUp();
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
