/*
 * Reads one block of a Spartan record stream, located by a manifest entry, and fills a
 * SpartanRecord from it. The block is read whole into a byte array and mapped onto a single
 * OverallDataFileSpartan_t struct. Eight header/payload/footer sections are then checked in their
 * stored order. A running byte offset tracks where each payload starts, so its CRC can be computed
 * over the raw bytes. Each section that passes is copied into the record on its own, and the count
 * of passing sections decides the returned ParseResult.
 */
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.IO;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Tags this parser with file version 7 and the OverallData block of a Spartan file.
    /// </summary>
    [FileVersion(Version = 7)]
    [FileSection(Section = SpartanFileBlock.OverallData)]
    public class SpartanOverallParserV7 : SpartanRecordParser
    {
        /// <summary>
        /// Returns Success when all eight sections pass, ParseError when some but not all pass, and
        /// CriticalError when none pass. A failing section does not stop the parse; this method
        /// just leaves that section's record field unassigned.
        /// </summary>
        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult parseResult = ParseResult.NoResult;

            // Positions the stream at the block's start offset and reads the manifest's length in
            // bytes. All later offsets are relative to this buffer, not to the stream.
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            byte[] data = new byte[manifestEntry.length];
            source.Read(data, 0, data.Length);

            OverallDataFileSpartan_t allData;
            // Counts the sections whose tags, version, length and CRC all check out; it is
            // compared against 8 at the end.
            int sectionsGoodToParse = 0;

            // Parse
            allData = TaldeFen.ByteArrayToStruct<OverallDataFileSpartan_t>(data, 0);

            // The file name is taken from the file header before any section is validated, so it
            // is set even when every section fails.
            dataRec.DataFileName = allData.fileHeader.name;
            // Payloads start after the file header and the first section header. Marshal.SizeOf
            // gives unmanaged layout sizes, so the offset assumes each section is laid out as
            // header, payload, footer, in struct order.
            int dataOffset = System.Runtime.InteropServices.Marshal.SizeOf(allData.fileHeader) + System.Runtime.InteropServices.Marshal.SizeOf(allData.deviceInfoHeader);

            // A section is accepted only when all of these hold: its header start tag and footer
            // end tag equal the fixed values, its header version matches the expected constant,
            // and its declared length is positive. The CRC-16, seeded with 0 and taken over
            // exactly the payload's marshaled size at dataOffset, must also equal the footer CRC.
            // The header length is only checked to be positive and is never used for sizing.
            if (allData.deviceInfoHeader.starttag == 730000012 && allData.deviceInfoFooter.endtag == -729999988 && allData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion && allData.deviceInfoHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.deviceInfo)) == allData.deviceInfoFooter.crc)
            {
                dataRec.DeviceInfo = allData.deviceInfo;
                // The fixed-size char arrays are padded with nulls, and Trim('\0') strips them
                // from both ends.
                dataRec.Model = new string(allData.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(allData.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(allData.deviceInfo.FWVersion.value).Trim('\0');
                sectionsGoodToParse++;
            }

            // Moves past this payload, its footer and the next section's header, leaving
            // dataOffset at the next payload. This step runs whether or not the section passed, so
            // one bad section does not shift the others. For example, with payload size P, footer
            // size F and next header size H, offset O becomes O + P + F + H.
            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.deviceInfo) + System.Runtime.InteropServices.Marshal.SizeOf(allData.deviceInfoFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.systemSettingsHeader);

            if (allData.systemSettingsHeader.starttag == 730000001 && allData.systemSettingsFooter.endtag == -729999999 && allData.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion && allData.systemSettingsHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.systemSettings)) == allData.systemSettingsFooter.crc)
            {
                // Only the listed settings fields are copied into the no-admin settings type; any
                // other systemSettings fields are not carried into the record.
                dataRec.SysSettings = new SysSettingsSpartanNoAdmin_t
                {
                    AutoOffTime = allData.systemSettings.AutoOffTime,
                    BLEAuthKey = allData.systemSettings.BLEAuthKey,
                    CalLevel = allData.systemSettings.CalLevel,
                    DateFormat = allData.systemSettings.DateFormat,
                    dBReference = allData.systemSettings.dBReference,
                    DecimalChar = allData.systemSettings.DecimalChar,
                    Language = allData.systemSettings.Language,
                    NoiseLevel = allData.systemSettings.NoiseLevel,
                    UserDefinedName = allData.systemSettings.UserDefinedName
                };
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.systemSettings) + System.Runtime.InteropServices.Marshal.SizeOf(allData.systemSettingsFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.measurementSettingsHeader);

            if (allData.measurementSettingsHeader.starttag == 730000002 && allData.measurementSettingsFooter.endtag == -729999998 && allData.measurementSettingsHeader.ver == SpartanConstants.MeasSettingsVersion && allData.measurementSettingsHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.measurementSettings)) == allData.measurementSettingsFooter.crc)
            {
                dataRec.MeasSettings = allData.measurementSettings;
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.measurementSettings) + System.Runtime.InteropServices.Marshal.SizeOf(allData.measurementSettingsFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.overallDataHeader);

            if (allData.overallDataHeader.starttag == 730000004 && allData.overallDataFooter.endtag == -729999996 && allData.overallDataHeader.ver == SpartanConstants.OverallDataVersion && allData.overallDataHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.overallData)) == allData.overallDataFooter.crc)
            {
                dataRec.OverallData = allData.overallData;
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.overallData) + System.Runtime.InteropServices.Marshal.SizeOf(allData.overallDataFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.obaDataHeader);

            if (allData.obaDataHeader.starttag == 730000006 && allData.obaDataFooter.endtag == -729999994 && allData.obaDataHeader.ver == SpartanConstants.ObaDataVersion && allData.obaDataHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.obaData)) == allData.obaDataFooter.crc)
            {
                dataRec.ObaData = allData.obaData;
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.obaData) + System.Runtime.InteropServices.Marshal.SizeOf(allData.obaDataFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.excdDataHeader);

            if (allData.excdDataHeader.starttag == 730000015 && allData.excdDataFooter.endtag == -729999985 && allData.excdDataHeader.ver == SpartanConstants.ExcdDataVersion && allData.excdDataHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.excdData)) == allData.excdDataFooter.crc)
            {
                dataRec.ExcdData = allData.excdData;
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.excdData) + System.Runtime.InteropServices.Marshal.SizeOf(allData.excdDataFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.preCalDataHeader);

            // The pre- and post-calibration sections share the PrePostCalVersion constant, but
            // each has its own tags and CRC.
            if (allData.preCalDataHeader.starttag == 730000013 && allData.preCalDataFooter.endtag == -729999987 && allData.preCalDataHeader.ver == SpartanConstants.PrePostCalVersion && allData.preCalDataHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.preCalData)) == allData.preCalDataFooter.crc)
            {
                dataRec.PreCal = allData.preCalData;
                sectionsGoodToParse++;
            }

            dataOffset += System.Runtime.InteropServices.Marshal.SizeOf(allData.preCalData) + System.Runtime.InteropServices.Marshal.SizeOf(allData.preCalDataFooter) + System.Runtime.InteropServices.Marshal.SizeOf(allData.postCalDataHeader);

            if (allData.postCalDataHeader.starttag == 730000014 && allData.postCalDataFooter.endtag == -729999986 && allData.postCalDataHeader.ver == SpartanConstants.PrePostCalVersion && allData.postCalDataHeader.length > 0 &&
                Crc.Crc16(0, data, dataOffset, System.Runtime.InteropServices.Marshal.SizeOf(allData.postCalData)) == allData.postCalDataFooter.crc)
            {
                dataRec.PostCal = allData.postCalData;
                sectionsGoodToParse++;
            }

            // Eight is the number of sections checked above; adding or removing a section means
            // changing this count.
            if (sectionsGoodToParse == 8)
            {
                parseResult = ParseResult.Success;
            }
            else if (sectionsGoodToParse > 0)
            {
                // Some sections may already have been assigned to dataRec, so callers see a
                // partially filled record.
                parseResult = ParseResult.ParseError;
            }
            else
            {
                // Reached when no section passed, although DataFileName was still assigned.
                parseResult = ParseResult.CriticalError;
            }

            return parseResult;
        }
    }
}
