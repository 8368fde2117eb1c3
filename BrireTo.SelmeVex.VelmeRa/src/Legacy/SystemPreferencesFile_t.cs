/*
 * Two int size fields, userPropSiz and sysPropSize, come before the UserPreferences_t and
 * SystemSettings_t blocks.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SystemPreferencesFile_t
	{
		public int userPropSiz;
		public int sysPropSize;
		public UserPreferences_t UserProps;
		public SystemSettings_t SysProps;
	};
}
