using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	[FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
	[FileSection(Section = SpartanFileBlock.TimeHistory)]
	public class SpartanTimeHistParserV1 : SpartanRecordParser
	{
		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			ParseResult ok = ParseResult.NoResult;
			ParseError error = ParseError.None;
			if (record is SpartanRecord spartanRecordX21 && manifestEntry.length > 0)
			{

				bool continueParsing = false;
				source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
				long startOffset = source.Position;
				BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
				source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
				FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

				//some writers add an extra file header.
				if (fileHeader.name.StartsWith("TIMEHIST") && fileHeader.tag == 730000007)
				{
					continueParsing = true;
				}
				else
				{
					(bool good, string message) = VerifyBlockHeader(blockHeader, spartanRecordX21, BlockTagSpartan.TimeHist);
					if (good)
					{
						//if we don't have a header, ...
						continueParsing = true;
						spartanRecordX21.Issues.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header", ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
						source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
					}
					else
					{
						spartanRecordX21.Issues.Add(message);
					}
				}

				if (continueParsing)
				{
					spartanRecordX21.TimeHistory = new List<TimeHistoryEntry_t>();
					//do we copy the "ghost" records?  Or do we eliminate them? :/
					//if we eliminate, then we simply skip the flagged ones--otherwise we copy
					//eliminating might be nice because all the ranges are off without following code moved around

					//records are variable length and we know how many there are here.  (not in the X3)
					bool inDuplicateBlock = false;
					int twaOn = 0;
					int twaOff = 0;

					while (source.Position < startOffset + manifestEntry.length)
					{
						blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
						(bool good, string message) = VerifyBlockHeader(blockHeader, spartanRecordX21, BlockTagSpartan.TimeHist);

						if (good)
						{
							if (blockHeader.length < 0 || blockHeader.length > source.Length - source.Position)
							{
								ok = ParseResult.ParseError;
								spartanRecordX21.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
								error = ParseError.TimeHistory;
								break;
							}
							byte[] buffer = new byte[blockHeader.length];
							source.Read(buffer, 0, blockHeader.length);
							BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

							if (Crc.Crc16(0, buffer) == blockFooter.crc && blockHeader.starttag == 730000007 && blockFooter.endtag == -729999993)
							{
								MemoryStream ms = new MemoryStream(buffer);
								TimeHistoryBlockOverhead_t timeHistOverhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

								uint count = 0;

								//map the metric data. Only do this *once*
								if (spartanRecordX21.MetricMetaMapping == null)
								{
									var map = TimeHistoryEntry_t.MapMetricData(timeHistOverhead.metricEnabledFlags, TimeHistoryMetricFlags_B2.None,
										TimeHistoryMetricFlags_B3.None, TimeHistoryMetricFlags_B4.None, false, SpartanFileBlockVersion.TimeHist1);
									spartanRecordX21.MetricMetaMapping = map;
									twaOn = map.FindIndex(m => m.Id == MetricId.TWA3);
									twaOff = map.FindIndex(m => m.Id == MetricId.TWA5);
								}

								//clear the manual backoff bit.  It doesn't make sense
								spartanRecordX21.TimeHistoryMetricFlags = timeHistOverhead.metricEnabledFlags & ~TimeHistoryMetricFlags.B2_BACKOFF_SETTING;

								while (ms.Position < ms.Length && count++ < (long)timeHistOverhead.numRecords)
								{
									TimeHistoryEntry_t timeHistoryEntry = TimeHistoryEntry_t.Deserialize_v1(timeHistOverhead.blockTimeStamp + count - (uint)1, ms, spartanRecordX21.MetricMetaMapping);

									SwapTwaOn730DueToThemBeingBackwards(record,
										timeHistoryEntry, twaOn, twaOff);

									//copy only the first record of each run of duplicate records
									if (timeHistoryEntry.Flags.HasFlag(TimeHistoryFlags.DUPLICATE))
									{
										if (!inDuplicateBlock)
										{
											inDuplicateBlock = true;

											//in this case, we've opted to keep the 'isDuplicate' records
											spartanRecordX21.TimeHistory.Add(timeHistoryEntry);
										}
									}
									else
									{
										inDuplicateBlock = false;

										//in this case, we're copying all time history records
										spartanRecordX21.TimeHistory.Add(timeHistoryEntry);
                                    }
								}
								if (ms.Length > 0 && ms.Position <= ms.Length)
								{
									ok = ParseResult.Success;
								}
							}
							else
							{
								ok = ParseResult.ParseError;
								spartanRecordX21.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
								error = ParseError.TimeHistory;
							}
						}
						else
						{
							record.Issues.Add(message);
							ok = ParseResult.ParseError;
							error = ParseError.TimeHistory;
							if (PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
							{
								source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
							}
							else
								break;
						}
					}
				}
				return (ok, error);
			}
			return (ok, error);
		}
	}
}
