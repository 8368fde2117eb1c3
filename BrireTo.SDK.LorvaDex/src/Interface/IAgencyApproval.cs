/*
 * Maps a firmware version, optionally with meter type and an enabled flag, to an AgencyType. It
 * also builds unique file ids and lists approved firmware.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAgencyApproval
{
    AgencyType GetAgency(string version);
    AgencyType GetAgency(string version, MeterType meterType);
    AgencyType GetAgency(string version, MeterType meterType, bool enabled);
    string GetUniqueFileId(MeterType meterType, string serial, ulong timestamp, uint sequenceId);
    List<string> GetApprovedFirmwareList(MeterType meterType, AgencyType agency);
}
