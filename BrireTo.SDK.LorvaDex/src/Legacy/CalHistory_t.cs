/*
 * Five inline CalData_t entries, each holding 11 dates and 11 scales, so 55 of each.
 */
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region CalHistory_t
	[Serializable]
	public struct CalHistory_t : ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public CalData_t[] types;
	}
	#endregion CalHistory_t
}
