/*
 * Reads the version 7 overall section of a Spartan file into a SpartanRecord: the fixed-size
 * struct at the manifest entry's offset is read in one go, marshalled, and then walked as eight
 * tagged sub-blocks (device info, system settings, measurement settings, overall data, OBA, EXCD,
 * pre-cal and post-cal). A sub-block counts as successful only when its start and end tags,
 * version, non-zero length and the CRC-16 of its payload all check out. A running byte offset
 * tracks where each payload sits inside the raw buffer so that the CRC covers the right bytes.
 * Each block's outcome is folded into a ParseError value, and the number of successful blocks
 * picks the overall ParseResult.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Runtime.InteropServices;
using static BrireTo.SDK.LorvaDex.Core.TaldeFen;
using static BrireTo.SDK.TelvoTec.Utilities.Crc;

#nullable enable


namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{

    [FileVersion(Version = SpartanFileBlockVersion.Overall7)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV7 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns the overall result together with the per-block error flags; the flags are
        /// accumulated even when the result is Success or ParseError.
        /// </summary>
        public override (ParseResult,ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            bool success = false;

#pragma warning disable CS0618 // Type or member is obsolete
            // Any other ISpartanRecord implementation falls through untouched and gets NoResult
            // with no error flags.
            if (record is SpartanRecord rec)
            {
                // There are multiple types of data blocks in this section
                int structSize = Marshal.SizeOf<OverallDataFileSpartanV7_t>();
                // Longer entries are accepted, but only the struct's size is read from them; a
                // shorter entry cannot hold all eight blocks.
                if ((long)manifestEntry.length < structSize)
                {
                    // The error flags are still None at this point, so a truncated entry reports
                    // only CriticalError.
                    return (ParseResult.CriticalError, error);
                }
                // Seeking from the beginning requires a seekable stream, and it makes the read
                // independent of wherever an earlier parser left the position.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                byte[] blockBytes = new byte[structSize];
                // With throwOnEndOfStream false, a stream that ends early returns a short count
                // instead of throwing, and that is turned into CriticalError.
                if (source.ReadAtLeast(blockBytes, blockBytes.Length, throwOnEndOfStream: false) < blockBytes.Length)
                {
                    return (ParseResult.CriticalError, error);
                }

                OverallDataFileSpartanV7_t data;
                int successCount = 0;


                data = blockBytes.ByteArrayToStruct<OverallDataFileSpartanV7_t>();
                // The file name is taken from the header before any block is validated, so it is
                // set even when every block later fails.
                rec.DataFileName = data.fileHeader.name;
                // The offset now points at the first byte of the device info payload inside
                // blockBytes, which is what its CRC is computed over.
                int offset = Marshal.SizeOf(data.fileHeader) + Marshal.SizeOf(data.deviceInfoHeader);
                
                // Is there a DeviceInfo record
                if(
                    data.deviceInfoHeader.starttag == GetBlockStartTag(BlockTagSpartan.DeviceInfo) &&
                    data.deviceInfoFooter.endtag == GetBlockEndTag(BlockTagSpartan.DeviceInfo) &&
                    data.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1 &&
                    data.deviceInfoHeader.length > 0 &&
                    Crc16(0, blockBytes,offset, Marshal.SizeOf(data.deviceInfo)) == data.deviceInfoFooter.crc)
                {
                    // This is a version 1 DeviceInfo record
                    rec.DeviceInfo = data.deviceInfo;
                    // An empty model string falls back to the 730 model name, and that fallback
                    // also decides the meter type on the next line.
                    rec.Model = string.IsNullOrEmpty(data.deviceInfo.Model) ? SlmConstants.ModelName730 : data.deviceInfo.Model;
                    rec.MeterType = TaldeFen.GetMeterTypeFromModel(rec.Model);
                    rec.SerialNumber = data.deviceInfo.SerialNumber;
                    rec.FwVersion = data.deviceInfo.FWVersion;
                    ++successCount;
                    success = true;
                }
                // The flag for each block is recorded whether it passed or failed, using the
                // shared success variable.
                error = SetParseErrors(error, ParseError.DeviceInfo, success);
                // Resetting success here keeps one block's outcome from leaking into the next
                // block's flag.
                success = false;
                // Skipping this payload, its footer and the next block's header moves the offset
                // onto the next payload; this relies on the struct laying the blocks out in
                // exactly this order.
                offset += Marshal.SizeOf(data.deviceInfo) + Marshal.SizeOf(data.deviceInfoFooter) + Marshal.SizeOf(data.systemSettingsHeader);

                // System Settings record
                if (
                    data.systemSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.SystemSettings) &&
                    data.systemSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.SystemSettings) &&
                    data.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion3 &&
                    data.systemSettingsHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.systemSettings)) == data.systemSettingsFooter.crc)
                {
                    // This is a version 3 SystemSettings record
                    rec.SysSettings = data.systemSettings;
                    ++successCount;
                    success = true;
                }
                error = SetParseErrors(error, ParseError.SystemSettings, success);
                success = false;
                offset += Marshal.SizeOf(data.systemSettings) + Marshal.SizeOf(data.systemSettingsFooter) + Marshal.SizeOf(data.measurementSettingsHeader);

                // Measurement settings
                if (
                    data.measurementSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.MeasSettings) &&
                    data.measurementSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.MeasSettings) &&
                    data.measurementSettingsHeader.ver == SpartanConstants.MeasSettingsVersion2 &&
                    data.measurementSettingsHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.measurementSettings)) == data.measurementSettingsFooter.crc)
                {
                    // This is a version 2 Measurement Settings
                    // Version 2 has changed procedural relics from earlier versions. For simplicity,  switch  
                    // ver 2 settings to version 3 settings when they are parsed.
                    data.measurementSettings.Dos1Enable = PropOnOff_t.PROP_ON;

                    // The Dos1Enable change must be made before this copy, because the record
                    // receives the struct by assignment.
                    rec.MeasSettings = data.measurementSettings;
                    CopyOptionsToMeasProps(rec);
                    ++successCount;
                    success = true;
                }
                // These adjustments run whether or not the measurement block passed, so they act
                // on whatever MeasSettings the record already holds.
                AdjustOddballSettings(rec);
                // Convert from a future standard that we cannot yet predict (like C)
                // to the standards this software supports
                ApplyCorrectOshaStandards(rec);
                rec.AssignPropertiesFromStruct(rec.MeasSettings);   // must do this after fixing the standard

                error = SetParseErrors(error, ParseError.MeasSettings, success);
                success = false;
                // Every advance follows the same pattern of payload plus footer plus next header,
                // so a size change in any block struct shifts every CRC range after it.
                offset += Marshal.SizeOf(data.measurementSettings) + Marshal.SizeOf(data.measurementSettingsFooter) + Marshal.SizeOf(data.overallDataHeader);


                // Overall Data
                if (
                    data.overallDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Overall) && 
                    data.overallDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Overall) && 
                    data.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1 &&
                    data.overallDataHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.overallData)) == data.overallDataFooter.crc)
                {
                    // This is a version 1 Overall Data Block
                    rec.AssignPropertiesFromStruct(data.overallData);
                    ++successCount;
                    success = true;
                }
                error = SetParseErrors(error, ParseError.Overall, success);
                success = false;
                offset += Marshal.SizeOf(data.overallData) + Marshal.SizeOf(data.overallDataFooter) + Marshal.SizeOf(data.obaDataHeader);


                // OBA Data
                if (
                    data.obaDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.OBA) && 
                    data.obaDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.OBA) && 
                    data.obaDataHeader.ver == 1 &&
                    data.obaDataHeader.length > 0)
                {
                    // Tags, version and length gate the copy below, while the CRC only decides
                    // whether this block counts as a success.
                    if(Crc16(0, blockBytes, offset, Marshal.SizeOf(data.obaData)) == data.obaDataFooter.crc)
                    {
                        ++successCount;
                        success = true;
                    }

                    // This is a version 1 OBA Data Block
                    ObaData48Bins_t tempOba = new();
                    // The array is sized for the full bin count but only the first NumOba entries
                    // are filled, so the remaining elements keep their default values.
                    tempOba.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];

                    for (int i = 0; i < SpartanConstants.NumOba; ++i)
                    {
                        // Copies bin by bin from the file's shorter OBA array into the larger
                        // record layout, keeping the same index positions.
                        tempOba.oba[i] = data.obaData.oba[i];
                    }
                    
                    rec.ObaData = tempOba;
                }
                error = SetParseErrors(error, ParseError.OBA, success);
                success = false;
                // The offset is advanced by the OBA sizes even when the OBA block was skipped, so
                // later CRC ranges do not depend on earlier blocks passing.
                offset += Marshal.SizeOf(data.obaData) + Marshal.SizeOf(data.obaDataFooter) + Marshal.SizeOf(data.excdDataHeader);


                // EXCD Data
                if (
                    data.excdDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Excd) &&
                    data.excdDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Excd) && 
                    data.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                    data.excdDataHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.excdData)) == data.excdDataFooter.crc)
                {
                    // This is a version 2 EXCD Data Block
                    rec.ExcdData = data.excdData;
                    ++successCount;
                    success = true;
                }
                error = SetParseErrors(error, ParseError.Excd, success);
                success = false;
                offset += Marshal.SizeOf(data.excdData) + Marshal.SizeOf(data.excdDataFooter) + Marshal.SizeOf(data.preCalDataHeader);


                // Pre Cal
                if (
                    data.preCalDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.PreCal) && 
                    data.preCalDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.PreCal) && 
                    data.preCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    data.preCalDataHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.preCalData)) == data.preCalDataFooter.crc)
                {
                    // This is a version 2 Pre Cal block
                    rec.PreCal = data.preCalData;
                    ++successCount;
                    success = true;
                }
                error = SetParseErrors(error, ParseError.PreCal, success);
                success = false;
                offset += Marshal.SizeOf(data.preCalData) + Marshal.SizeOf(data.preCalDataFooter) + Marshal.SizeOf(data.postCalDataHeader);


                // Post Cal
                if (
                    data.postCalDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.PostCal) && 
                    data.postCalDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.PostCal) && 
                    data.postCalDataHeader.ver == SpartanConstants.PrePostCalVersion &&
                    data.postCalDataHeader.length > 0 &&
                    Crc16(0, blockBytes, offset, Marshal.SizeOf(data.postCalData)) == data.postCalDataFooter.crc)
                {
                    // This is a version 2 Post Cal block
                    // If the PostDev does not match the calculated value, recalc the deviation
                    // from the post and pre sensitivity values.
                    if(Math.Abs(data.postCalData.deviation - (data.postCalData.sensitivity - data.preCalData.sensitivity)) > SlmConstants.FloatFudgeFactor)
                    {
                        // Example: a stored deviation of 0, a post sensitivity of -26.1 and a pre
                        // sensitivity of -26.0 differ by 0.1, so when that exceeds
                        // FloatFudgeFactor the deviation is replaced by -0.1.
                        data.postCalData.deviation = data.postCalData.sensitivity - data.preCalData.sensitivity;
                    }
                    rec.PostCal = data.postCalData;
                    ++successCount;
                    success=true;
                }
                // The offset is not advanced after post-cal because it is the last block in the
                // struct.
                error = SetParseErrors(error, ParseError.PostCal, success);
 
                // The count runs from 0 to 8, one for each sub-block that passed its checks.
                switch (successCount)
                {
                    // All eight blocks passed.
                    case 8:
                        result = ParseResult.Success;
                        break;

                    // Example: if only the EXCD CRC fails, the count is 7, giving ParseError with
                    // the EXCD flag set.
                    case > 0:
                        result = ParseResult.ParseError;
                        break;

                    // No block passed even though the bytes were read, which is treated the same
                    // as a read failure.
                    default:
                        result = ParseResult.CriticalError;
                        break;
                }
            }
#pragma warning restore CS0618 // Type or member is obsolete



            return (result, error);
        }
    }
}
