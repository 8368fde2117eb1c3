/*
 * Reads the Overall section block of a Spartan data file, in the layout tagged Overall4, into a
 * SpartanRecord. Parse first checks that the block named by the manifest entry fits inside the
 * stream. It then reads the block into one byte array and maps that array onto
 * OverallDataFileSpartanV4_t. Next it walks seven sub-blocks in a fixed order (device info, system
 * settings, measurement settings, overall data, OBA, pre-cal and post-cal), checking each one's
 * tags, version, length and CRC and copying passing data into the record. Each sub-block's outcome
 * goes into a ParseError value, and the count of passing sub-blocks decides the returned
 * ParseResult.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using BrireTo.SDK.TelvoTec.Utilities;

using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;


namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.Overall4)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV4 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns a pair: the overall ParseResult and a ParseError value with one entry per
        /// sub-block, each set through SetParseErrors as passed or failed. Data from passing
        /// sub-blocks is written into the record as a side effect, so a partly valid block still
        /// fills part of the record.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord @record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = ParseError.None;
            bool dataGood = false;

            // Any record that is not a SpartanRecord is left untouched, and the method returns
            // NoResult with ParseError.None.
            if (record is SpartanRecord sr)
            {
                long blockStart = (long)manifestEntry.startOffset;
                long blockLength = (long)manifestEntry.length;

                // Written as a subtraction rather than blockStart + blockLength > source.Length,
                // so a large length cannot overflow the sum. For example, with a 1000-byte stream
                // and a 400-byte block, a start of 700 fails because 700 > 600. A block shorter
                // than the V4 struct is rejected as well.
                if (blockStart < 0 ||
                    blockLength < Marshal.SizeOf<OverallDataFileSpartanV4_t>() ||
                    blockStart > source.Length - blockLength)
                {
                    // An unusable block records a failure for all seven sub-blocks, so callers see
                    // every part of the section as missing.
                    parseError = SetParseErrors(parseError, ParseError.DeviceInfo, false);
                    parseError = SetParseErrors(parseError, ParseError.SystemSettings, false);
                    parseError = SetParseErrors(parseError, ParseError.MeasSettings, false);
                    parseError = SetParseErrors(parseError, ParseError.Overall, false);
                    parseError = SetParseErrors(parseError, ParseError.OBA, false);
                    parseError = SetParseErrors(parseError, ParseError.PreCal, false);
                    parseError = SetParseErrors(parseError, ParseError.PostCal, false);
                    return (ParseResult.CriticalError, parseError);
                }

                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // The bounds check above guarantees this buffer is at least as large as the struct
                // that ByteArrayToStruct fills from it.
                Byte[] data = new Byte[manifestEntry.length];
                source.Read(data, 0, data.Length);

                OverallDataFileSpartanV4_t overallData = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV4_t>(data);

                sr.DataFileName = overallData.fileHeader.name;
                // fileOffset always points at the first payload byte of the sub-block being
                // checked, so its CRC covers the payload only. For example, a 16-byte file header
                // and a 12-byte block header would put the device info payload at byte 28.
                int fileOffset = Marshal.SizeOf(overallData.fileHeader) +
                                 Marshal.SizeOf(overallData.deviceInfoHeader);

                int goodBlocks = 0;

                // A sub-block passes only when the start tag, end tag, header version, a positive
                // length and a CRC16 seeded with 0 all match. Device info expects version
                // Overall1.
                if ((overallData.deviceInfoHeader.starttag == 730000012) &&
                    (overallData.deviceInfoFooter.endtag == -729999988) &&
                    (overallData.deviceInfoHeader.ver == (int)SpartanFileBlockVersion.Overall1) &&
                    (overallData.deviceInfoHeader.length > 0) &&
                    (Crc.Crc16 (0, data, fileOffset, Marshal.SizeOf(overallData.deviceInfo)) == overallData.deviceInfoFooter.crc))
                {
                    sr.DeviceInfo = overallData.deviceInfo;
                    // An empty model string falls back to SlmConstants.ModelName730, and the meter
                    // type is then derived from whichever model was chosen.
                    sr.Model = String.IsNullOrEmpty(overallData.deviceInfo.Model) ? SlmConstants.ModelName730 : overallData.deviceInfo.Model;
                    sr.MeterType = TaldeFen.GetMeterTypeFromModel(sr.Model);
                    sr.SerialNumber = overallData.deviceInfo.SerialNumber;
                    sr.FwVersion = overallData.deviceInfo.FWVersion;
                    goodBlocks++;
                    dataGood = true;
                }

                parseError = SetParseErrors(parseError, ParseError.DeviceInfo, dataGood);
                // dataGood is reset after each sub-block so the next flag reflects only that
                // sub-block's own checks.
                dataGood = false;

                // Skips the rest of this sub-block and the header of the next one. This assumes
                // header, payload and footer sit back to back with nothing between sub-blocks.
                fileOffset += Marshal.SizeOf(overallData.deviceInfo) +
                              Marshal.SizeOf(overallData.deviceInfoFooter) +
                              Marshal.SizeOf(overallData.systemSettingsHeader);

                // System settings and measurement settings are matched against version Overall2,
                // while the other five sub-blocks expect Overall1.
                if ((overallData.systemSettingsHeader.starttag == 730000001) &&
                    (overallData.systemSettingsFooter.endtag == -729999999) &&
                    (overallData.systemSettingsHeader.ver == (int)SpartanFileBlockVersion.Overall2) &&
                    (overallData.systemSettingsHeader.length > 0) &&
                    (Crc.Crc16 (0, data, fileOffset, Marshal.SizeOf(overallData.systemSettings)) == overallData.systemSettingsFooter.crc ))
                {
                    sr.SysSettings = overallData.systemSettings;
                    goodBlocks++;
                    dataGood = true;
                }

                parseError = SetParseErrors(parseError, ParseError.SystemSettings, dataGood);
                dataGood = false;

                fileOffset += Marshal.SizeOf(overallData.systemSettings) +
                              Marshal.SizeOf(overallData.systemSettingsFooter) +
                              Marshal.SizeOf(overallData.measurementSettingsHeader);

                if ((overallData.measurementSettingsHeader.starttag == 730000002) &&
                    (overallData.measurementSettingsFooter.endtag == -729999998) &&
                    (overallData.measurementSettingsHeader.ver == (int)SpartanFileBlockVersion.Overall2) &&
                    (overallData.measurementSettingsHeader.length > 0) &&
                    (Crc.Crc16(0, data, fileOffset, Marshal.SizeOf(overallData.measurementSettings)) == overallData.measurementSettingsFooter.crc ))
                {
                    sr.MeasSettings = overallData.measurementSettings;
                    goodBlocks++;
                    dataGood = true;
                }

                // These adjustments run even when the measurement settings sub-block failed, so
                // they work on whatever MeasSettings the record already holds.
                AdjustOddballSettings( sr );
                ApplyCorrectOshaStandards(sr);

                // This needs to happen after MeasSettings are assigned, whether set above or in alteration methods.
                sr.AssignPropertiesFromStruct(sr.MeasSettings);

                parseError = SetParseErrors(parseError, ParseError.MeasSettings, dataGood);
                dataGood = false;

                fileOffset += Marshal.SizeOf(overallData.measurementSettings) +
                              Marshal.SizeOf(overallData.measurementSettingsFooter) +
                              Marshal.SizeOf(overallData.overallDataHeader);

                if ((overallData.overallDataHeader.starttag == 730000004) &&
                    (overallData.overallDataFooter.endtag == -729999996) &&
                    (overallData.overallDataHeader.ver == (int)SpartanFileBlockVersion.Overall1) &&
                    (overallData.overallDataHeader.length > 0) &&
                    (Crc.Crc16(0, data, fileOffset, Marshal.SizeOf(overallData.overallData)) == overallData.overallDataFooter.crc ))
                {
                    // The payload is converted to OverallDataSpartan_t before it is passed to
                    // AssignPropertiesFromStruct.
                    sr.AssignPropertiesFromStruct((OverallDataSpartan_t)overallData.overallData);
                    goodBlocks++;
                    dataGood = true;
                }

                parseError = SetParseErrors(parseError, ParseError.Overall, dataGood);
                dataGood = false;

                fileOffset += Marshal.SizeOf(overallData.overallData) +
                              Marshal.SizeOf(overallData.overallDataFooter) +
                              Marshal.SizeOf(overallData.obaDataHeader);      

                // Here the CRC is checked separately from the tags. Bins are still copied when
                // only the CRC fails, but the sub-block is then neither counted nor marked as
                // passed.
                if ((overallData.obaDataHeader.starttag == 730000006) &&
                    (overallData.obaDataFooter.endtag == -729999994) &&
                    (overallData.obaDataHeader.ver == (int)SpartanFileBlockVersion.Overall1) &&
                    (overallData.obaDataHeader.length > 0))
                {
                    if (Crc.Crc16(0, data, fileOffset, Marshal.SizeOf(overallData.obaData)) == overallData.obaDataFooter.crc )
                    {
                        goodBlocks++;
                        dataGood = true;
                    }

                    // OBA data saved internally as 48 bins always
                    ObaData48Bins_t oba48Data = new ObaData48Bins_t();
                    // The array is sized for all bins, but only the first NumOba entries are
                    // copied from the file, so the remaining entries keep their default values.
                    oba48Data.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        oba48Data.oba[i] = overallData.obaData.oba[i];
                    }

                    sr.ObaData = oba48Data;
                }

                parseError = SetParseErrors(parseError, ParseError.OBA, dataGood);
                dataGood = false;

                fileOffset += Marshal.SizeOf(overallData.obaData) +
                              Marshal.SizeOf(overallData.obaDataFooter) +
                              Marshal.SizeOf(overallData.preCalDataHeader);
            
                if ((overallData.preCalDataHeader.starttag == 730000013) &&
                    (overallData.preCalDataFooter.endtag == -729999987) &&
                    (overallData.preCalDataHeader.ver == (int)SpartanFileBlockVersion.Overall1) &&
                    (overallData.preCalDataHeader.length > 0) &&
                    (Crc.Crc16(0, data, fileOffset, Marshal.SizeOf(overallData.preCalData)) == overallData.preCalDataFooter.crc) )
                {
                    // Only date and sensitivity are carried over into the v2 structure, and its
                    // other fields keep their defaults.
                    BrireTo.SDK.LorvaDex.Core.PrePostCalSpartan_v2_t preCal = new BrireTo.SDK.LorvaDex.Core.PrePostCalSpartan_v2_t();
                    preCal.date = overallData.preCalData.date;
                    preCal.sensitivity = overallData.preCalData.sensitivity;
                    sr.PreCal = preCal;
                    goodBlocks++;
                    dataGood = true;
                }

                parseError = SetParseErrors(parseError, ParseError.PreCal, dataGood);
                dataGood = false;

                fileOffset += Marshal.SizeOf(overallData.preCalData) +
                              Marshal.SizeOf(overallData.preCalDataFooter) +
                              Marshal.SizeOf(overallData.postCalDataHeader);
                
                // Pre-cal must be processed before this sub-block, because the deviation below
                // reads both the PreCal result in parseError and sr.PreCal.
                if ((overallData.postCalDataHeader.starttag == 730000014) &&
                    (overallData.postCalDataFooter.endtag == -729999986) &&
                    (overallData.postCalDataHeader.ver == (int)SpartanFileBlockVersion.Overall1) &&
                    (overallData.postCalDataHeader.length > 0) &&
                    (Crc.Crc16(0, data, fileOffset, Marshal.SizeOf(overallData.postCalData)) == overallData.postCalDataFooter.crc ))
                {
                    BrireTo.SDK.LorvaDex.Core.PrePostCalSpartan_v2_t postCal = new BrireTo.SDK.LorvaDex.Core.PrePostCalSpartan_v2_t();
                    postCal.date = overallData.postCalData.date;
                    postCal.sensitivity = overallData.postCalData.sensitivity;
                    // Deviation is post-cal sensitivity minus the pre-cal sensitivity, and is only
                    // set when the pre-cal sub-block of this section passed. For example, 10.2 post
                    // and 10.0 pre give a deviation of 0.2.
                    if (!parseError.HasFlag(ParseError.PreCal))
                    {
                        postCal.deviation = postCal.sensitivity - sr.PreCal.sensitivity;
                    }

                    sr.PostCal = postCal;
                    goodBlocks++;
                    dataGood = true;
                }

                parseError = SetParseErrors(parseError, ParseError.PostCal, dataGood);

                // Seven sub-blocks can add to goodBlocks, so success allows at most one failure.
                // For example, if everything except post-cal passes, goodBlocks is 6, the result
                // is Success and the PostCal failure still shows in parseError.
                if (goodBlocks >= 6)
                {
                    result = ParseResult.Success;
                }
                else
                {
                    result = ParseResult.CriticalError;
                }
            }

            // Callers should read both values, since Success can come with one sub-block marked as
            // failed.
            return (result, parseError);
        }

    }
}
