using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using static System.Runtime.CompilerServices.RuntimeHelpers;
using static BrireTo.SDK.LorvaDex.Extension.StreamExtensions;


namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// Spartan-4 and Spartan-3 Meas histories may contain <seealso cref="MeasHistSpartan_t.measAnyData"/> or <seealso cref="MeasHistSpartan_t.measLnData"/>
	/// and <seealso cref="MeasHistSpartan_t.measObaData"/> structures.
	/// </summary>
	[FileSection(Section = BrireTo.SDK.LorvaDex.Core.SpartanFileBlock.MeasHist)]
	[FileVersion(Version = SpartanFileBlockVersion.MeasHist2)]
	[FileVersion(Version = SpartanFileBlockVersion.MeasHist3)]
	[FileVersion(Version = SpartanFileBlockVersion.MeasHist4)]
	public class SpartanMeasHistParser : SpartanRecordParser
	{
		/// <summary>
		/// Filled in piece by piece per ping, then copied into an interval once its footer checks
		/// out.
		/// </summary>
		private MeasHistSpartan_t _measHistRec;

		/// <summary>
		/// Parses a Spartan-3 or Spartan-4 file with an attached meas history block.
		/// </summary>
		/// <param name="source">Open MemoryStream with file contents</param>
		/// <param name="blockVersion">Spartan file version of the file being parsed</param>
		/// <param name="manifestEntry">An instance of <seealso cref="ManifestEntrySpartan_t"/> housing manifest info about the meas history block</param>
		/// <param name="record">An instance of <seealso cref="ISpartanRecord"/> that will recieve all parsed data</param>
		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			// The meas file itself contains the measurements.

			ParseResult result = ParseResult.NoResult;
			ParseError error = 0;

			if (manifestEntry.length > 0)
			{
				// A nonzero length is trusted: the stream position jumps to the manifest offset
				// without checking it against the stream length.
				source.Position = manifestEntry.startOffset;
				var start = source.Position;
				var addr = start + manifestEntry.length;

				int startTag = GetBlockStartTag(BlockTagSpartan.MeasHistData);
				int endTag = GetBlockEndTag(BlockTagSpartan.MeasHistData);

				FileInfoHeaderSpartan_t header = source.ReadStruct<FileInfoHeaderSpartan_t>();

				if (header.tag == startTag)
				{
					_measHistRec = new MeasHistSpartan_t();

					byte[] measBytes = new byte[Marshal.SizeOf(_measHistRec)];

					// Assumes every ping block is the same size as the first one. For example,
					// 1000 data bytes with a 100-byte block gives at most 10 pings.
					int totalMeasHistDataSize = manifestEntry.length - FileHeaderSize;

					// Grab the block to determine the data in the block contains Lan, Oba or both.
					start = source.Position;
					// Peeks at the first block header to size the pings, then rewinds so the loop
					// reads that same header again.
					source.Read(measBytes, 0, BlockHeaderSize);
					BlockHeaderSpartan_t blockHeader = measBytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

					// Reset the position as we don't care about that block right now.
					source.Position = start;

					// Two block header + footers & The record data.
					int blockSize = blockHeader.length + BlockHeaderSize + BlockFooterSize;

					int pingCount = 0;
					// A negative length, or a zero-or-less block size, leaves the ping count at 0,
					// so the loop never runs.
					if (blockHeader.length >= 0 && blockSize > 0)
					{
						pingCount = totalMeasHistDataSize / blockSize;
					}
					else
					{
						error |= ParseError.MeasAnyData;
					}
					int readPingCount = 0;


					// Eat every ping block.

					while (source.Position + blockSize <= addr && readPingCount < pingCount)
					{
						if (source.Read(measBytes, 0, BlockHeaderSize) < BlockHeaderSize)
						{
							error |= ParseError.MeasAnyData;
							break;
						}
						blockHeader = measBytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

						(bool result, string issue) measHeaderVerification = VerifyBlockHeader(
							record, blockHeader,
							BlockTagSpartan.MeasHistData, 1,
							SpartanConstants.MeasHistVersionV2, VerCompare.Less);

						// A header that verifies but has a negative length stops all parsing.
						// Without this, the inner loop bounds would run backwards.
						if (measHeaderVerification.result && blockHeader.length < 0)
						{
							error |= ParseError.MeasAnyData;
							break;
						}

						if (measHeaderVerification.result)
						{
							_measHistRec.measRecordHeader = blockHeader;

							long bSize = source.Position + blockHeader.length;

							int innerErrorCount = 0;
							// Bounded by both the ping's declared end and the section end, so a
							// large length cannot read past the section.
							while (source.Position < Math.Min(bSize, addr))
							{
								if (source.Read(measBytes, 0, BlockHeaderSize) < BlockHeaderSize)
								{
									innerErrorCount++;
									break;
								}
								blockHeader = measBytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

								BlockTagSpartan blockTag = GetBlockTagFromStartTag(blockHeader.starttag);
								switch (blockTag)
								{
									case BlockTagSpartan.Ln:
										if (!ParseMeasHistLnData(source, record, measBytes, blockHeader))
										{
											error |= ParseError.MeasAnyData;
											innerErrorCount++;
										}
										break;
									case BlockTagSpartan.OBA:
										if (!ParseMeasHistObaData(source, record, measBytes, blockHeader))
										{
											error |= ParseError.MeasAnyData;
											innerErrorCount++;
										}
										break;
									case BlockTagSpartan.MeasHistAnyData: // Only valid for V2 file formats. Nothing further than V2. The ping rate does not improve.
										{
											if (!ParseMeasHistAnyData(source, record, measBytes, blockHeader))
											{
												error |= ParseError.MeasAnyData;
												innerErrorCount++;
											}
										}
										break;
									// An unknown tag reads no body. The loop goes on to read the
									// next bytes as a header, and the ping is not recorded.
									default:
										// Unknown blocks make this ping invalid.
										Debug.Write("Break here");
										innerErrorCount++;
										break;
								}
							}

							// We haven't been checking that we read all the needed bytes.
							// Just eat the rest to get to the block footer.
							long leftOvers = bSize - source.Position;
							// Seeks to the ping's declared end. If the sub-blocks overran it,
							// leftOvers is negative and the position moves back.
							source.Seek(leftOvers, SeekOrigin.Current);
							source.Read(measBytes, 0, BlockFooterSize);
							BlockFooterSpartan_t blockFooter = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

							// A ping becomes an interval only if every sub-block parsed and the
							// footer tag matches. Its CRC is not checked.
							if (innerErrorCount == 0 && blockFooter.endtag == endTag)
							{
								_measHistRec.measRecordFooter = blockFooter;

								var newInterval = new SpartanInterval();
								newInterval.AssignPropertiesFromStruct(record, _measHistRec);
								record.Intervals.Add(newInterval);
								readPingCount++;
							}
						}
						else
						{
							// A failed ping header reads no body, so the next pass reads a header
							// from the following bytes.
							record.Issues.Add(measHeaderVerification.issue);
							error |= ParseError.MeasAnyData;
						}

						// Starts a fresh record only when another ping is expected, so fields from
						// the last ping are not carried into the next one.
						if (source.Position + blockSize <= addr && readPingCount < pingCount)
						{
							_measHistRec = new MeasHistSpartan_t();
							// Grab next block.
						}
					}
				}

				// A wrong file tag outranks any data error.
				result = header.tag != startTag ? ParseResult.BadFileHeader :
					error != 0 ? ParseResult.ParseError :
					ParseResult.Success;
			}

			return (result, error);
		}

		/// <summary>
		/// The Ln and Oba parsers below share this shape: verify the header, bound the length by
		/// the buffer, read the body, take its CRC, then check the footer.
		/// </summary>
		private bool ParseMeasHistAnyData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
		{
			(bool result, string issue) blockVerResult = VerifyBlockHeader(
				rec, blockHeader,
				BlockTagSpartan.MeasHistAnyData, 1,
				SpartanConstants.MeasHistAnyVersion1, VerCompare.Less);

			// Bounds the body by the buffer before reading, so an oversized length cannot overflow
			// measBytes.
			if (blockVerResult.result && (blockHeader.length < 0 || blockHeader.length > measBytes.Length))
			{
				return false;
			}

			// Was header valid?
			if (blockVerResult.result)
			{
				// Next we read are the measurements.
				MeasAnyDataSpartan_t measAnyData = new MeasAnyDataSpartan_t();
				int measureSize = Marshal.SizeOf(measAnyData); // Both Lan and OBA data are in this struct.

				int dataSize = blockHeader.length;

				// Read next Measurement block.
				source.Read(measBytes, 0, blockHeader.length);
				measAnyData = measBytes.ByteArrayToStruct<MeasAnyDataSpartan_t>();
				// The CRC covers exactly the body bytes, taken before the footer read overwrites
				// the start of the buffer.
				var crc = BrireTo.SDK.TelvoTec.Utilities.Crc.Crc16(0, measBytes, 0, blockHeader.length);

				// Read next last block (footer) in this ...
				source.Read(measBytes, 0, BlockFooterSize);
				BlockFooterSpartan_t footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();
				blockVerResult = VerifyBlockFooter(rec, footer, BlockTagSpartan.MeasHistAnyData, crc);

				// A bad footer is recorded as an issue, but the data is still stored and the
				// return value stays false.
				if (!blockVerResult.result)
				{
					// Something wasn't read correctly.
					
					// Probably not the best recovery but will work at least until we qualify it.
					rec.Issues.Add(blockVerResult.issue);
				}

				_measHistRec.measAnyDataHeader = blockHeader;
				_measHistRec.measAnyData = measAnyData;
				_measHistRec.measAnyDataFooter = footer;
			}
			else
			{
				rec.Issues.Add(blockVerResult.issue);
			}

			return blockVerResult.result;
		}

		private bool ParseMeasHistLnData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
		{ 
			(bool result, string issue) blockVerResult = VerifyBlockHeader(
				rec, blockHeader,
				BlockTagSpartan.Ln, 1,
				SpartanConstants.MeasHistLnVersion1, VerCompare.Less);

			if (blockVerResult.result && (blockHeader.length < 0 || blockHeader.length > measBytes.Length))
			{
				return false;
			}

			// Was header valid?
			if (blockVerResult.result)
			{
				// Next we read are the measurements.
				LnDataSpartan_t lnData = new LnDataSpartan_t();
				int measureSize = Marshal.SizeOf(lnData);

				int dataSize = blockHeader.length;

				// Read next Measurement block.
				source.Read(measBytes, 0, blockHeader.length);
				lnData = measBytes.ByteArrayToStruct<LnDataSpartan_t>();
				var crc = BrireTo.SDK.TelvoTec.Utilities.Crc.Crc16(0, measBytes, 0, blockHeader.length);

				// Read next last block (footer) in this ...
				source.Read(measBytes, 0, BlockFooterSize);
				BlockFooterSpartan_t footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();
				blockVerResult = VerifyBlockFooter(rec, footer, BlockTagSpartan.Ln, crc);

				if (!blockVerResult.result)
				{
					// Something wasn't read correctly.

					// Probably not the best recovery but will work at least until we qualify it.
					rec.Issues.Add(blockVerResult.issue);
				}

				_measHistRec.measLnDataHeader = blockHeader;
				_measHistRec.measLnData = lnData;
				_measHistRec.measLnDataFooter = footer;
			}
			else
			{
				rec.Issues.Add(blockVerResult.issue);
			}

			return blockVerResult.result;
		}

		private bool ParseMeasHistObaData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
		{
			(bool result, string issue) blockVerResult = VerifyBlockHeader(
				rec, blockHeader,
				BlockTagSpartan.OBA, 1,
				SpartanConstants.MeasHistObaVersion1, VerCompare.Less);

			if (blockVerResult.result && (blockHeader.length < 0 || blockHeader.length > measBytes.Length))
			{
				return false;
			}

			// Was header valid?
			if (blockVerResult.result)
			{
				// Next we read are the measurements.
				ObaData48Bins_t obaData = new ObaData48Bins_t();
				int measureSize = Marshal.SizeOf(obaData);

				int dataSize = blockHeader.length;

				// Read next Measurement block.
				source.Read(measBytes, 0, blockHeader.length);
				obaData = measBytes.ByteArrayToStruct<ObaData48Bins_t>();
				var crc = BrireTo.SDK.TelvoTec.Utilities.Crc.Crc16(0, measBytes, 0, blockHeader.length);

				// Read next last block (footer) in this ...
				source.Read(measBytes, 0, BlockFooterSize);
				BlockFooterSpartan_t footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();
				blockVerResult = VerifyBlockFooter(rec, footer, BlockTagSpartan.OBA, crc);
				
				if (!blockVerResult.result)
				{
					// Something wasn't read correctly.

					// Probably not the best recovery but will work at least until we qualify it.
					rec.Issues.Add(blockVerResult.issue);
				}

				_measHistRec.measObaDataHeader = blockHeader;
				_measHistRec.measObaData = obaData;
				_measHistRec.measObaDataFooter = footer;
			}
			else
			{
				rec.Issues.Add(blockVerResult.issue);
			}

			return blockVerResult.result;
		}
	}
}
