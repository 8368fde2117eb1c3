/*
 * Loads the overall section named by a manifest entry from a stream and overlays it on the version
 * 6 overall-file structure. It then checks eight tagged blocks in turn, from device info through
 * post-calibration. A block reaches the SpartanRecord only when its start and end tags, version,
 * header length and payload CRC all agree, and system settings are copied field by field into a
 * reduced settings type. The count of accepted blocks selects full success, a partial parse error
 * or a critical error. Accepted blocks stay on the record even when the result is an error.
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
    /// Blocks that fail validation are skipped rather than aborting, so the caller can get a partly
    /// filled record.
    /// </summary>
    [FileVersion(Version = 6)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV6 : SpartanRecordParser
    {
        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            var retVal = ParseResult.NoResult;

            // Seeking and reading Length require a seekable stream.
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // Rejects a region shorter than the structure, or one that would extend past the
            // stream's end from the start offset, before any allocation.
            if (manifestEntry.length < Marshal.SizeOf<OverallDataFileSpartanV6_t>() ||
                manifestEntry.length > source.Length - source.Position)
            {
                return ParseResult.CriticalError;
            }
            var overallDataRaw = new byte[manifestEntry.length];
            var bytesRead = 0;
            // Loops because a single Read can return a short count; a zero or negative count means
            // the data ran out, which is a critical error.
            while (bytesRead < overallDataRaw.Length)
            {
                var n = source.Read(overallDataRaw, bytesRead, overallDataRaw.Length - bytesRead);
                if (n <= 0)
                {
                    return ParseResult.CriticalError;
                }
                bytesRead += n;
            }

            // Counts blocks that passed, not failures, and is compared with eight at the end.
            var numErrors = 0;
            var d = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV6_t>(overallDataRaw);
            dataRec.DataFileName = d.fileHeader.name;

            // The payload of each block starts after everything before it plus its own header; the
            // CRC is taken over just those payload bytes, seeded with 0, so header and footer
            // sizes must match the file exactly.
            var devOffset = Marshal.SizeOf(d.fileHeader) + Marshal.SizeOf(d.deviceInfoHeader);
            if (d.deviceInfoHeader.starttag == 730000012 &&
                d.deviceInfoFooter.endtag == -729999988 &&
                d.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion &&
                d.deviceInfoHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, devOffset,
                    Marshal.SizeOf(d.deviceInfo)) == d.deviceInfoFooter.crc)
            {
                dataRec.DeviceInfo = d.deviceInfo;
                // Converts the fixed char arrays to strings and trims NUL padding at both ends.
                dataRec.Model = new string(d.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(d.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(d.deviceInfo.FWVersion.value).Trim('\0');
                numErrors++;
            }

            // Chains from the previous offset through its payload and footer, then skips this
            // block's header.
            var sysSetOffset = devOffset + Marshal.SizeOf(d.deviceInfo) + Marshal.SizeOf(d.deviceInfoFooter) +
                               Marshal.SizeOf(d.systemSettingsHeader);
            if (d.systemSettingsHeader.starttag == 730000001 &&
                d.systemSettingsFooter.endtag == -729999999 &&
                d.systemSettingsHeader.ver == SpartanConstants.SystemSettingsVersion &&
                d.systemSettingsHeader.length > 0 &&
                Crc.Crc16(0, overallDataRaw, sysSetOffset,
                    Marshal.SizeOf(d.systemSettings)) == d.systemSettingsFooter.crc)
            {
                // Only these nine settings are carried into the NoAdmin type; any other fields of
                // the raw system settings are dropped here.
                dataRec.SysSettings = new SysSettingsSpartanNoAdmin_t()
                {
                    AutoOffTime = d.systemSettings.AutoOffTime,
                    BLEAuthKey = d.systemSettings.BLEAuthKey,
                    CalLevel = d.systemSettings.CalLevel,
                    DateFormat = d.systemSettings.DateFormat,
                    dBReference = d.systemSettings.dBReference,
                    DecimalChar = d.systemSettings.DecimalChar,
                    Language = d.systemSettings.Language,
                    NoiseLevel = d.systemSettings.NoiseLevel,
                    UserDefinedName = d.systemSettings.UserDefinedName
                };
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
                // Keeps date and sensitivity only; deviation stays at its default for the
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
                // Post sensitivity minus the record's current pre-calibration sensitivity, e.g.
                // 49.8 minus 50.0 gives -0.2. If the pre-calibration block failed, PreCal holds
                // whatever it had before this call.
                postCal.deviation = postCal.sensitivity - dataRec.PreCal.sensitivity;
                dataRec.PostCal = postCal;
                numErrors++;
            }

            // Eight blocks give Success; one to seven give ParseError with the passed blocks
            // already on dataRec; none, for example when every CRC mismatches, gives
            // CriticalError.
            if (numErrors == 8)
            {
                retVal = ParseResult.Success;
            }
            else if (numErrors > 0)
            {
                retVal = ParseResult.ParseError;
            }
            else
            {
                retVal = ParseResult.CriticalError;
            }
            return retVal;
        }
    }
}
