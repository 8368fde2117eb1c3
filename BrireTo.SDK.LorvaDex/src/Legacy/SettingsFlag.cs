/*
 * Settings flags combined with OR: three low required-action bits, plus Immediate and WarnOnly in
 * the high bits.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Flags]
public enum SettingsFlag : uint
{
	ResetRequired = 0x1u,
	StopRequired = 0x2u,
	FilterResetReq = 0x4u,
	Immediate = 0x10000000u,
	WarnOnly = 0x20000000u
}
