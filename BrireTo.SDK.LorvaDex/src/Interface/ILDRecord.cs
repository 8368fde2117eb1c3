using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Base contract for the group of classes that can read and parse
/// the data files that supported devices (and devices whose PTB microphone
/// have existing calibration data) have in various locations.
/// </summary>
public interface ILDRecord
{
	string DataFileName { get; set; }
	string Model { get; set; }
	string Manufacturer { get; set; }
	string SerialNumber { get; set; }
	string FwVersion { get; set; }
	string HwVersion { get; set; }
	string User { get; set; }
	string Location { get; set; }
	string JobDescription { get; set; }
	string GenInfoNote { get; set; }
	string FilePath { get; set; }
	/// <summary>
	/// Read-only: it is set when the file is read, not by callers.
	/// </summary>
	long FileSize { get; }
	

	string Metric1Type { get; }
	float Metric1Level { get; }


	/// <summary>
	/// Start and run times are kept in whole seconds.
	/// </summary>
	uint StartTimeSeconds { get; }
	uint RunTimeSeconds { get; }
	int NumEvents { get; }
	int NumOverloads { get; }

	// Extra Metadata
	int UserRow { get; set; }
	/// <summary>
	/// Row fields give where each metadata value sits in the source file, so edits can be written
	/// back to the same place.
	/// </summary>
	int LocationRow { get; set; }
	int JobDescriptionRow { get; set; }
	int NoteRow { get; set; }
	int IssueRow { get; set; }
	long LastModifiedTime { get; }
	/// <summary>
	/// Read-only flag for a failed parse; details are in ParseErrors and Issues.
	/// </summary>
	bool ParseErrorOccurred { get; }
	ParseError ParseErrors { get; set; }

	/// <summary>
	/// RMS Limits(precision) for sub-range under-range determination. Units Linear mG (62mGee -> 8g)
	/// </summary>
	float[] NFUnderRangeLimitsRms { get; set; }
	/// <summary>
	/// PEAK Limits(precision) for sub-range under-range determination. Units Linear mG (122mGeePEAK -> 16g)
	/// </summary>
	float[] NFUnderRangeLimitsPeak { get; set; }
	/// <summary>
	/// Measured noise floor (linear mGee) during limit measurement. One value for each sub-range, if record was measured with sub-ranging preamp.
	/// </summary>
	float[] NFUnderNoiseFloor { get; set; }
	/// <summary>
	/// RMS Limits(precision) for sub-range under-range determination. Octave bands for PCBTYPE_FOUR_RANGE preamp (194021) Listed below 1/1 and, if available, 1/3 data - Linear mG (62mGee -> 8g - 1/1 ; 83mGee -> 12g - 1/3)
	/// </summary>
	float[] UnderRangeLimitsOctave { get; set; }
	/// <summary>
	/// RMS Limits(precision) for sub-range under-range determination. Octave bands for PCBTYPE_FOUR_RANGE preamp (194021) Listed below 1/1 and, if available, 1/3 data - Linear mG (62mGee -> 8g - 1/1 ; 83mGee -> 12g - 1/3)
	/// </summary>
	float[] UnderRangeLimitsThirdOctave { get; set; }
	/// <summary>
	/// Measured noise floor (linear mGee) during limit measurement. Octave bands for PCBTYPE_FOUR_RANGE preamp (194021) . Listed below 1/1 and, if available, 1/3 data.
	/// </summary>
	float[] NoiseFloorOctave { get; set; }
	/// <summary>
	/// Measured noise floor (linear mGee) during limit measurement. Octave bands for PCBTYPE_FOUR_RANGE preamp (194021) . Listed below 1/1 and, if available, 1/3 data.
	/// </summary>
	float[] NoiseFloorThirdOctave { get; set; }
	/// <summary>
	/// Overload level from the same limit measurement as the noise-floor arrays.
	/// </summary>
	float NFOverload { get; set; }
	PreampType NFPreampType { get; set; }
	bool TmsEnabled { get; }
	MeterType MeterType { get; set; }
	uint PurOptions { get; set; }
	PTBInfo_t PTBInfo { get; set; }
	string PreampName { get; set; }
	uint SequenceId { get; set; }
	string UniqueFileId { get; set; }

	/// <summary>
	/// Read-only threshold used when entries are skipped.
	/// </summary>
	int SkipThreshold { get; }
	
	IList<ParseIssue> Issues { get; set; }
	
	IRoomAcoustics Rooms { get; set; }
	uint RoomAcousticsEnable { get; set; }

	IDictionary<uint, string> SessionLogNotes { get; set; }

	/// <summary>
	/// Maps a time-history entry number to its timestamp.
	/// </summary>
	long GetTimeHistoryTimestamp(int entryNum);
	JObject GetChartInfo();
	void UpdateChartInfo(JObject info);

	string GetMetricType();
	float GetMetricValue();
	string GetDesiredMetricSetting();

	string GetFullModelString();
	string GetMicrophoneInfo();
	void SetPreampName();
	/// <summary>
	/// Pass skipSessionLog as true to leave the session log out when building calibration data.
	/// </summary>
	Calibration GetPreCalData(bool skipSessionLog = false);

	JObject GetRoomsDataAsJson();
	/// <summary>
	/// This overload builds from the JObject it is given, not from the record's own room data.
	/// </summary>
	JObject GetRoomsDataAsJson(JObject rooms);

	bool IsRoomAcousticsAvailable();
	bool IsRoomAcousticsEnabled();
	
	bool IsRaNcEnabled();
	bool IsRaRcEnabled();
	bool IsRaNrEnabled();
	bool IsRoomAcousticsOptionInstalled();

}
