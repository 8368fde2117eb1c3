/*
 * Decides, for each CefSharp request, whether the injected resource handler should serve it, and
 * reads a language code from request URLs. GetResourceRequestHandler hands out that one handler
 * only for requests whose resource type is in the static LocalResourceType list and that are not
 * downloads, data-style URLs or devtools URLs. In every other case it returns null. The explicit
 * interface members forward to the public static members, so the type list and the language
 * pattern are shared by all instances.
 */
using System;
using CefSharp;
using BrireTo.SDK.LorvaDex.Extension;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SDK.MimeMex;

namespace BrireTo.SelmeVex.G4.Utilities;

public class LocalHandlerHelper : IHandlerHelper
{
	/// <summary>
	/// Static pattern shared by every instance; its first capture group is taken as the language
	/// code.
	/// </summary>
	static Regex s_urlLangCode;

	/// <summary>
	/// Static, and the explicit interface property reads and writes this same list, so a value set
	/// through any instance applies to all of them.
	/// </summary>
	public static IList<ResourceType> LocalResourceType { get; set; }

	private readonly IResourceRequestHandler _resourceRequestHandler;

	public LocalHandlerHelper(IResourceRequestHandler resourceRequestHandler)
	{
		_resourceRequestHandler = resourceRequestHandler;
	}

	public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isDownload,
		string requestInitiator, ref bool disableDefaultHandling)
	{
		// Stays null unless every check passes; CefSharp treats a null handler as default
		// handling.
		IResourceRequestHandler handler = null;
		try
		{
			if (request != null && !request.IsDisposed)
			{
				bool isLocal = LocalResourceType.Contains(request.ResourceType);
				// An empty URL makes this throw, which lands in the catch below, so the result is
				// null.
				bool isData = IsUrlADataRequest(request.Url);
				// Lowercased so that any casing of "devtools" matches.
				bool isDev = request.Url.ToLower().Contains("devtools");
				if (isLocal && !isDownload && !isData && !isDev)
					handler = _resourceRequestHandler;
			}
		}
		catch (Exception e)
		{
			// The built string is not kept; any exception just leaves the result null.
			e.ToFullExceptionString(int.MaxValue);
		}

		return handler;
	}


	public static string GetLanguageCode(IRequest request)
	{
		string code = Lang.Language;
		Match match = s_urlLangCode.Match(request?.Url);
		// The referrer is consulted only when the request URL itself has no language code and the
		// referrer is non-empty.
		if (!match.Success)
		{
			if (!string.IsNullOrEmpty(request?.ReferrerUrl))
			{
				match = s_urlLangCode.Match(request?.ReferrerUrl);
			}
		}
		// Requires a capture group; otherwise Lang.Language is returned unchanged.
		if (match.Success && match.Groups.Count > 1)
		{
			code = match.Groups[1].Value;
		}

		return code;
	}

	public static bool IsUrlADataRequest(string url)
	{
		if (string.IsNullOrEmpty(url))
			throw new ArgumentException("Parameter 'url' cannot be null or empty", nameof(url));

		bool result = false;
		url = url.ToLower();
		if (url.Contains("/getdata.js") || url.Contains("/setdata.js") ||
			url.Contains("/getdata.json") || url.Contains("/download?") ||
			url.Contains("/abort") || url.Contains("/sdk") || url.Contains("/fw") ||
			url.Contains("/op") || url.Contains(".wav") || url.Contains(".ogg") || url.Contains("/v2"))
			result = true;

		return result;
	}

	IList<ResourceType> IHandlerHelper.LocalResourceType
	{
		get => LocalResourceType;
		set => LocalResourceType = value;
	}

	IResourceRequestHandler IHandlerHelper.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isDownload,
		string requestInitiator, ref bool disableDefaultHandling)
	{
		return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isDownload, requestInitiator, ref disableDefaultHandling);
	}

	string IHandlerHelper.GetLanguageCode(IRequest request)
	{
		return GetLanguageCode(request);
	}

	bool IHandlerHelper.IsUrlADataRequest(string url)
	{
		return IsUrlADataRequest(url);
	}
}
