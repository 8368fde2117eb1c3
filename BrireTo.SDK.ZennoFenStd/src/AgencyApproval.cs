namespace BrireTo.SDK.ZennoFenStd;

using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Holds the firmware approval table and lookups against it; every lookup compares version strings
/// exactly, so case or padding differences give no match.
/// </summary>
public class AgencyApproval : IAgencyApproval
{
	/// <summary>
	/// Lookup table of approved firmwares
	/// </summary>
	public static readonly AgencyFirmware_t[] AgencyFirmware = [
			new()
			{
				// The same version string may appear for several meter types, and approval is per
				// entry, so a version approved for one model says nothing about another.
				Version = "01.0.0P0", MeterType = MeterType.LC_Ex, Agency = AgencyType.Ansi,
			},
			new()
			{
				Version = "03.3.0P0", MeterType = MeterType.LC_Ex, Agency = AgencyType.Ansi,
			},
			new()
			{
				Version = "01.0.0L0", MeterType = MeterType.LC_Ex, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "04.6.2P0", MeterType = MeterType.LC_Ex, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "04.9.2P2", MeterType = MeterType.LC_Ex, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "5.2.0P2", MeterType = MeterType.LC_Ex, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "1.000P00", MeterType = MeterType.M831A, Agency = AgencyType.Ansi,
			},
			new()
			{
				Version = "1.510P10", MeterType = MeterType.M831A, Agency = AgencyType.Ansi,
			},
			new()
			{
				Version = "1.510P10", MeterType = MeterType.LD_823, Agency = AgencyType.Ansi,
			},
			new()
			{
				Version = "1.000L00", MeterType = MeterType.M831A, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "1.510P11", MeterType = MeterType.M831A, Agency = AgencyType.Iec,
			},
			new()
			{
				Version = "1.510P11", MeterType = MeterType.LD_823, Agency = AgencyType.Iec,
			},
		];

	/// <summary>
	/// Determines the agency approval for a given firmware version
	/// </summary>
	/// <param name="version">Firmware version</param>
	/// <returns><see cref="AgencyType"/><para>Returns <see cref="AgencyType.Nonbinding"/> if the firmware version is not recognized</para></returns>
	public AgencyType GetAgency(string version)
	{
		// Matches on version alone, so for "1.510P10" the first entry wins and the meter type is
		// ignored; table order decides the result when a version repeats.
		var list = AgencyFirmware.Where(x => x.Version == version).ToList();
		return list.Any() == false ? AgencyType.Nonbinding : list[0].Agency;
	}

	/// <summary>
	/// Determines the agency approval for a given firmware version and meter type
	/// </summary>
	/// <param name="version">Firmware version</param>
	/// <param name="meterType"><see cref="MeterType"/></param>
	/// <returns><see cref="AgencyType"/><para>Returns <see cref="AgencyType.Nonbinding"/> if the firmware version is not recognized or the meter type doesn't match.</para></returns>
	public AgencyType GetAgency(string version, MeterType meterType)
	{
		var list = AgencyFirmware
			.Where(x => x.Version == version && x.MeterType == meterType).ToList();
		return list.Any() == false ? AgencyType.Nonbinding : list[0].Agency;
	}

	/// <summary>
	/// Determines the agency approval for a given firmware version, meter type and agency approval state
	/// </summary>
	/// <param name="version">Firmware version</param>
	/// <param name="meterType"><see cref="MeterType"/></param>
	/// <param name="enabled">Should the agency approval setting be taken into account.</param>
	/// <returns><see cref="AgencyType"/><para>Returns <see cref="AgencyType.None"/> if agency approval is not currently enabled.</para> Returns <see cref="AgencyType.Nonbinding"/> if the firmware version is not recognized or the meter type doesn't match.</returns>
	public AgencyType GetAgency(string version, MeterType meterType, bool enabled)
	{
		// None is returned only when the option is disabled, so callers can tell "not checked"
		// from Nonbinding, which means checked but unlisted.
		var ret = AgencyType.None;
		if (enabled)
		{
			var list = AgencyFirmware
				.Where(x => x.Version == version && x.MeterType == meterType).ToList();
			ret = list.Any() == false ? AgencyType.Nonbinding : list[0].Agency;
		}

		return ret;
	}

	/// <summary>
	/// Combines Model Designation, Serial Number, Timestamp, and Sequence ID into a unique string
	/// </summary>
	/// <param name="meterType"><see cref="MeterType"/></param>
	/// <param name="serial">Meter Serial Number</param>
	/// <param name="timestamp">Timestamp</param>
	/// <param name="sequenceId">Sequence id</param>
	/// <returns>A formatted string like '828:00CB0241:1B321E97:00000002'</returns>
	public string GetUniqueFileId(MeterType meterType, string serial, ulong timestamp, uint sequenceId)
	{
		var uniqueFileId = string.Empty;

		try
		{
			var strippedSerial = serial;

			//Convert to Decimal System to the Hexidecimal System and include leading zeroes.
			var model = $"{(int)meterType:X3}";


			// An empty serial passes this test, then parses to zero and prints as "00000000".
			if (serial.All(c => c is >= '0' and <= '9')) //Not every serial is a number? e.g. LD820-169=151591:101735643370 for LD820+
			{
				// A digit string too large for a ulong fails to parse and leaves zero, so it
				// prints as "00000000".
				ulong.TryParse(serial, out var o); //For the LD 831HP the Serial Number is 16 charactesr long.

				var lo = (uint)o; //Lower 4 bytes
				var hi = (uint)(o >> 32); //Upper 4 bytes
				// The high half is printed only when nonzero, so the width is 8 or 16 hex digits;
				// serial 13779522 gives "00D24242".
				strippedSerial = hi > 0 ? $"{hi:X8}{lo:X8}" : $"{lo:X8}";
			}
			else
			{
				// A serial of 24 or more characters is cut to 23; a 23-character serial passes
				// unchanged, so the result never exceeds 23 characters.
				strippedSerial = serial.Length >= 24 ? serial.Substring(0, 23) : serial;
			}

			var tinyTime = (uint)timestamp;
			var secTime = (uint)(timestamp >> 32);
			// Same split as the serial: 0x1B321E97 gives "1B321E97", while a value above 32 bits
			// gives 16 digits.
			var tsString = secTime > 0 ? $"{secTime:X8}{tinyTime:X8}" : $"{tinyTime:X8}";
			var sequenceStr = $"{sequenceId:X8}";

			// With model 0x33C, serial 13779522, timestamp 0x1B321E97 and sequence 2 this gives
			// "33C:00D24242:1B321E97:00000002".
			uniqueFileId = $"{model}:{strippedSerial}:{tsString}:{sequenceStr}";
		}
		catch (Exception e)
		{
			// On any exception the method returns an empty string rather than throwing.
			e.ToFullExceptionString();
		}

		return uniqueFileId;
	}

	/// <summary>
	/// Retrieves the list of approved firmware by model and agency.
	/// </summary>
	/// <param name="meterType"><see cref="MeterType"/></param>
	/// <param name="agency"><see cref="AgencyType"/></param>
	/// <returns>Returns a list of all firmware versions that have been approved by the agency given.</returns>
	public List<string> GetApprovedFirmwareList(MeterType meterType, AgencyType agency)
	{
		// The result follows table order and is empty when nothing matches.
		return AgencyFirmware.Where(x => x.MeterType == meterType && x.Agency == agency).Select(y => y.Version)
			.ToList();
	}
}

public struct AgencyFirmware_t
{
	public string Version;
	public MeterType MeterType;
	public AgencyType Agency;
}
