/*
 * Reads the Overall section of a Spartan data file, at block version Overall738, from a stream
 * into a SpartanRecord. Parse limits reading to the byte range given by the manifest entry and
 * reads a file header. It then loops over tagged blocks and hands each one to a block parser,
 * which checks the header, reads the body into a shared scratch buffer, checks the footer against
 * a CRC16 of the body and copies the values into the record. The block parsers also store each
 * header, body and footer in two private mirror structs, which Parse resets on every call, and
 * ParsePostCal reads the PreCal values stored earlier in the same call. Parse combines the count
 * of passing blocks with a ParseError flag mask to choose the final ParseResult.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// The attributes tag this parser with the Overall section and the Overall738 block version.
	/// </summary>
	[FileVersion(Version = SpartanFileBlockVersion.Overall738)]
	[FileSection(Section = SpartanFileBlock.Overall)]
	public class SpartanOverallParserV738 : SpartanOverallParserBase
	{
		/// <summary>
		/// Base-layout mirror of the whole section, filled block by block. ParsePostCal reads its
		/// preCalData, and the default branch of Parse uses the size of its deviceInfoFooter field
		/// as the footer size to skip.
		/// </summary>
		private OverallDataFileSpartan_t _overallFile;
		/// <summary>
		/// V7-layout mirror kept beside _overallFile. Only the file header and the device info,
		/// system settings, measurement settings, overall, OBA, EXCD, PreCal and PostCal blocks
		/// write to it, using their versioned struct types.
		/// </summary>
		private OverallDataFileSpartanV7_t _overallV7;
		/// <summary>
		/// Minimum number of blocks that must pass both header and footer checks before Parse can
		/// report Success. See the classification at the end of Parse.
		/// </summary>
		private const int ExpectedSuccesses = 8;

		/// <summary>
		/// Returns NoResult with no error flags when the record is not a SpartanRecord, or when the
		/// manifest range is empty or runs past the end of the stream. Otherwise it reads blocks
		/// until the stream position reaches the end of the manifest range. The blockVersion
		/// argument is not read here.
		/// </summary>
		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			ParseResult parseResult = ParseResult.NoResult;
			ParseError parseError = ParseError.None;

			if (record is SpartanRecord dataRec)
			{
				// The sum is computed as a long, so a large start offset plus length cannot wrap
				// before it is compared with the stream length.
				if (manifestEntry.length > 0 && (long)manifestEntry.startOffset + manifestEntry.length <= source.Length)
				{
					source.Position = manifestEntry.startOffset;
					var endPosition = source.Position + manifestEntry.length;

					// The scratch buffer is sized to the whole section. Every block body and
					// footer is read into its start, so a block that claims more bytes than the
					// section cannot be parsed (see the length check in the loop).
					var overallBytes = new byte[manifestEntry.length];
					var parseSuccesses = 0;

					// Both mirrors are rebuilt from the newly allocated buffer before any block is
					// read, so values from an earlier Parse call on this instance do not carry
					// into this one.
					_overallFile = TaldeFen.ByteArrayToStruct<OverallDataFileSpartan_t>(overallBytes);
					_overallV7 = TaldeFen.ByteArrayToStruct<OverallDataFileSpartanV7_t>(overallBytes);

					// The file header sits at startOffset itself and is read directly from the
					// stream, ahead of the first block header.
					_overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
					_overallV7.fileHeader = _overallFile.fileHeader;

					dataRec.DataFileName = _overallFile.fileHeader.name;
					// Each pass consumes one block header, followed either by that block's body
					// and footer through a block parser or by a skip. The loop ends once the
					// position reaches or passes endPosition.
					while (source.Position < endPosition)
					{
						// The header is read into the start of the scratch buffer and decoded from
						// there. The tag derived from its starttag selects the branch below.
						_ = source.Read(overallBytes, 0, BlockHeaderSize);
						var blockHeader = TaldeFen.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
						var blockTag = GetBlockTagFromStartTag(blockHeader.starttag);

						// An oversized block is not parsed. Reading the header has already moved
						// the stream past it, and one more byte is skipped before the next header
						// is tried. Example: in a 2000-byte section, a header that claims 5000
						// bytes leads to a skip of the header plus one byte.
						if (blockHeader.length > overallBytes.Length)
						{
							source.Seek(1, SeekOrigin.Current);
							continue;
						}

						// Each case runs its block parser, takes the updated success count, and on
						// failure ORs that block's own flag into parseError, so several failures
						// collect in one mask. A block tag that appears more than once is parsed
						// and counted each time.
						switch (blockTag)
						{
							case BlockTagSpartan.DeviceInfo:
								(parseSuccesses, var parsePassed) = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.DeviceInfo;
								}
								break;
							case BlockTagSpartan.SystemSettings:
								(parseSuccesses, parsePassed) = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.SystemSettings;
								}
								break;
							case BlockTagSpartan.MeasSettings:
								(parseSuccesses, parsePassed) = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.MeasSettings;
								}
								break;
							case BlockTagSpartan.CustomReportSettings:
								(parseSuccesses, parsePassed) = ParseCustomReportSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.CustomReportSettings;
								}
								break;
							case BlockTagSpartan.Overall:
								(parseSuccesses, parsePassed) = ParseOverallData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.Overall;
								}
								break;
							case BlockTagSpartan.OBA:
								(parseSuccesses, parsePassed) = ParseOba(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.OBA;
								}
								break;
							case BlockTagSpartan.Excd:
								(parseSuccesses, parsePassed) = ParseExcd(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.Excd;
								}
								break;
							case BlockTagSpartan.LnConfig:
								(parseSuccesses, parsePassed) = ParseLnConfigData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.LnConfig;
								}
								break;
							case BlockTagSpartan.Ln:
								(parseSuccesses, parsePassed) = ParseLnData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.Ln;
								}
								break;
							case BlockTagSpartan.Daily:
								(parseSuccesses, parsePassed) = ParseDaily(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.Daily;
								}
								break;
							case BlockTagSpartan.ProfileData:
								(parseSuccesses, parsePassed) = ParseProfile(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.ProfileData;
								}
								break;
							case BlockTagSpartan.PreCal:
								(parseSuccesses, parsePassed) = ParsePreCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.PreCal;
								}
								break;
							case BlockTagSpartan.PostCal:
								(parseSuccesses, parsePassed) = ParsePostCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.PostCal;
								}
								break;
							case BlockTagSpartan.RangeData:
								(parseSuccesses, parsePassed) = ParseRange(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.RangeData;
								}
								break;
							case BlockTagSpartan.DeviceDesc:
								(parseSuccesses, parsePassed) = ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.DeviceDesc;
								}
								break;
							case BlockTagSpartan.AgencyApproval:
								(parseSuccesses, parsePassed) = ParseAgencyApproval(source, dataRec, overallBytes, parseSuccesses, blockHeader);
								if (!parsePassed)
								{
									parseError |= ParseError.AgencyApproval;
								}
								break;
							// For an unknown tag whose length is plausible (positive and smaller
							// than the section), the body is skipped along with a footer-sized
							// run. Any other unknown header causes one extra byte to be skipped.
							default:
								if ((blockHeader.length > 0) && (blockHeader.length < manifestEntry.length))
								{
									source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter), SeekOrigin.Current);
								}
								else
								{
									source.Seek(1, SeekOrigin.Current);
								}
								break;
						}
					}
					// The preamp name is derived after all blocks are read, from the meter type
					// and the preamp type in OverallData. It therefore reflects whatever the
					// Overall block left in OverallData.
					dataRec.PreampName = SlmLegacy.GetPreampName(dataRec.MeterType, dataRec.OverallData.preampType);
					if (dataRec.MeterType.IsSoundExpertX21())
					{
						// The flag comes from the first options bank, which exists only if a
						// DeviceInfo block carried options. With no options, the flag is false.
						var x21WithNfAndMask = record.Options.Count > 0 && ((SpartanOption)record.Options[0]).HasFlag(SpartanOption.Approval);
						dataRec.AgencyInfo = new AgencyApprovalInfo(dataRec, x21WithNfAndMask);
					}
					// With 8 or more successes, the result is Success only when no flag is set,
					// and ParseError otherwise. Four to seven successes give ParseError, and zero
					// to three give CriticalError. Example: 9 successes with the Daily flag set
					// give ParseError, and 3 successes give CriticalError.
					if (parseSuccesses >= ExpectedSuccesses)
					{
						parseResult = (parseError == ParseError.None) ? ParseResult.Success : ParseResult.ParseError;
					}
					else if (parseSuccesses > 3)
					{
						parseResult = ParseResult.ParseError;
					}
					else
					{
						parseResult = ParseResult.CriticalError;
					}
				}
			}
			return (parseResult, parseError);
		}

		/// <summary>
		/// The body is UTF-8 text exactly blockHeader.length bytes long. The header check here
		/// passes an expected length of 0, where the other block parsers pass 1.
		/// </summary>
		private (int, bool) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;
			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceDesc, expectedLength: 0, minVersion: SpartanConstants.DeviceDescVersion);
			if (testResult)
			{
				_ = source.Read(overallBytes, 0, blockHeader.length);
				var deviceDesc = Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);
				// The CRC must be taken before the footer read below, because that read overwrites
				// the start of the same buffer. Every block parser follows this order.
				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceDesc, crc);

				if (testResult)
				{
					dataRec.DeviceDesc = deviceDesc;

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				// The mirror keeps the header and footer whether or not the footer check passed.
				// Only the copy into the record depends on that check.
				_overallFile.deviceDescHeader = blockHeader;
				_overallFile.deviceDescFooter = blockFooter;
			}
			else
			{
				// When the header check fails, neither body nor footer is read, so the next pass
				// of the loop in Parse reads its header from where this block's body begins.
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// The body is a run of entries. Each has a 2-byte field that is read and discarded, a
		/// 2-byte value type, and a payload whose size depends on that type.
		/// </summary>
		private (int, bool) ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RangeData, 1, minVersion: SpartanConstants.RangeDataVersion);
			if (testResult)
			{
				// rangeData holds a private copy of the body, so it survives the footer read into
				// the shared buffer.
				var rangeData = new byte[blockHeader.length];
				var expectedSize = SpartanConstants.RangeDataSize * 4;
				var rawDataSize = expectedSize;

				_ = source.Read(overallBytes, 0, blockHeader.length);
				Buffer.BlockCopy(overallBytes, 0, rangeData, 0, rangeData.Length);
				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RangeData, crc);

				if (testResult)
				{
					dataRec.RangeData = rangeData;

					var currentPos = 0;
					// Entry parsing is capped at RangeDataSize floats' worth of bytes or the body
					// length, whichever is smaller. Example: a 40-byte body with a larger cap
					// gives dataSize 40.
					var dataSize = Math.Min(expectedSize, rangeData.Length);
					// Another 4-byte entry head must fit and must start before dataSize. A payload
					// may still extend past dataSize, because HasBytes checks against the full
					// length of rangeData.
					while (HasBytes(rangeData, currentPos, 2 * sizeof(ushort)) && currentPos < dataSize)
					{
						_ = BitConverter.ToUInt16(rangeData, currentPos);
						currentPos += sizeof(ushort);
						var valueType = BitConverter.ToUInt16(rangeData, currentPos);
						currentPos += sizeof(ushort);
						// A value type with no case here advances only past its 4-byte head, so
						// the next head is read from the 4 bytes that follow.
						switch (valueType)
						{
							case (ushort)SpartanRangeDataValueType.Overload:
								// When the payload does not fit, setting currentPos to dataSize
								// ends the loop. Fields already set by earlier entries are kept.
								if (!HasBytes(rangeData, currentPos, sizeof(float)))
								{
									currentPos = dataSize;
									break;
								}
								dataRec.NFOverload = BitConverter.ToSingle(rangeData, currentPos);
								currentPos += sizeof(float);
								break;
							case (ushort)SpartanRangeDataValueType.NoiseFloorDb:
								if (!HasBytes(rangeData, currentPos, SpartanConstants.NumWeightings * sizeof(float)))
								{
									currentPos = dataSize;
									break;
								}
								dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
								for (var i = 0; i < SpartanConstants.NumWeightings; i++)
								{
									dataRec.NFUnderNoiseFloor[i] = BitConverter.ToSingle(rangeData, currentPos);
									currentPos += sizeof(float);
								}
								break;
							case (ushort)SpartanRangeDataValueType.BelowRangeLimitDb:
								// The payload is NumWeightings RMS floats followed by
								// NumWeightings peak floats, twice the size checked for the noise
								// floor entry.
								if (!HasBytes(rangeData, currentPos, 2 * SpartanConstants.NumWeightings * sizeof(float)))
								{
									currentPos = dataSize;
									break;
								}
								dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
								for (var i = 0; i < SpartanConstants.NumWeightings; i++)
								{
									dataRec.NFUnderRangeLimitsRms[i] = BitConverter.ToSingle(rangeData, currentPos);
									currentPos += sizeof(float);
								}
								dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
								for (var i = 0; i < SpartanConstants.NumWeightings; i++)
								{
									dataRec.NFUnderRangeLimitsPeak[i] = BitConverter.ToSingle(rangeData, currentPos);
									currentPos += sizeof(float);
								}
								break;
							case (ushort)SpartanRangeDataValueType.NoiseFloorDbUpperLowerOctave:
								// The payload is the octave bins followed by the third-octave
								// bins. Each raw value is stored as the under-range limit, and the
								// noise floor is set 6.94 lower. Example: a raw value of 30.0
								// gives a limit of 30.0 and a floor of 23.06.
								if (!HasBytes(rangeData, currentPos, (SpartanConstants.Num821OctaveBins + SpartanConstants.Num821ThirdBins) * sizeof(float)))
								{
									currentPos = dataSize;
									break;
								}
								dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
								dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
								dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
								dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
								for (var i = 0; i < SpartanConstants.Num821OctaveBins; i++)
								{
									var buFl = BitConverter.ToSingle(rangeData, currentPos);
									var pNfOctave = buFl - 6.94f;
									dataRec.NoiseFloorOctave[i] = pNfOctave;
									dataRec.UnderRangeLimitsOctave[i] = buFl;
									currentPos += sizeof(float);
								}
								for (var i = 0; i < SpartanConstants.Num821ThirdBins; i++)
								{
									var buFl = BitConverter.ToSingle(rangeData, currentPos);
									var pNfThird = buFl - 6.94f;
									dataRec.NoiseFloorThirdOctave[i] = pNfThird;
									dataRec.UnderRangeLimitsThirdOctave[i] = buFl;
									currentPos += sizeof(float);
								}
								break;
						}
					}
					// The block counts as a success once the footer passes, even when entries were
					// cut short or skipped.
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				// The mirror stores the body as whole floats, and trailing bytes that do not fill
				// a float are dropped. Example: a 10-byte body gives 2 floats and 8 copied bytes.
				var newRngData = new float[rangeData.Length / 4];
				Buffer.BlockCopy(rangeData, 0, newRngData, 0, newRngData.Length * sizeof(float));
				_overallFile.rangeDataHeader = blockHeader;
				_overallFile.rangeData = newRngData;
				_overallFile.rangeDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// True when count bytes starting at offset lie inside data. The sum is computed as a long
		/// so that an offset near int.MaxValue cannot wrap to a negative value and pass. Example:
		/// offset int.MaxValue with count 4 returns false.
		/// </summary>
		private static bool HasBytes(byte[] data, int offset, int count)
		{
			return offset >= 0 && count >= 0 && (long)offset + count <= data.Length;
		}

		/// <summary>
		/// Same struct type as PreCal. The deviation check compares against the PreCal sensitivity,
		/// so it assumes PreCal appeared earlier in this Parse call.
		/// </summary>
		private (int, bool) ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PostCal, 1, minVersion: SpartanConstants.PrePostCalVersion);
			if (testResult)
			{
				var postCal = new PrePostCalSpartan_v2_t();
				var structSize = Marshal.SizeOf(postCal);

				_ = source.Read(overallBytes, 0, blockHeader.length);
				postCal = TaldeFen.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PostCal, crc);

				if (testResult)
				{
					// Before v7.3.8 there was the wrong formula being used for deviation.  We are seeing legacy files (M730's) that need corrections.
					// Check for this condition and correct it if we need to
					if (Math.Abs(postCal.deviation - (postCal.sensitivity - _overallFile.preCalData.sensitivity)) > SlmConstants.FloatFudgeFactor)
					{
						// The reference is the preCalData that ParsePreCal stored in _overallFile.
						// If no PreCal block came first, it is the value left by the reset at the
						// start of Parse. Example: pre-cal sensitivity 94.0, post-cal 94.2 and
						// stored deviation 0.0 give a deviation of 0.2, provided 0.2 exceeds
						// FloatFudgeFactor.
						postCal.deviation = postCal.sensitivity - _overallFile.preCalData.sensitivity;
					}

					dataRec.PostCal = postCal;
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.postCalDataHeader = blockHeader;
				// The deviation is corrected only on the footer-pass path, so after a footer
				// failure both mirrors receive the uncorrected values.
				_overallFile.postCalData = postCal;
				_overallV7.postCalData = postCal;
				_overallFile.postCalDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// Stores the decoded struct in both mirrors, where ParsePostCal later reads the
		/// sensitivity.
		/// </summary>
		private (int, bool) ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PreCal, 1, minVersion: SpartanConstants.PrePostCalVersion);
			if (testResult)
			{
				var preCal = new PrePostCalSpartan_v2_t();
				var structSize = Marshal.SizeOf(preCal);

				_ = source.Read(overallBytes, 0, blockHeader.length);
				preCal = TaldeFen.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PreCal, crc);

				if (testResult)
				{
					dataRec.PreCal = preCal;
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				// Stored even when the footer check fails, so a later PostCal correction still
				// uses these values.
				_overallFile.preCalDataHeader = blockHeader;
				_overallFile.preCalData = preCal;
				_overallV7.preCalData = preCal;
				_overallFile.preCalDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// The profile is a fixed array of ProfileGraphPoints floats, whatever the block length.
		/// </summary>
		private (int, bool) ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.ProfileData, 1, minVersion: SpartanConstants.ProfileDataVersion);
			if (testResult)
			{
				var profData = new float[SpartanConstants.ProfileGraphPoints];
				var expectedSize = SpartanConstants.ProfileGraphPoints * 4;

				_ = source.Read(overallBytes, 0, blockHeader.length);
				var profDataSize = blockHeader.length / 4;
				// Reads the smaller of ProfileGraphPoints and length/4 floats. Unfilled points
				// stay 0 and extra floats are ignored. Example: a 22-byte body fills 5 points and
				// leaves 2 bytes unread, though the CRC still covers all 22 bytes.
				for (var i = 0; (i < SpartanConstants.ProfileGraphPoints) && (i < profDataSize); i++)
				{
					profData[i] = BitConverter.ToSingle(overallBytes, i * 4);
				}
				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.ProfileData, crc);

				if (testResult)
				{
					dataRec.ProfileData = profData;

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.profileDataHeader = blockHeader;
				_overallFile.profileData = profData;
				_overallFile.profileDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// The record is updated from the decoded struct only when the footer passes. The mirror is
		/// updated in either case.
		/// </summary>
		private (int, bool) ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Daily, 1, minVersion: SpartanConstants.DailyDataVersion);
			if (testResult)
			{
				var daily = new DailyNoise_t();
				var structSize = Marshal.SizeOf(daily);

				_ = source.Read(overallBytes, 0, blockHeader.length);
				daily = TaldeFen.ByteArrayToStruct<DailyNoise_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Daily, crc);

				if (testResult)
				{
					dataRec.AssignPropertiesFromStruct(daily);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.dailyDataHeader = blockHeader;
				_overallFile.dailyData = daily;
				_overallFile.dailyDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// Decodes the Ln configuration struct. The record receives its properties only when the
		/// footer passes.
		/// </summary>
		private (int, bool) ParseLnConfigData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.LnConfig, 1, minVersion: SpartanConstants.LnConfigVersion);
			if (testResult)
			{
				var isLnEnabled = new LnStatConfig_t();
				var structSize = Marshal.SizeOf(isLnEnabled);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				isLnEnabled = TaldeFen.ByteArrayToStruct<LnStatConfig_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.LnConfig, crc);

				if (testResult)
				{
					dataRec.AssignPropertiesFromStruct(isLnEnabled);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.lnConfigHeader = blockHeader;
				_overallFile.lnConfig = isLnEnabled;
				_overallFile.lnConfigFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// Decodes the Ln data struct. The record receives its properties only when the footer
		/// passes.
		/// </summary>
		private (int, bool) ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Ln, 1, minVersion: SpartanConstants.LnDataVersion);
			if (testResult)
			{
				var ln = new LnDataSpartan_t();
				var structSize = Marshal.SizeOf(ln);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				ln = TaldeFen.ByteArrayToStruct<LnDataSpartan_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Ln, crc);

				if (testResult)
				{
					dataRec.AssignPropertiesFromStruct(ln);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.lnDataHeader = blockHeader;
				_overallFile.lnData = ln;
				_overallFile.lnDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// Decodes the EXCD struct into the record on a footer pass, and into both mirrors in
		/// either case.
		/// </summary>
		private (int, bool) ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Excd, 1, minVersion: SpartanConstants.ExcdDataVersion);
			if (testResult)
			{
				var excd = new ExcdDataSpartan_t();
				var structSize = Marshal.SizeOf(excd);

				_ = source.Read(overallBytes, 0, blockHeader.length);
				excd = TaldeFen.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Excd, crc);

				if (testResult)
				{
					dataRec.AssignPropertiesFromStruct(excd);
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.excdDataHeader = blockHeader;
				_overallFile.excdData = excd;
				_overallV7.excdData = excd;
				_overallFile.excdDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		private (int, bool) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.OBA, 1, minVersion: SpartanConstants.ObaDataVersion1);
			if (testResult)
			{
				var oba = new ObaDataSpartan_t();
				var structSize = Marshal.SizeOf(oba);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				oba = TaldeFen.ByteArrayToStruct<ObaDataSpartan_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.OBA, crc);

				if (testResult)
				{
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				// Widens the block into the 48-bin form by copying the first NumOba entries and
				// leaving the rest at their defaults. Unlike most blocks, the record's ObaData is
				// set here even when the footer check failed.
				var o48 = new ObaData48Bins_t() { oba = new DetectorTs_t[SpartanConstants.NumObaAllBins] };
				for (var i = 0; i < SpartanConstants.NumOba; i++)
				{
					o48.oba[i] = oba.oba[i];
				}
				dataRec.ObaData = o48;
				_overallFile.obaDataHeader = blockHeader;
				_overallFile.obaData = o48;
				// The V7 mirror keeps the unwidened struct exactly as decoded.
				_overallV7.obaData = oba;
				_overallFile.obaDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// The body is decoded as the v1 layout and converted to the base layout for the record and
		/// the base mirror. The V7 mirror keeps the v1 value.
		/// </summary>
		private (int, bool) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Overall, 1, minVersion: SpartanConstants.OverallDataVersionV1);
			if (testResult)
			{
				var ovd = new OverallDataSpartanv1_t();
				var structSize = Marshal.SizeOf(ovd);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				ovd = TaldeFen.ByteArrayToStruct<OverallDataSpartanv1_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Overall, crc);

				if (testResult)
				{
					// The preamp lookup at the end of Parse reads OverallData, which this block
					// supplies.
					dataRec.AssignPropertiesFromStruct((OverallDataSpartan_t)ovd);
					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.overallDataHeader = blockHeader;
				_overallFile.overallData = (OverallDataSpartan_t)ovd;
				_overallV7.overallData = ovd;
				_overallFile.overallDataFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		private (int, bool) ParseCustomReportSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;
			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.CustomReportSettings, 1, minVersion: SpartanConstants.CustomReportSettingsVersion);
			if (testResult)
			{
				var customReportSettings = new CustomReportSettingsSpartan_t();
				var structSize = Marshal.SizeOf(customReportSettings);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				customReportSettings = TaldeFen.ByteArrayToStruct<CustomReportSettingsSpartan_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);
				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.CustomReportSettings, crc);

				if (testResult)
				{
					dataRec.CustomReportSettings = customReportSettings;
					// Ln percentiles are set only when Ln is enabled, judged from the record as
					// filled by the blocks parsed so far.
					if (dataRec.IsLnEnabled())
					{
						dataRec.SetLnPercentiles();
					}

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.customReportSettingsHeader = blockHeader;
				_overallFile.customReportSettings = customReportSettings;
				_overallFile.customReportSettingsFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		private (int, bool) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;
			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1, minVersion: SpartanConstants.MeasSettingsVersion2);
			if (testResult)
			{
				var v2MeasSettings = new MeasSettingsSpartanV2_t();
				var measSettings = new MeasSettingsSpartan_t();
				var structSize = Marshal.SizeOf(v2MeasSettings);
				// The body is decoded as the V2 layout, and the base layout is converted from it.
				// The V7 mirror keeps the V2 struct.
				_ = source.Read(overallBytes, 0, blockHeader.length);
				v2MeasSettings = TaldeFen.ByteArrayToStruct<MeasSettingsSpartanV2_t>(overallBytes);
				measSettings = (MeasSettingsSpartan_t)v2MeasSettings;

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.MeasSettings, crc);

				if (testResult)
				{
					dataRec.MeasSettings = measSettings;
					CopyOptionsToMeasProps(dataRec);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				// These three steps run even when the footer check failed, in which case they act
				// on whatever MeasSettings the record already held. The adjustments come before
				// the property copy, so the copied properties carry the adjusted values.
				AdjustOddballSettings(dataRec); // Adjust old obscure settings that need to be corrected due to value changes or are not set in legacy data
				ApplyCorrectOshaStandards(dataRec);
				dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);

				_overallFile.measurementSettingsHeader = blockHeader;
				_overallFile.measurementSettings = measSettings;
				_overallV7.measurementSettings = v2MeasSettings;
				_overallFile.measurementSettingsFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// The system settings mirrors are written only when the footer passes, while the header
		/// and footer are stored in either case.
		/// </summary>
		private (int, bool) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.SystemSettings, 1, minVersion: SpartanConstants.SystemSettingsVersion3);
			if (testResult)
			{
				var sysSettings = new SysSettingsSpartanV3_t();
				var structSize = Marshal.SizeOf(sysSettings);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				sysSettings = TaldeFen.ByteArrayToStruct<SysSettingsSpartanV3_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.SystemSettings, crc);

				if (testResult)
				{
					_overallFile.systemSettings = (SysSettingsSpartan_t)sysSettings;
					_overallV7.systemSettings = sysSettings;
					dataRec.AssignPropertiesFromStruct((SysSettingsSpartan_t)sysSettings);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.systemSettingsHeader = blockHeader;
				_overallFile.systemSettingsFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		private (int, bool) ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceInfo, 1, minVersion: SpartanConstants.DeviceInfoVersion1);
			if (testResult)
			{
				var deviceInfo = new DeviceInfoSpartan_t();
				var v1DeviceInfo = new DeviceInfoSpartanV1_t();
				var structSize = Marshal.SizeOf(deviceInfo);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				// The same bytes are decoded twice. The V1 layout goes to the V7 mirror, and the
				// full layout feeds the record and the base mirror.
				v1DeviceInfo = TaldeFen.ByteArrayToStruct<DeviceInfoSpartanV1_t>(overallBytes);
				deviceInfo = TaldeFen.ByteArrayToStruct<DeviceInfoSpartan_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceInfo, crc);

				if (testResult)
				{
					// Cleared first, so it stays false when the block holds no options.
					dataRec.IsOptionsValid = false;

					// Device Info Block may contain additional "Options" fields beyond the V1 Specification. Let's test to see if they are there
					// if so, then add these to the Record options fields
					int optionsOffset = (int)Marshal.OffsetOf<DeviceInfoSpartan_t>("Options");
					// Options count as present only when the body extends past the offset of the
					// Options field. Example: with that offset at 64, a 64-byte body adds none.
					// Each time they are present, all NumOptionsBanks entries are appended to
					// dataRec.Options, so a repeated DeviceInfo block appends another set, and
					// Parse reads only the entry at index 0.
					if (blockHeader.length > optionsOffset)
					{
						for (int i = 0; i < SpartanConstants.NumOptionsBanks; i++)
						{
							dataRec.Options.Add(deviceInfo.Options[i]);
						}

						dataRec.IsOptionsValid = true;
					}

					dataRec.AssignPropertiesFromStruct(deviceInfo);

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.deviceInfoHeader = blockHeader;
				_overallFile.deviceInfo = deviceInfo;
				_overallV7.deviceInfo = v1DeviceInfo;
				_overallFile.deviceInfoFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}

		/// <summary>
		/// Decodes the agency approval struct. On a footer pass, it sets PTBInfo on the record and
		/// then calls SetPreampName.
		/// </summary>
		private (int, bool) ParseAgencyApproval(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
		{
			var parsePassed = false;

			(bool testResult, var testMessage) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.AgencyApproval, 1, minVersion: SpartanConstants.AgencyApprovalParserVersion);
			if (testResult)
			{
				var approvalInfo = new PTBInfo_t();
				var structSize = Marshal.SizeOf(approvalInfo);
				_ = source.Read(overallBytes, 0, blockHeader.length);
				approvalInfo = TaldeFen.ByteArrayToStruct<PTBInfo_t>(overallBytes);

				var crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

				_ = source.Read(overallBytes, 0, BlockFooterSize);
				var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
				(testResult, testMessage) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.AgencyApproval, crc);

				if (testResult)
				{
					dataRec.PTBInfo = approvalInfo;
					dataRec.SetPreampName();

					parseSuccesses++;
					parsePassed = true;
				}
				else
				{
					dataRec.Issues.Add(testMessage);
				}

				_overallFile.agencyApprovalHeader = blockHeader;
				_overallFile.agencyApprovalData = approvalInfo;
				_overallFile.agencyApprovalFooter = blockFooter;
			}
			else
			{
				dataRec.Issues.Add(testMessage);
			}

			return (parseSuccesses, parsePassed);
		}
	}
}
