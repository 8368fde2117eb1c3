/*
 * System settings built from set_ wrapper types: firmware version, date-time, five-slot calibrator
 * and microphone tables, certification settings, user strings, a correction setting, StdEALevel
 * and static IP configuration.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SystemSettings_t
	{
		public FirwareVersion_t version;
		public set_UnsignedInt DateTime;
		/// <summary>
		/// Each calibrator and microphone array marshals as exactly five inline entries, so valid
		/// indexes run from 0 to 4.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_Float[] CalibratorLevel;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_Float[] CalibratorFrequency;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_String[] CalibratorInfo;
		public set_Enum CertRemind;
		public set_Enum CertInterval;
		/// <summary>
		/// UserString marshals as three inline entries, indexes 0 to 2.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public set_String[] UserString;
		public set_Enum RandomCorrection;
		/// <summary>
		/// Although tag_max is private, it keeps its slot in field order, so moving it changes the
		/// layout of every field after it.
		/// </summary>
		private int tag_max;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_Float[] MicrophoneSensitivity;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_Float[] MicrophoneNoiseFloor;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public set_String[] MicrophoneInfo;
		public set_Float StdEALevel;
		public set_Enum EnableStaticIP;
		public set_IPAddr StaticIP;
		public set_IPAddr SubnetMask;
		public set_IPAddr GatewayIP;
	};
}
