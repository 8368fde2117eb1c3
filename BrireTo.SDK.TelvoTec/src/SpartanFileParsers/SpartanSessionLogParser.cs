/*
 * Reads the session-log section of a Spartan file into record.SessionLog. Parse seeks to the
 * manifest entry's offset and checks the file header's tag and "SLOG" name. It then checks the
 * block header with VerifyBlockHeader, reads the payload and footer, and cuts the payload into
 * fixed-size SessionLogEntry_t records.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;
using BrireTo.SDK.TelvoTec;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	[FileVersion(Version = SpartanFileBlockVersion.SessLog1)]
	[FileSection(Section = SpartanFileBlock.SessionLog)]
	public class SpartanSessionLogParser : SpartanRecordParser
	{

		#region "ISpartanRecordParser interface implementation"

		public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
		{
			ParseResult ok = ParseResult.Success;
			ParseError err = ParseError.None;

			// An empty manifest entry skips everything and returns Success, leaving
			// record.SessionLog untouched.
			if (manifestEntry.length > 0)
			{
				source.Position = manifestEntry.startOffset;
				long startPos = source.Position;

				int startTag = GetBlockStartTag(BlockTagSpartan.SessionLog);
				int endTag = GetBlockEndTag(BlockTagSpartan.SessionLog);

				//verify header
				FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

				// When this check fails no list is created, so SessionLog keeps whatever it held
				// before.
				if (fileHeader.tag == startTag && fileHeader.name.StartsWith("SLOG"))
				{
					//set up list to hold SSL records when we find them
					record.SessionLog = new List<SessionLogEntry_t>();

					BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
					(bool good, string message) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SessionLog);
					if (good)
					{
						// The payload size is the manifest length less the file header, block
						// header and footer sizes, so the footer is read straight after the
						// payload.
						byte[] blockBytes = new byte[manifestEntry.length - FileHeaderSize - BlockHeaderSize - BlockFooterSize];
						source.Read(blockBytes, 0, blockBytes.Length);
						BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

						// A CRC or tag mismatch is not reported; instead the payload is re-read
						// from just past the two headers to the end of the manifest entry, so the
						// bytes taken as the footer join the entries.
						if (Crc.Crc16(0, blockBytes) != blockFooter.crc || blockHeader.starttag != startTag || blockFooter.endtag != endTag)
						{
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
							blockBytes = new byte[manifestEntry.length - FileHeaderSize - BlockHeaderSize];
							source.Seek(FileHeaderSize + BlockHeaderSize, SeekOrigin.Current);
							source.Read(blockBytes, 0, blockBytes.Length);
                        }

						MemoryStream ms = new(blockBytes);
                        // Entries are fixed size, so a trailing fragment shorter than
                        // SESSION_LOG_ENTRY_SIZE is left unread.
                        while (ms.Length - ms.Position >= SessionLogEntry_t.SESSION_LOG_ENTRY_SIZE)
						{
							record.SessionLog.Add(SessionLogEntry_t.Deserialize(ms));
						}
					}
					else
					{
						record.Issues.Add(message);
						ok = ParseResult.ParseError;
						err = ParseError.SessionLog;

                    }
				}
				else
				{
					ok = ParseResult.BadFileHeader;
                    err = ParseError.SessionLog;

                }
			}
			return (ok, err);
		}

		#endregion
	}
}
