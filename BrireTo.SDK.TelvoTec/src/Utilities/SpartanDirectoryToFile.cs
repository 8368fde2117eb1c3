/*
 * Packs a directory of Spartan device files into one output file. CreateManifest scans the
 * directory, sums each section's byte length and lays the sections end to end after the manifest
 * to get their start offsets. TranslateDirectory then writes the manifest at the start of the file
 * and appends the sections in the same order the offsets assume, so the two methods must change
 * together. Every write helper catches exceptions, so a missing or unreadable file writes nothing
 * and the next section still gets written.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using System.Runtime.InteropServices;
using static BrireTo.SDK.LorvaDex.Extension.ExceptionExtensions;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.TelvoTec.Utilities
{
	public class SpartanDirectoryToFile
	{
		private const string FILE_NAME_TIME_HIST = "TIMEHIST";
		private const string FILE_NAME_OVERALL_STORED = "OVERALL.BIN";
		private const string FILE_NAME_SYSHEALTH = "SYSHLTH";
		private const string FILE_NAME_SLOG = "SLOG";
		private const string FILE_NAME_NOTE = "NOTE";
		private const string FILE_NAME_SREC = "SREC";
		private const string FILE_NAME_MEAS_HIST = "Meas";

		private const int VER_MANIFEST_FILE_2 = 2;
		private const int NUM_MANIFEST_ENTRIES = 6;

		private const int BLOCK_START_TAG_SOUND_RECORDING = 730000008;
		private const int BLOCK_START_TAG_POST_CAL = 730000014;
		private const int BLOCK_END_TAG_POST_CAL = -729999986;
		private const int BLOCK_START_TAG_MANIFEST = 730000011;
		private const int BLOCK_END_TAG_MANIFEST = -729999989;

		/// <summary>
		/// Tag values stored in each manifest entry to mark its kind; MANIFEST_TAG_MANIFEST goes
		/// into the manifest's own file info header.
		/// </summary>
		private const int MANIFEST_TAG_OVERALL = 0;
		private const int MANIFEST_TAG_SESSION_LOG = 1;
		private const int MANIFEST_TAG_NOTES = 2;
		private const int MANIFEST_TAG_TIME_HIST = 3;
		private const int MANIFEST_TAG_SOUND_RECORDS = 4;
		private const int MANIFEST_TAG_MANIFEST = 5;
		private const int MANIFEST_TAG_MEAS_HIST = 6;


		/// <summary>
		/// Seeks to offset 0 first, so the manifest lands at the start of the file.
		/// CreateManifest's offsets assume this, because they begin at the manifest's marshaled
		/// size.
		/// </summary>
		public static void WriteManifest(FileStream outStream, ManifestBlockSpartan_t manifest)
		{
			byte[] manifestBytes = manifest.StructToByteArray();

			try
			{
				outStream.Seek(0, SeekOrigin.Begin);
				outStream.Write(manifestBytes, 0, manifestBytes.Length);
				outStream.Flush();
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString();
			}
		}


		/// <summary>
		/// Writes header, payload and footer at the current position. Their combined size is what
		/// CreateManifest adds to the overall entry for the post-cal block.
		/// </summary>
		public static void AppendPostCal(FileStream outStream, PrePostCalSpartan_v2_t postCal, BlockHeaderSpartan_t header, BlockFooterSpartan_t footer)
		{
			byte[] headerBytes = header.StructToByteArray();
			byte[] postCalBytes = postCal.StructToByteArray();
			byte[] footerBytes = footer.StructToByteArray();

			try
			{
				outStream.Write(headerBytes, 0, headerBytes.Length);
				outStream.Write(postCalBytes, 0, postCalBytes.Length);
				outStream.Write(footerBytes, 0, footerBytes.Length);
				outStream.Flush();
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString();
			}
		}

		
		/// <summary>
		/// Each recording is written as a file info header, then a block header, then the raw file
		/// bytes. That is why CreateManifest adds both header sizes per recording. If the file does
		/// not exist, nothing is written.
		/// </summary>
		public static void AppendSoundRecording(FileStream outStream, string filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{

					using (FileStream inStream = File.OpenRead(filePath))
					{
						// Create record header
						BlockFooterSpartan_t footer = new BlockFooterSpartan_t();
						int footerSize = Marshal.SizeOf(footer);

						// length is the file length minus the footer's marshaled size, so any
						// footer bytes are taken to be inside the copied file.
						BlockHeaderSpartan_t recordHeader = new BlockHeaderSpartan_t()
						{
							starttag = BLOCK_START_TAG_SOUND_RECORDING,
							ver = (byte)BrireTo.SDK.LorvaDex.Core.SpartanConstants.SoundRecordingVersionV1,
							length = (int)inStream.Length - footerSize
						};

						// Create sound file header
						FileInfoHeaderSpartan_t header = new FileInfoHeaderSpartan_t()
						{
							name = Path.GetFileName(filePath),
							tag = BLOCK_START_TAG_SOUND_RECORDING,
							ver = (byte)BrireTo.SDK.LorvaDex.Core.SpartanConstants.SoundRecordingVersionV1,
							crc = 0,
							size = (int)inStream.Length + Marshal.SizeOf(recordHeader)
						};

						byte[] headerBytes = header.StructToByteArray();
						outStream.Write(headerBytes, 0, headerBytes.Length);
						outStream.Flush();

						byte[] recordHeaderBytes = recordHeader.StructToByteArray();

						outStream.Write(recordHeaderBytes, 0, recordHeaderBytes.Length);
						outStream.Flush();

						inStream.CopyTo(outStream);
						outStream.Flush();
					}
				}
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString();
			}
		}
		
		/// <summary>
		/// Copies the file verbatim at the current position. A missing file makes File.OpenRead
		/// throw, which is caught, so that section simply adds no bytes.
		/// </summary>
		public static void AppendFileData(FileStream outStream, string filePath)
		{
			try
			{
				using (FileStream inStream = File.OpenRead(filePath))
				{
					inStream.CopyTo(outStream);
					outStream.Flush();
				}
			}
			catch (Exception ex)
			{
				ex.ToFullExceptionString();
			}
		}

		/// <summary>
		/// Returns false only when the directory does not exist. Otherwise it returns true, even if
		/// some files could not be appended.
		/// </summary>
		public static bool TranslateDirectory(string directoryPath, string outputFile)
		{
			ManifestBlockSpartan_t manifest;
			bool bOK = false;
			// The post-cal payload is a default-constructed struct. Its header length is its
			// marshaled size, and the footer CRC is left at 0.
			PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
			BlockHeaderSpartan_t postCalBlockHeader = new BlockHeaderSpartan_t()
			{
				starttag = BLOCK_START_TAG_POST_CAL,
				ver = BrireTo.SDK.LorvaDex.Core.SpartanConstants.PrePostCalVersion2,
				length = Marshal.SizeOf(postCal)
			};

			BlockFooterSpartan_t postCalBlockFooter = new BlockFooterSpartan_t()
			{
				endtag = BLOCK_END_TAG_POST_CAL,
				crc = 0
			};


			if (Directory.Exists(directoryPath))
			{
				manifest = CreateManifest(directoryPath);

				// FileMode.Create replaces any existing output file.
				using (FileStream outStream = new FileStream(outputFile, FileMode.Create))
				{
					// Append order must match the offset order in CreateManifest: overall
					// (OVERALL.BIN, post-cal, SYSHLTH), SLOG, NOTE, TIMEHIST, recordings, Meas.
					WriteManifest(outStream, manifest);
					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_OVERALL_STORED));
					// The post-cal block sits between OVERALL.BIN and SYSHLTH, and is written only
					// when OVERALL.BIN exists. All three are counted in the overall manifest entry.
					if (File.Exists(Path.Combine(directoryPath, FILE_NAME_OVERALL_STORED)))
						AppendPostCal(outStream, postCal, postCalBlockHeader, postCalBlockFooter);
					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_SYSHEALTH));
					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_SLOG));

					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_NOTE));
					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_TIME_HIST));
					// The files are named SREC1.wav to SRECn.wav, where n is the length of the
					// unbroken run of such files counted by CreateManifest.
					for (int i = 1; i <= manifest.soundRecordsManifestEntry.number; i++)
					{
						AppendSoundRecording(outStream, Path.Combine(directoryPath, FILE_NAME_SREC + $"{i}.wav"));
					}

					AppendFileData(outStream, Path.Combine(directoryPath, FILE_NAME_MEAS_HIST));
					outStream.Close();

					bOK = true;
				}
			}

			return bOK;
		}


		

		/// <summary>
		/// Builds the manifest from file sizes alone; no file contents are read here.
		/// </summary>
		private static ManifestBlockSpartan_t CreateManifest(string directoryPath)
		{
			ManifestBlockSpartan_t manifest = new ManifestBlockSpartan_t();
			PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
			FileInfoHeaderSpartan_t recordHeader = new FileInfoHeaderSpartan_t();
			BlockHeaderSpartan_t blockHeader = new BlockHeaderSpartan_t();
			BlockFooterSpartan_t footer = new BlockFooterSpartan_t();

			int soundFileCount = 0;
			foreach (var filePath in Directory.EnumerateFiles(directoryPath))
			{
				string filename = Path.GetFileName(filePath);
				FileInfo fileInfo = new FileInfo(filePath);
				if (fileInfo.Exists)
				{
					// Names are compared with ordinal, case-sensitive equality, so only exact
					// names such as "Meas" are picked up.
					if (filename == FILE_NAME_OVERALL_STORED)
					{
						manifest.overallManifestEntry.tag = MANIFEST_TAG_OVERALL;
						// Adds the post-cal block size together with OVERALL.BIN, because
						// TranslateDirectory writes that block only when OVERALL.BIN exists.
						manifest.overallManifestEntry.length += (int)fileInfo.Length + Marshal.SizeOf(postCal) + Marshal.SizeOf(blockHeader) + Marshal.SizeOf(footer);
					}
					if (filename == FILE_NAME_SYSHEALTH)
					{
						// SYSHLTH is folded into the overall entry. += keeps the result the same
						// whatever order the directory lists the files in.
						manifest.overallManifestEntry.length += (int)fileInfo.Length;
					}
					if (filename == FILE_NAME_SLOG)
					{
						manifest.sessionLogManifestEntry.tag = MANIFEST_TAG_SESSION_LOG;
						manifest.sessionLogManifestEntry.length = (int)fileInfo.Length;
					}
					if (filename == FILE_NAME_NOTE)
					{
						manifest.notesManifestEntry.tag = MANIFEST_TAG_NOTES;
						manifest.notesManifestEntry.length = (int)fileInfo.Length;
					}
					if (filename == FILE_NAME_TIME_HIST)
					{
						manifest.timeHistManifestEntry.tag = MANIFEST_TAG_TIME_HIST;
						manifest.timeHistManifestEntry.length = (int)fileInfo.Length;
					}
					if (filename == FILE_NAME_MEAS_HIST)
					{
						manifest.measHistManifestEntry.length = (int)fileInfo.Length;
						manifest.measHistManifestEntry.tag = MANIFEST_TAG_MEAS_HIST;
					}
				}
			}

			// Only the unbroken run SREC1.wav, SREC2.wav, ... counts as recordings, the same
			// files that TranslateDirectory writes.
			for (int i = 1; File.Exists(Path.Combine(directoryPath, FILE_NAME_SREC + $"{i}.wav")); i++)
			{
				FileInfo soundInfo = new FileInfo(Path.Combine(directoryPath, FILE_NAME_SREC + $"{i}.wav"));
				manifest.soundRecordsManifestEntry.length += (int)soundInfo.Length;
				manifest.soundRecordsManifestEntry.length += Marshal.SizeOf(recordHeader) + Marshal.SizeOf(blockHeader);
				manifest.soundRecordsManifestEntry.tag = MANIFEST_TAG_SOUND_RECORDS;
				// number ends as the length of the unbroken SREC run; for example, SREC1 and SREC2
				// with SREC3 absent gives 2.
				manifest.soundRecordsManifestEntry.number = ++soundFileCount;
			}

			// Sections follow the manifest back to back. For example, with a manifest of M bytes,
			// overall length 100 and SLOG length 40, the session log starts at M+100 and notes at
			// M+140. A missing file leaves its length at 0, so it shares a start offset with the
			// next entry.
			int offset = Marshal.SizeOf(manifest);
			manifest.overallManifestEntry.startOffset = offset;
			offset += manifest.overallManifestEntry.length;
			manifest.sessionLogManifestEntry.startOffset = offset;
			offset += manifest.sessionLogManifestEntry.length;
			manifest.notesManifestEntry.startOffset = offset;
			offset += manifest.notesManifestEntry.length;
			manifest.timeHistManifestEntry.startOffset = offset;
			offset += manifest.timeHistManifestEntry.length;
			manifest.soundRecordsManifestEntry.startOffset = offset;
			offset += manifest.soundRecordsManifestEntry.length;
			manifest.measHistManifestEntry.startOffset = offset;

			// Bytes between the block header and block footer, excluding the file info header.
			// Only struct sizes are used, so the header reassignments below do not change this
			// value.
			int contentLength = Marshal.SizeOf(manifest) - Marshal.SizeOf(manifest.manifestHeader) - Marshal.SizeOf(manifest.blockHeader) - Marshal.SizeOf(manifest.blockFooter);

			manifest.manifestHeader = new FileInfoHeaderSpartan_t();
			manifest.blockHeader = new BlockHeaderSpartan_t();

			manifest.manifestHeader.name = "MANIFEST";
			manifest.manifestHeader.tag = MANIFEST_TAG_MANIFEST;
			// Covers every manifest byte after the file info header.
			manifest.manifestHeader.size = Marshal.SizeOf(manifest) - Marshal.SizeOf(manifest.manifestHeader);
			manifest.manifestHeader.ver = VER_MANIFEST_FILE_2;

			// Dig up the CRC for the upper level manifest object
			byte[] manifestBytes = manifest.StructToByteArray();
			// The CRC spans only the entries that follow the block header and file info header.
			// This assumes all six entries are laid out contiguously and are the size of
			// overallManifestEntry. Offsets must already be final here, but header fields set
			// afterwards are outside the span.
			manifest.manifestHeader.crc = Crc.Crc16(0, manifestBytes, Marshal.SizeOf(manifest.blockHeader) + Marshal.SizeOf(manifest.manifestHeader), Marshal.SizeOf(manifest.overallManifestEntry) * NUM_MANIFEST_ENTRIES);

			manifest.blockHeader.starttag = BLOCK_START_TAG_MANIFEST;
			manifest.blockHeader.ver = VER_MANIFEST_FILE_2;
			manifest.blockHeader.length = contentLength;
			
			manifest.blockFooter.endtag = BLOCK_END_TAG_MANIFEST;
			// The block footer carries the same CRC as the file info header.
			manifest.blockFooter.crc = manifest.manifestHeader.crc;

			return manifest;
		}
	}
}
