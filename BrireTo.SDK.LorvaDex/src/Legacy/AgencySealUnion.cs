using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The agency seal word of PTBInfo_t, read either as the seal state or as its raw flags.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Explicit)]
public struct AgencySealUnion
{
    [FieldOffset(0)]
    public AgencySealState SealState;
    [FieldOffset(0)]
    public AgencySealFlags Flags;
}
