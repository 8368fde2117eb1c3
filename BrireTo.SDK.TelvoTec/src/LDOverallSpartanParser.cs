/*
 * Reads the Overall section of a Spartan data file into a SpartanRecord, with one parser class per
 * layout version, each tagged with FileVersion and FileSection attributes. Each Parse first checks
 * that the manifest entry lies inside the stream. It then seeks there, reads the section into a
 * byte array and maps that array onto a fixed-layout struct through TaldeFen.ByteArrayToStruct.
 * Next it walks the blocks in their stored order, copying only the blocks that pass their checks
 * onto the record and counting them. The count decides between Success and CriticalError, but
 * blocks that passed stay on the record either way.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Parser for Spartan Overall data files version one.
    /// </summary>
    [FileVersion(Version = 1), FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV1 : SpartanRecordParser
    {
        #region Methods (1) 

        // Protected Methods (1) 

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            // the section must lie within the stream and hold the whole layout
            if (manifestEntry.startOffset < 0
               || manifestEntry.length < Marshal.SizeOf(typeof(OverallDataFileSpartanV1_t))
               || manifestEntry.length > source.Length - manifestEntry.startOffset)
                return ParseResult.CriticalError;

            // Jump to the specified offset
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // The buffer spans the whole section as the manifest sizes it. The bounds check above
            // keeps that length between the struct size and the bytes left after the start, so a
            // start of 100 in a 1000-byte stream allows a length of at most 900.
            byte[] rawData = new byte[manifestEntry.length];
            // The struct is built from this buffer from its first byte, so the data must come from
            // the section start that the Seek above sets.
            source.Read(rawData, 0, rawData.Length);

            // set some defaults
            ParseResult res = ParseResult.NoResult;

            // convert the byte array into the struct
            OverallDataFileSpartanV1_t file = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV1_t>(rawData);

            // give the record the filename
            dataRec.DataFileName = file.fileHeader.name;

            // populate the record defaults
            dataRec.DeviceInfo = new DeviceInfoSpartan_t();
            // Version one carries no device-info block, so DeviceInfo is a new empty struct and
            // model, serial number and firmware version get these fixed strings, the same for
            // every version-one file.
            dataRec.Model = "Spartan 730";
            dataRec.SerialNumber = "0000000";
            dataRec.FwVersion = "0.001";

            #region Get Current Offset

            // get the current spot in the data
            var skiped = rawData.Skip(Marshal.SizeOf(file.fileHeader) + Marshal.SizeOf(file.systemSettingsHeader));

            // count for the overall parse result
            int count = 0;

            #endregion

            #region Validation

            #region System Settings

            // get the system settings
            if (ValidateBlock(file.systemSettingsHeader, file.systemSettingsFooter, skiped.Take(Marshal.SizeOf(file.systemSettings)), BlockTagSpartan.SystemSettings, 2))
            {
                // ValidateBlock gets the header, the footer, a block tag, an expected version and
                // only the payload bytes taken from the lazy window. The window must therefore sit
                // exactly at this block's payload, and it starts past the file header and the
                // system settings header. After each block the window moves on by GetIncrement
                // whether or not the block passed, so a failed block does not shift the ones after
                // it.
                dataRec.SysSettings = file.systemSettings;
                count++;
            }

            // increment skiper
            skiped = skiped.Skip(GetIncrement<SysSettingsSpartanNoAdmin_t>(file.systemSettings));

            #endregion

            #region MSM Settings

            // get the measurement settings
            if (ValidateBlock(file.measurementSettingsHeader, file.measurementSettingsFooter, skiped.Take(Marshal.SizeOf(file.measurementSettings)), BlockTagSpartan.MeasurementSettings, 1))
            {
                // The stored measurement settings are turned into MeasSettingsSpartan_t by an
                // explicit cast, as version two also does; versions three and four assign their
                // payload directly.
                dataRec.MeasSettings = (MeasSettingsSpartan_t)file.measurementSettings;
                count++;
            }

            // increment skiper
            skiped = skiped.Skip(GetIncrement<MeasSettingsSpartanV1_t>(file.measurementSettings));

            #endregion

            #region Survey Data

            // get the overall data
            if (ValidateBlock(file.overallDataHeader, file.overallDataFooter, skiped.Take(Marshal.SizeOf(file.overallData)), BlockTagSpartan.OverallData, 1))
            {
                // Survey data is read at the window left by the measurement settings advance.
                // Every advance comes from GetIncrement on the block before, so a wrong increment
                // anywhere earlier shifts these bytes and makes this block fail.
                dataRec.OverallData = file.overallData;
                count++;
            }

            // increment skiper
            skiped = skiped.Skip(GetIncrement<OverallDataSpartan_t>(file.overallData));

            #endregion

            #region OBA Data

            // get the oba data
            if (ValidateBlock(file.obaDataHeader, file.obaDataFooter, skiped.Take(Marshal.SizeOf(file.obaData)), BlockTagSpartan.OverallOBAData, 1))
            {
                // OBA data is the last of the four blocks, so the window is not advanced after it.
                // All four must pass for Success; three passing blocks still give CriticalError,
                // though those three remain set on the record.
                dataRec.ObaData = file.obaData;
                count++;
            }

            #endregion

            #endregion

            #region Result

            // evaluate the blocks found
            if (count == 4)
                res = ParseResult.Success;
            else
                res = ParseResult.CriticalError;

            #endregion

            // res starts as NoResult, but both branches above overwrite it, so this method returns
            // only Success or CriticalError, the same as the early bounds check.
            return res;
        }

        #endregion Methods 

    }

    /// <summary>
    /// Parser for Spartan Overall data files version two.
    /// </summary>
    [FileVersion( Version = 2), FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV2 : SpartanRecordParser
    {
        #region Methods (1) 

        // Protected Methods (1) 

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            // set some defaults
            ParseResult res = ParseResult.NoResult;

            // the section must lie within the stream and hold the whole layout
            if (manifestEntry.startOffset < 0
               || manifestEntry.length < Marshal.SizeOf(typeof(OverallDataFileSpartanV2_t))
               || manifestEntry.length > source.Length - manifestEntry.startOffset)
                return ParseResult.CriticalError;

            // Jump to the specified offset
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // The whole section is read into one buffer, and every CRC below runs over slices of
            // this same array at offsets tracked in increment.
            byte[] overallData = new byte[manifestEntry.length];
            source.Read(overallData, 0, overallData.Length);

            // populate it and the array length
            OverallDataFileSpartanV2_t file = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV2_t>(overallData);

            // give the record the filename
            dataRec.DataFileName = file.fileHeader.name;

            // count for the overall parse result
            int count = 0;

            #region Get the device info.
            // increment for what we are about to read
            int increment = Marshal.SizeOf(file.fileHeader) + Marshal.SizeOf(file.deviceInfoHeader);

            // A block passes only when four things hold: its header start tag and footer end tag
            // equal this block's constants, the header version matches, the header length is
            // positive, and the CRC16 over the payload equals the footer value. The && operator
            // short-circuits, so the CRC is computed only after the cheaper checks pass. The CRC
            // starts at increment, here the file header plus the device info header; with a
            // 64-byte file header and a 12-byte block header it would start at byte 76.
            if (  file.deviceInfoHeader.starttag == 730000012
               && file.deviceInfoFooter.endtag == -729999988
               && file.deviceInfoHeader.ver == 1
               && file.deviceInfoHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.deviceInfo)) == file.deviceInfoFooter.crc
              )
            {
                // The raw struct is kept as DeviceInfo, and its three character fields are also
                // turned into strings for the record's own properties.
                dataRec.DeviceInfo = file.deviceInfo;
                // Trim('\0') removes NUL characters from both ends of the fixed-width field, so
                // text padded with NULs becomes just the text; NULs between other characters stay.
                dataRec.Model = new string(file.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(file.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(file.deviceInfo.FWVersion.value).Trim('\0');
                count += 1;

            }

            #endregion

            #region Get the system settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.deviceInfo) + Marshal.SizeOf(file.deviceInfoFooter) + Marshal.SizeOf(file.systemSettingsHeader);

            // increment now skips the device info payload, its footer and the system settings
            // header, so the CRC window lands on the system settings payload. The offset grows
            // whether or not the block before passed, so each later block is checked at its fixed
            // position in the layout. This block expects header version 2.
            if (file.systemSettingsHeader.starttag == 730000001
               && file.systemSettingsFooter.endtag == -729999999
               && file.systemSettingsHeader.ver == 2
               && file.systemSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.systemSettings)) == file.systemSettingsFooter.crc
              )
            {
                // The system settings payload is stored as-is, with no conversion, as in versions
                // one, three and four.
                dataRec.SysSettings = file.systemSettings;
                count += 1;

            }

            #endregion

            #region Get the Measurement Settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.systemSettings) + Marshal.SizeOf(file.systemSettingsFooter) + Marshal.SizeOf(file.measurementSettingsHeader);

            // Measurement settings here must carry header version 1, while versions three and four
            // require version 2 at the same position.
            if (file.measurementSettingsHeader.starttag == 730000002
               && file.measurementSettingsFooter.endtag == -729999998
               && file.measurementSettingsHeader.ver == 1
               && file.measurementSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.measurementSettings)) == file.measurementSettingsFooter.crc
              )
            {
                // The cast turns this version-1 payload into the MeasSettingsSpartan_t that the
                // record holds.
                dataRec.MeasSettings = (MeasSettingsSpartan_t)file.measurementSettings;
                count += 1;

            }

            #endregion

            #region Survey Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.measurementSettings) + Marshal.SizeOf(file.measurementSettingsFooter) + Marshal.SizeOf(file.overallDataHeader);

            // Survey data is the fourth block, so its CRC window starts after the file header,
            // three full blocks of header, payload and footer, and its own header.
            if (file.overallDataHeader.starttag == 730000004
               && file.overallDataFooter.endtag == -729999996
               && file.overallDataHeader.ver == 1
               && file.overallDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.overallData)) == file.overallDataFooter.crc
              )
            {
                dataRec.OverallData = file.overallData;
                count += 1;

            }

            #endregion

            #region Overall OBA Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.overallData) + Marshal.SizeOf(file.overallDataFooter) + Marshal.SizeOf(file.obaDataHeader);

            // OBA data is the last block checked, so increment is not advanced after it.
            if (file.obaDataHeader.starttag == 730000006
               && file.obaDataFooter.endtag == -729999994
               && file.obaDataHeader.ver == 1
               && file.obaDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.obaData)) == file.obaDataFooter.crc
              )
            {
                dataRec.ObaData = file.obaData;
                count += 1;

            }

            #endregion

            #region Result

            // evaluate the blocks found
            if (count == 5)
                res = ParseResult.Success;
            else
                res = ParseResult.CriticalError;

            #endregion

            // count reaches 5 only when all five blocks pass. With four passing the method still
            // returns CriticalError, though those four stay set on the record.
            return res;
        }

        #endregion Methods 

    }

    /// <summary>
    /// Parser for Spartan Overall data files version three.
    /// </summary>
    [FileVersion(Version = 3), FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV3 : SpartanRecordParser
    {
        #region Methods (1) 

        // Protected Methods (1) 

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            // set some defaults
            ParseResult res = ParseResult.NoResult;

            // the section must lie within the stream and hold the whole layout
            if (manifestEntry.startOffset < 0
               || manifestEntry.length < Marshal.SizeOf(typeof(OverallDataFileSpartanV3_t))
               || manifestEntry.length > source.Length - manifestEntry.startOffset)
                return ParseResult.CriticalError;

            // Jump to the specified offset
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // Block offsets come from Marshal.SizeOf on the fields of OverallDataFileSpartanV3_t,
            // so changing the size of any field in that struct moves every CRC window after it.
            byte[] overallData = new byte[manifestEntry.length];
            source.Read(overallData, 0, overallData.Length);

            // populate it and the array length
            OverallDataFileSpartanV3_t file = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV3_t>(overallData);

            // give the record the filename
            dataRec.DataFileName = file.fileHeader.name;

            // count for the overall parse result
            int count = 0;

            #region Get the device info.
            // increment for what we are about to read
            int increment = Marshal.SizeOf(file.fileHeader) + Marshal.SizeOf(file.deviceInfoHeader);

            // Device info, system settings, survey data and OBA checks match version two: same
            // tags, versions and offsets.
            if (  file.deviceInfoHeader.starttag == 730000012
               && file.deviceInfoFooter.endtag == -729999988
               && file.deviceInfoHeader.ver == 1
               && file.deviceInfoHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.deviceInfo)) == file.deviceInfoFooter.crc
              )
            {
                dataRec.DeviceInfo = file.deviceInfo;
                dataRec.Model = new string(file.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(file.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(file.deviceInfo.FWVersion.value).Trim('\0');
                count += 1;

            }

            #endregion

            #region Get the system settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.deviceInfo) + Marshal.SizeOf(file.deviceInfoFooter) + Marshal.SizeOf(file.systemSettingsHeader);

            if (file.systemSettingsHeader.starttag == 730000001
               && file.systemSettingsFooter.endtag == -729999999
               && file.systemSettingsHeader.ver == 2
               && file.systemSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.systemSettings)) == file.systemSettingsFooter.crc
              )
            {
                dataRec.SysSettings = file.systemSettings;
                count += 1;

            }

            #endregion

            #region Get the Measurement Settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.systemSettings) + Marshal.SizeOf(file.systemSettingsFooter) + Marshal.SizeOf(file.measurementSettingsHeader);

            // Version three expects measurement settings header version 2, the one check here that
            // differs from version two.
            if (file.measurementSettingsHeader.starttag == 730000002
               && file.measurementSettingsFooter.endtag == -729999998
               && file.measurementSettingsHeader.ver == 2
               && file.measurementSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.measurementSettings)) == file.measurementSettingsFooter.crc
              )
            {
                // The payload is assigned to MeasSettings directly, without the cast versions one
                // and two use.
                dataRec.MeasSettings = file.measurementSettings;
                count += 1;

            }

            #endregion

            #region Survey Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.measurementSettings) + Marshal.SizeOf(file.measurementSettingsFooter) + Marshal.SizeOf(file.overallDataHeader);

            if (file.overallDataHeader.starttag == 730000004
               && file.overallDataFooter.endtag == -729999996
               && file.overallDataHeader.ver == 1
               && file.overallDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.overallData)) == file.overallDataFooter.crc
              )
            {
                dataRec.OverallData = file.overallData;
                count += 1;

            }

            #endregion

            #region Overall OBA Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.overallData) + Marshal.SizeOf(file.overallDataFooter) + Marshal.SizeOf(file.obaDataHeader);

            if (file.obaDataHeader.starttag == 730000006
               && file.obaDataFooter.endtag == -729999994
               && file.obaDataHeader.ver == 1
               && file.obaDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.obaData)) == file.obaDataFooter.crc
              )
            {
                dataRec.ObaData = file.obaData;
                count += 1;

            }

            #endregion

            #region Result

            // evaluate the blocks found
            if (count == 5)
                res = ParseResult.Success;
            else
                res = ParseResult.CriticalError;

            #endregion

            // As in version two, all five blocks must pass for Success; any failure gives
            // CriticalError while keeping the passing blocks on the record.
            return res;
        }

        #endregion Methods 

    }

    /// <summary>
    /// Parser for Spartan Overall data files version four.
    /// </summary>
    [FileVersion(Version = 4), FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV4 : SpartanRecordParser
    {
        #region Methods (1) 

        // Protected Methods (1) 

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            // set some defaults
            ParseResult res = ParseResult.NoResult;

            // the section must lie within the stream and hold the whole layout
            if (manifestEntry.startOffset < 0
               || manifestEntry.length < Marshal.SizeOf(typeof(OverallDataFileSpartanV4_t))
               || manifestEntry.length > source.Length - manifestEntry.startOffset)
                return ParseResult.CriticalError;

            // Jump to the specified offset
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // The bounds check above ensures the buffer is at least as large as
            // OverallDataFileSpartanV4_t, including the two calibration blocks at its end.
            byte[] overallData = new byte[manifestEntry.length];
            source.Read(overallData, 0, overallData.Length);

            // populate it and the array length
            OverallDataFileSpartanV4_t file = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV4_t>(overallData);

            // give the record the filename
            dataRec.DataFileName = file.fileHeader.name;

            // count for the overall parse result
            int count = 0;

            #region Get the device info.

            // increment for what we are about to read
            int increment = Marshal.SizeOf(file.fileHeader) + Marshal.SizeOf(file.deviceInfoHeader);

            // Version four keeps the five version-three blocks with unchanged checks, including
            // measurement settings version 2, and then adds pre-cal and post-cal blocks.
            if (  file.deviceInfoHeader.starttag == 730000012
               && file.deviceInfoFooter.endtag == -729999988
               && file.deviceInfoHeader.ver == 1
               && file.deviceInfoHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.deviceInfo)) == file.deviceInfoFooter.crc
              )
            {
                dataRec.DeviceInfo = file.deviceInfo;
                dataRec.Model = new string(file.deviceInfo.Model.value).Trim('\0');
                dataRec.SerialNumber = new string(file.deviceInfo.SerialNumber.value).Trim('\0');
                dataRec.FwVersion = new string(file.deviceInfo.FWVersion.value).Trim('\0');
                count += 1;

            }

            #endregion

            #region Get the system settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.deviceInfo) + Marshal.SizeOf(file.deviceInfoFooter) + Marshal.SizeOf(file.systemSettingsHeader);

            if (file.systemSettingsHeader.starttag == 730000001
               && file.systemSettingsFooter.endtag == -729999999
               && file.systemSettingsHeader.ver == 2
               && file.systemSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.systemSettings)) == file.systemSettingsFooter.crc
              )
            {
                dataRec.SysSettings = file.systemSettings;
                count += 1;

            }

            #endregion

            #region Get the Measurement Settings.

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.systemSettings) + Marshal.SizeOf(file.systemSettingsFooter) + Marshal.SizeOf(file.measurementSettingsHeader);

            if (file.measurementSettingsHeader.starttag == 730000002
               && file.measurementSettingsFooter.endtag == -729999998
               && file.measurementSettingsHeader.ver == 2
               && file.measurementSettingsHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.measurementSettings)) == file.measurementSettingsFooter.crc
              )
            {
                dataRec.MeasSettings = file.measurementSettings;
                count += 1;

            }

            #endregion

            #region Survey Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.measurementSettings) + Marshal.SizeOf(file.measurementSettingsFooter) + Marshal.SizeOf(file.overallDataHeader);

            if (file.overallDataHeader.starttag == 730000004
               && file.overallDataFooter.endtag == -729999996
               && file.overallDataHeader.ver == 1
               && file.overallDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.overallData)) == file.overallDataFooter.crc
              )
            {
                dataRec.OverallData = file.overallData;
                count += 1;

            }

            #endregion

            #region Overall OBA Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.overallData) + Marshal.SizeOf(file.overallDataFooter) + Marshal.SizeOf(file.obaDataHeader);

            if (file.obaDataHeader.starttag == 730000006
               && file.obaDataFooter.endtag == -729999994
               && file.obaDataHeader.ver == 1
               && file.obaDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.obaData)) == file.obaDataFooter.crc
              )
            {
                dataRec.ObaData = file.obaData;
                count += 1;
            }

            #endregion

            #region Pre and Post-Cal Data

            // increment for what we are about to read
            increment += Marshal.SizeOf(file.obaData) + Marshal.SizeOf(file.obaDataFooter) + Marshal.SizeOf(file.preCalDataHeader);
            // preCalValid records whether this call's pre-cal block passed, so the post-cal
            // deviation is never computed against a PreCal value this method did not set.
            bool preCalValid = false;

            // The pre-cal CRC window starts after the OBA payload, its footer and the pre-cal
            // header. Its tag pair is its own, but the version, length and CRC checks are the same
            // as for the other blocks.
            if (file.preCalDataHeader.starttag == 730000013
               && file.preCalDataFooter.endtag == -729999987
               && file.preCalDataHeader.ver == 1
               && file.preCalDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.preCalData)) == file.preCalDataFooter.crc
              )
            {
                // Only date and sensitivity are copied into a new PrePostCalSpartan_v2_t; any
                // other fields keep what the new struct starts with.
                PrePostCalSpartan_v2_t pre_cal = new PrePostCalSpartan_v2_t();
                pre_cal.date = file.preCalData.date;
                pre_cal.sensitivity = file.preCalData.sensitivity;
                dataRec.PreCal = pre_cal;
                preCalValid = true;
                count += 1;
            }

            // The offset moves past the pre-cal payload, its footer and the post-cal header even
            // when pre-cal failed, so post-cal is still checked at its fixed position.
            increment += Marshal.SizeOf(file.preCalData) + Marshal.SizeOf(file.preCalDataFooter) + Marshal.SizeOf(file.postCalDataHeader);

            // Post-cal is checked like pre-cal, with its own tag pair and version 1.
            if (  file.postCalDataHeader.starttag == 730000014
               && file.postCalDataFooter.endtag == -729999986
               && file.postCalDataHeader.ver == 1
               && file.postCalDataHeader.length > 0
               && Crc.Crc16(0, overallData, increment, Marshal.SizeOf(file.postCalData)) == file.postCalDataFooter.crc
              )
            {
                // Post-cal is built the same way as pre-cal, and deviation is then filled in only
                // under the condition below.
                PrePostCalSpartan_v2_t post_cal = new PrePostCalSpartan_v2_t();
                post_cal.date = file.postCalData.date;
                post_cal.sensitivity = file.postCalData.sensitivity;

                // Deviation is post-cal sensitivity minus the pre-cal sensitivity, and is only set
                // when the pre-cal block in this section validated. With a pre value of 50.0 and a post
                // value of 50.2, the deviation is 0.2.
                if (preCalValid)
                    post_cal.deviation = post_cal.sensitivity - dataRec.PreCal.sensitivity;
                // PostCal is set whenever the post-cal block passes. If pre-cal failed, deviation
                // keeps the value the new struct started with.
                dataRec.PostCal = post_cal;

                // Each calibration block adds one to count, so a fully valid version-four section
                // reaches 7.
                count += 1;
            }

            #endregion

            #region Result

            // evaluate the blocks found
            if (count >= 6)
                res = ParseResult.Success;
            else
                res = ParseResult.CriticalError;

            #endregion

            // Success needs six of the seven blocks, so any single block may fail. For example, a
            // section whose post-cal CRC is wrong still returns Success, with PostCal not set by
            // this call. Two failures, such as both calibration blocks, give CriticalError.
            return res;
        }

        #endregion Methods 

    }
}
