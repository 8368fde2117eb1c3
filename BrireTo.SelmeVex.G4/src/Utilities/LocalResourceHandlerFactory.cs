using CefSharp;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.MimeMex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// The factory for building <see cref="IResourceHandler" />s for downloading and localizing
    /// Maximus dashboard resources.
    /// </summary>
    /// <example>
    /// Browser.ResourceHandlerFactory = new LocalResourceHandlerFactory();
    /// </example>
    public class LocalResourceHandlerFactory : IResourceHandlerFactory
    {
        /// <summary>
        /// Resource types subject to downloading and localization.
        /// </summary>
        public static IList<ResourceType> LocalResourceType { get; set; }
        private static Regex _urlLangCode = new Regex(@"/([a-z]{2}(?:-[A-Z]{2})?)/", RegexOptions.Compiled);
        /// <summary>
        /// Group 0 is the whole /a/b/version/ segment, with a version of 5 or 6 digits and dots,
        /// for example /host/meter/1.2.3/.
        /// </summary>
        private static Regex _urlParts = new Regex(@"/([^/]+)/([^/]+)/([\d\.]{5,6})/", RegexOptions.Compiled);

        private IRemoteResourceCache _remoteResourceCache;
        private static string _resourceRoot;

        /// <summary>
        /// New instance.
        /// </summary>
        public LocalResourceHandlerFactory()
        {
            _remoteResourceCache = new RemoteResourceCache(Ioc.Default.GetService<IStartProcess>());
        }

        /// <summary>
        /// New instance with a specified <see cref="IRemoteResourceCache"/>.
        /// </summary>
        public LocalResourceHandlerFactory(IRemoteResourceCache resourceCache)
        {
            _remoteResourceCache = resourceCache ?? new RemoteResourceCache(Ioc.Default.GetService<IStartProcess>());
        }

        /// <summary>
        /// Get the version of the Maximus software installed.
        /// </summary>
        private string GetLocalHLDVersion()
        {
            var hldPath = Ioc.Default.GetService<IStartProcess>().ResolveHLDPath();
            string version = "";
            if (System.IO.File.Exists(hldPath))
            {
                version = FileVersionInfo.GetVersionInfo(hldPath)?.FileVersion ?? "";
            }
            // Also sets the cache's LocalVersion as a side effect.
            if (_remoteResourceCache is RemoteResourceCache cache)
                cache.LocalVersion = version;
            return version;
        }

        /// <inheritdoc />
        public bool HasHandlers
        {
            // Always true, so CefSharp asks this factory about every request.
            get { return true; }
        }

        /// <inheritdoc />
        public IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            string language;
            var findLang = _urlLangCode.Match(request.Url);
            if (!findLang.Success && !string.IsNullOrEmpty(request.ReferrerUrl))
            {
                findLang = _urlLangCode.Match(request.ReferrerUrl);
            }

            // Without a language in the request or referrer URL, the application's current
            // language is used.
            if (findLang.Success && findLang.Groups.Count > 1)
            {
                language = findLang.Groups[1].Value;
            }
            else
            {
                language = Lang.Language;
            }

            // LocalResourceType must be set before the first request, because Contains on a null
            // list throws.
            return Resolve(LocalResourceType.Contains(request.ResourceType), request.Url, language, frame);
        }

        /// <summary>
        /// Localize a URL using its resource type and language code. <see cref="GetResourceHandler"/> 
        /// uses this method for main resolutions but it can be called directly.
        /// </summary>
        /// <param name="localLoadEligible">whether the resource type of the URl is resovlable using <see cref="LocalResourceType"/></param>
        /// <param name="url">the full URL identifying the resource to load</param>
        /// <param name="langCode">the ISO language code to use</param>
        /// <param name="frame">the <see cref="IFrame"/> that the URL request came from</param>
        /// <returns>an eligible <see cref="ResourceHandler"/> or <c>null</c></returns>
        public ResourceHandler Resolve(bool localLoadEligible, string url, string langCode, IFrame frame = null)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));
            if (langCode == null) throw new ArgumentNullException(nameof(langCode));

            ResourceHandler retVal = null;
            // Data, audio, firmware and v2 requests bypass local handling. Matching is by
            // substring, so any URL containing for example /op or /fw is bypassed.
            bool isBypass = IsUrlForDataRequest(url);

            if (localLoadEligible && !isBypass)
            {
                var lowerUrl = url.ToLower();

                // Developer tools requests are never intercepted.
                if (!lowerUrl.Contains("devtools"))
                {
                    var parts = _urlParts.Match(url);
                    if (parts.Success && parts.Groups.Count > 0 && !string.IsNullOrEmpty(parts.Groups[0].Value))
                    {
                        string folder = parts.Groups[0].Value;
                        // A request or frame URL containing maximus is served from _resourceRoot.
                        var isLocal = (frame?.Url?.ToLower() ?? "").Contains("maximus") || lowerUrl.Contains("maximus");

                        string localResourceRoot = _resourceRoot;

                        if (!isLocal && _remoteResourceCache.TryGetRemoteVersion(folder, out MeterType meterType, out string version))
                        {
                            // looks like natively handled data request or remote resource asset request
                            localResourceRoot = _remoteResourceCache.PrepResourceCacheIfNeeded(folder, meterType, version).Result;
                            // .Result blocks this CefSharp callback until the cache is prepared.
                            // An empty root leaves the request to the network.
                            if (!string.IsNullOrEmpty(localResourceRoot)) isLocal = true;

                        }
                        else if (folder.Contains(SlmConstants.IPv4Localhost))
                        {
                            // Localhost resources are served from _resourceRoot.
                            isLocal = true;
                        }

                        if (isLocal)
                        {
                            // The handler reads the address and language from the request itself.
                            retVal = new LocalResourceHandler(Ioc.Default.GetService<Localizer>(), Task.FromResult(localResourceRoot), Ioc.Default.GetService<ILogProvider>());
                        }
                    }
                }
            }
            // Null lets CefSharp load the resource normally.
            return retVal;
        }

        private bool IsUrlForDataRequest(string url)
        {
            bool isBypass = false;
            url = url.ToLower();
            if (url.Contains("/getdata.js") || url.Contains("/setdata.js") || url.Contains("/getdata.json") || url.Contains("/download?") || url.Contains("/abort") || url.Contains("/sdk") || url.Contains("/fw") || url.Contains("/op") || url.Contains(".wav") || url.Contains(".ogg") || url.Contains("/v2"))
            {
                isBypass = true;
            }
            return isBypass;
        }
    }
}
