/*
 * Reads the manifest-described region of a stream into a buffer and maps it onto the version 5
 * overall-file structure. It then checks eight tagged blocks in a fixed order: device info, system
 * settings, measurement settings, overall data, OBA data, EXCD data, pre-calibration and
 * post-calibration. A block is copied onto the shared SpartanRecord only if its start tag, end
 * tag, version, nonzero header length and payload CRC all match. CRC offsets are chained, so each
 * block's position depends on the sizes of all blocks before it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Any block that fails makes the whole parse a critical error, though blocks accepted earlier
    /// stay on the record.
    /// </summary>
    [FileVersion(Version = 5)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV5 : SpartanRecordParser
    {
        /// <summary>
        /// Needs a seekable stream, because it seeks to the entry's offset and reads the stream's
        /// Length.
        /// </summary>
        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            var retVal = ParseResult.NoResult;

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // The region must hold at least one whole structure and must not run past the stream's
            // end; a negative length would also fail the first test before the array is allocated.
            if (manifestEntry.length < Marshal.SizeOf<OverallDataFileSpartanV5_t>() ||
                manifestEntry.length > source.Length - source.Position)
            {
                return ParseResult.CriticalError;
            }
            var overallDataRaw = new byte[manifestEntry.length];
            var bytesRead = 0;
            // Read may return fewer bytes than asked, so this loops until the buffer is full; a
            // zero return means the stream ended early.
            while (bytesRead < overallDataRaw.Length)
            {
                var n = source.Read(overallDataRaw, bytesRead, overallDataRaw.Length - bytesRead);
                if (n <= 0)
                {
                    return ParseResult.CriticalError;
                }
                bytesRead += n;
            }

            // Counts blocks that passed every check, and all eight must pass for Success.
            var numErrors = 0;
            var d = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV5_t>(overallDataRaw);
            // The file name is taken from the file header whether or not any block below
            // validates.
            dataRec.DataFileName = d.fileHeader.name;

            // Each offset marks a block's first payload byte, assuming header, payload and footer
            // sit back to back; e.g. a 64-byte file header and 12-byte block header put this
            // payload at byte 76. The CRC, seeded with 0, covers only the payload.
            var devOffset = Marshal.SizeOf(d.fileHeader) + Marshal.SizeOf(d.deviceInfoHeader);
            if (d.deviceInfoHeader.starttag == 730000012 &&
                d.deviceInfoFooter.endtag == -729999988 &&
                d.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion &&
                d.deviceInfoHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, devOffset,
                    Marshal.SizeOf(d.deviceInfo)) == d.deviceInfoFooter.crc)
            {
                dataRec.DeviceInfo = d.deviceInfo;
                // The fixed-size char arrays become strings with NUL padding stripped from both
                // ends.
                dataRec.Model = new string(d.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(d.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(d.deviceInfo.FWVersion.value).Trim('\0');
                numErrors++;
            }

            // Adds the previous payload and footer plus this block's header, so changing any
            // structure size shifts every later CRC range.
            var sysSetOffset = devOffset + Marshal.SizeOf(d.deviceInfo) + Marshal.SizeOf(d.deviceInfoFooter) +
                               Marshal.SizeOf(d.systemSettingsHeader);
            if (d.systemSettingsHeader.starttag == 730000001 &&
                d.systemSettingsFooter.endtag == -729999999 &&
                d.systemSettingsHeader.ver == 2 &&
                d.systemSettingsHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, sysSetOffset,
                    Marshal.SizeOf(d.systemSettings)) == d.systemSettingsFooter.crc)
            {
                dataRec.SysSettings = d.systemSettings;
                numErrors++;
            }

            var measOffset = sysSetOffset + Marshal.SizeOf(d.systemSettings) + Marshal.SizeOf(d.systemSettingsFooter) +
                             Marshal.SizeOf(d.measurementSettingsHeader);
            if (d.measurementSettingsHeader.starttag == 730000002 &&
                d.measurementSettingsFooter.endtag == -729999998 &&
                d.measurementSettingsHeader.ver == SpartanConstants.MeasSettingsVersion &&
                d.measurementSettingsHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, measOffset,
                              Marshal.SizeOf(d.measurementSettings)) == d.measurementSettingsFooter.crc)
            {
                dataRec.MeasSettings = d.measurementSettings;
                numErrors++;
            }

            var odOffset = measOffset + Marshal.SizeOf(d.measurementSettings) + Marshal.SizeOf(d.measurementSettingsFooter) +
                           Marshal.SizeOf(d.overallDataHeader);
            if (d.overallDataHeader.starttag == 730000004 &&
                d.overallDataFooter.endtag == -729999996 &&
                d.overallDataHeader.ver == SpartanConstants.OverallDataVersion &&
                d.overallDataHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, odOffset,
                              Marshal.SizeOf(d.overallData)) == d.overallDataFooter.crc)
            {
                dataRec.OverallData = d.overallData;
                numErrors++;
            }

            var obaOffset = odOffset + Marshal.SizeOf(d.overallData) + Marshal.SizeOf(d.overallDataFooter) +
                            Marshal.SizeOf(d.obaDataHeader);
            if (d.obaDataHeader.starttag == 730000006 &&
                d.obaDataFooter.endtag == -729999994 &&
                d.obaDataHeader.ver == SpartanConstants.ObaDataVersion &&
                d.obaDataHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, obaOffset,
                              Marshal.SizeOf(d.obaData)) == d.obaDataFooter.crc)
            {
                dataRec.ObaData = d.obaData;
                numErrors++;
            }

            var excdOffset = obaOffset + Marshal.SizeOf(d.obaData) + Marshal.SizeOf(d.obaDataFooter) +
                             Marshal.SizeOf(d.excdDataHeader);
            if (d.excdDataHeader.starttag == 730000015 &&
                d.excdDataFooter.endtag == -729999985 &&
                d.excdDataHeader.ver == SpartanConstants.ExcdDataVersion &&
                d.excdDataHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, excdOffset,
                    Marshal.SizeOf(d.excdData)) == d.excdDataFooter.crc)
            {
                dataRec.ExcdData = d.excdData;
                numErrors++;
            }

            var preCalOffset = excdOffset + Marshal.SizeOf(d.excdData) + Marshal.SizeOf(d.excdDataFooter) +
                               Marshal.SizeOf(d.preCalDataHeader);
            if (d.preCalDataHeader.starttag == 730000013 &&
                d.preCalDataFooter.endtag == -729999987 &&
                d.preCalDataHeader.ver == 1 &&
                d.preCalDataHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, preCalOffset,
                              Marshal.SizeOf(d.preCalData)) == d.preCalDataFooter.crc)
            {
                // Only date and sensitivity are copied; deviation keeps its default for the
                // pre-calibration entry.
                var temp = new PrePostCalSpartan_v2_t()
                {
                    date = d.preCalData.date,
                    sensitivity = d.preCalData.sensitivity
                };
                dataRec.PreCal = temp;
                numErrors++;
            }

            var postCalOffset = preCalOffset + Marshal.SizeOf(d.preCalData) + Marshal.SizeOf(d.preCalDataFooter) +
                                Marshal.SizeOf(d.postCalDataHeader);
            if (d.postCalDataHeader.starttag == 730000014 &&
                d.postCalDataFooter.endtag == -729999986 &&
                d.postCalDataHeader.ver == 1 &&
                d.postCalDataHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, postCalOffset,
                              Marshal.SizeOf(d.postCalData)) == d.postCalDataFooter.crc)
            {
                var postCal = new PrePostCalSpartan_v2_t()
                {
                    date = d.postCalData.date,
                    sensitivity = d.postCalData.sensitivity
                };
                // Deviation is post minus pre sensitivity, e.g. 50.2 minus 50.0 gives 0.2; it
                // reads dataRec.PreCal, so it relies on the pre-calibration block running first
                // and uses whatever PreCal already held if that block failed.
                postCal.deviation = postCal.sensitivity - dataRec.PreCal.sensitivity;
                dataRec.PostCal = postCal;
                numErrors++;
            }

            // Fewer than eight accepted blocks, even seven, returns CriticalError.
            if (numErrors == 8)
            {
                retVal = ParseResult.Success;
            }
            else
            {
                retVal = ParseResult.CriticalError;
            }
            return retVal;
        }
    }
}
