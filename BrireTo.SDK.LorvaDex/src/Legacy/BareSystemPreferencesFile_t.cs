/*
 * Pairs a property header block with system preferences in one serializable struct.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region BareSystemPreferencesFile_t
	[Serializable]
	public struct BareSystemPreferencesFile_t
	{
		public PropertyHeaderBlock_t PropHeader;
		public SystemPreferencesFile_t SysPrefs;
	}
	#endregion BareSystemPreferencesFile_t
}
