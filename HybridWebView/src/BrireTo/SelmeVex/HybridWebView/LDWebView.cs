namespace BrireTo.SelmeVex.HybridWebView
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using DrariTec.Helpers;
    using System.IO;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.ApplicationModel;

    using System.Text.RegularExpressions;
    using CommunityToolkit.Mvvm.DependencyInjection;
    using BrireTo.SDK.LorvaDex.Interface;
    using Microsoft.Maui.Dispatching;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using BrireTo.SDK.LorvaDex.Utilities;

    ////////////////////
    //
    //     Bridge
    //
    ////////////////////

    public class LdWebView : HybridWebView, ILDWebBrowser
    {
        class MobileBridge : JavascriptBridgeBase
        {
            LdWebView _parent;
            
            public string JavaScriptFunction
            {
                get
                {
                    string funcMac = @"if (window.p_resolve === undefined) {window.p_resolve = { __id: 0 };function invokeCSharp(json) {var id = window.p_resolve.__id;json.__keyid = id;window.p_resolve.__id = id + 1;var p = new Promise(function(resolve) {window.p_resolve[json.__key + id] = function(args) {delete window.p_resolve[json.__key + id];resolve(args);};var messageToSend = JSON.stringify(json);if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.webwindowinterop) { window.webkit.messageHandlers.webwindowinterop.postMessage(messageToSend);} else { hybridWebViewHost.sendMessage(messageToSend); } }); return p; }; }";
                    return funcMac;
                }
            }

            public MobileBridge(LdWebView parent, IPersistenceManager options)
                : base(options, parent)
            {
                _parent = parent;
            }
            protected override string CreateEntry(string targetName, string methodName, string args, string data)
            {
                return $"{methodName}:function({args}){{return invokeCSharp({{__key:\"{methodName}\", __target:\"{targetName}\", {data}}})}},\n";
            }
            protected override Task EvaluateScript(string script)
            {
                return _parent.Dispatcher.DispatchAsync(() => _parent.EvaluateJavaScriptAsync(script));
            }
        }

        private static List<string> ExcludedJsHtmlFiles = new()
        {
            "jquery.min.js",
            "knockout-3.4.2.js",
            "bootstrap.min.js",
            "ej2-schedule.es5.js",
            "ej2-scheddeps.js",
        };
        IList<Regex> _localizedFilePatterns;
        private LocalizerMobile _localizerMobile;
        public string JavascriptFunction { get; private set; }
        MobileBridge _bridge;
        public JavascriptBridgeBase Bridge => _bridge;
        bool _isNavigating = false;
        public LdWebView() 
        {
            var options = Ioc.Default.GetService<IPersistenceManager>();

            _localizerMobile = Ioc.Default.GetService<LocalizerMobile>();
            _localizerMobile?.InitLocalizer();
            _localizedFilePatterns = new List<Regex>();

            _localizedFilePatterns.Add(new Regex(@"\.((js)|(html))$"));
            
            string notLocalized = string.Join("|", ExcludedJsHtmlFiles.ConvertAll(Regex.Escape));

            string pattern = $@"^(?!({notLocalized})$).*\.(js|html)$";

            _localizedFilePatterns.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled));
            _bridge = new MobileBridge(this, options);
            this.Navigating += LdWebView_Navigating;
        }
        private void LdWebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            lock (_bridge)
            {
                this.EvaluateJavaScriptAsync(_bridge.JavaScriptFunction + JavascriptFunction);
                _isNavigating = true;
            }
        }

        public void InjectObjectIntoJavascript(string name, object target)
        {
            lock (_bridge)
            {
                _bridge.InjectObjectIntoJavascript(name, target);
                JavascriptFunction = _bridge.GetScriptWithChecking();
                if (_isNavigating)
                {
                    this.EvaluateJavaScriptAsync(JavascriptFunction);
                }
            }




        }
        public override async void OnMessageReceived(string message)
        {
            var request = JObject.Parse(message);

            var res = await (Task<object>)_bridge.Invoke(request);

            //If the return value is a JArray or JObject then we need to do some color gymnastics.
            //The call to _webview.EvaluateJavaScriptAsync causes issues when passing an array or a JSON object to the Javascript function created when calling window.p_resolve.
            //If it did work (i.e. no exceptions) you would then have to a JSON.parse or the reece-versa (depending on the meter model version and the platform)
            //Instead, we convert the response to a JSON string and then put double quotes around it (so it is treated as a string).
            //If none of these methods exists the ToString is ignored, and the base object's ToString method is called (which we would never want.)
            //Text and true/false are written as JSON literals, so the page gets a string or a boolean.
            bool asLiteral = res is string or bool;
            if (res is JArray)
            {
                res = ((JArray)res).ToString(Newtonsoft.Json.Formatting.None);
            }
            else if (res is JObject)
            {
                res = ((JObject)res).ToString(Newtonsoft.Json.Formatting.None);
            }

            string result_string;

            // Must dispatch on the platform (WinUI) thread or else we could get
            // a deadlock. This is because the serial queue that processes
            // messages is the platform UI thread.
            try
            {
                var s = res is not null ? res.ToString() : null;

                if (s is null || s.EndsWith("VoidTaskResult"))
                {
                    s = string.Empty;
                }

                // Compose the script, then send off the result to the correct
                // promise on the JavaScript side.
                result_string = $"window.p_resolve[\"{request["__key"]?.ToString() + request["__keyid"]?.ToString()}\"]({(asLiteral ? JsonConvert.SerializeObject(res) : s)});";
                if (result_string.Contains("SavePDF"))
                {
                    result_string = $"window.p_resolve[\"{request["__key"]?.ToString() + request["__keyid"]?.ToString()}\"]({JsonConvert.SerializeObject(s)});";
                }

                Dispatcher.Dispatch(async () => { await this.EvaluateJavaScriptAsync(result_string); });
            }
            catch (Exception ex)
            {
                // Catch any exceptions that happen when processing the message
                // received.
                Console.WriteLine($"{DateTime.Now}  LdWebView.cs; OnMessageReceived(); EXCEPTION: Message = {ex.Message}{Environment.NewLine}");
            }
        }

        public override string TransformPath(string srcPathFile)
        {
            string pathFile = srcPathFile;
            if (ShouldBeLocalized(srcPathFile) && _localizerMobile != null)
            {
                var localized = _localizerMobile.LocalizedPath;
                bool dirty = false;
                srcPathFile = srcPathFile.Replace("Resources/Raw/AppResources/", "");    //Strip off the "resourceFolder" and just send the File name
                pathFile = Path.Combine(localized, srcPathFile);
                if (File.Exists(pathFile))
                {
                    var buildTime = _localizerMobile.GetBuildDate();
                    if (File.GetLastWriteTime(pathFile).ToUniversalTime() < buildTime)
                    {
                        dirty = true;
                    }
                }
                else
                    dirty = true;
                
                if (dirty)
                {
                    _localizerMobile.Localize(srcPathFile, pathFile);
                }
            }
            return pathFile;
        }

        public bool ShouldBeLocalized(string path)
        {
            bool ret = true;

            var filename = Path.GetFileName(path);
            for (int i = 0; i < _localizedFilePatterns.Count && ret; i++)
            {
                ret = _localizedFilePatterns[i].IsMatch(filename);
            }

            return ret;

        }
        
        public override string GetInjectionScript()
        {
            return _bridge.JavaScriptFunction + JavascriptFunction;
        }

        public async Task ExecuteScriptWhenReady(string script, string condition = "", int timeoutSeconds = 10)
        {
            DateTime dt = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
            bool checkForReady = false;
            if (!string.IsNullOrEmpty(condition))
            {
                while (!checkForReady && DateTime.Now < (dt + timeout))
                {
                    var readyResult = await this.EvaluateJavaScriptAsync(condition);
                    checkForReady = string.Equals(readyResult?.Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
                    if (!checkForReady)
                        await Task.Delay(100);
                }
            }
            await this.EvaluateJavaScriptAsync(script);

        }

        /// <summary>
        /// A hidden web view showing the same page, which prints in this view's stead (the Sound
        /// Advisor page sets it).
        /// </summary>
        public LdWebView PrintWebView { get; set; }

        Task ILDWebBrowser.PrintToPdfAsync(string savePath)
        {
            return PrintWebView != null ? PrintWebView.PrintToPdfAsync(savePath) : base.PrintToPdfAsync(savePath);
        }

        public void ReloadPage()
        {
            Reload();
        }
    }
}
