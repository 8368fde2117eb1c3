/*
 * Tracks which resource version each remote host needs and maps it to a local folder of resources.
 * SetRemoteVersion stores a shortened version and a meter type per lowercased host name.
 * PrepResourceCacheIfNeeded then chooses one of three folders for a type and version: the unzipped
 * legacy bundle, a version folder downloaded from the host, or the resource root. It caches that
 * choice per type and version as a shared task. UnzipLegacy extracts legacy.zip under a lock, and
 * a failed extraction is deleted so a later call can retry.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Interface;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	public class RemoteResourceCache : IRemoteResourceCache
	{
		#region Instance Variables

		/// <summary>
		/// Keyed by "{type}-{version}". It holds the task rather than the path, so later callers
		/// for the same key await the same work.
		/// </summary>
		private Dictionary<string, Task<string>> _versionPathMap = new Dictionary<string, Task<string>>();
		private Dictionary<MeterType, string> _legacyThresholds = new Dictionary<MeterType, string>();
		private Dictionary<string, string> _versions = new Dictionary<string, string>();
		private Dictionary<string, MeterType> _types = new Dictionary<string, MeterType>();
		private string _localVersion;
		private string _resourceRoot;
		private object _legacyMutex = new object();
		private IStartProcess _startProcess;

		#endregion

		#region Constructors
		public RemoteResourceCache(IStartProcess startProcess)
		{
			// Versions below these thresholds use the legacy bundle. "0.00" means no cutoff, so
			// Pro7 and unlisted types never use it.
			_legacyThresholds.Add(MeterType.Ethyl, "2.40");
			_legacyThresholds.Add(MeterType.X21plus, "2.40");
			_legacyThresholds.Add(MeterType.RGP, "2.40");
			_legacyThresholds.Add(MeterType.Phantom, "4.90");
			_legacyThresholds.Add(MeterType.Pro7, "0.00");

			_startProcess = startProcess;
			LocalVersion = _startProcess.GetLocalHLDVersion();
			bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			// Off Windows the root is an empty string, which the ResourceRoot getter returns as
			// is, because only null falls back to the start process.
			_resourceRoot = isWindows ? _startProcess.ResolveHLDResourcePath() : "";
			ResourcePath = ResourceRoot;
		}
		#endregion

		#region IRemoteResourceCache Implementation
		/// <summary>
		/// Unzips the legacy resources in the background and returns their path.
		/// </summary>
		public Task<string> UnpackingLegacy => Task.Run(() => UnzipLegacy());

		public string LocalVersion { get => _localVersion ?? _startProcess?.GetLocalHLDVersion(); set => _localVersion = value; }
		public string ResourceRoot { get => _resourceRoot ?? _startProcess?.ResolveHLDResourcePath(); set => _resourceRoot = value; }

		public void SetRemoteVersion(string hostName, MeterType type)
		{
			SetRemoteVersion(hostName, type, LocalVersion);
		}

		public void SetRemoteVersion(string hostName, MeterType type, string version)
		{
			if (string.IsNullOrEmpty(version))
			{
				version = LocalVersion;
			}

			if (!string.IsNullOrEmpty(hostName) && !string.IsNullOrEmpty(version))
			{
				var components = version.SplitVersionString();
				if (components.Length > 2)
				{
					// Joins minor and revision into one part, so components 4, 9, 1 become "4.91",
					// the same shape as the folder names built in PrepResourceCacheIfNeeded.
					version = $"{components[0]}.{ components[1]}{components[2]}";
				}

				// Host keys are lowercased here and in both getters, so lookups ignore case. The
				// version and type maps are always written together.
				hostName = hostName.ToLower();
				if (_versions.ContainsKey(hostName))
				{
					_versions[hostName] = version;
					_types[hostName] = type;
				}
				else
				{
					_versions.Add(hostName, version);
					_types.Add(hostName, type);
				}
			}
		}

		public string GetRemoteVersion(string hostName)
		{
			_versions.TryGetValue(hostName.ToLower(), out string version);
			return version;
		}

		public bool TryGetRemoteVersion(string hostName, out MeterType type, out string version)
		{
			bool retVal = _versions.TryGetValue(hostName.ToLower(), out version);
			bool retVal2 = _types.TryGetValue(hostName.ToLower(), out type);

			return (retVal && retVal2);
		}

		/// <summary>
		/// If we have never unzipped the legacy resource folder, do 
		/// so.
		/// </summary>
		public string UnzipLegacy()
		{
			string requestedPath = Path.Combine(ResourceRoot, "legacy");
			string fullPath = requestedPath;
			lock (_legacyMutex)
			{
				// An existing folder is taken as already extracted. If the zip is absent, nothing
				// is created but the legacy path is still returned.
				if (!Directory.Exists(requestedPath))
				{
					try
					{
						string zipFile = requestedPath + ".zip";
						if (File.Exists(zipFile))
						{
							Directory.CreateDirectory(requestedPath);
							using var stream = File.OpenRead(zipFile);
							new ZipArchive(stream).ExtractToDirectory(requestedPath);
						}
					}
					catch (Exception ex)
					{
						_ = ex.ToFullExceptionString();
						// A partial extraction is removed so the next call retries, and the caller
						// gets the root instead.
						RecursiveDelete(new DirectoryInfo(requestedPath));
						fullPath = ResourceRoot;
					}
				}
			}

			return fullPath;
		}

		private void RecursiveDelete(DirectoryInfo dir)
		{
			if (dir.Exists)
			{
				foreach (var subDir in dir.GetDirectories())
				{
					RecursiveDelete(subDir);
				}

				dir.Delete(true);
			}
		}

		#endregion

		public string ResourcePath { get; set; }

		public virtual async Task<Stream> GetResources(string baseAddr)
		{
			Stream resources = null;
			var factory = Ioc.Default.GetService<BrireTo.SDK.LorvaDex.Interface.IHttpClientFactory>();
			using (HttpClient client = new HttpClient(factory.GetHttpClientHandler()))
			{
				string requestUri = "resources.zip";
				// The local server serves the bundle from its SDK download function. Other hosts
				// are asked for resources.zip relative to the base address.
				if (baseAddr.Contains(SlmConstants.IPv4Localhost) || baseAddr.Contains(SlmConstants.LocalhostName))
				{
					requestUri = "/v2/sdk?func=download&type=11&filename=resource.zip";
				}

				client.BaseAddress = new Uri(baseAddr);
				resources = await client.GetStreamAsync(requestUri);
			}

			return resources;
		}

		public virtual async Task<string> PrepResourceCacheIfNeeded(string baseUrl, MeterType type, string version)
		{
			string key = $"{type}-{version}";
			if (!_versionPathMap.TryGetValue(key, out Task<string> result))
			{
				var tcs = new TaskCompletionSource<string>();
				result = tcs.Task;
				try
				{
					// Registered before any await, so a second call with the same key made during
					// the download awaits this same task.
					_versionPathMap.Add(key, tcs.Task);
					if (!_legacyThresholds.TryGetValue(type, out string threshold))
					{
						threshold = "0.00";
					}

					string fullPath;
					// The legacy check comes first: Phantom 4.85 is below its 4.90 threshold and
					// gets the legacy bundle. Only a Phantom version at or above 4.90 that is
					// still older than the local version reaches the download branch.
					if (threshold != "0.00" && !version.VersionGreaterOrEqualTo(threshold))
					{
						fullPath = UnzipLegacy();
					}
					else if (type == MeterType.Phantom && !version.VersionGreaterOrEqualTo(LocalVersion))
					{
						version.SplitVersionString(out uint major, out uint minor, out uint revision, out uint build);
						// Uses the same shortened form as SetRemoteVersion, so 4, 9, 5 gives the
						// folder "4.95".
						string folder = $"{major}.{minor}{revision}";
						fullPath = Path.Combine(ResourceRoot, folder);
						if (!Directory.Exists(fullPath))
						{
							try
							{
								using var stream = await GetResources(baseUrl);
								new ZipArchive(stream).ExtractToDirectory(fullPath);
							}
							catch (Exception ex)
							{
								_ = ex.ToFullExceptionString();
								// On a failed download, callers fall back to the root. A partially
								// extracted folder is removed, so the next call will retry.
								RecursiveDelete(new DirectoryInfo(fullPath));
								fullPath = ResourceRoot;
							}
						}
					}
					else
					{
						fullPath = ResourceRoot;
					}

					tcs.SetResult(fullPath);
				}
				catch (Exception ex)
				{
					_ = ex.ToFullExceptionString();
					_versionPathMap.TryGetValue(key, out result);
					// The key stays mapped to this cancelled task, so awaiting it here, and in any
					// later call for the same key, throws.
					tcs.SetCanceled();
				}
			}

			return await result;
		}
	}
}
