/*
 * Holds whether agency support is on, whether the firmware is approved, and the agency. Each async
 * check returns an approval bool and an AgencyType together, with optional meter type and enabled
 * arguments.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAgencySupport
{
    bool IsAgencySupportEnabled { get; set; }
    bool IsFirmwareAgencyApproved { get; set; }
    AgencyType Agency { get; set; }
    Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version);
    Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType);
    Task<(bool, AgencyType)> CheckAgencyApprovedFirmware(string version, MeterType meterType, bool isEnabled);
}
