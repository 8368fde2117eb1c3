/*
 * Converts time zone IDs between IANA and Windows form using NodaTime's bundled TZDB data and its
 * Windows mapping. UTC names are handled by a fixed check before any lookup. Results from
 * Windows-to-IANA conversion are then passed through a replaceable table that swaps some canonical
 * IANA IDs for US/ aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime.TimeZones;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

public static class TimeZoneUtil
{
	// Overrides the default "windows to IANA" timezone ID mappings without breaking things
	public static IDictionary<string, string> WindowsToAltIanaMap
	{
		get => _windowsToAltIanaMap;
		set
		{
			// Assigns only when a different dictionary reference is given; the dictionary's
			// contents are not compared.
			if (_windowsToAltIanaMap != value)
				_windowsToAltIanaMap = value;
		}
	}

	/// <summary>
	/// Keys are canonical IANA IDs as returned by the primary Windows mapping, so a Windows ID
	/// resolving to America/Chicago comes back as US/Central.
	/// </summary>
	private static IDictionary<string, string> _windowsToAltIanaMap =
		new Dictionary<string, string>
		{
			{ "America/New_York", "US/Eastern" },
			{ "America/Chicago", "US/Central" },
			{ "America/Denver", "US/Mountain" },
			{ "America/Phoenix", "US/Arizona" },
			{ "America/Los_Angeles", "US/Pacific" },
			{ "America/Tijuana", "US/Pacific" },
			{ "America/Anchorage", "US/Alaska" },
			{ "Pacific/Pago_Pago", "US/Samoa" },
			{ "Pacific/Honolulu", "US/Hawaii" }
		};

	public static string? IanaToWindowsZoneId(string ianaZoneId)
	{
		string? windowsZoneId = null;

		// Ordinal comparison, so "utc" or "Etc/utc" skip this shortcut and go through the TZDB
		// lookup.
		if (new[] { "Etc/UTC", "Etc/UCT", "Etc/GMT", "UTC" }.Contains(ianaZoneId, StringComparer.Ordinal))
			windowsZoneId = "UTC";

		if (string.IsNullOrEmpty(windowsZoneId))
		{
			var tzdbSource = TzdbDateTimeZoneSource.Default;
			// Candidates start as every alias whose canonical ID equals the input, which covers an
			// input that is already canonical.
			var possibleZones = tzdbSource.CanonicalIdMap
						.Where(x => x.Value.Equals(ianaZoneId, StringComparison.Ordinal)).Select(x => x.Key);
			// If the input is itself an alias, its canonical ID and the input are added, so an
			// alias such as US/Eastern can still match mappings listed under America/New_York.
			possibleZones = tzdbSource.CanonicalIdMap.ContainsKey(ianaZoneId)
					? possibleZones.Concat(new[] { tzdbSource.CanonicalIdMap[ianaZoneId], ianaZoneId })
					: possibleZones;
			// Takes the first mapping entry whose TZDB IDs contain any candidate; yields null when
			// nothing matches.
			windowsZoneId = tzdbSource.WindowsMapping.MapZones.FirstOrDefault(x => x.TzdbIds.Any(possibleZones.Contains))?.WindowsId;
		}

		return windowsZoneId;
	}

	public static string? WindowsToIanaZoneId(string windowsZoneId)
	{
		string? ianaZoneId = null;

		if (windowsZoneId.Equals("UTC", StringComparison.Ordinal))
			ianaZoneId = "Etc/UTC";

		if (string.IsNullOrEmpty(ianaZoneId))
		{
			var tzdbSource = TzdbDateTimeZoneSource.Default;
			// An unknown Windows ID leaves stemp null and the method returns null.
			tzdbSource.WindowsMapping.PrimaryMapping.TryGetValue(windowsZoneId, out var stemp);
			ianaZoneId = stemp != null ? tzdbSource.CanonicalIdMap[stemp] : null;
			ianaZoneId = ianaZoneId != null && WindowsToAltIanaMap.TryGetValue(ianaZoneId, out var alttemp) ? alttemp : ianaZoneId;
		}

		return ianaZoneId;
	}
}
