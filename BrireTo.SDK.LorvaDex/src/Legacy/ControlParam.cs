/*
 * Parameters that go with control codes; several commands reuse the same small numbers, so a value
 * means something only together with its code.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum ControlParam
{
    /// <summary>
    /// Default, RebootNormal, PrintSummary, StopRecording, ClearRequest, NoRequest and FftZoomIn
    /// all equal 0, so turning 0 back into a name cannot tell which was meant.
    /// </summary>
    Default = 0,
    RebootNormal = 0,
    RebootRecovery = 121,
    PrintSummary = 0,
    PrintScreen = 1,
    PrintCalibration = 2,
    PrintEnforcement = 3,
    CalStart = 1,
    CalApply = 2,
    CalAbort = 3,
    CalCheckStart = 1,
    CalCheckEnd1 = 2,
    CalCheckEnd2 = 3,
    CalCheckAbort = 4,
    StopRecording = 0,
    StartRecording = 1,
    ClearRequest = 0,
    NoRequest = 0,
    RefreshSettings = 1,
    RefreshSetupFiles = 2,
    RefreshDataFiles = 3,
    ResetCurrentData = 4,
    FftZoomIn = 0,
    FftZoomOut = 1,
    /// <summary>
    /// Members without values count up from the previous one, so after -1 they run
    /// FrequencyAccuracy 0, THD 1, Linearity 2, and so on through CrossTalk 7.
    /// </summary>
    AudCalNoActiveMeas = -1,
    AudCalFrequencyAccuracy,
    AudCalTHD,
    AudCalLinearity,
    AudCalFlatness,
    AudCalFM,
    AudCalPulseCal,
    AudCalHearingLevel,
    AudCalCrossTalk,
    VcxoWriteEnable = 100,
}
