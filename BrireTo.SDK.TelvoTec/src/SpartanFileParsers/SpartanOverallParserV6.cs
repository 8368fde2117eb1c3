namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    using System.Runtime.InteropServices;
    using BrireTo.SDK.LorvaDex.Base;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.TelvoTec.Utilities;

    // Here are the known variations of the Overall parser...
    // Version 1 = 99801/99551 7100711: LVL=1 (Original version), FW=1.0.0.8
    // Version 2 = 99801           7100731: LVL=2, FW=1.2.4.27, 2.0.1.87, 2.0.1.92
    // Version 3 = 99801           7100731: LVL=3, FW=2.1.5.4
    // Version 4 = 99801           7100731: LVL=4, FW=2.1.17.0
    // Version 5 = 99803           7100731: LVL=5, FW=2.3.0.16 (XLE), 2.3.0.19 (XLE)
    // Version 6 = 99803           7100731: LVL=6, FW=2.4.0.11 - 2.4.0.22 (custom - no OBA version), 2.5.0.52(M730, M730+)
    [FileVersion(Version = SpartanFileBlockVersion.Overall6)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV6 : SpartanOverallParserBase
    {
        /// <summary>
        /// Checks and copies each block of a V6 overall section in file order, and records each
        /// block's pass or fail in the returned flags. A record that is not a SpartanRecord is left
        /// alone and gets NoResult with no error flags.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // NoResult is only returned when the record is not a SpartanRecord; every parsed
            // record ends as Success, ParseError or CriticalError.
            ParseResult status = ParseResult.NoResult;
            // Each SetParseErrors call records one block's outcome in these flags, one call per
            // block in file order.
            ParseError parseErrors = 0;
            bool isBlockParsed = false;

            if (record is SpartanRecord spartanRecord)
            {
                // Read no more than the stream holds, and size the buffer to at least the full structure so any
                // missing bytes are zero and fail the tag/CRC checks below.
                long availableBytes = Math.Max(0L, source.Length - (long)manifestEntry.startOffset);
                // The length is clamped to the bytes the stream actually has past the start
                // offset, so ReadExactly is never asked for more than exists; a start offset past
                // the end gives a length of zero.
                int blockLength = (int)Math.Max(0L, Math.Min((long)manifestEntry.length, availableBytes));
                int structSize = Marshal.SizeOf<OverallDataFileSpartanV6_t>();
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The buffer is at least the full structure size, so the struct conversion always
                // has enough bytes; whatever was not read stays zero and fails that block's tag or
                // CRC check.
                byte[] blockBytes = new byte[Math.Max(blockLength, structSize)];
                source.ReadExactly(blockBytes, 0, blockLength);
                OverallDataFileSpartanV6_t overallDataFileSpartanV6 = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV6_t>(blockBytes);
                int parseResultCount = 0;

                // The file name is taken from the header without any tag or CRC check, so it is
                // set even when every block fails.
                spartanRecord.DataFileName = overallDataFileSpartanV6.fileHeader.name;

                // Keep track of the end of the file info as we go
                int parseIndex = Marshal.SizeOf(overallDataFileSpartanV6.fileHeader) + Marshal.SizeOf(overallDataFileSpartanV6.deviceInfoHeader);

                // Device Info...
                if (overallDataFileSpartanV6.deviceInfoHeader.starttag == GetBlockStartTag(BlockTagSpartan.DeviceInfo) &&
                    overallDataFileSpartanV6.deviceInfoFooter.endtag == GetBlockEndTag(BlockTagSpartan.DeviceInfo) &&
                    overallDataFileSpartanV6.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    overallDataFileSpartanV6.deviceInfoHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.deviceInfo)) == overallDataFileSpartanV6.deviceInfoFooter.crc)
                {
                    // Model, meter type, serial number and firmware version are only set when the
                    // device info block passes all its checks.
                    spartanRecord.DeviceInfo = overallDataFileSpartanV6.deviceInfo;
                    // An empty or null model string falls back to the M730 model name.
                    spartanRecord.Model = string.IsNullOrEmpty(overallDataFileSpartanV6.deviceInfo.Model) ? SlmConstants.ModelName730 : overallDataFileSpartanV6.deviceInfo.Model;
                    spartanRecord.MeterType = TaldeFen.GetMeterTypeFromModel(spartanRecord.Model);
                    spartanRecord.SerialNumber = overallDataFileSpartanV6.deviceInfo.SerialNumber;
                    spartanRecord.FwVersion = overallDataFileSpartanV6.deviceInfo.FWVersion;
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.DeviceInfo, isBlockParsed);
                // The flag is cleared after every block so one block's success never carries over
                // into the next block's error bit.
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.deviceInfo) +
                              Marshal.SizeOf(overallDataFileSpartanV6.deviceInfoFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.systemSettingsHeader);

                // System Settings...
                if (overallDataFileSpartanV6.systemSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.SystemSettings) &&
                    overallDataFileSpartanV6.systemSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.SystemSettings) &&
                    overallDataFileSpartanV6.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3 &&
                    overallDataFileSpartanV6.systemSettingsHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.systemSettings)) == overallDataFileSpartanV6.systemSettingsFooter.crc)
                {
                    spartanRecord.SysSettings = overallDataFileSpartanV6.systemSettings;
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.SystemSettings, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.systemSettings) +
                              Marshal.SizeOf(overallDataFileSpartanV6.systemSettingsFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.measurementSettingsHeader);

                // Measurement Settings...
                if (overallDataFileSpartanV6.measurementSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.MeasSettings) &&
                    overallDataFileSpartanV6.measurementSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.MeasSettings) &&
                    overallDataFileSpartanV6.measurementSettingsHeader.ver == 2 && // Starting in Version 2, Dos1Enable was broken out from the IgnoreMeasStatus *** REL 1.4.0
                    overallDataFileSpartanV6.measurementSettingsHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.measurementSettings)) == overallDataFileSpartanV6.measurementSettingsFooter.crc)
                {
                    // The 230 FW 2.4.0.22 is a known Spartan clone that doesn't store Dos1EnableSetting correctly (assumes it is a M730)
                    overallDataFileSpartanV6.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;

                    // Add and associate the mapping shell around the usage struct
                    spartanRecord.MeasSettings = overallDataFileSpartanV6.measurementSettings;

                    // Since V2 of the MeasurementSettings don't contain the OMASecondChance setting, we need to add it as a singular prop
                    CopyOptionsToMeasProps(spartanRecord);

                    // Dos1Enable is forced On before the copy, so the record never shows it Off
                    // for this file version.
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                // The Spartan allows for a bunch of "oddball" settings that pre-dated the current thinking that all projects
                // should have stereotypical identical standards with the checkbox determining which line was being metered.
                // We can't accurately determine if these settings were true for a given file since they aren't stored, and
                // they differentiate what type of snapshot is being performed (permissible, action, or noise).
                // What we CAN do is apply the correct standards to the record based on sample/line stats so you
                // know what the standards "would" have been.  Then we can apply that to the dosimetry it break out the
                // appropriate lines to reprocess the dosimetry.  This ability dates back to older USStd versions that
                // were prevalent with older MinerDaqLib... MdlPJobSpartan.cpp::AdjustOddballSettings().
                AdjustOddballSettings(spartanRecord);
                // These adjustments run even when the measurement settings block fails, so they
                // then work on whatever MeasSettings the record already held. They have to come
                // before AssignPropertiesFromStruct so the adjusted settings are the ones copied
                // into the properties.
                ApplyCorrectOshaStandards(spartanRecord);
                // This must come after AdjustOddballSettings and ApplyCorrectOshaStandards; moving
                // it earlier would publish the settings before they are adjusted.
                spartanRecord.AssignPropertiesFromStruct(spartanRecord.MeasSettings);

                parseErrors = SetParseErrors(parseErrors, ParseError.MeasSettings, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.measurementSettings) +
                              Marshal.SizeOf(overallDataFileSpartanV6.measurementSettingsFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.overallDataHeader);

                // Overall Data
                if (overallDataFileSpartanV6.overallDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Overall) &&
                    overallDataFileSpartanV6.overallDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Overall) &&
                    overallDataFileSpartanV6.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    overallDataFileSpartanV6.overallDataHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.overallData)) == overallDataFileSpartanV6.overallDataFooter.crc
                   )
                {
                    // Add and associate the mapping shell around the usage struct
                    spartanRecord.AssignPropertiesFromStruct(overallDataFileSpartanV6.overallData);
                    // Overall levels are copied straight into record properties rather than kept
                    // as a separate struct.
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.Overall, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.overallData) +
                              Marshal.SizeOf(overallDataFileSpartanV6.overallDataFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.obaDataHeader);

                // OBA Data
                if (overallDataFileSpartanV6.obaDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.OBA) &&
                    overallDataFileSpartanV6.obaDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.OBA) &&
                    overallDataFileSpartanV6.obaDataHeader.ver == 1 &&
                    overallDataFileSpartanV6.obaDataHeader.length > 0)
                {
                    // The CRC result only sets whether the OBA block counts as parsed; the bins
                    // are copied below whether or not it matches, as long as the tags, version and
                    // length pass.
                    if (Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.obaData)) == overallDataFileSpartanV6.obaDataFooter.crc)
                    {
                        ++parseResultCount;
                        isBlockParsed = true;
                    }

                    // note that we always translate the OBA data because some devices the crap isn't valid... ugh!
                    ObaData48Bins_t taOba = new()
                    {
                        oba = new DetectorTs_t[SpartanConstants.NumObaAllBins]
                    };

                    // Only the first NumOba bins come from the file. The array is sized for
                    // NumObaAllBins, so any bins past NumOba are left at their default values.
                    for (int i = 0; i < SpartanConstants.NumOba; ++i)
                    {
                        // Bins are copied one by one because the destination array is larger than
                        // the one read from the file.
                        taOba.oba[i] = overallDataFileSpartanV6.obaData.oba[i];
                    }

                    // ObaData is only replaced when the tags, version and length pass; otherwise
                    // the record keeps its earlier value.
                    spartanRecord.ObaData = taOba;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.OBA, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.obaData) +
                              Marshal.SizeOf(overallDataFileSpartanV6.obaDataFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.excdDataHeader);

                // EXCD Data
                if (overallDataFileSpartanV6.excdDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Excd) &&
                    overallDataFileSpartanV6.excdDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Excd) &&
                    overallDataFileSpartanV6.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                    overallDataFileSpartanV6.excdDataHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.excdData)) == overallDataFileSpartanV6.excdDataFooter.crc)
                {
                    // The exceedance data is only copied when every check, including the CRC,
                    // passes.
                    spartanRecord.ExcdData = overallDataFileSpartanV6.excdData;
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.Excd, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.excdData) +
                              Marshal.SizeOf(overallDataFileSpartanV6.excdDataFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.preCalDataHeader);

                // PreCal Data
                if (overallDataFileSpartanV6.preCalDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.PreCal) &&
                    overallDataFileSpartanV6.preCalDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.PreCal) &&
                    overallDataFileSpartanV6.preCalDataHeader.ver == 1 &&
                    overallDataFileSpartanV6.preCalDataHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.preCalData)) == overallDataFileSpartanV6.preCalDataFooter.crc)
                {
                    // The V1 only had the date and sensitivity properties.  Now we move the data into the older V2 version as it appears
                    // to be the "Whale" version of it... hmm, not sure why but these were done haphazardly!  There doesn't appear to
                    // be a rhyme or reason, just look like separate MFR runs took place back in the day.  I can only assume given the
                    // bits have percolated that the structures weren't HardLocked.
                    PrePostCalSpartan_v2_t calData = new()
                    {
                        date = overallDataFileSpartanV6.preCalData.date,
                        sensitivity = overallDataFileSpartanV6.preCalData.sensitivity
                    };
                    // Only date and sensitivity exist in the V1 calibration block; the other
                    // fields of the V2 struct stay at their defaults.
                    spartanRecord.PreCal = calData;
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                parseErrors = SetParseErrors(parseErrors, ParseError.PreCal, isBlockParsed);
                isBlockParsed = false;

                // Keep track of the end of the file info as we go
                parseIndex += Marshal.SizeOf(overallDataFileSpartanV6.preCalData) +
                              Marshal.SizeOf(overallDataFileSpartanV6.preCalDataFooter) +
                              Marshal.SizeOf(overallDataFileSpartanV6.postCalDataHeader);

                // PostCal Data
                if (overallDataFileSpartanV6.postCalDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.PostCal) &&
                    overallDataFileSpartanV6.postCalDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.PostCal) &&
                    overallDataFileSpartanV6.postCalDataHeader.ver == 1 &&
                    overallDataFileSpartanV6.postCalDataHeader.length > 0 &&
                    Crc.Crc16(0, blockBytes, parseIndex, Marshal.SizeOf(overallDataFileSpartanV6.postCalData)) == overallDataFileSpartanV6.postCalDataFooter.crc)
                {
                    // See above address the Beware of Whales exception pertaniang to the PreCal data.  It is the same for PostCal data,
                    // except now we ADD the deviation property since it is applicable to the PostCal result!
                    PrePostCalSpartan_v2_t calData = new()
                    {
                        date = overallDataFileSpartanV6.postCalData.date,
                        sensitivity = overallDataFileSpartanV6.postCalData.sensitivity,
                        deviation = overallDataFileSpartanV6.postCalData.sensitivity - spartanRecord.PreCal.sensitivity
                    };
                    // The deviation is PostCal sensitivity minus PreCal sensitivity. If the PreCal
                    // block failed, PreCal holds whatever the record had before, which may be
                    // default, so the deviation can be off. For example, 4.0 post minus 3.5 pre
                    // gives 0.5.
                    spartanRecord.PostCal = calData;
                    ++parseResultCount;
                    isBlockParsed = true;
                }

                // Update the parse errors
                parseErrors = SetParseErrors(parseErrors, ParseError.PostCal, isBlockParsed);

                // Set the status results
                if (parseResultCount == 8)
                {
                    // Eight is the number of blocks checked here, so all of them passed.
                    status = ParseResult.Success;
                }
                else if (parseResultCount > 0)
                {
                    // Some blocks passed and some failed; the flags show which ones.
                    status = ParseResult.ParseError;
                }
                else
                {
                    // Nothing passed at all, not even device info, which usually means a bad
                    // offset or a truncated file.
                    status = ParseResult.CriticalError;
                }

            }   // End of if cast is valid

            // The flags always hold one outcome for each of the eight blocks, even when the status
            // is CriticalError.
            return (status, parseErrors);
        }
    }
}
