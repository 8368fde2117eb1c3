/*
 * A read-only view of a meter's agency seal: identity strings, timestamps, certified and actual
 * mic sensitivity, and seal flags. It has one Invalid flag per check plus TamperSigns. Validate
 * takes no arguments and returns nothing, while SealBreakingErrors reports a ParseError.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAgencyApprovalInfo
{
    bool HasAgencyApprovalOption { get; }
    string SealValidString { get; }
    bool IsFirmwareApproved { get; }
    string AgencyAcronym { get; }
    uint Timestamp { get; }
    uint CalDateTime { get; }
    float CertifiedMicSensitivity { get; }
    float ActualMicSensitivity { get; }
    AgencySealFlags SealStateFlags { get; }
    string PreampName { get; }
    string AgencyFirmwareVersion { get; }
    string HardwareVersion { get; }
    string FullModelString { get; }
    string MicrophoneInfo { get; }
    bool InvalidMerged { get; }
    bool InvalidCalibration { get; }
    bool InvalidSensitivity { get; }
    bool InvalidOption { get; }
    bool InvalidFirmware { get; }
    bool InvalidHardware { get; }
    bool InvalidMic { get; }
    bool InvalidMicCorrection { get; }
    bool InvalidMode { get; }
    bool InvalidNF30 { get; }
    bool InvalidPreamp { get; }
    bool InvalidParseError { get; }
    bool TamperSigns { get; }
    ParseError SealBreakingErrors();
    void Validate();
}
