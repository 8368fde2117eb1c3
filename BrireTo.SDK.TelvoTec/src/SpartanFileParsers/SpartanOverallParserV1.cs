/*
 * Parses the overall-data section of a Spartan file from a stream into a SpartanRecord. Parse
 * seeks to the manifest entry's offset, reads a file info header, then walks tagged blocks until
 * the entry's end, handing each recognized tag to a matching block parser. Each block parser
 * checks the header (tag, block version, data version, and length against the shared buffer),
 * reads the payload and footer, and has the footer verifier compare the payload's CRC16. It then
 * copies the data onto the record and keeps a copy in _overallFile. All block parsers reuse one
 * scratch byte array sized to the manifest entry, and a running count of verified blocks plus a
 * flag set of failed block kinds decide the final result.
 */
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// Marks this parser for the Overall section at block version Overall1.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.Overall1)]
    [FileSection(Section = SpartanFileBlock.Overall)]
    public class SpartanOverallParserV1 : SpartanOverallParserBase
    {
        
        /// <summary>
        /// Holds the header, payload and footer of each block kind as last parsed. It is rebuilt
        /// from the freshly allocated buffer at the start of every Parse call, so nothing carries
        /// over between calls.
        /// </summary>
        protected OverallDataFileSpartanV1_t _overallFile;
        
        /// <summary>
        /// Number of verified blocks needed for a full Success, one per block kind handled in the
        /// switch. The count is not per kind: two verified SystemSettings blocks add 2.
        /// </summary>
        private const int ExpectedSuccesses = 4;
        
        /// <summary>
        /// Returns NoResult with no error flags when the record is not a SpartanRecord or the
        /// manifest entry is empty. Otherwise the result comes from the success count and error
        /// flags built up while walking the blocks.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult parseResult = ParseResult.NoResult;
            ParseError parseErrors = ParseError.None;
            SpartanRecord dataRec = record as SpartanRecord;

            if (dataRec != null && manifestEntry.length > 0)
            {
                source.Position = manifestEntry.startOffset;
                // The walk stops at the end of this entry, not the end of the stream; e.g.
                // startOffset 100 and length 500 give endPos 600.
                long endPos = source.Position + manifestEntry.length;
                // The scratch buffer is exactly the entry's length, which is the largest payload
                // any block may declare (see IsBlockLengthInRange); every block parser reuses it
                // for header, payload and footer in turn.
                byte[] overallBytes = new byte[manifestEntry.length];
                int parseSuccesses = 0;
                _overallFile = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV1_t>(overallBytes, 0);
                // ReadStruct advances the stream past the file info header, so the loop below
                // starts on the first block header.
                _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                // mock dev info from fw ver
                var devInfo = new DeviceInfoSpartan_t
                {
                    SerialNumber = "0000000",
                    Model = "Spartan 730",
                    FWVersion = "0.001"
                };
                // Device info is filled from fixed values here because no device-info block is
                // parsed in this section.
                dataRec.IsOptionsValid = false;
                dataRec.AssignPropertiesFromStruct(devInfo);
                
                // Each pass first consumes a block header, then the matching case moves past the
                // payload and footer, skips ahead, or leaves the stream right after the header.
                while (source.Position < endPos)
                {
                    // Read in Block header
                    int bytesRead = source.Read(overallBytes, 0, SpartanRecordParser.BlockHeaderSize);
                    // The header is decoded from the start of the buffer. Later reads overwrite
                    // those bytes, so the header struct must be taken before any payload read.
                    BlockHeaderSpartan_t blockHeader = TaldeFen.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
                    // GetBlockTagFromStartTag comes from the base class and maps the raw start tag
                    // to a known block kind. Unmatched tags fall to the default case.
                    switch (GetBlockTagFromStartTag(blockHeader.starttag))
                    {
                        // Each known-tag case threads the running success count through its parser
                        // and takes back the updated value.
                        case BlockTagSpartan.SystemSettings:
                        {
                            (int parseSuccesses, bool itemSuccess) settingsResult = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                            parseSuccesses = settingsResult.parseSuccesses;
                            if (!settingsResult.itemSuccess)
                            {
                                // Flags are OR-ed, so failures in several block kinds all remain
                                // visible in the returned ParseError.
                                parseErrors |= ParseError.SystemSettings;
                            }

                            break;
                        }
                        
                        case BlockTagSpartan.MeasSettings:
                        {
                            (int parseSuccesses, bool itemSuccess) settingsResult = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                            parseSuccesses = settingsResult.parseSuccesses;
                            if (!settingsResult.itemSuccess)
                            {
                                parseErrors |= ParseError.MeasSettings;
                            }
                            break;
                        }
                        
                        case BlockTagSpartan.Overall:
                        {
                            (int parseSuccesses, bool itemSuccess) settingsResult = ParseOverallData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                            parseSuccesses = settingsResult.parseSuccesses;
                            if (!settingsResult.itemSuccess)
                            {
                                parseErrors |= ParseError.Overall;
                            }
                            break;
                        }
                        case BlockTagSpartan.OBA:
                        {
                            (int parseSuccesses, bool itemSuccess) settingsResult = ParseOba(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                            parseSuccesses = settingsResult.parseSuccesses;
                            if (!settingsResult.itemSuccess)
                            {
                                parseErrors |= ParseError.OBA;
                            }
                            break;
                        }
                        // An unknown tag either skips a plausible block whole or steps one byte to
                        // resync. With length 40, the seek skips 40 payload bytes plus the footer
                        // past the header already read. A length of 0, or one not below the entry
                        // length, advances a single byte so the next pass tests a new candidate
                        // header.
                        default:
                        {
                            // Move to the next section - this guarantees we stay in the file if we're at an odd offset
                            if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
                            {
                                source.Seek(blockHeader.length + SpartanRecordParser.BlockFooterSize, SeekOrigin.Current);
                            }
                            else
                            {
                                source.Seek(1, SeekOrigin.Current);
                            }
                            break;
                        }
                    }
                }
                
                // Set to file name for bulk dialog activity
                dataRec.DataFileName = _overallFile.fileHeader.name;

                // For example, 4 verified blocks and no flags give Success; 4 verified with one
                // failed duplicate give ParseError; 2 verified give ParseError; 0 verified give
                // CriticalError.
                if (parseSuccesses >= ExpectedSuccesses)
                {
                    parseResult = parseErrors == ParseError.None ? ParseResult.Success : ParseResult.ParseError;
                }
                else if (parseSuccesses > 0)
                {
                    parseResult = ParseResult.ParseError;
                }
                else
                {
                    parseResult = ParseResult.CriticalError;
                }
            }
            // The error flags are returned alongside the result, so callers can see which block
            // kinds failed even when the result is Success-level by count.
            return (parseResult, parseErrors);
        }
        
        /// <summary>
        /// Takes the running success count and returns it, incremented only when the footer CRC
        /// check passes. itemSuccess reports this block alone.
        /// </summary>
        private (int parseSuccesses, bool itemSuccess) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            bool itemSuccess = false;
            (bool success, string error) blockHeaderVerify = VerifyBlockHeader(dataRec, blockHeader,
                BlockTagSpartan.SystemSettings, (int)SpartanFileBlockVersion.Overall1,
                SpartanConstants.SystemSettingsVersion2, VerCompare.Equal);
            // The length check runs only after the header itself verifies, and it turns an
            // oversized length into a header failure. This keeps the payload read below within the
            // buffer.
            if (blockHeaderVerify.success && !IsBlockLengthInRange(blockHeader, overallBytes))
            {
                blockHeaderVerify = (false, $"Block length {blockHeader.length} is out of range for {BlockTagSpartan.SystemSettings}");
            }
            if (blockHeaderVerify.success)
            {
                SysSettingsSpartanNoAdmin_t sysSettings = new SysSettingsSpartanNoAdmin_t();
                int sysSettingsSize = Marshal.SizeOf(sysSettings);
                int sysBytesLength = blockHeader.length; // not reliable way to get sys settings size, use block header now
                // The payload lands at the start of the buffer, overwriting the header bytes
                // already decoded.
                source.Read(overallBytes, 0, blockHeader.length);
                sysSettings = TaldeFen.ByteArrayToStruct<SysSettingsSpartanNoAdmin_t>(overallBytes, 0);
                // The CRC must be taken now, over exactly the payload bytes, because the footer
                // read next overwrites the start of the buffer.
                ushort calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                // Read in the Footer
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                // VerifyBlockFooter compares this footer against the block tag and the computed
                // CRC.
                BlockFooterSpartan_t blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                (bool success, string error) blockFooterVerify = VerifyBlockFooter(dataRec, blockFooter,
                    BlockTagSpartan.SystemSettings, calcCrc);
                if (blockFooterVerify.success)
                {
                    // Record properties come from the cast to SysSettingsSpartan_t, and only after
                    // the footer verifies.
                    dataRec.AssignPropertiesFromStruct((SysSettingsSpartan_t)sysSettings);
                    parseSuccesses++;
                    itemSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(blockFooterVerify.error);
                }
                    
                // Header, payload and footer are kept in _overallFile whether or not the footer
                // verified.
                _overallFile.systemSettingsHeader = blockHeader;
                _overallFile.systemSettings = sysSettings;
                _overallFile.systemSettingsFooter = blockFooter;
            }
            else
            {
                // On a header failure nothing more is read, so the stream sits right after the
                // header and the next loop pass reads the following bytes as a new header.
                dataRec.Issues.Add(blockHeaderVerify.error);
            }
            return (parseSuccesses, itemSuccess);
        }
        
        /// <summary>
        /// Follows the same header, payload, CRC and footer steps as ParseSysSettings. The settings
        /// adjustments, however, run whether or not the footer verified.
        /// </summary>
        private (int parseSuccesses, bool itemSuccess) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            bool itemSuccess = false;
            (bool success, string error) blockHeaderVerify = VerifyBlockHeader(dataRec, blockHeader,
                BlockTagSpartan.MeasSettings, (int)SpartanFileBlockVersion.Overall1,
                SpartanConstants.MeasSettingsVersion1, VerCompare.Equal);
            if (blockHeaderVerify.success && !IsBlockLengthInRange(blockHeader, overallBytes))
            {
                blockHeaderVerify = (false, $"Block length {blockHeader.length} is out of range for {BlockTagSpartan.MeasSettings}");
            }
            if (blockHeaderVerify.success)
            {
                MeasSettingsSpartanV1_t measSettings = new MeasSettingsSpartanV1_t();
                int measSettingsSize = Marshal.SizeOf(measSettings);
                int measBytesLength = blockHeader.length; // not reliable way to get meas settings size, use block header now
                source.Read(overallBytes, 0, blockHeader.length);
                measSettings = TaldeFen.ByteArrayToStruct<MeasSettingsSpartanV1_t>(overallBytes, 0);
                ushort calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                // Read in the Footer
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                BlockFooterSpartan_t blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                (bool success, string error) blockFooterVerify = VerifyBlockFooter(dataRec, blockFooter,
                    BlockTagSpartan.MeasSettings, calcCrc);
                if (blockFooterVerify.success)
                {
                    // MeasSettings is replaced only on a verified footer. Otherwise the record
                    // keeps whatever MeasSettings it already had.
                    dataRec.MeasSettings = (MeasSettingsSpartan_t)measSettings;
                    
                    parseSuccesses++;
                    itemSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(blockFooterVerify.error);
                }
                        
                // Post settings assigment adjustments
                AdjustOddballSettings(dataRec);
                // Runs after AdjustOddballSettings and before the property copy below, so the
                // copied properties reflect both adjustments.
                ApplyCorrectOshaStandards(dataRec);
                // The record's properties are refreshed from the adjusted MeasSettings even when
                // this block's footer failed.
                dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);
                        
                _overallFile.measurementSettingsHeader = blockHeader;
                _overallFile.measurementSettings = measSettings;
                _overallFile.measurementSettingsFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(blockHeaderVerify.error);
            }
            return (parseSuccesses, itemSuccess);
        }
        
        /// <summary>
        /// Same header, payload, CRC and footer steps as the other block parsers. It copies the
        /// cast OverallDataSpartan_t onto the record only when the footer verifies.
        /// </summary>
        private (int parseSuccesses, bool itemSuccess) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            bool itemSuccess = false;
            (bool success, string error) blockHeaderVerify = VerifyBlockHeader(dataRec, blockHeader,
                BlockTagSpartan.Overall, (int)SpartanFileBlockVersion.Overall1,
                SpartanConstants.OverallDataVersionV1, VerCompare.Equal);
            if (blockHeaderVerify.success && !IsBlockLengthInRange(blockHeader, overallBytes))
            {
                blockHeaderVerify = (false, $"Block length {blockHeader.length} is out of range for {BlockTagSpartan.Overall}");
            }
            if (blockHeaderVerify.success)
            {
                OverallDataSpartanv1_t overall = new OverallDataSpartanv1_t();
                int overallSize = Marshal.SizeOf(overall);
                int overallBytesLength = blockHeader.length; // not reliable way to get Overall size, use block header now
                source.Read(overallBytes, 0, blockHeader.length);
                overall = TaldeFen.ByteArrayToStruct<OverallDataSpartanv1_t>(overallBytes, 0);
                ushort calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                // Read in the Footer
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                BlockFooterSpartan_t blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                (bool success, string error) blockFooterVerify = VerifyBlockFooter(dataRec, blockFooter,
                    BlockTagSpartan.Overall, calcCrc);
                if (blockFooterVerify.success)
                {
                    dataRec.AssignPropertiesFromStruct((OverallDataSpartan_t)overall);
                    parseSuccesses++;
                    itemSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(blockFooterVerify.error);
                }
                        
                 // Stored in _overallFile regardless of the footer outcome.
                 _overallFile.overallDataHeader = blockHeader;
                _overallFile.overallData = overall;
                _overallFile.overallDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(blockHeaderVerify.error);
            }
            return (parseSuccesses, itemSuccess);
        }
        
        /// <summary>
        /// Same header, payload, CRC and footer steps as the other block parsers. A verified footer
        /// only raises the count here, while the record's ObaData is set whether or not the footer
        /// verified.
        /// </summary>
        private (int parseSuccesses, bool itemSuccess) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
        {
            bool itemSuccess = false;
            (bool success, string error) blockHeaderVerify = VerifyBlockHeader(dataRec, blockHeader,
                BlockTagSpartan.OBA, (int)SpartanFileBlockVersion.Overall1,
                SpartanConstants.ObaDataVersion1, VerCompare.Equal);
            if (blockHeaderVerify.success && !IsBlockLengthInRange(blockHeader, overallBytes))
            {
                blockHeaderVerify = (false, $"Block length {blockHeader.length} is out of range for {BlockTagSpartan.OBA}");
            }
            if (blockHeaderVerify.success)
            {
                ObaDataSpartan_t oba = new ObaDataSpartan_t();
                int obaSize = Marshal.SizeOf(oba);
                int obaBytesLength = blockHeader.length; // not reliable way to get Oba size, use block header now
                source.Read(overallBytes, 0, blockHeader.length);
                oba = TaldeFen.ByteArrayToStruct<ObaDataSpartan_t>(overallBytes, 0);
                ushort calcCrc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
                // Read in the Footer
                source.Read(overallBytes, 0, SpartanRecordParser.BlockFooterSize);
                BlockFooterSpartan_t blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);
                (bool success, string error) blockFooterVerify = VerifyBlockFooter(dataRec, blockFooter,
                    BlockTagSpartan.OBA, calcCrc);
                if (blockFooterVerify.success)
                {
                    parseSuccesses++;
                    itemSuccess = true;
                }
                else
                {
                    dataRec.Issues.Add(blockFooterVerify.error);
                }

                // meh, buried BLE uses the struct below
                ObaData48Bins_t longOba = new ObaData48Bins_t();
                // The array is sized to NumObaAllBins, but only the first NumOba entries are
                // copied from the parsed block. The rest keep default DetectorTs_t values.
                longOba.oba = new DetectorTs_t[SpartanConstants.NumObaAllBins];
                for (int i = 0; i < SpartanConstants.NumOba; i++)
                {
                    longOba.oba[i] = oba.oba[i];
                }

                // Replaces any ObaData the record held with the widened copy.
                dataRec.ObaData = longOba;

                // Stored in _overallFile regardless of the footer outcome.
                _overallFile.obaDataHeader = blockHeader;
                _overallFile.obaData = oba;
                _overallFile.obaDataFooter = blockFooter;
            }
            else
            {
                dataRec.Issues.Add(blockHeaderVerify.error);
            }
            return (parseSuccesses, itemSuccess);
        }

        /// <summary>
        /// The buffer's length equals the manifest entry length. With an entry of 300 bytes, a
        /// block length of 320 or -1 fails, and 300 passes. The footer must also fit in the buffer,
        /// since it is read into the same array.
        /// </summary>
        private static bool IsBlockLengthInRange(BlockHeaderSpartan_t blockHeader, byte[] buffer)
        {
            return blockHeader.length >= 0
                && blockHeader.length <= buffer.Length
                && SpartanRecordParser.BlockFooterSize <= buffer.Length;
        }
    }
}
