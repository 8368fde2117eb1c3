/*
 * Chooses the settings command string for a firmware version. It uses a fixed table ordered by
 * version, and falls back to SpartanConstants.AllX21SettingsCommand when the version is null or
 * empty or when no entry matches.
 */
using BrireTo.SDK.LorvaDex.Core;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SettingsUtilities
    {
        public static string GetSettingsCmdBasedOnFwVer(string fwVer)
        {
            var FWversionToSettingsCmd = new List<(string, string)>
            {
                ("1.200", @"S1:215?!NVjb"),
                ("1.300", @"S1:219?!NVjb"),
                ("1.500", @"S1:235?!NVjb"),
                ("1.502", @"S1:240?!NVjb"),
                ("1.510", @"S1:241?!NVjb")
            };

            string Q = SpartanConstants.AllX21SettingsCommand;
            if (!string.IsNullOrEmpty(fwVer))
            {
                // Entries are tried in the listed order and the first match wins, so a new entry
                // must go into its place in the ascending order.
                foreach (var (V, C) in FWversionToSettingsCmd)
                {
                    // A match is an entry for which comparing fwVer against its version returns
                    // -1.
                    if (CompareVersions.SpartanCompareVersions(fwVer, V) == -1)
                    {
                        Q = C;
                        break;
                    }
                }
            }
            return Q;
        }
    }
}
