/*
 * Reads the sound-record section of a Spartan file, a run of "SREC" blocks that each have a file
 * header, a block header, a payload and a footer. Parse loops while the next file header has the
 * section start tag and an "SREC" name. It places each block in record.SoundRecords by the number
 * in its name, or otherwise by the next session-log number, and fills gaps with nulls. Each
 * accepted block becomes a SpartanSoundRecord over a SubStream of the source.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	[FileVersion(Version = SpartanFileBlockVersion.SRec1)]
	[FileSection(Section = SpartanFileBlock.SoundRecords)]
	public class SpartanSoundRecordParser : SpartanRecordParser
	{
		#region "ISpartanRecordParser interface implementation"
		private readonly string[] _splitTokens = new[] { "SREC", "." };
		/// <summary>
		/// Captures the digits right after "SREC", so the name "SREC12" gives block number 12.
		/// </summary>
		private readonly Regex _srecNumPattern = new Regex(@"SREC(\d+)\D*", RegexOptions.Compiled);

		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			// The result stays NoResult when the entry is empty or the first header is not an SREC
			// header.
			ParseResult ok = ParseResult.NoResult;
			ParseError err = ParseError.None;

			if (manifestEntry.length > 0)
			{
				source.Position = manifestEntry.startOffset;
				long startPos = source.Position;

				int startTag = GetBlockStartTag(BlockTagSpartan.SoundRecords);
				int endTag = GetBlockEndTag(BlockTagSpartan.SoundRecords);

				FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

				bool contiuneParsing = fileHeader.tag == startTag && fileHeader.name.StartsWith("SREC");

				// Holds the last session-log number used to place a block without a number, and
				// carries across iterations.
				int sLog = 0;

				while (contiuneParsing)
				{
					//find out the block number
					Match match = _srecNumPattern.Match(fileHeader.name);
					// Numbers are 1-based: with three records held and block number 6, two nulls
					// are added so the new record lands at index 5.
					if (match.Success && match.Groups.Count > 1 && int.TryParse(match.Groups[1].Value, out int blockNum) && blockNum <= source.Length)
					{
						//block numbers can be arbitrary; pad the list so this record lands at its number
						while (blockNum > record.SoundRecords.Count + 1)
						{
							record.SoundRecords.Add(null);
						}
					}
					else
					{
						//if we didn't have a block number in the name, it (it should be the next in SessionLog order),
						//if there *is* a next item 
						var prevSLog = sLog;

						var nextSoundRec = record.SessionLog?.Where(sl => sl.Number > sLog).ToArray().FirstOrDefault();
						sLog = nextSoundRec?.Number ?? 0;
						// Adds one null for each skipped session-log number, so going from 3 to 6
						// adds two; when no later entry exists, sLog becomes 0 and nothing is
						// added.
						for (int count = 1; count < sLog - prevSLog; count++)
						{
							record.SoundRecords.Add(null);
						}
					}

					BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
					(bool good, string message) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SoundRecords);

					if (good)
					{
						long sstatPos = source.Position;
						long length = blockHeader.length;

						//not all sound records are valid--at least we don't get the whole file.  SO!  We'll parse only what we're 
						//given, and then move on
						SubStream ss = new SubStream(source, sstatPos, length);

						// The SubStream only marks the payload range, so the source is moved past
						// the payload by hand to read the footer.
						source.Position = sstatPos + length;

						BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

						uint recCrc16 = (uint)blockFooter.crc;
						(good, message) = VerifyBlockFooter(record, blockFooter, BlockTagSpartan.SoundRecords, recCrc16);

						if (good)
						{
							record.SoundRecords.Add(new SpartanSoundRecord(ss));
							// Success is set only from NoResult, so one earlier failed block keeps
							// the whole section at ParseError.
							if (ok == ParseResult.NoResult)
							{
								ok = ParseResult.Success;
							}
						}
						else
						{
							if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
							{
								source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
							}
							ok = ParseResult.ParseError;
							err = ParseError.SoundRec;
							record.Issues.Add(message);
							// A null still fills the slot so that later numbered blocks stay at
							// their positions.
							record.SoundRecords.Add(null);
						}
					}
					else
					{
						record.Issues.Add(message);
						record.SoundRecords.Add(null);
						if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
						{
							source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
						}
						ok = ParseResult.ParseError;
						err = ParseError.SoundRec;
                    }

					fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
					contiuneParsing = fileHeader.tag == startTag && fileHeader.name.StartsWith("SREC");
                }
			}
			return (ok, err);
		}
		#endregion
	}
}
