/*
 * Holds calibration-check history as three inline arrays of 11 entries each, for check data,
 * standard levels and flags, laid out for interop marshaling. Beside it are the enums that grade a
 * check result and report its state bits.
 */
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region CalCheckHistory_t
	[Serializable]
	public struct CalCheckHistory_t : ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
		public CalData2_t[] data;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.R4)]
		public float[] standardLevel;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U4)]
		public UInt32[] flags;
	}
	#endregion CalCheckHistory_t

	#region CalCheckResult
	public enum CalCheckResult
	{
		good,
		tooHigh,
		tooLow,
		invalid
	}
	#endregion CalCheckResult

	#region CalCheckState
	/// <summary>
	/// The bits combine, so 0x0005 is Unstable and Overload together and prints as "Unstable,
	/// Overload"; the uint base matches the UInt32 flags array above.
	/// </summary>
	[Flags]
	public enum CalCheckState : uint
	{
		/// <summary>
		/// Zero means no problem bits are set; because it is zero, HasFlag(Complete) is true for
		/// every value, so only an equality test picks it out.
		/// </summary>
		[DisplayString("", Core.DisplayStringType.DisplayString, Name = "GIDS_Complete")]
		Complete = 0,

		[DisplayString("", Core.DisplayStringType.DisplayString, Name = "GIDS_Unstable")]
		Unstable = 0x0001,

		[DisplayString("", Core.DisplayStringType.DisplayString, Name = "GIDS_underrange")]
		UnderRange = 0x0002,

		[DisplayString("", Core.DisplayStringType.DisplayString, Name = "GIDS_overload")]
		Overload = 0x0004,
	}
	#endregion CalCheckState
}
