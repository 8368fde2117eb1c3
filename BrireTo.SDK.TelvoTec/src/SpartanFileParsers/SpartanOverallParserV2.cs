/*
 * Reads one Overall section of a Spartan file, stored in the Overall2 block layout, into a
 * SpartanRecord. Parse copies the section's bytes from the offset in the manifest entry and
 * marshals them into one OverallDataFileSpartanV2_t. It then checks five blocks in a fixed order:
 * device info, system settings, measurement settings, overall data and OBA bands. A block is
 * copied into the record only when its start and end tags, header version, nonzero length and
 * payload CRC16 all match; each failure ORs in one ParseError flag.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.Overall2)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV2 : SpartanOverallParserBase
    {
        /// <summary>
        /// Returns (NoResult, None) without touching the stream when record is not a SpartanRecord;
        /// otherwise the record is filled in place, and the returned ParseError can hold several
        /// flags at once.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError pError = ParseError.None;
            // One count per block, so at most five; for example, if only the OBA CRC fails the
            // count ends at 4, the result is CriticalError and pError holds ParseError.OBA.
            int numValidBlocks = 0;

            SpartanRecord? sRecord = record as SpartanRecord;

            if (sRecord != null)
            {
                // Move to the beginning of the block
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // The struct is marshalled from byte 0 of this buffer, so the manifest length must
                // cover the whole struct for its fields to come from the file.
                byte[] fileData = new byte[manifestEntry.length];
                source.Read(fileData, 0, fileData.Length);

                OverallDataFileSpartanV2_t overallData = new OverallDataFileSpartanV2_t();
                overallData = fileData.ByteArrayToStruct<OverallDataFileSpartanV2_t>(0);
                // Set before any block is checked, so the file name is kept even when every block
                // fails.
                sRecord.DataFileName = overallData.fileHeader.name;
    
                // offset is where the current block's payload starts in fileData, found by summing
                // the marshalled sizes of all fields before it; this holds only while the struct
                // lists its fields in file order with no padding between them.
                int offset = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);
                if ((overallData.deviceInfoHeader.starttag == GetBlockStartTag(BlockTagSpartan.DeviceInfo)) &&
                    (overallData.deviceInfoFooter.endtag == GetBlockEndTag(BlockTagSpartan.DeviceInfo)) && 
                    overallData.deviceInfoHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.deviceInfoHeader.length > 0)
                {
                    // The CRC covers only the payload bytes, seeded with 0; the header and footer
                    // are left out.
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.deviceInfo));
                    if (ccalc == overallData.deviceInfoFooter.crc)
                    {
                        sRecord.DeviceInfo = overallData.deviceInfo;
                        // An empty model falls back to SlmConstants.ModelName730 before MeterType
                        // is derived from it.
                        sRecord.Model = string.IsNullOrEmpty(overallData.deviceInfo.Model) ? SlmConstants.ModelName730: overallData.deviceInfo.Model;
                        sRecord.MeterType = TaldeFen.GetMeterTypeFromModel(sRecord.Model);
                        sRecord.SerialNumber = overallData.deviceInfo.SerialNumber;
                        sRecord.FwVersion    = overallData.deviceInfo.FWVersion;
                        numValidBlocks += 1;
                    }
                    else
                        pError |= ParseError.DeviceInfo;
                }
                else
                    pError |= ParseError.DeviceInfo;

                // Skips the previous payload, its footer and the next header; it runs even after a
                // failed block, so later blocks are still checked.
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
                    }
                    else
                        pError |= ParseError.SystemSettings;
                }
                else
                    pError |= ParseError.SystemSettings;

                offset += Marshal.SizeOf(overallData.systemSettings) + Marshal.SizeOf(overallData.systemSettingsFooter) + Marshal.SizeOf(overallData.measurementSettingsHeader);
                if ((overallData.measurementSettingsHeader.starttag == GetBlockStartTag(BlockTagSpartan.MeasSettings)) && 
                    (overallData.measurementSettingsFooter.endtag == GetBlockEndTag(BlockTagSpartan.MeasSettings)) && 
                    overallData.measurementSettingsHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.measurementSettingsHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.measurementSettings));
                    if (ccalc == overallData.measurementSettingsFooter.crc)
                    {
                        sRecord.MeasSettings = overallData.measurementSettings;
                        numValidBlocks += 1;
                    }
                    else
                        pError |= ParseError.MeasSettings;
                }
                else
                    pError |= ParseError.MeasSettings;

                // These run even when the measurement block failed, and before
                // AssignPropertiesFromStruct, so any change they make to MeasSettings is what
                // reaches the record's properties.
                AdjustOddballSettings(sRecord);
                ApplyCorrectOshaStandards(sRecord);
                sRecord.AssignPropertiesFromStruct(sRecord.MeasSettings);

                offset += Marshal.SizeOf(overallData.measurementSettings) + Marshal.SizeOf(overallData.measurementSettingsFooter) + Marshal.SizeOf(overallData.overallDataHeader);
                if ((overallData.overallDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.Overall)) && 
                    (overallData.overallDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.Overall)) && 
                    overallData.overallDataHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.overallDataHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.overallData));
                    if (ccalc == overallData.overallDataFooter.crc)
                    {
                        // The overall block is spread into record properties instead of being
                        // stored as one struct like the settings blocks.
                        sRecord.AssignPropertiesFromStruct(overallData.overallData);
                        numValidBlocks += 1;
                    }
                    else
                        pError |= ParseError.Overall;
                }
                else
                    pError |= ParseError.Overall;

                offset += Marshal.SizeOf(overallData.overallData) + Marshal.SizeOf(overallData.overallDataFooter) + Marshal.SizeOf(overallData.obaDataHeader);
                if ((overallData.obaDataHeader.starttag == GetBlockStartTag(BlockTagSpartan.OBA)) && 
                    (overallData.obaDataFooter.endtag == GetBlockEndTag(BlockTagSpartan.OBA)) && 
                    overallData.obaDataHeader.ver == (int)SpartanFileBlockVersion.Overall1 &&
                    overallData.obaDataHeader.length > 0)
                {
                    ushort ccalc = Crc.Crc16(0, fileData, offset, Marshal.SizeOf(overallData.obaData));
                    // A bad OBA checksum is flagged and the block is not counted as valid, but the
                    // bands are still copied.
                    if (ccalc != overallData.obaDataFooter.crc)
                        pError |= ParseError.OBA;
                    else
                        numValidBlocks += 1;
                    ObaData48Bins_t obaData = new ObaData48Bins_t();
                    // Sized for NumObaAllBins, but only the first NumOba entries come from the
                    // file; later entries keep their default value.
                    obaData.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                    for (int i = 0; i < SpartanConstants.NumOba; i++)
                    {
                        obaData.oba[i] = overallData.obaData.oba[i];
                    }
                    sRecord.ObaData = obaData;
                }
                else
                    pError |= ParseError.OBA;

                // Blocks that passed stay in the record even when the result is CriticalError.
                if (numValidBlocks == 5)
                    result = ParseResult.Success;
                else
                    result = ParseResult.CriticalError;
            }

            return (result, pError);
        }
    }
}
