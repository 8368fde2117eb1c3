/*
 * Serves local files to CefSharp requests from a resource root. ProcessRequestAsync does its work
 * on a background task, calls Resolve to map the URL to a file path, then opens the file, sets
 * status and headers, and continues or cancels the callback. Resolve sends .js and .html files
 * through the Localizer. The result is cached under "localized/<lang>/" and rebuilt when the
 * source or locale data is newer. EnsureInsideFolder rejects resolved paths outside their base
 * folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CefSharp;
using BrireTo.SDK.LorvaDex.Extension;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using System.Collections.Generic;
using BrireTo.SelmeVex.G4.Interface;

namespace BrireTo.SelmeVex.G4.Utilities;

public class LocalResourceHandler : ResourceHandler
{
	public string FilePath { get; set; }

	/// <summary>
	/// ShouldBeLocalized needs every pattern to match; this single pattern accepts names ending in
	/// ".js" or ".html", case-sensitively.
	/// </summary>
	private IList<Regex> _localizedFilePatterns = new List<Regex> { new Regex("\\.((js)|(html))$") };
	private bool _resourceLog;
	private readonly Localizer _localizer;
	private readonly ILogProvider _logProvider;
	private readonly ILogFile _log;
	/// <summary>
	/// Awaited on every Resolve, so requests wait until the root path is known.
	/// </summary>
	private readonly Task<string> _resourceRoot;

	public LocalResourceHandler(Localizer localizer, Task<string> resourcePath, ILogProvider logProvider, string mimeType = DefaultMimeType,
		Stream stream = null, bool autoDisposeStream = false, string charset = null) : base(mimeType, stream, autoDisposeStream, charset)
	{
		_resourceLog = true;
		_localizer = localizer;
		_logProvider = logProvider;
		_log = _logProvider.GetLog(LogType.ResourceFile);
		_resourceRoot = resourcePath;
	}

	public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
	{
		// Returns ContinueAsync at once; CEF then waits for Continue or Cancel on the callback,
		// which the using block disposes afterwards.
		Task.Run(async () =>
		{
			if (callback?.IsDisposed == false)
			{
				using (callback)
				{
					try
					{
						IHandlerHelper handlerHelper = Ioc.Default.GetService<IHandlerHelper>();
						(string, string) paths = await Resolve(request, handlerHelper);
						string url = paths.Item1;
						string nonLocalizedUrl = paths.Item2;
						// Holds the final file path; the source header is added only when a
						// localized copy differs from the original.
						Headers.Add("X-Resource-Path", url);
						if (url != nonLocalizedUrl)
							Headers.Add("X-Resource-Source-Path", nonLocalizedUrl);

						if (File.Exists(url))
						{
							_log.Write(LogLevel.Info, () => "About to open the resource file.",
								LogOutputType.LogFile);

							// FileShare.ReadWrite lets other readers and writers, such as the
							// localizer, keep the file open at the same time.
							Stream = File.Open(url, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
							StatusCode = (int)System.Net.HttpStatusCode.OK;
							StatusText = "OK"; //Note we have to specify a StatusText we can't just leave it blank.

							_log.Write(LogLevel.Info, () => "Just open the resource file.",
								LogOutputType.LogFile);

							callback?.Continue();
						}
						else
						{
							if (_resourceLog)
							{
								_log.Write(LogLevel.Info, () => "Missing: " + url, LogOutputType.LogFile);
							}

							StatusCode = (int)System.Net.HttpStatusCode.NotFound;
							StatusText = "NOT FOUND";

							callback?.Cancel();
						}
					}
					catch (Exception e)
					{
						_log.Error(e, LogLevel.Error);
						string err = e.ToFullExceptionString(int.MaxValue);
						StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
						StatusText = "Internal Error";
						// The full exception text goes out in a header alongside the 500 status.
						Headers.Add("X-Details", err);
						callback?.Cancel();
					}
				}
			}
		});
		return CefReturnValue.ContinueAsync;
	}

	public async Task<(string, string)> Resolve(IRequest request, IHandlerHelper handlerHelper)
	{
		if (request == null)
			throw new ArgumentException("Parameter 'request' cannot be null", nameof(request));

		if (handlerHelper == null)
			throw new ArgumentException("Parameter 'handlerHelper' cannot be null", nameof(handlerHelper));

		if (string.IsNullOrEmpty(request.Url))
			throw new ArgumentException("Parameter 'request.Url' cannot be null or empty", nameof(request.Url));

		string url = request.Url;
		// Drops the query string; idx > 0 leaves a URL that starts with "?" intact.
		int idx = url.IndexOf("?", StringComparison.InvariantCulture);
		if (idx > 0)
			url = url.Substring(0, idx);

		bool shouldBeLocalized = ShouldBeLocalized(url);

		string resourcesPath = await _resourceRoot;
		string langCode = handlerHelper.GetLanguageCode(request);
		string fileName = string.Empty;
		if (shouldBeLocalized)
			_log.Write(LogLevel.Debug, () => url + " should be loaded from a localized resource", LogOutputType.LogFile);

		if (url.Contains("/" + langCode + "/"))
		{
			int index = url.IndexOf("/" + langCode + "/", StringComparison.Ordinal) + langCode.Length + 2;
			fileName = url.Substring(index);

			url = Path.Combine(resourcesPath, "localized", langCode, fileName);
			EnsureInsideFolder(Path.Combine(resourcesPath, "localized"), url);
		}
		else if (shouldBeLocalized)
		{
			fileName = Regex.Replace(url, @"[^/]*//[^/]*[/]+", "");
			url = Path.Combine(resourcesPath, "localized", langCode, fileName);
			EnsureInsideFolder(Path.Combine(resourcesPath, "localized"), url);
		}
		else
		{
			fileName = Regex.Replace(url, @"[^/]*//[^/]*[/]+", "");
			url = Path.Combine(resourcesPath, fileName);
		}

		url = Path.GetFullPath(url);
		FilePath = url;
		_log.Write(LogLevel.Debug, () => "Resolved resource path to " + url, LogOutputType.LogFile);

		string rootDir = resourcesPath;
		string nonLocalizedUrl = Path.Combine(resourcesPath, fileName);
		// If the original is missing under the root, and the root is not a drive root, look one
		// folder up: root "C:\res\web" tries "C:\res\app\page.html".
		if (!File.Exists(nonLocalizedUrl) && rootDir != Path.GetPathRoot(rootDir))
		{
			rootDir = Path.GetDirectoryName(rootDir) ?? string.Empty;
			nonLocalizedUrl = Path.Combine(rootDir, fileName);
		}
		EnsureInsideFolder(rootDir, nonLocalizedUrl);

		if (shouldBeLocalized)
		{
			FileInfo localizedResource = new FileInfo(url);
			FileInfo origResource = new FileInfo(nonLocalizedUrl);
			if (IsLocalizationNeeded(langCode, localizedResource, origResource))
			{
				using (FileStream srcFile = File.Open(nonLocalizedUrl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// Localize must not run before the localizer has finished initializing.
					await _localizer.Initialized;
					using MemoryStream stream = _localizer.Localize(srcFile, langCode);
					Directory.CreateDirectory(Path.GetDirectoryName(url) ?? string.Empty);
					using FileStream destFile = File.Open(url, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
					stream.WriteTo(destFile);
					destFile.Flush();
					stream.Seek(0, SeekOrigin.Begin);
				}

				url.GrantAccessToFile();
			}
		}
		else
		{
			// Files that are not localized are always served from the original location, replacing
			// the path computed above.
			url = nonLocalizedUrl;
			FilePath = url;
		}

		return (url, nonLocalizedUrl);
	}

	private static void EnsureInsideFolder(string baseDir, string path)
	{
		// An empty base means the current directory; the trailing separator stops "C:\res" from
		// accepting "C:\resX\file".
		string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
		if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
			root += Path.DirectorySeparatorChar;

		string full = Path.GetFullPath(path);
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			throw new UnauthorizedAccessException("Resource path is outside the resource folder.");
	}

	private bool IsLocalizationNeeded(string langCode, FileInfo dest, FileInfo src)
	{
		// Rebuild when the source exists and the cached copy is missing, older than the source, or
		// older than the locale data.
		return src.Exists &&
			(!dest.Exists ||
			src.LastWriteTimeUtc > dest.LastWriteTimeUtc ||
			_localizer.LocaleFileUpdatedAfter(langCode, dest.LastWriteTime));
	}

	public bool ShouldBeLocalized(string path)
	{
		bool result = true;
		string fileName = Path.GetFileName(path);

		// Stops at the first pattern that fails; with an empty list every path counts as
		// localizable.
		for (int i = 0; i < _localizedFilePatterns.Count && result; i++)
		{
			result = _localizedFilePatterns[i].IsMatch(fileName);
		}

		return result;
	}
}
