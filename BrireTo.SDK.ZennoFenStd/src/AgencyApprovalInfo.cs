/*
 * Builds a summary of an instrument record's agency seal state for display. The constructor stores
 * the record and option flag, then runs Validate. Validate copies firmware, hardware, microphone
 * and calibration details from the record, adds error bits to the seal flags for unlisted firmware
 * and for parse errors, then derives a valid/invalid string and one boolean per flag bit. When the
 * option is off, only HasAgencyApprovalOption is set.
 */
namespace BrireTo.SDK.ZennoFenStd;

using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

public class AgencyApprovalInfo : IAgencyApprovalInfo
{
	public const AgencySealFlags _ptbParseErrorMask = AgencySealFlags.ParseError;
	public bool HasAgencyApprovalOption { get; set; }
	public string SealValidString { get; set; }
	public bool IsFirmwareApproved { get; set; }
	public string AgencyAcronym { get; set; }
	public string PreampName { get; set; }
	public string AgencyFirmwareVersion { get; set; }
	public string HardwareVersion { get; set; }
	public string FullModelString { get; set; }
	public string MicrophoneInfo { get; set; }
	public uint CalDateTime { get; set; }
	public uint Timestamp { get; set; }
	public float CertifiedMicSensitivity { get; set; }
	public float ActualMicSensitivity { get; set; }
	public AgencySealFlags SealStateFlags { get; set; }
	public bool InvalidMerged { get; private set; }
	public bool InvalidCalibration { get; private set; }
	public bool InvalidSensitivity { get; private set; }
	public bool InvalidOption { get; private set; }
	public bool InvalidFirmware { get; private set; }
	public bool InvalidHardware { get; private set; }
	public bool InvalidMic { get; private set; }
	public bool InvalidMicCorrection { get; private set; }
	public bool InvalidMode { get; private set; }
	public bool InvalidNF30 { get; private set; }
	public bool InvalidPreamp { get; private set; }
	public bool TamperSigns { get; private set; }
	public bool InvalidParseError { get; private set; }

	private readonly ILDRecord _rec;

	/// <summary>
	/// Validate runs from here, so the record must be non-null whenever optionEnabled is true.
	/// </summary>
	public AgencyApprovalInfo(ILDRecord rec, bool optionEnabled)
	{
		HasAgencyApprovalOption = optionEnabled;
		_rec = rec;
		Validate();
	}

	public void Validate()
	{
		// Each call starts again from the record's own seal flags, so calling Validate twice does
		// not stack bits added by the first run.
		if (HasAgencyApprovalOption)
		{
			AgencyFirmwareVersion = _rec.FwVersion;
			HardwareVersion = _rec.HwVersion ?? string.Empty;

			var approval = new AgencyApproval();
			// The lookup uses the version alone and takes the agency of the first matching table
			// entry, so a version approved only for another meter type still counts.
			var agency = approval.GetAgency(AgencyFirmwareVersion);
			AgencyAcronym = string.Empty;

			SealStateFlags = _rec.PTBInfo.sealStateFlags;
			// Unlisted firmware marks the seal broken; a listed one sets the acronym, e.g.
			// AgencyType.Ansi gives " - ANSI".
			switch (agency)
			{
				case AgencyType.Nonbinding:
				case AgencyType.None:
					SealStateFlags |= AgencySealFlags.Firmware; // Add Error Mask!
					break;
				default:
					AgencyAcronym = @" - " + agency.ToString().ToUpper();
					break;
			}

			FullModelString = _rec.GetFullModelString();
			Timestamp = _rec.PTBInfo.timestamp;
			PreampName = _rec.PreampName;
			MicrophoneInfo = _rec.GetMicrophoneInfo();
			var preData = _rec.GetPreCalData(false);
			CalDateTime = preData.CalibrationDate;
			CertifiedMicSensitivity = _rec.PTBInfo.certifiedMicSensitivity;
			ActualMicSensitivity = _rec.PTBInfo.actualMicSensitivity;

			var sealValidityState = 0x42; //the required seal state value.
			// Valid needs the seal state to equal the required value and no flag bit set,
			// including the Firmware bit added above, so this check must stay after the switch.
			SealValidString = sealValidityState == (int)_rec.PTBInfo.sealState.SealState
							  && SealStateFlags == 0
				? Resources.GIDS_valid
				: Resources.GIDS_invalid;

			// With every mask bit set, any nonzero ParseErrors breaks the seal; the string is
			// forced to invalid because it was computed before this bit was added.
			if (_rec.ParseErrorOccurred && (_rec.ParseErrors & SealBreakingErrors()) != 0)
			{
				SealStateFlags |= AgencySealFlags.ParseError;
				SealValidString = Resources.GIDS_invalid;
				InvalidParseError = _rec.ParseErrorOccurred;
			}

			// These are read after every flag change above, so each reflects the final
			// SealStateFlags.
			InvalidOption = (SealStateFlags & AgencySealFlags.Option) != 0;
			InvalidFirmware = (SealStateFlags & AgencySealFlags.Firmware) != 0;
			InvalidMode = (SealStateFlags & AgencySealFlags.Mode) != 0;
			InvalidPreamp = (SealStateFlags & AgencySealFlags.Preamp) != 0;
			InvalidMic = (SealStateFlags & AgencySealFlags.Mic) != 0;
			InvalidNF30 = (SealStateFlags & AgencySealFlags.NF30) != 0;
			InvalidCalibration = (SealStateFlags & AgencySealFlags.Calibration) != 0;
			InvalidSensitivity = (SealStateFlags & AgencySealFlags.Sensitivity) != 0;
			InvalidMicCorrection = (SealStateFlags & AgencySealFlags.MicCorrection) != 0;
			InvalidMerged = (SealStateFlags & AgencySealFlags.Merged) != 0;
			InvalidHardware = (SealStateFlags & AgencySealFlags.Hardware) != 0;
			TamperSigns = (SealStateFlags & AgencySealFlags.Tampered) != 0;
		}
	}

	/// <summary>
	/// The returned mask has every ParseError bit set, so every parse error counts as
	/// seal-breaking.
	/// </summary>
	public ParseError SealBreakingErrors()
	{
		return unchecked((ParseError)~0); // Set all bits
	}
}
