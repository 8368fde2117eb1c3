/*
 * One peak level plus a fixed marshaled array of four detector levels, all of type LevelTs_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
	public struct DetectorTs2_t : Interface.ISupportByteArrayConversion
	{
		public LevelTs_t peak;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public LevelTs_t[] detector;
	};
}
