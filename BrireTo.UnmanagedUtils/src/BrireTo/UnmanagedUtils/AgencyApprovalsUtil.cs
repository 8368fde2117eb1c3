/*
 * Maps a meter's firmware version string to an agency approval type by passing an ANSI copy of the
 * string to native HardwareUtils.dll functions. The flag overload returns NONE unless enabled and
 * otherwise defers to the meter-type overload, which picks the native function by meter type. The
 * single-argument overload calls the generic native function. Each overload allocates the
 * unmanaged copy itself and frees it after use.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.UnmanagedUtils;
using System.Runtime.CompilerServices;

namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// Values run in order from NONE at 0 to UNKNOWN at 7, and native results are cast straight to
    /// this enum.
    /// </summary>
    public enum ApprovalType_t : int
    {
        NONE,   // 0
        PTB,    // 1
        LNE,
        
        FUTURE3,
        FUTURE4,
        FUTURE5,
        FUTURE6,
        UNKNOWN //7
    };

    /// <summary>
    /// Values are positional, so MPRO616 is 17; inserting a member mid-list would shift every later
    /// value.
    /// </summary>
    public enum MeterType_t : int
    {
        UNKNOWN,
        LXT,
        LXTSE,
        M831,
        HVM100,
        HVM200,

        M831C,

        M730,
        M730IS,
        MWD730,

        M821,
        M721,
        M821SE,
        M721SE,
        
        // new types must be added at end
        MCAL1150,
        
        MCAL1200,
        
        MCAL1250,

        MPRO616

    }
    public unsafe static class export_cpp
    {
        [DllImport("HardwareUtils.dll")]
        public static extern int approval_type_get_831c(sbyte* pFwVer, UInt32 nStrLen);
        [DllImport("HardwareUtils.dll")]
        public static extern int approval_type_get_821se(sbyte* pFwVer, UInt32 nStrLen);
        [DllImport("HardwareUtils.dll")]
        public static extern int approval_type_get(sbyte* pFwVer, UInt32 nStrLen);
    }

    public class AgencyApprovalsUtil
    {
        /// <summary>
        /// With bEnabled false this returns NONE (0) without calling native code.
        /// </summary>
        public ApprovalType_t GetApprovalType(string fwVersion, MeterType_t meterType, [MarshalAs(UnmanagedType.U1)] bool bEnabled)
        {
            int approvalType = 0;

            if (bEnabled)
            {
                approvalType = (int)GetApprovalType(fwVersion, meterType);
            }

            return (ApprovalType_t)approvalType;
        }

        public unsafe ApprovalType_t GetApprovalType(string fwVersion, MeterType_t meterType)
        {
            ApprovalType_t type;

            sbyte* pFwVer = (sbyte*)(void*)Marshal.StringToHGlobalAnsi(fwVersion);
            type = ApprovalType_t.UNKNOWN;

            // MPRO616 shares the 821SE native function; every other meter type stays UNKNOWN.
            switch (meterType)
            {
                case MeterType_t.M821SE:
                case MeterType_t.MPRO616:
                    // The length passed is the string's character count.
                    type = (ApprovalType_t)export_cpp.approval_type_get_821se(pFwVer, (uint)fwVersion.Length);
                    break;
                case MeterType_t.M831C:
                    type = (ApprovalType_t)export_cpp.approval_type_get_831c(pFwVer, (uint)fwVersion.Length);
                    break;
                default:
                    break;
            }

            Marshal.FreeHGlobal((IntPtr)pFwVer);

            return type;
        }

        /// <summary>
        /// Uses the generic native function whatever the meter type.
        /// </summary>
        public unsafe ApprovalType_t GetApprovalType(string fwVersion)
        {
            sbyte* pFwVer = (sbyte*)(void*)Marshal.StringToHGlobalAnsi(fwVersion);

            ApprovalType_t type = (ApprovalType_t)export_cpp.approval_type_get(pFwVer, (uint)fwVersion.Length);
            Marshal.FreeHGlobal((IntPtr)pFwVer);

            return type;
        }
    }
}
