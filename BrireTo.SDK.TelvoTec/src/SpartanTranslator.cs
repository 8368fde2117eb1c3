/*
 * Turns Spartan binary data files into SpartanRecord objects, and can also split one into separate
 * subfiles on disk. TranslateFileComplete is the public entry point: it packs an unpacked .ld7
 * directory into a temporary file when needed, waits until the file can be opened, calls
 * TranslateFile, and may copy the result into a per-meter folder. TranslateFile and
 * FileToDirectory both call ValidateManifest first. ValidateManifest reads and checks the manifest
 * block at the start of the file and stores it in the _fileManifest field, and ParseRecord passes
 * that stored manifest to SpartanRecordParser, so validation must come before parsing on the same
 * instance. TranslateFile and FileToDirectory catch exceptions and turn them into ServiceReply
 * codes and messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FileMode = System.IO.FileMode;

namespace BrireTo.SDK.TelvoTec
{
	/// <summary>
	/// This class parses Spartan data files into records
	/// </summary>
	public class SpartanTranslator : TranslatorBase, ISpartanTranslator
	{
		/// <summary>
		/// Manifest of the file most recently read by ValidateManifest. ParseRecord passes it to
		/// the parser, so it is state shared between those calls and is overwritten for each file;
		/// two files handled at once on one instance would share it.
		/// </summary>
		private ManifestBlockSpartan_t _fileManifest;
		public long ActualEndPos { get; set; }
		public long MaxRecordLength { get; set; }
		public bool GotMeasSettings { get; set; }
		public bool GotUserProps { get; set; }
		public bool GotSysSettings { get; set; }
		public bool GotOverall { get; set; }
		public bool GotSessionLog { get; set; }
		public bool GotTimeHist { get; set; }

		public ManifestBlockSpartan_t FileManifest
		{
			get { return _fileManifest; }
			set { _fileManifest = value; }
		}

		List<string> _blkHdrFailureMsgList = new List<string>();

		/// <summary>
		/// Default constructor
		/// </summary>
		public SpartanTranslator()
		{
			// After construction every Got flag is false and MaxRecordLength is zero.
			GotMeasSettings = false;
			GotSysSettings = false;
			GotOverall = false;
			GotSessionLog = false;
			GotTimeHist = false;
			this.MaxRecordLength = 0;
		}

		/// <summary>
		/// Translate a given file
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
		{
			// Translates all blocks from record index 0 with one record and no path provider, so a
			// translated .ld7 directory is not copied into a meter folder.
			return TranslateFileComplete(fileName, SpartanFileBlock.All, 0, 1);
		}

		/// <summary>
		/// Translate a given file
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="blockSelect">Blocks to translate. Default is all</param>
		/// <param name="index">Starting record index. None is default. Record index is zero based</param>
		/// <param name="numRecords">Maximum number of records to translate starting with index. Default is one.</param>
		/// <returns></returns>
		public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
		{
			// A null path provider turns off the copy of records into the meter data folder
			// further down.
			return TranslateFileComplete(fileName, null, blockSelect, index, numRecords);
		}

		/// <summary>
		/// Translate a given file
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="pathProvider"></param>
		/// <param name="blockSelect">Blocks to translate. Default is all</param>
		/// <param name="index">Starting record index. None is default. Record index is zero based</param>
		/// <param name="numRecords">Maximum number of records to translate starting with index. Default is one.</param>
		/// <returns></returns>
		public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, IPathProvider pathProvider, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
		{
			// Starts as TranslationFail with an empty message; each path below overwrites the
			// response before returning.
			var reply = new ServiceReply(ServiceResponse.TranslationFail, string.Empty);
			var info = new DataFileInfo();

			var isDirectory = false;
			//We have options to support a case where the path is to a directory and not a file.  This could be a path to a .ld7 directory that the end user downloaded as a zip and uncompressed
			//We also need to support the case where a path comes in the directory itself
			if (System.IO.Directory.Exists(fileName)
				&& fileName.ToLower().Contains(".ld7"))
			{ //Create a file out of this directory
				// The directory is packed into a file with the same name in the temp folder, and
				// from here on that temp file is what gets translated. Example: a folder named
				// site.ld7 becomes <temp>\site.ld7. The .ld7 test uses ToLower, so SITE.LD7 also
				// qualifies. isDirectory remembers this so records can later be copied out of the
				// temp folder.
				var newName = System.IO.Path.GetFileName(fileName);
				var newPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), newName);
				SpartanDirectoryToFile.TranslateDirectory(fileName, newPath);

				isDirectory = true;
				fileName = newPath;
			}
			// This check comes after the directory case, so a packed directory is tested as its
			// new temp file path.
			if (!File.Exists(fileName))
			{
				reply.Response = ServiceResponse.BadFileName;
				reply.Message = "Error: Input file [" + fileName + "] does not exist";
				return new Tuple<ServiceReply, IDataFileInfo>(reply, info);
			}

			// The file is opened and closed only to test access. The loop makes up to 21 attempts,
			// with retryIndex running from 20 down to 0, and pauses 500 ms after each failure, so
			// a file held by another process has about ten seconds to be released.
			const int retryCount = 20;
			var retryIndex = retryCount;
			var fileOpenSucceeded = false;
			var fileNames = new List<string> { fileName };

			do
			{
				try
				{
					using (var fs = OpenFile(fileName))
					{
						fileOpenSucceeded = true;
						fs.Close();
					}
				}
				catch (Exception ex)
				{
					_ = ex.Message;
					Thread.Sleep(500);
				}

				if (fileOpenSucceeded)
					break;
			} while (--retryIndex >= 0);

			if (fileOpenSucceeded)
			{
				foreach (var fName in fileNames)
				{
					// TranslateFile opens the file again itself; the loop above only proved that
					// it can be opened.
					var tuple = TranslateFile(fName, blockSelect, index, numRecords);

					// With one file the nested reply is taken over whole. With several, messages
					// are joined line by line, ParseErrors flags are OR-ed, and the response
					// becomes MultiRecord after the loop.
					if (fileNames.Count == 1)
					{
						reply.Response = tuple.Item1.Response;
						reply.Message = tuple.Item1.Message;
						reply.ParseErrors = tuple.Item1.ParseErrors;
					}
					else
					{
						reply.Message += tuple.Item1.Message + Environment.NewLine;
						reply.ParseErrors |= tuple.Item1.ParseErrors;
					}

					// Records are kept only when translation succeeded, fully or with parse
					// errors; any other response adds none of that file's records, and the reply
					// carries the failure.
					switch (tuple.Item1.Response)
					{
						case ServiceResponse.Success:
						case ServiceResponse.SuccessWithParseError:
							{
								foreach (var recInfo in tuple.Item2.RecordList)
								{
									info.RecordList.Add(recInfo);

									// The copy happens only for a translated .ld7 directory and
									// only when a path provider was given. The target folder is
									// Meters\<model> <serial> under the provider's meter data
									// path, with the model looked up from the record's meter type.
									if (recInfo.Record is SpartanRecord spartanRecord && isDirectory && null != pathProvider)
									{
										var modelNum = TaldeFen.GetModelFromMeterType(spartanRecord.MeterType);
										var metersDir = System.IO.Path.Combine(pathProvider.GetPathToMeterData(), "Meters");
										var recordDir = System.IO.Path.Combine(metersDir, $"{modelNum} {spartanRecord.SerialNumber}");
										var newFilePath = System.IO.Path.Combine(recordDir, spartanRecord.DataFileName);

										// Folder and file names come from values read out of the
										// file, so a serial number or data file name containing ..
										// or a rooted path could point outside Meters. Such
										// records stay in the list but are not copied.
										if (!IsPathInsideDirectory(metersDir, recordDir) || !IsPathInsideDirectory(recordDir, newFilePath))
											continue;

										Directory.CreateDirectory(recordDir); //Create the data directory if it does not already exist

										// Counts the fallback names still allowed; the first is
										// (1), from 100 - 99, and each retry raises the number.
										// Example: if rec.bin and rec(1).bin exist, the loop
										// settles on rec(2).bin. maxTries reaches 0 only when (1)
										// through (99) are all taken.
										var maxTries = 99;

										if (File.Exists(newFilePath))
										{
											var fileName2 = System.IO.Path.GetFileNameWithoutExtension(spartanRecord.DataFileName);
											var ext = System.IO.Path.GetExtension(spartanRecord.DataFileName);
											var newFileName = $"{fileName2}({(100 - maxTries)}){ext}";
											var newFilePath2 = System.IO.Path.Combine(recordDir, newFileName);
											while (File.Exists(newFilePath2) && --maxTries > 0)
											{
												newFileName = $"{fileName2}({(100 - maxTries)}){ext}";
												newFilePath2 = System.IO.Path.Combine(recordDir, newFileName);
											}

											newFilePath = newFilePath2;
										}

										// No copy is made when every numbered name is taken. After
										// a copy, FilePath points at the copy in the meter folder
										// instead of the temp file.
										if (maxTries > 0)
											File.Copy(spartanRecord.FilePath, newFilePath);
										spartanRecord.FilePath = newFilePath;
									}
								}

								break;
							}
					}
				}

				if (fileNames.Count > 1)
					reply.Response = ServiceResponse.MultiRecord;
			}
			else
			{
				// Reached only when no open attempt succeeded, so the reply reports FileOpenFail
				// and suggests that another process holds the file.
				reply.Response = !fileOpenSucceeded ? ServiceResponse.FileOpenFail : ServiceResponse.BadFileFormat;
				reply.Message = !fileOpenSucceeded ? "Error: Unable to open file: [" + fileName + "]. File may be in use by another process." : "Error: Bad file format: [" + fileName + "] is not a valid ldbin file.";
			}

			return new Tuple<ServiceReply, IDataFileInfo>(reply, info);
		}

		/// <summary>
		/// Clears existing meta data from the Spartan record
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public override bool ClearExistingMetadata(string filePath)
		{
			// Delegates to a new SpartanMetaRecord that works from the file path alone, so no
			// translation state of this instance is used.
			return new SpartanMetaRecord().ClearFromFile(filePath);
		}

		/// <summary>
		/// Translate a given file
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="blockSelect">Blocks to translate. Default is all</param>
		/// <param name="index">Starting record index. 0 is default. Record index is zero based</param>
		/// <param name="numRecords">Maximum number of records to translate starting with index. Default is one(1)</param>
		/// <returns></returns>
		public Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.All, int index = 0, int numRecords = 1)
		{
			Tuple<ServiceReply, IDataFileInfo> oReturn = null;

			var oReply = new ServiceReply();
			var parseResult = ParseResult.NoResult;
			var parseErrors = ParseError.None;

			// One SpartanRecord at index 0 is created up front and put in the returned info, so
			// the caller gets this record even when validation or parsing fails.
			IDataRecordInfo dataRecord = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };
			IDataFileInfo oInfo = new DataFileInfo();
			oInfo.RecordList.Add(dataRecord);

			try
			{
				// Whether this stream is writable decides below whether the .meta file is removed
				// and whether the metadata record is marked read-only.
				using (var fs = OpenFile(fileName))
				{
					// If the manifest check fails, parsing is skipped entirely.
					if (ValidateManifest(fs, dataRecord))
					{
						if (dataRecord.Record is SpartanRecord rec)
						{
							rec.FilePath = fileName;
							// LastModifiedTime holds whole seconds from SlmConstants.Epoch to the
							// file's last write time; the cast to long drops the fraction, so 90.7
							// s becomes 90.
							var fileInfo = new FileInfo(fileName);
							// ReSharper disable once PossibleInvalidOperationException
							rec.LastModifiedTime = (long)(fileInfo.LastWriteTime - SlmConstants.Epoch).TotalSeconds;

							(parseResult, parseErrors) = ParseRecord(fs, rec, blockSelect);

							// Metadata is read after parsing here, while FileToDirectory reads it
							// before; the returned object is only tested for null further down.
							var meta = ReadMetaData(rec, fileName, false);

							oReply.ParseErrors = parseErrors;
							rec.ParseErrors = parseErrors;
							rec.AgencyInfo?.Validate();

							// The .meta side file is removed only after a full-block parse that
							// succeeded or had recoverable errors, and only when the stream is
							// writable. Its contents are then written into the data file itself.
							var deleteMetaFile = blockSelect == SpartanFileBlock.All
								&& (parseResult == ParseResult.Success || parseResult == ParseResult.ParseError)
								&& fs.CanWrite;

							if (deleteMetaFile)
							{
								try
								{
									File.Delete(Path.ChangeExtension(fileName, ".meta"));
								}
								catch (Exception)
								{
									//Ignore.  Did our best to attempt remove the .meta file
								}
							}

							// A stream opened without write access marks the metadata record
							// read-only.
							rec.MetaRec.IsReadOnlyFile = !(fs.CanWrite);

							// The inner CanWrite test repeats one already inside deleteMetaFile,
							// so the write happens exactly when metadata was read and removal of
							// the .meta file was attempted.
							if (null != meta)
							{
								if (deleteMetaFile)
								{
									if (rec.MetaRec is { } tempRec)
									{
										if (fs.CanWrite)
										{
											tempRec.WriteToFile();
										}
									}
								}
							}
						}

						// Success and ParseError both count as translated, the latter as
						// SuccessWithParseError. CriticalError becomes TranslationCriticalFail,
						// and any other result becomes BadFileFormat with the result's name in the
						// message.
						switch (parseResult)
						{
							case ParseResult.Success:
								{
									oReply.Response = ServiceResponse.Success;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString()}";
									break;
								}

							case ParseResult.ParseError:
								{
									oReply.Response = ServiceResponse.SuccessWithParseError;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithParseError.GetLocalizedDisplayString()}";
									break;
								}

							case ParseResult.CriticalError:
								{
									oReply.Response = ServiceResponse.TranslationCriticalFail;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString()}.";
									break;
								}

							default:
								{
									oReply.Response = ServiceResponse.BadFileFormat;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}: {parseResult}.";
									break;
								}
						}
					}
					else
					{
						parseResult = ParseResult.CriticalError;
						// The response code is BadFileFormat, while the message uses the
						// TranslationCriticalFail display text. The reasons from ValidateManifest
						// are in the record's Issues list.
						oReply.Response = ServiceResponse.BadFileFormat;
						oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString()}.";
					}

					fs.Close();
				}
			}
			catch (OutOfMemoryException ex)
			{
				_ = ex.Message;
				oReply.Response = ServiceResponse.OutOfMemoryError;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.OutOfMemoryError.GetLocalizedDisplayString()}.";
			}
			catch (LDRecordSizeException ex)
			{
				// Known exception types map to their own responses: size errors to BadFileFormat,
				// obsolete firmware to ObsoleteFirmware, and parse errors to TranslationFail plus
				// a JSON object with the file and message. Anything else becomes BadFileFormat
				// with the exception text.
				oReply.Response = ServiceResponse.BadFileFormat;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}: {ex.Message}.";
			}
			catch (LDObsoleteFirmwareException ex)
			{
				oReply.Response = ServiceResponse.ObsoleteFirmware;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ObsoleteFirmware.GetLocalizedDisplayString()}: {ex.Message}.";
			}
			catch (ParseException ex)
			{
				oReply.Response = ServiceResponse.TranslationFail;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString()}: {ex.Message}";
				oReply.Json = new JObject()
				{
					{"File",fileName },
					{"Message",ex.Message }
				};
			}
			catch (Exception ex)
			{
				var exceptionMessage = ex.Message;
				oReply.Response = ServiceResponse.BadFileFormat;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}.{Environment.NewLine}{Resources.GIDS_exceptionMessage}: {exceptionMessage}.";
			}
			finally
			{
				// The tuple is built in finally, so whichever branch ran, the caller gets the
				// reply paired with the info that holds the single record.
				oReturn = new Tuple<ServiceReply, IDataFileInfo>(oReply, oInfo);
			}

			return oReturn;
		}

		/// <summary>
		/// Validate manifest record matches expected value
		/// </summary>
		/// <param name="fs"></param>
		/// <param name="record"></param>
		/// <returns></returns>
		public bool ValidateManifest(FileStream fs, IDataRecordInfo record)
		{
			// Passes the wrapped record on, so issues and the accepted manifest land on the
			// SpartanRecord itself.
			return ValidateManifest(fs, record.Record);
		}

		public bool ValidateManifest(FileStream fs, ILDRecord record)
		{
			var headerGood = false;
			// Number of manifest entries covered by the CRC: six for the current layout, lowered
			// to five when a version 1 manifest is accepted.
			var numEntries = 6;
			var parser = new SpartanRecordParser();

			try
			{
				// Reads as many bytes from the start of the file as the current manifest struct
				// occupies, then maps them onto it. If fewer bytes are read, the rest of the
				// buffer stays zero.
				var manifestSize = Marshal.SizeOf(FileManifest);
				var bytes = new byte[manifestSize];
				fs.Position = 0;
				fs.Read(bytes, 0, manifestSize);
				_fileManifest = TaldeFen.ByteArrayToStruct<ManifestBlockSpartan_t>(bytes, 0);

				// A file whose manifest header name differs is rejected without an issue;
				// headerGood stays false.
				if (SpartanConstants.ManifestString == FileManifest.manifestHeader.name)
				{
					var (headerBlockVerified, failMsg) = parser.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader, BlockTagSpartan.Manifest, 1, SpartanConstants.ManifestVersion, VerCompare.GreaterOrEqual);
					// If the header fails the check for ManifestVersion or newer, an exact version
					// 1 header is tried. If that passes, the bytes are remapped onto the V1
					// struct, measHistManifestEntry is reset to an empty entry, the footer's CRC
					// and end tag are taken from their V1 position, and the CRC spans five
					// entries.
					if (!headerBlockVerified)
					{
						(headerBlockVerified, failMsg) = parser.VerifyBlockHeader(record as ISpartanRecord, _fileManifest.blockHeader, BlockTagSpartan.Manifest, 1, 1, VerCompare.Equal);
						if (headerBlockVerified)
						{
							var manifestV1 = TaldeFen.ByteArrayToStruct<ManifestBlockSpartanV1_t>(bytes, 0);
							_fileManifest.measHistManifestEntry = new ManifestEntrySpartan_t();
							_fileManifest.blockFooter.crc = manifestV1.blockFooter.crc;
							_fileManifest.blockFooter.endtag = manifestV1.blockFooter.endtag;
							numEntries = 5;
						}
					}

					if (headerBlockVerified)
					{
						// CRC-16 with seed 0 over the manifest entries only, which begin after the
						// file header and block header. Example: the span is 6 × the entry struct
						// size for the current layout and 5 × for version 1.
						var manifestDataSize = Marshal.SizeOf(typeof(ManifestEntrySpartan_t)) * numEntries;
						var start = SpartanRecordParser.FileHeaderSize + SpartanRecordParser.BlockHeaderSize;
						var computedManifestCrc = Crc.Crc16(0x0000, bytes, start, manifestDataSize);

						var (footerVerified, failMessage) = parser.VerifyBlockFooter(record as ISpartanRecord, _fileManifest.blockFooter, BlockTagSpartan.Manifest, computedManifestCrc);

						// The footer result replaces the header result, so a bad CRC or end tag
						// also fails the manifest.
						headerBlockVerified = footerVerified;
						failMsg = failMessage;
					}
					else
					{
						record.Issues.Add(failMsg);
					}

					if (headerBlockVerified)
					{
						// Only a manifest that passed both checks is copied onto the record, but
						// the instance field keeps whatever was read either way.
						if (record is SpartanRecord rec)
							rec.FileManifest = _fileManifest;
					}
					else
					{
						record.Issues.Add(failMsg);
					}

					headerGood = headerBlockVerified;
				}
			}
			catch (Exception ex)
			{
				// Any exception while reading or mapping is written to the console, and the
				// manifest counts as invalid.
				Console.WriteLine(ex.Message);
			}

			return headerGood;
		}

		public (ParseResult result, ParseError errors) ParseRecord(Stream fs, SpartanRecord dataRec, SpartanFileBlock blockSelect)
		{
			// Uses the manifest stored by the last ValidateManifest call on this instance, so that
			// call must come first for the same file.
			var parser = new SpartanRecordParser();

			return parser.Translate(fs, dataRec, FileManifest, blockSelect);
		}

		/// <summary>
		/// Translate a given file to a directory
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="directory">Directory to translate file to</param>
		/// <returns></returns>
		public Tuple<ServiceReply, IDataFileInfo> FileToDirectory(string fileName, string directory)
		{
			Tuple<ServiceReply, IDataFileInfo> oReturn = null;

			var oReply = new ServiceReply();
			var parseResult = ParseResult.NoResult;
			var parseErrors = ParseError.None;
			var manifestParseSucceeded = false;
			string failMsg = string.Empty;

			// As in TranslateFile, one record at index 0 is always returned, even on failure.
			IDataRecordInfo dataRecord = new DataRecordInfo(new SpartanRecord(100000)) { Index = 0 };
			IDataFileInfo oInfo = new DataFileInfo();
			oInfo.RecordList.Add(dataRecord);

			try
			{
				using (var fs = OpenFile(fileName))
				{
					manifestParseSucceeded = ValidateManifest(fs, dataRecord);
					if (manifestParseSucceeded)
					{
						if (dataRecord.Record is SpartanRecord rec)
						{
							rec.FilePath = fileName;
							var fileInfo = new FileInfo(fileName);
							// ReSharper disable once PossibleInvalidOperationException
							rec.LastModifiedTime = (long)(fileInfo.LastWriteTime - SlmConstants.Epoch).TotalSeconds;

							// Metadata is loaded before parsing here, and its return value is not
							// kept.
							ReadMetaData(rec, fileName, false);

							(parseResult, parseErrors) = ParseRecord(fs, rec, SpartanFileBlock.All);

							oReply.ParseErrors = parseErrors;
							rec.ParseErrors = parseErrors;
							rec.AgencyInfo?.Validate();

							// Subfiles are written only after a parse with no errors. A ParseError
							// result is still reported as SuccessWithParseError, but nothing is
							// extracted.
							if (ParseResult.Success == parseResult)
							{
								// DataFileName comes from the file contents, so the folder it
								// names must resolve inside the target directory. Otherwise the
								// InvalidDataException is caught below and reported as
								// BadFileFormat with its text.
								if (!IsPathInsideDirectory(directory, Path.Combine(directory, rec.DataFileName)))
									throw new InvalidDataException("Data file name [" + rec.DataFileName + "] does not resolve inside the output directory.");

								// Each section goes into the folder named after DataFileName,
								// copied from its manifest offset and length: the overall block as
								// OVERALL.BIN, the session log as SLOG, the time history as
								// TIMEHIST and the notes as NOTE. A section whose length is zero
								// or less is skipped.
								Directory.CreateDirectory(Path.Combine(directory, rec.DataFileName)); //Create the data directory if it does not already exist

								if (rec.FileManifest.overallManifestEntry.length > 0)
								{
									var outPath = Path.Combine(directory, rec.DataFileName, "OVERALL.BIN");
									var startPos = rec.FileManifest.overallManifestEntry.startOffset;
									var length = rec.FileManifest.overallManifestEntry.length;
									WriteSubfile(fs, outPath, startPos, length);
								}
								if (rec.FileManifest.sessionLogManifestEntry.length > 0)
								{
									var outPath = Path.Combine(directory, rec.DataFileName, "SLOG");
									var startPos = rec.FileManifest.sessionLogManifestEntry.startOffset;
									var length = rec.FileManifest.sessionLogManifestEntry.length;
									WriteSubfile(fs, outPath, startPos, length);
								}
								if (rec.FileManifest.timeHistManifestEntry.length > 0)
								{
									var outPath = Path.Combine(directory, rec.DataFileName, "TIMEHIST");
									var startPos = rec.FileManifest.timeHistManifestEntry.startOffset;
									var length = rec.FileManifest.timeHistManifestEntry.length;
									WriteSubfile(fs, outPath, startPos, length);
								}
								if (rec.FileManifest.notesManifestEntry.length > 0)
								{
									var outPath = Path.Combine(directory, rec.DataFileName, "NOTE");
									var startPos = rec.FileManifest.notesManifestEntry.startOffset;
									var length = rec.FileManifest.notesManifestEntry.length;
									WriteSubfile(fs, outPath, startPos, length);
								}
								// Sound records are read from wherever the stream stands after the
								// copies above, or after parsing if none ran, so the order of
								// these blocks matters. Each record is a file info header, then a
								// block header, then block data and footer.
								if (rec.FileManifest.soundRecordsManifestEntry.length > 0)
								{
									var fileHeader = fs.ReadStruct<FileInfoHeaderSpartan_t>();
									var parser = new SpartanRecordParser();
									var recIndex = 0;
									// Continues while headers carry the SREC name and the expected
									// tag; any other header ends the loop without recording an
									// issue.
									while (fileHeader.name.StartsWith("SREC") && fileHeader.tag == 730000008)
									{
										// The number after SREC, up to the first dot, names the
										// output: SREC3.wav gives 3, and SREC3.wav is written. A
										// name with no readable number takes one more than the
										// previous record's number, so a first unnumbered record
										// gets 1.
										if (!(fileHeader.name.Length > "SREC".Length && int.TryParse(fileHeader.name.Substring("SREC".Length).Split('.')[0], out var fileIndex)))
										{
											fileIndex = recIndex + 1;
										}
										recIndex = fileIndex;
										var soundBlockHeader = fs.ReadStruct<BlockHeaderSpartan_t>();
										var (soundBlockHeaderVerified, msg) = parser.VerifyBlockHeader(soundBlockHeader, rec, BlockTagSpartan.SoundRecords);

										// A sound block header that fails verification stops
										// extraction and is added to the record's issues.
										manifestParseSucceeded = soundBlockHeaderVerified;
										failMsg = msg;
										if (manifestParseSucceeded)
										{
											var outPath = Path.Combine(directory, rec.DataFileName, "SREC" + recIndex + ".wav");
											// Copies the block data plus its footer, starting just
											// after the block header. This leaves the stream at
											// the end of the copied bytes, where the next file
											// info header is read.
											WriteSubfile(fs, outPath, (int)fs.Position, soundBlockHeader.length + Marshal.SizeOf(typeof(BlockFooterSpartan_t)));
										}
										else
										{
											rec.Issues.Add(failMsg);
											break;
										}

										// Stops at end of file, so no header is read past the last
										// record.
										if (fs.Position >= fs.Length)
											break;
										fileHeader = fs.ReadStruct<FileInfoHeaderSpartan_t>();
									}

								}
							}
						}

						switch (parseResult)
						{
							case ParseResult.Success:
								{
									oReply.Response = ServiceResponse.Success;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.Success.GetLocalizedDisplayString()}";
									break;
								}

							case ParseResult.ParseError:
								{
									oReply.Response = ServiceResponse.SuccessWithParseError;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.SuccessWithParseError.GetLocalizedDisplayString()}";
									break;
								}

							case ParseResult.CriticalError:
								{
									oReply.Response = ServiceResponse.TranslationCriticalFail;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString()}.";
									break;
								}

							default:
								{
									oReply.Response = ServiceResponse.BadFileFormat;
									oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}: {parseResult}.";
									break;
								}
						}
					}
					else
					{
						parseResult = ParseResult.CriticalError;
						// As in TranslateFile, a failed manifest gives BadFileFormat with the
						// critical-failure text, and nothing is written to the directory.
						oReply.Response = ServiceResponse.BadFileFormat;
						oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationCriticalFail.GetLocalizedDisplayString()}.";
					}

					fs.Close();
				}
			}
			catch (OutOfMemoryException ex)
			{
				_ = ex.Message;
				oReply.Response = ServiceResponse.OutOfMemoryError;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.OutOfMemoryError.GetLocalizedDisplayString()}.";
			}
			catch (LDRecordSizeException ex)
			{
				oReply.Response = ServiceResponse.BadFileFormat;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}: {ex.Message}.";
			}
			catch (LDObsoleteFirmwareException ex)
			{
				oReply.Response = ServiceResponse.ObsoleteFirmware;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.ObsoleteFirmware.GetLocalizedDisplayString()}: {ex.Message}.";
			}
			catch (ParseException ex)
			{
				oReply.Response = ServiceResponse.TranslationFail;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.TranslationFail.GetLocalizedDisplayString()}: {ex.Message}";
				oReply.Json = new JObject()
				{
					{"File",fileName },
					{"Message",ex.Message }
				};
			}
			catch (Exception ex)
			{
				var exceptionMessage = ex.Message;
				oReply.Response = ServiceResponse.BadFileFormat;
				oReply.Message = $"{Resources.GIDS_translateFile}: [{Path.GetFileName(fileName)}]: {ServiceResponse.BadFileFormat.GetLocalizedDisplayString()}.{Environment.NewLine}{Resources.GIDS_exceptionMessage}: {exceptionMessage}.";
			}
			finally
			{
				oReturn = new Tuple<ServiceReply, IDataFileInfo>(oReply, oInfo);
			}

			return oReturn;
		}

		private static bool IsPathInsideDirectory(string baseDir, string path)
		{
			// Both paths are made absolute, resolving .. segments, with an empty path meaning the
			// current directory; trailing separators are then dropped, and equal paths count as
			// inside.
			var fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir));
			var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
			if (string.Equals(fullBase, fullPath, StringComparison.Ordinal))
				return true;
			// A root such as C:\ keeps its separator after trimming, so no second one is added.
			// Requiring base plus separator means C:\Data accepts C:\Data\x but not C:\Data2\x.
			// The ordinal comparison treats a difference in letter case as outside.
			var prefix = fullBase.EndsWith(Path.DirectorySeparatorChar) ? fullBase : fullBase + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(prefix, StringComparison.Ordinal);
		}

		private void WriteSubfile(FileStream fileToRead, string fileToWrite, int startOffset, int length)
		{
			var buffer = new byte[1024];
			fileToRead.Seek(startOffset, SeekOrigin.Begin);

			// Copies length bytes from startOffset of the source into the target, 1024 at a time;
			// when every read is filled, 2500 bytes go as 1024, 1024 and 452. FileMode.Create
			// replaces any existing file of that name, and the source is left just past the copied
			// bytes.
			var write = new FileStream(fileToWrite, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);

			var i = 0;
			while (i < length)
			{
				var thisReadSize = Math.Min(length - i, buffer.Length);
				var bytesRead = fileToRead.Read(buffer, 0, thisReadSize);
				write.Write(buffer, 0, bytesRead);
				i += buffer.Length;
			}

			write.Close();
		}
	}
}
