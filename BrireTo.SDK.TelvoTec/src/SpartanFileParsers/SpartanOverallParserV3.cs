/*
 * Reads one Overall section of a Spartan file, stored in the Overall3 block layout, into a
 * SpartanRecord. It takes the same path as the Overall2 parser: one read of the section, one
 * marshal into OverallDataFileSpartanV3_t, then five blocks checked in order by tags, header
 * version, nonzero length and payload CRC16. Errors are not ORed in directly. After each block, a
 * flag saying whether it passed goes to SetParseErrors together with that block's ParseError flag,
 * and the flag is cleared before the next block. All five blocks must pass for Success.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.Overall3)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV3 : SpartanOverallParserBase
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError pError = ParseError.None;
            int numValidBlocks = 0;
            // True only while the current block has passed every check including its CRC; it is
            // reset after each SetParseErrors call so that one block's pass cannot hide a failure
            // in the next.
            bool bAnalyzeData = false;

            SpartanRecord? sRecord = record as SpartanRecord;

            // Any other ISpartanRecord leaves the stream unread and returns (NoResult, None).
            if (sRecord != null)
            {
                // Move to the beginning of the block
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // The struct is marshalled from byte 0 of this buffer, so the manifest length must
                // cover the whole struct for its fields to come from the file.
                byte[] fileData = new byte[manifestEntry.length];
                source.Read(fileData, 0, fileData.Length);

                OverallDataFileSpartanV3_t overallData = new OverallDataFileSpartanV3_t();
                overallData = fileData.ByteArrayToStruct<OverallDataFileSpartanV3_t>(0);
                // Set before any block check, so it is kept even when every block fails.
                sRecord.DataFileName = overallData.fileHeader.name;
    
                // offset is where the current block's payload starts in fileData: the sum of the
                // marshalled sizes of all earlier fields, which assumes the struct lists them in
                // file order with no padding.
                int offset = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);
                if ((overallData.deviceInfoHeader.starttag == GetBlockStartTag(BlockTagSpartan.DeviceInfo)) &&
                    (overallData.deviceInfoFooter.endtag == GetBlockEndTag(BlockTagSpartan.DeviceInfo)) && 
                    overallData.deviceInfoHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.deviceInfoHeader.length > 0)
                {
                    // CRC16 seeded with 0 over the payload bytes only, compared with the footer's
                    // crc.
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.deviceInfo));
                    if (ccalc == overallData.deviceInfoFooter.crc)
                    {
                        sRecord.DeviceInfo = overallData.deviceInfo;
                        // An empty model falls back to SlmConstants.ModelName730, and MeterType is
                        // derived from the resolved model.
                        sRecord.Model = string.IsNullOrEmpty(overallData.deviceInfo.Model) ? SlmConstants.ModelName730 : overallData.deviceInfo.Model;
                        sRecord.MeterType = TaldeFen.GetMeterTypeFromModel(sRecord.Model);
                        sRecord.SerialNumber = overallData.deviceInfo.SerialNumber;
                        sRecord.FwVersion = overallData.deviceInfo.FWVersion;
                        numValidBlocks += 1;
                        bAnalyzeData = true;
                    }
                }
                // SetParseErrors gets the running errors, this block's flag and whether the block
                // passed; its return value replaces pError.
                pError = SetParseErrors(pError, ParseError.DeviceInfo, bAnalyzeData);
                bAnalyzeData = false;

                // Advances past the previous payload and footer and the next header; this happens
                // whether or not the previous block passed.
                offset += Marshal.SizeOf(overallData.deviceInfo) + Marshal.SizeOf(overallData.deviceInfoFooter) + Marshal.SizeOf(overallData.systemSettingsHeader);
                if ((overallData.systemSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.SystemSettings)) && 
                    (overallData.systemSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.SystemSettings)) && 
                    overallData.systemSettingsHeader.ver == (int)SpartanFileBlockVersion.Overall2 &&
                    overallData.systemSettingsHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.systemSettings));
                    if (ccalc == overallData.systemSettingsFooter.crc)
                    {
                        sRecord.SysSettings = overallData.systemSettings;
                        numValidBlocks += 1;
                        bAnalyzeData = true;
                    }
                }
                pError = SetParseErrors(pError, ParseError.SystemSettings, bAnalyzeData);
                bAnalyzeData = false;

                offset += Marshal.SizeOf(overallData.systemSettings) + Marshal.SizeOf(overallData.systemSettingsFooter) + Marshal.SizeOf(overallData.measurementSettingsHeader);
                if ((overallData.measurementSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.MeasSettings)) && 
                    (overallData.measurementSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.MeasSettings)) && 
                    overallData.measurementSettingsHeader.ver == (int)SpartanFileBlockVersion.Overall2 &&
                    overallData.measurementSettingsHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.measurementSettings));
                    if (ccalc == overallData.measurementSettingsFooter.crc)
                    {
                        sRecord.MeasSettings = overallData.measurementSettings;
                        numValidBlocks += 1;
                        bAnalyzeData = true;
                    }
                }

                // These run even if the measurement block failed, and before its SetParseErrors
                // call; they don't change bAnalyzeData, so the later call still reports the
                // measurement block's own result.
                AdjustOddballSettings(sRecord);
                ApplyCorrectOshaStandards(sRecord);
                // Runs after the two adjustments so the record's properties take the adjusted
                // MeasSettings.
                sRecord.AssignPropertiesFromStruct(sRecord.MeasSettings);

                pError = SetParseErrors(pError, ParseError.MeasSettings, bAnalyzeData);
                bAnalyzeData = false;

                offset += Marshal.SizeOf(overallData.measurementSettings) +  Marshal.SizeOf(overallData.measurementSettingsFooter) + Marshal.SizeOf(overallData.overallDataHeader);
                if ((overallData.overallDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Overall)) && 
                    (overallData.overallDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Overall)) && 
                    overallData.overallDataHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.overallDataHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.overallData));
                    if (ccalc == overallData.overallDataFooter.crc)
                    {
                        // Overall values are spread into record properties, not stored as one
                        // struct.
                        sRecord.AssignPropertiesFromStruct(overallData.overallData);
                        numValidBlocks += 1;
                        bAnalyzeData = true;
                    }
                }

                pError = SetParseErrors(pError, ParseError.Overall, bAnalyzeData);
                bAnalyzeData = false;

                offset += Marshal.SizeOf(overallData.overallData) + Marshal.SizeOf(overallData.overallDataFooter) + Marshal.SizeOf(overallData.obaDataHeader);
                if ((overallData.obaDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.OBA)) && 
                    (overallData.obaDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.OBA)) && 
                    overallData.obaDataHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.obaDataHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.obaData));
                    // As in version 2, an OBA block with a bad checksum is not counted as valid,
                    // so the overall result becomes CriticalError.
                    if (ccalc == overallData.obaDataFooter.crc)
                    {
                        numValidBlocks += 1;
                        bAnalyzeData = true;
                    }
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    // Only the first NumOba of NumObaAllBins entries are filled from the file; the
                    // rest keep their default value.
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        obaData.oba[i] = overallData.obaData.oba[i];
                    }
                    sRecord.ObaData = obaData;
                }

                // OBA is the last block, so bAnalyzeData needs no reset here.
                pError = SetParseErrors(pError, ParseError.OBA, bAnalyzeData);

                // For example, a device info CRC mismatch leaves the count at 4 and gives
                // CriticalError, with the other four blocks still copied into the record.
                if (numValidBlocks == 5)
                    result = ParseResult.Success;
                else
                    result = ParseResult.CriticalError;
            }

            return (result, pError);
        }
    }
}
