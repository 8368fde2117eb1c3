using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Remote meters' web resources, downloaded once per meter type and version.
	/// </summary>
	public interface IRemoteResourceCache
	{
		string ResourcePath { get; set; }
		Task<string> UnpackingLegacy { get; }
		void SetRemoteVersion(string hostName, MeterType type = default);
		void SetRemoteVersion(string hostName, MeterType type, string version);
		bool TryGetRemoteVersion(string hostName, out MeterType type, out string version);
		Task<string> PrepResourceCacheIfNeeded(string baseUrl, MeterType type, string version);
	}
}
