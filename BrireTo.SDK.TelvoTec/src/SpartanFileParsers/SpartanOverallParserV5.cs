/*
 * Reads one Overall block of a Spartan archive from the position and length given by its manifest
 * entry, maps the bytes onto a fixed-layout version 5 struct, and copies each section that checks
 * out into the SpartanRecord. Eight sections are checked in turn. Each is guarded by a start tag
 * in its header, an end tag in its footer, a version, a nonzero length, and a CRC-16 over that
 * section's payload bytes in the raw buffer. A running offset tracks where each payload starts, so
 * the sections must be checked in layout order. Each section's outcome goes to SetParseErrors, and
 * the call returns Success only when all eight pass.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers;

/// <summary>
/// These attributes tag the parser with the Overall section and the Overall5 block version.
/// </summary>
[FileVersion(Version = SpartanFileBlockVersion.Overall5)]
[FileSection(Section = SpartanFileBlock.Overall)]
public class SpartanOverallParserV5 : SpartanOverallParserBase
{
    /// <summary>
    /// Returns NoResult when the record is not a SpartanRecord. Returns CriticalError when the
    /// block is too small, runs past the stream end, or any section fails. Otherwise returns
    /// Success. The second value gathers the per-section flags; blockVersion is not read here.
    /// </summary>
    public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
    {
        ParseResult lResult = ParseResult.NoResult;
        ParseError lParseError = 0;
        // Despite its name, lError is set true only when a section passes, and it is reset to
        // false before the next section.
        bool lError = false;

        if (record is not SpartanRecord archive)
            return (lResult, lParseError);

        // The block must hold the whole struct and end within the stream. For example, a 100-byte
        // entry at 900 in a 1000-byte stream passes (900 + 100 = 1000), but the same entry at 901
        // fails.
        long structSize = Marshal.SizeOf<OverallDataFileSpartanV5_t>();
        if ((long)manifestEntry.length < structSize
            || (long)manifestEntry.startOffset + (long)manifestEntry.length > source.Length)
        {
            return (ParseResult.CriticalError, lParseError);
        }

        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
        // The buffer is sized by the manifest length, which the check above keeps at least as
        // large as the struct.
        var buffer = new byte[manifestEntry.length];

        source.Read(buffer, 0, buffer.Length);
        // The struct is mapped from the buffer start, so struct fields and the raw bytes used for
        // the CRCs share the same offsets.
        var overallData = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV5_t>(buffer);

        archive.DataFileName = overallData.fileHeader.name;
        
        // The offset now points at the first deviceInfo payload byte, just past the file header
        // and the deviceInfo header.
        int offset = Marshal.SizeOf(overallData.fileHeader) + Marshal.SizeOf(overallData.deviceInfoHeader);

        int fileStructuresParsed = 0;
        // If any check fails, the archive's device fields stay unchanged.
        if ((overallData.deviceInfoHeader.starttag == 730000012)
            && (overallData.deviceInfoFooter.endtag == -729999988)
            && (overallData.deviceInfoHeader.ver == SpartanConstants.DeviceInfoVersion1)
            && (overallData.deviceInfoHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.deviceInfo)) == overallData.deviceInfoFooter.crc))
        {
            archive.DeviceInfo = overallData.deviceInfo;
            // An empty model falls back to the 730 model name. MeterType is derived from Model, so
            // it must be set after it.
            archive.Model = string.IsNullOrEmpty(overallData.deviceInfo.Model) ? SlmConstants.ModelName730 : overallData.deviceInfo.Model;
            archive.MeterType = TaldeFen.GetMeterTypeFromModel(archive.Model);
            archive.SerialNumber = overallData.deviceInfo.SerialNumber;
            archive.FwVersion = overallData.deviceInfo.FWVersion;

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.DeviceInfo, lError);
        lError = false;

        // The offset advances past the current payload, its footer and the next header, landing on
        // the next payload. For example, a 200-byte payload, 8-byte footer and 12-byte header move
        // it by 220.
        offset += Marshal.SizeOf(overallData.deviceInfo)
                  + Marshal.SizeOf(overallData.deviceInfoFooter)
                  + Marshal.SizeOf(overallData.systemSettingsHeader);

        if ((overallData.systemSettingsHeader.starttag == 730000001)
            && (overallData.systemSettingsFooter.endtag == -729999999)
            && (overallData.systemSettingsHeader.ver == 2)
            && (overallData.systemSettingsHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.systemSettings)) == overallData.systemSettingsFooter.crc))
        {
            archive.SysSettings = overallData.systemSettings;

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.SystemSettings, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.systemSettings)
                  + Marshal.SizeOf(overallData.systemSettingsFooter)
                  + Marshal.SizeOf(overallData.measurementSettingsHeader);

        if ((overallData.measurementSettingsHeader.starttag == 730000002)
            && (overallData.measurementSettingsFooter.endtag == -729999998)
            && (overallData.measurementSettingsHeader.ver == 2)
            && (overallData.measurementSettingsHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.measurementSettings)) == overallData.measurementSettingsFooter.crc))
        {
            archive.MeasSettings = overallData.measurementSettings;
            // CopyOptionsToMeasProps runs only after a valid measurement section has been stored
            // in MeasSettings.
            CopyOptionsToMeasProps(archive);

            fileStructuresParsed++;
            lError = true;
        }
        
        // These three calls run whether or not the measurement section passed, so they work on
        // whatever MeasSettings the archive holds.
        AdjustOddballSettings(archive);
        ApplyCorrectOshaStandards(archive);
        archive.AssignPropertiesFromStruct(archive.MeasSettings);

        lParseError = SetParseErrors(lParseError, ParseError.MeasSettings, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.measurementSettings)
                  + Marshal.SizeOf(overallData.measurementSettingsFooter)
                  + Marshal.SizeOf(overallData.overallDataHeader);

        if ((overallData.overallDataHeader.starttag == 730000004)
            && (overallData.overallDataFooter.endtag == -729999996)
            && (overallData.overallDataHeader.ver == SpartanConstants.OverallDataVersionV1)
            && (overallData.overallDataHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.overallData)) == overallData.overallDataFooter.crc))
        {
            // The overall data payload is applied through the same AssignPropertiesFromStruct call
            // used for MeasSettings above.
            archive.AssignPropertiesFromStruct(overallData.overallData);

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.Overall, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.overallData)
                  + Marshal.SizeOf(overallData.overallDataFooter)
                  + Marshal.SizeOf(overallData.obaDataHeader);

        if ((overallData.obaDataHeader.starttag == 730000006)
            && (overallData.obaDataFooter.endtag == -729999994)
            && (overallData.obaDataHeader.ver == 1)
            && (overallData.obaDataHeader.length > 0))
        {
            // Here the CRC is checked apart from the other guards. The OBA data is stored whenever
            // the tags, version and length match, but it counts as parsed only when the CRC also
            // matches.
            if ((Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.obaData)) == overallData.obaDataFooter.crc))
            {
                fileStructuresParsed++;
                lError = true;
            }

            // The stored form has NumObaAllBins entries. Only the first NumOba are filled from the
            // file, and the rest keep default values.
            var oldObaData = new ObaData48Bins_t
                                 {
                                     oba = new DetectorTs_t[SpartanConstants.NumObaAllBins],
                                 };

            for (var i = 0; i < SpartanConstants.NumOba; i++)
            {
                oldObaData.oba[i] = overallData.obaData.oba[i];
            }

            archive.ObaData = oldObaData;
        }

        lParseError = SetParseErrors(lParseError, ParseError.OBA, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.obaData)
                  + Marshal.SizeOf(overallData.obaDataFooter) + Marshal.SizeOf(overallData.excdDataHeader);

        if ((overallData.excdDataHeader.starttag == 730000015)
            && (overallData.excdDataFooter.endtag == -729999985)
            && (overallData.excdDataHeader.ver == SpartanConstants.ExcdDataVersion)
            && (overallData.excdDataHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.excdData)) == overallData.excdDataFooter.crc))
        {
            archive.ExcdData = overallData.excdData;

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.Excd, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.excdData)
                  + Marshal.SizeOf(overallData.excdDataFooter)
                  + Marshal.SizeOf(overallData.preCalDataHeader);

        if ((overallData.preCalDataHeader.starttag == 730000013)
            && (overallData.preCalDataFooter.endtag == -729999987)
            && (overallData.preCalDataHeader.ver == 1)
            && (overallData.preCalDataHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.preCalData)) == overallData.preCalDataFooter.crc))
        {
            // Only the date and sensitivity are carried into the v2 calibration struct; its other
            // fields keep defaults.
            var preCalData = new PrePostCalSpartan_v2_t
                                 {
                                     date = overallData.preCalData.date,
                                     sensitivity = overallData.preCalData.sensitivity
                                 };
            archive.PreCal = preCalData;

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.PreCal, lError);
        lError = false;

        offset += Marshal.SizeOf(overallData.preCalData)
                  + Marshal.SizeOf(overallData.preCalDataFooter)
                  + Marshal.SizeOf(overallData.postCalDataHeader);

        if ((overallData.postCalDataHeader.starttag == 730000014)
            && (overallData.postCalDataFooter.endtag == -729999986)
            && (overallData.postCalDataHeader.ver == 1)
            && (overallData.postCalDataHeader.length > 0)
            && (Crc.Crc16(0, buffer, offset, Marshal.SizeOf(overallData.postCalData)) == overallData.postCalDataFooter.crc))
        {
            var postCalData = new PrePostCalSpartan_v2_t
                                  {
                                      date = overallData.postCalData.date,
                                      sensitivity = overallData.postCalData.sensitivity
                                  };
            // Deviation is the post sensitivity minus the pre sensitivity; for example, pre 10.0
            // and post 10.3 give 0.3. archive.PreCal is set above only when pre-cal passed;
            // otherwise the record's existing value is used.
            postCalData.deviation = postCalData.sensitivity - archive.PreCal.sensitivity;
            archive.PostCal = postCalData;

            fileStructuresParsed++;
            lError = true;
        }

        lParseError = SetParseErrors(lParseError, ParseError.PostCal, lError);

        // There is one count for each of deviceInfo, systemSettings, measurementSettings,
        // overallData, obaData, excdData, preCalData and postCalData. A partial pass still returns
        // CriticalError, but sections that passed stay in the archive, and lParseError records
        // each outcome.
        if (fileStructuresParsed == 8) 
        {
            lResult = ParseResult.Success;
        }
        else
        {
            lResult = ParseResult.CriticalError;
        }

        return (lResult, lParseError);
    }
}
