/*
 * Builds a multi-sheet Excel export of one Spartan record: a summary sheet, a settings sheet, a
 * session log, an optional OBA sheet and the time history. CreateWorkbook first writes an empty
 * package with custom styles through the Open XML SDK, then reopens the same file with ClosedXML
 * and calls the sheet builders in a fixed order. Each section builder takes a start row and
 * returns the next free row, so sections stack without overlapping. Time histories below
 * SaxThreshold are written cell by cell through ClosedXML. Longer ones get header-only sheets that
 * are saved first, and their rows are then streamed into the saved package with OpenXmlReader and
 * OpenXmlWriter. Most builders catch and drop their own exceptions, so a failing section stops
 * early and keeps the rows it has already written.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;
using System.Data;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.PrileNix {
	/// <summary>
	/// Spartan-specific export over an ISpartanRecord. Record supplies every value written.
	/// Inherited helpers such as AddSummaryRow, AddSectionHeadingRow, MarkRowAsSectionHeader and
	/// LimitWorksheetNameLength do the cell work. The overrides here decide layout, labels, and
	/// which rows appear for the record's settings.
	/// </summary>
	public class SpartanXlsxExport : XlsxExportBase<ISpartanRecord>, ISpartanXlsxExport {
		/// <summary>
		/// Set to "Spartan" by the constructor and used as the first word of the summary and OBA
		/// sheet titles.
		/// </summary>
		private readonly string _modelName;
		/// <summary>
		/// Resolves localized and English worksheet names and finds marker cells. The marker
		/// methods call it directly, so it must be set whenever the record carries markers.
		/// </summary>
		private INotes? _notesUtility;
		/// <summary>
		/// First row from which CreatePropertiesSheet re-aligns column 3 to the left. The
		/// constructor sets it to 0, and that re-alignment runs only while the value is positive.
		/// </summary>
		protected int _overallSettingsRow;
		private readonly string _cr = Environment.NewLine;

		/// <summary>
		/// Set by WriteTimeHistoryViaSax to LDConstants.Epoch plus the record's StartTimeSeconds,
		/// before any rows are streamed.
		/// </summary>
		public DateTime StartTime { get; set; }

		#region Property Implementation
		/// <summary>
		/// Show or hide the OBA and OV columns
		/// </summary>
		public bool ShowTimeHistoryObaOverloadColumn { get; set; } = false;

		/// <summary>
		/// Weighting used in calculating TWA time history data
		/// </summary>
		public string? RmsWeight { get; set; }

		public string? PeakWeight { get; set; }

		/// <summary>
		/// Detector selection for RMS time history values
		/// </summary>
		public string? Detector { get; set; }

		/// <summary>
		/// Detector selection as string
		/// </summary>
		public string? DetectorLong { get; set; }

		/// <summary>
		/// Outputs an Excel file without the TIME_HISTORY tab rows.
		/// </summary>
		public bool NoTableOutput { get; set; } = false;
		/// <summary>
		/// Column number for Bump column
		/// </summary>
		public int BumpColumn { get; set; }
		/// <summary>
		/// Column number for Motion column
		/// </summary>
		public int MotionColumn { get; set; }
		/// <summary>
		/// Column number for Band column
		/// </summary>
		public int BandColumn { get; set; }

		#endregion

		/// <summary>
		/// Fill colours for the A, C and Z value columns in AddAnyData, used by index 0, 1 and 2 in
		/// that order. The list must keep at least three entries or the shading step throws.
		/// </summary>
		readonly IList<XLColor> _weightShadings = new List<XLColor> { XLColor.FloralWhite, XLColor.Azure, XLColor.GhostWhite };

		/// <summary>
		/// Passes name, data store, options and record to the base class and keeps the notes
		/// utility for marker placement. The model name and the settings-row start are fixed here
		/// rather than taken from the arguments.
		/// </summary>
		public SpartanXlsxExport(string name, IDataStoreProvider dataStoreProvider, INotes notesUtility, IPersistenceManager options, ISpartanRecord record)
			: base(name, dataStoreProvider, options, record) {
			_modelName = "Spartan";
			_notesUtility = notesUtility;

			_overallSettingsRow = 0;
		}

		/// <inheritdoc/>
		public override string CreateWorkbook(Object ? saxLock) {
			// Returns the path of the finished file, which CreateEmptyWorkbook fills in through
			// ref. The Open XML document is disposed before ClosedXML opens the same path. That
			// order puts the styles from AddCustomStyles on disk before ClosedXML loads the file.
			string outFile = string.Empty;

			using (SpreadsheetDocument spreadsheet = CreateEmptyWorkbook(ref outFile)) {
				AddCustomStyles(spreadsheet);
			}

			DataTable toDt = null;
			using (var wb = new XLWorkbook(outFile, XLEventTracking.Disabled)) {
				CreateSummarySheet(wb);
				CreatePropertiesSheet(wb);
				CreateSessionLogSheet(wb);
				CreateObaSheet(wb);

				// With no time history entries, no time history sheet is added and the workbook is
				// saved as it is. Below SaxThreshold, the whole sheet is built in memory.
				// Otherwise only header rows are created here, and the data rows are written later
				// by streaming into the saved file.
				if (Record.TimeHistory.Count > 0) {
					if (Record.TimeHistory.Count < SpartanConstants.SaxThreshold) {
						toDt = CreateTimeHistorySheet(wb);
						wb.SaveAs(outFile);
					} else {
						toDt = SetupTimeHistoryForSax(wb);
						// This save must come before WriteTimeHistoryViaSax, which reopens the
						// file by path and finds the header-only sheets by name. ClosedXML does
						// not save again after streaming, so the streamed rows are the final
						// content on disk.
						wb.SaveAs(outFile);

						// Streaming is serialised across callers that share the lock object; with
						// no lock supplied it runs under a lock local to this call.
						lock (saxLock ?? new object()) {
							WriteTimeHistoryViaSax(toDt, outFile);
						}
					}
				} else
					wb.SaveAs(outFile);
			}

			return outFile;
		}

		/// <inheritdoc/>
		public override void CreateSummarySheet(XLWorkbook wb) {
			// Sheet-wide five-significant-digit format and right alignment are set first, so
			// section cells inherit them unless a section overrides them. The sections follow in a
			// fixed order: title, measurement notes, virtual dosimeters, overall measurement,
			// meter information and the any-data block. Each one starts at the row the previous
			// one returned, and one blank row follows each section.
			var ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_summary));
			ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
			ws.Column(1).Style.Alignment
					.SetHorizontal(XLAlignmentHorizontalValues.Left)
					.Font.SetBold();
			ws.SheetView.FreezeRows(1);

			var r = 1;
			var c = 1;

			var title = $"{_modelName} {Record.Model} {Resources.GIDS_summary}";
			AddSheetHeaderRow(ws, r, c, title, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			//Measurement Notes
			r = AddMeasurementNotesSection(ws, r, c, Resources.GIDS_measurementNotes);
			r++;

			//Virtual Dosimeters
			r = AddVirtualDosimetersSection(ws, r, c, Resources.GIDS_virtualDosimeters);
			r++;

			//Overall Measurement
			r = AddOverallMeasurementSection(ws, r, c, Resources.GIDS_overallMeasurement);
			r++;

			//Meter General Information
			r = AddMeterGeneralInfoSection(ws, r, c, Resources.GIDS_meterGeneralInformation);
			r++;

			//Any Data
			r = AddAnyDataSection(ws, r, c, Resources.GIDS_anyData);
			r++;

			ws.Column(1).Width = 25;
			ws.Columns(2, 4).Width = 20;
			ws.Columns(5, 8).Width = 16;

			AutoFitNotesRow(ws);
			ws.Column(1).Style.Font.Bold = true;

			// Selecting a cell away from the data makes the sheet open with cell (1, 6) active.
			ws.Cell(1, 6).Select();
		}

		/// <inheritdoc/>
		public virtual void CreatePropertiesSheet(XLWorkbook wb) {
			// Builds the settings sheet: system settings, then measurement settings. The sheet
			// default is left alignment. After the measurement block is written, its columns 2 to
			// SpreadsheetDefaultLastColumn are switched to right alignment, from startRow down to
			// the row the block returned.
			var ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_settings));
			ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			ws.Column(1).Style
				.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left)
				.Font.SetBold();
			ws.SheetView.FreezeRows(1);

			var r = 1;
			var c = 1;

			// The title comes from the full model string for the record's meter type, not from
			// _modelName as on the summary sheet.
			var title = TaldeFen.GetFullModelString(TaldeFen.GetMeterTypeFromModel(Record.Model)) + " " + Resources.GIDS_settings;
			AddSheetHeaderRow(ws, r, c, title, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			//System Settings
			r = AddSystemSettingsSection(ws, r, c);
			r++;

			//Measurement Settings
			var startRow = r;

			r = AddMeasurementSettingsSection(ws, r, c);

			ws.Range(startRow, 2, r, SpartanConstants.SpreadsheetDefaultLastColumn).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);

			if (0 < _overallSettingsRow) {
				// reset back to decimal for N/A or other
				ws.Range(_overallSettingsRow, 3, r, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			}

			ws.Column(1).Width = 26;
			ws.Column(2).Width = 20;
			ws.Columns(3, 5).Width = 12;

			ws.Cell(1, 6).Select();
		}

		/// <inheritdoc/>        
		public override void CreateSessionLogSheet(XLWorkbook wb) {
			// Builds the session log sheet with one row per Record.SessionLog entry, under a title
			// row and a frozen header row. includeSnd adds the sound-record and duration columns,
			// which makes lc 6 instead of 4. The notes column z equals lc, so notes always follow
			// the last data column.
			var ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_SESSION_LOG));
			var includeSnd = Record.MeterType.Is730() || Record.MeasSettings.EventSoundRecEnable == PropOnOff_t.PROP_ON;
			int lc = includeSnd ? 6 : 4;

			ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
			// Every row gets height 20 except the header in row 2. FreezeRows(2) keeps both the
			// title and the header in view.
			ws.RowHeight = 20;
			ws.Row(2).Height = 15;
			ws.Cell(1, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			ws.Column(1).Style.Font.SetBold();
			ws.SheetView.FreezeRows(2);

			var r = 1;
			var c = 1;

			var name = Record.GetFullModelString() + " " + Resources.GIDS_SESSION_LOG;
			AddSheetHeaderRow(ws, r, c, name, lc);
			r++;

			//Notes
			var datetime = AddPadding(Resources.GIDS_dateTime, 15) ?? "";
			var recordtype = AddPadding(Resources.GIDS_recordType, 8) ?? "";
			var cause = AddPadding(Resources.GIDS_cause, 8) ?? "";
			var soundRec = includeSnd ? AddPadding(Resources.GIDS_SOUND_RECORD, 8) ?? "" : "";
			var duration = includeSnd ? AddPadding(Resources.GIDS_Duration, 8) ?? "" : "";
			AddSummaryRow(ws, r, c, datetime, recordtype, cause, soundRec, duration, "", "", "", "", "", "");

			// PadRight(80) makes the notes header at least 80 characters long. AdjustToContents at
			// the end therefore sizes the notes column at least that wide.
			var notes = AddPadding(Resources.GIDS_NOTES, 8)!.PadRight(80);
			int z = lc;
			AddSummaryRow(ws, r, z, notes, "", "", "", "", "", "", "", "", "", "");
			ws.Column(z).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			MarkRowAsSectionHeader(ws, r, c, lc, false);
			r++;

			// An exception here ends the loop but keeps the rows already written. The column
			// sizing and cell selection below still run.
			try {
				var dataList = Record.SessionLog;
				var soundData = Record.GetAudioData();
				// i is the zero-based position in SessionLog and the key into SessionLogNotes.
				// Notes therefore line up with log rows by order, not by timestamp.
				uint i = 0;

				foreach (var row in dataList) {
					// First column - Time Stamp
					datetime = DateTimeOffset.FromUnixTimeSeconds(row.Timestamp).ToString("yyyy/MM/dd HH:mm:ss");

					// Second column - Record Type
					recordtype = row.Type;

					// Third column - Cause
					cause = row.Cause;

					// A positive Number marks a row that has a sound recording. Its label is the
					// localized text plus the number with no decimals.
					soundRec = row.Number > 0
						? $"{Resources.GIDS_SOUND_RECORD} {row.Number:0}"
						: string.Empty;

					duration = string.Empty;
					if (!string.IsNullOrEmpty(soundRec)) {
						// Audio entries are keyed by the zero-based number as a string, while row
						// numbers start at 1, so Number 3 looks up key "2". "length" is in
						// milliseconds, so 65000 is shown as 00:01:05. Missing audio data, a
						// missing key or a missing "length" leaves the duration empty.
						var n = (row.Number - 1).ToString();
						if (soundData != null && soundData.ContainsKey(n) && ((JObject)soundData[n]!).ContainsKey("length")) {
							duration = TimeSpan.FromMilliseconds((long)soundData[n]!["length"]!).ToString("hh\\:mm\\:ss");
						}
					}

					AddSummaryRow(ws, r, c, datetime, recordtype, cause, soundRec, duration, "", "", "", "", "", "");
					// Sound-record cells in column 4 are underlined and coloured so they look like
					// links.
					if (!string.IsNullOrEmpty(soundRec)) {
						var cell = ws.Cell(r, 4);
						cell.Style.Font.SetUnderline()
								.Font.SetFontColor(XLColor.FromHtml("#29467F"));
					}

					if (Record.SessionLogNotes != null && Record.SessionLogNotes.TryGetValue(i, out string note))
						AddSummaryRow(ws, r, z, note, "", "", "", "", "", "", "", "", "", "");
					r++;
					i++;
				}
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			// Column sizing runs after all rows exist, so widths cover the longest timestamp, note
			// and padded header.
			ws.Columns().AdjustToContents();
			ws.Cell(1, 6).Select();
		}

		/// <inheritdoc/>
		public override void CreateObaSheet(XLWorkbook wb) {
			// Adds the OBA sheet only when OBA is enabled and band data exists; otherwise no sheet
			// is added. Three rows follow the band header: the Leq of each band, then the maximum
			// and minimum, with NumOba values from column 2 onward. Exceptions are swallowed, so a
			// failure can leave a partly filled sheet.
			try {
				// make sure data exists
				Record.GetOverallDataJson();

				if (Record.ObaEnabled && Record.ObaData.oba != null) {

					var ws = wb.Worksheets.Add(LimitWorksheetNameLength("OBA"));
					ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
					ws.RowHeight = 20;
					ws.Row(2).Height = 15;
					ws.Cell(1, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
					ws.Column(1).Style.Font.SetBold();
					ws.SheetView.FreezeRows(2);

					int r = 1, c = 1;

					// Title line
					var title = $"{_modelName} {Record.Model} {Resources.GIDS_obaSummary}";
					AddSheetHeaderRow(ws, r, c, title, SpartanConstants.SpreadsheetDefaultLastColumn);
					r++;

					// InsertParseErrorRow returns r unchanged when there is no OBA parse error, or
					// a later row after it writes an error row. Data is written only when no error
					// row was inserted, unless the Debugging/ShowOmittedData option is on. In that
					// case the data starts below the error row.
					int startRow = InsertParseErrorRow(ws, ParseError.OBA, r);
					if (startRow == r || _options.Get<bool>("Debugging", "ShowOmittedData", false)) {
						r = startRow;
						const int LAST_COLUMN = 11;

						// Eleven header cells: the label, nine band centre frequencies from 32 to
						// 8000, and the "Hz" unit cell, which matches LAST_COLUMN.
						AddSummaryRow(ws, r, c, AddPadding(Resources.GIDS_metrics, 2),
							AddPadding("32", 5), AddPadding("63", 5), AddPadding("125", 5), AddPadding("250", 5),
							AddPadding("500", 5), AddPadding("1000", 5), AddPadding("2000", 5), AddPadding("4000", 5),
							AddPadding("8000", 5), AddPadding("Hz", 1));
						MarkRowAsSectionHeader(ws, r, c, LAST_COLUMN,
							false);

						r++;
						var j = 0;

						var markerRow = r;
						var col = c + 1;
						var dataCol = col;
						var total = Record.RunTimeSeconds;
						var wt = (int)SpartanWeighting.Z;
						const int TWF = -1;
						const string DET = "eq";
						var leqHdr = SlmLegacy.MakeLWeightDetectorString(wt, TWF, DET);
						var colHdr = $"OBA {leqHdr} (dB)";
						ws.Cell(r, c).SetValue(colHdr);
						LevelTs_t lvl;
						j = 0;
						dataCol = col;
						while (j < SpartanConstants.NumOba) {
							lvl = Record.ObaData.oba[j].linear;
							// The band's linear level is divided by the run time in seconds and
							// then converted to dB. A zero run time gives 0, and any result that
							// is not above 0 dB is left blank rather than written as a number.
							var decibels = total > 0 ? (lvl.level / (float)total).ToDecibels() : 0;
							var toString = decibels > 0 ? Record.FormatValue(decibels, 1, 999) : string.Empty;
							ws.Cell(r, dataCol).SetValue(toString);

							j++;
							dataCol++;
						}

						// dataCol is already one past the last band here, so the right-alignment
						// range below reaches one column past the data.
						var lastCol = dataCol;

						// Leq subscript
						CellSubscript(ws.Cell(r, c), 7, 2, 9);

						r++;
						// twf is fixed to Slow. The max and min rows therefore take their band
						// levels from each band's slow detector, and their headers are built with
						// that same time weighting.
						var twf = (int)DetectorSelect.Slow;
						leqHdr = SlmLegacy.MakeLWeightDetectorString(wt, twf, "max");
						colHdr = $"OBA {leqHdr} (dB)";
						ws.Cell(r, c).SetValue(colHdr);

						j = 0;
						dataCol = col;
						while (j < SpartanConstants.NumOba) {
							switch (twf) {
								case (int)DetectorSelect.Slow:
									lvl = Record.ObaData.oba[j].slow;
									break;
								case (int)DetectorSelect.Fast:
									lvl = Record.ObaData.oba[j].fast;
									break;
								default:
									lvl = Record.ObaData.oba[j].impulse;
									break;
							}

							// Unlike the Leq row, max and min are converted to dB directly,
							// without dividing by the run time.
							var decibels = lvl.max.ToDecibels();
							var toString = decibels > 0 ? Record.FormatValue(decibels, 1, 999) : string.Empty;
							ws.Cell(r, dataCol).SetValue(toString);

							j++;
							dataCol++;
						}

						// Smax subscript
						CellSubscript(ws.Cell(r, c), 7, 3, 9);

						r++;
						leqHdr = SlmLegacy.MakeLWeightDetectorString(wt, twf, "min");
						colHdr = $"OBA {leqHdr} (dB)";
						ws.Cell(r, c).SetValue(colHdr);

						j = 0;
						dataCol = col;
						while (j < SpartanConstants.NumOba) {
							switch (twf) {
								case (int)DetectorSelect.Slow:
									lvl = Record.ObaData.oba[j].slow;
									break;
								case (int)DetectorSelect.Fast:
									lvl = Record.ObaData.oba[j].fast;
									break;
								default:
									lvl = Record.ObaData.oba[j].impulse;
									break;
							}

							var decibels = lvl.min.ToDecibels();
							var toString = decibels > 0 ? Record.FormatValue(decibels, 1, 999) : string.Empty;
							ws.Cell(r, dataCol).SetValue(toString);

							j++;
							dataCol++;
						}

						// Smin subscript
						CellSubscript(ws.Cell(r, c), 7, 3, 9);

						r++;

						// deselect OBA cells
						ws.Cell(1, 12).Select();

						// Now left justify the data names and right align the values
						ws.Range(markerRow, c, r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
						ws.Range(markerRow, col, r, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
					}
				}
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}
		}
		/// <inheritdoc/>
		public override DataTable CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory) {
			// Builds the time history sheet in memory for records below SaxThreshold. The
			// DataTable only supplies the header names and is returned to the caller. Values go
			// straight into cells from the entries of GetTimeHistoryRecords730. Each entry becomes
			// one row from row 2 on: a START, STOP or PAUSE label in column 1, the timestamp in
			// column 2, and metrics at their mapped Column + 1.
			DataTable toDt = null;
			IList<string[]> toData = new List<string[]>();

			try {
				// First build the data table for the time history from the time history data and meta mapping
				var bytes = Record.GetTimeHistoryRecords730();
				var historyEntries = bytes.Item2;
				toDt = BuildTimeHistoryDataTable();

				// Create a worksheet with the data table
				var ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_TIME_HISTORY));
				var r = 1;
				var c = 1;

				// Right direction for excel
				ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_SIGNIFICANT_DIGITS)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);

				// ClosedXML Core IssueColor: https://github.com/ClosedXML/ClosedXML/issues/1696
				// Workaround: Covert headers to array so we can use .ToArray(),
				toData.Add(toDt.Columns.Cast<DataColumn>().Select(x => x.ColumnName)
							   .ToArray());
				var rng = ws.Cell(r, c).InsertData(toData);

				// Marking the inserted range as text keeps headers that look numeric, such as band
				// names, from being converted.
				rng.SetDataType(XLDataType.Text);

				// lc is the last header column, the markers column added last by
				// BuildTimeHistoryDataTable.
				var lc = rng.LastColumn().ColumnNumber();
				MarkRowAsSectionHeader(ws, r, c, lc, false);
				r++;
				ws.Columns().AdjustToContents(1, 1);
				ws.SheetView.FreezeRows(1);

				// Flag columns are the mapping's Column plus 1, because Excel columns are 1-based.
				// When a metric is missing from the mapping, the ?? 0 makes the result 1, the
				// record-type column.
				var bumpColumn = (int)(Record.MetricMetaMapping.FirstOrDefault(x => x.Id == MetricId.Bump)?.Column ?? 0) + 1;
				var motionColumn = (int)(Record.MetricMetaMapping.FirstOrDefault(x => x.Id == MetricId.Motion)?.Column ?? 0) + 1;
				var bandColumn = (int)(Record.MetricMetaMapping.FirstOrDefault(x => x.Id == MetricId.Overload)?.Column ?? 0) + 1;
				var r1 = r;

				// These counters are shared with CheckForMotion across the loop. numOffPeriods
				// counts rows since the last motion row. lastMotionRow is that row and starts at
				// 2. overloadStreak counts consecutive overload rows whose first cell was empty.
				int numOffPeriods = 0;
				int lastMotionRow = 2;
				int overloadStreak = 0;
				float timeHistPeriod = Record.GetDurationPeriod(Record.MeasSettings.TimeHistoryPeriod);
				// NoMotionWarningPeriod is scaled by rows per minute. With a 1 s period and 60
				// seconds per minute the factor is 60, so a setting of 5 gives a threshold of 300
				// rows. A 120 s period casts the factor to 0, so the threshold is 0 and any single
				// row without motion exceeds it.
				int offPeriodThreshold = SpartanG4Options.NoMotionWarningPeriod * (int)(LDConstants.SecondsPerMinute / timeHistPeriod);

				foreach (var th in historyEntries) {
					var isOffPeriodStart = false;

					// first column - start-stop-pause
					c = 2;
					// START is tested before STOP and PAUSED, so an entry carrying more than one
					// of these flags gets only the first matching label.
					if (th.Flags.HasFlag(TimeHistoryFlags.START))
						ws.Cell(r, 1).SetValue(Resources.GIDS_START).Style.Font.SetBold();
					else if (th.Flags.HasFlag(TimeHistoryFlags.STOP)) {
						// A STOP row ends the current run without motion: CheckForMotion is called
						// to shade it. The row itself gets no metrics or flag marks, because
						// isOffPeriodStart skips that block.
						isOffPeriodStart = true;
						ws.Cell(r, 1).SetValue(Resources.GIDS_stop1).Style.Font.SetBold();

						CheckForMotion(ws, r, motionColumn, offPeriodThreshold, ref numOffPeriods, ref lastMotionRow);
					} else if (th.Flags.HasFlag(TimeHistoryFlags.PAUSED))
						ws.Cell(r, 1).SetValue(Resources.GIDS_pause).Style.Font.SetBold();

					// second column - timestamp
					ws.Cell(r, c++).SetValue(TaldeFen.GetFormattedDateTime(th.Timestamp));

					// Numeric metrics read X21MetricsList and all other metrics read
					// X21SpecialList, both at MetricListIndex. An index past the end of its list
					// leaves the cell empty.
					if (!isOffPeriodStart) {
						foreach (var metric in Record.MetricMetaMapping.OrderBy(m => m.Column)) {
							if (metric.DataType.IsNumericHash() && th.X21MetricsList.Count > metric.MetricListIndex) {
								ws.Cell(r, (int)metric.Column + 1).SetValue(th.X21MetricsList[metric.MetricListIndex]);
							} else if (!metric.DataType.IsNumericHash() && th.X21SpecialList.Count > metric.MetricListIndex) {
								ws.Cell(r, (int)metric.Column + 1).SetValue(th.X21SpecialList[metric.MetricListIndex]);
							}
						}

						if (th.Flags.HasFlag(TimeHistoryFlags.BUMP)) {
							ws.Cell(r, bumpColumn).SetValue("✓");
							// ExcludeBumpedData only adds an orange fill to the bump cell; the
							// row's values are still written.
							if (SpartanG4Options.ExcludeBumpedData)   // gray out bumped data
							{
								ws.Range(r, bumpColumn, r, bumpColumn).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 153, 0));
							}
						}

						// A motion row closes the run of rows without motion, and each row without
						// motion adds one to that run. The shading decision is made in
						// CheckForMotion.
						if (th.Flags.HasFlag(TimeHistoryFlags.MOTION)) {
							ws.Cell(r, motionColumn).SetValue("✓");
							CheckForMotion(ws, r, motionColumn, offPeriodThreshold, ref numOffPeriods, ref lastMotionRow);
						} else
							numOffPeriods++; // in middle of non-motion event, so record one

						// Overload rows get a check mark in the band column and a dark red first
						// cell. The grey "overload" label is written only on the first row of a
						// streak, and only where column 1 has no START, STOP or PAUSE label. Any
						// row without the flag resets the streak.
						if (th.Flags.HasFlag(TimeHistoryFlags.OVERLOAD)) {
							ws.Cell(r, bandColumn).SetValue("✓");
							ws.Cell(r, 1).Style.Fill.SetBackgroundColor(XLColor.DarkRed)
								.Font.SetFontColor(XLColor.White);

							if (ws.Cell(r, 1).GetValue<string>() == string.Empty) {
								overloadStreak++;
								if (overloadStreak == 1) // first                        
									ws.Cell(r, 1).SetValue(Resources.GIDS_overload)
										.Style.Font.SetFontColor(XLColor.LightGray)
										.Font.SetFontSize(10);
							}
						} else
							overloadStreak = 0;
					}

					r++;
				}

				// Now right align the data and left justify the last column
				var lastRow = r - 1;
				ws.Range(1, lc, lastRow, lc).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
				ws.Range(r1, 3, lastRow, lc - 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
				ws.Range(1, lc, lastRow, lc).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

				// Selecting the last header cell sets which cell is active when the sheet opens.
				ws.Cell(1, toDt.Columns.Count).Select();

				// Now we can make the comments the notes
				if (Record.HasComments || Record.HasNotes) {
					ApplySpartanTimeHistComments(wb);
				}

			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return toDt;

		}

		/// <summary>
		/// Checks the X21 two integer count to detected if in an off period - no motion
		/// Sets the shading if in a motion - off period
		/// </summary>
		/// <param name="ws"></param>
		/// <param name="row"></param>
		/// <param name="column"></param>
		/// <param name="thresholdCount"></param>
		/// <param name="noMotionCount"></param>
		/// <param name="lastMotionRow"></param>
		protected void CheckForMotion(IXLWorksheet ws, int row, int column, int thresholdCount, ref int noMotionCount, ref int lastMotionRow) {
			// Closes a run of rows without motion that ends at row. If more than thresholdCount
			// rows were counted, rows lastMotionRow + 1 to row - 1 of the motion column get a pale
			// fill, and three grey words go into the first three cells of that run. Either way the
			// count restarts and row becomes the new lastMotionRow. Example: with lastMotionRow
			// 10, a count of 20 and a threshold of 15, a call at row 31 shades rows 11 to 30 and
			// labels rows 11, 12 and 13.
			if (noMotionCount > thresholdCount) {
				ws.Range(lastMotionRow + 1, column, row - 1, column).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
				ws.Cell(lastMotionRow + 1, column).SetValue(Resources.GIDS_NO).Style.Font.SetFontColor(XLColor.Gray).Font.SetFontSize(10);
				ws.Cell(lastMotionRow + 2, column).SetValue(Resources.GIDS_motion).Style.Font.SetFontColor(XLColor.Gray).Font.SetFontSize(10);
				ws.Cell(lastMotionRow + 3, column).SetValue(Resources.GIDS_detected).Style.Font.SetFontColor(XLColor.Gray).Font.SetFontSize(10);
			}

			noMotionCount = 0;
			lastMotionRow = row;
		}

		/// <inheritdoc/>        
		public override int AddMeterGeneralInfoSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Reads meter fields from the overall JSON under OverallFile.meter, one row each:
			// serial number, model, hardware and firmware versions, the G4 version row,
			// sensitivity split across two columns, and manufacturer. A missing leaf value becomes
			// an empty string. A missing OverallFile or meter object dereferences null, which ends
			// the section in the catch with the earlier rows kept.
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				var overall = Record.GetOverallDataJson();

				var key = Resources.GIDS_SERIAL_NUMBER;
				var value = (string?)overall["OverallFile"]!["meter"]!["SerialNumber"] ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_MODEL;
				value = (string?)overall["OverallFile"]!["meter"]!["Model"] ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_hardwareVersion;
				value = (string?)overall["OverallFile"]!["meter"]!["HWVersion"] ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_FIRMWARE_VERSION;
				value = (string?)overall["OverallFile"]!["meter"]!["FWVersion"] ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				InsertG4VersionRow(ws, r, c);
				r++;

				key = Resources.GIDS_sensitivity;
				var secondCol = string.Empty;

				// spec sens
				value = (string?)overall["OverallFile"]!["meter"]!["Sensitivity"]!;
				// TwoColSensitivity splits the sensitivity text into the value cell and the text
				// for the column after it.
				var sens = value.TwoColSensitivity();
				value = sens.Item1;
				secondCol = sens.Item2;

				AddSummaryRow(ws, r, c, key, value, secondCol, "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_manufacturer;
				value = (string?)overall["OverallFile"]!["meter"]!["Manufacturer"] ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddOverallMeasurementSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Writes run times, pre- and post-calibration blocks, motion percentage, and the A, C
			// and Z overall levels with peak times and slow and fast maxima, then the overload
			// count and duration. Start and stop show "---" when the run time is 0. Calibration
			// values show "---" when their date or level is not positive.
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				// add indents the calibration sub-rows by three spaces under their heading rows.
				var add = "   ";
				var key = Resources.GIDS_startTime;
				var value = Record.RunTimeSeconds == 0 ? "---" : TaldeFen.GetFormattedDateTime(Record.StartTimeSeconds);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_stopTime;
				value = Record.RunTimeSeconds == 0 ? "---" : TaldeFen.GetFormattedDateTime(Record.OverallData.stopTime);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_runTime;
				value = TaldeFen.GetFormattedDuration(Record.RunTimeSeconds);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_preCalibration;
				AddSummaryRow(ws, r, c, key, "", "", "", "", "", "", "", "", "", "");
				r++;

				key = add + Resources.GIDS_dateTime;
				value = Record.PreCal.date <= 0 ? "---" : TaldeFen.GetFormattedDateTime(Record.PreCal.date);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = add + Resources.GIDS_calibratorLevel;
				var valf = Record.PreCal.cal_level;
				value = Record.PreCal.cal_level > 0 ? Record.FormatValue(valf, LDConstants.TwoDecimals, 999) : "---";
				var secondCol = "dB";
				AddSummaryRow(ws, r, c, key, value, secondCol, "", "", "", "", "", "", "", "");
				ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				r++;

				key = add + Resources.GIDS_meterSensitivity;
				valf = Record.PreCal.sensitivity;
				// Sensitivity is shown twice: in dB re 1 V/Pa and converted to mV/Pa. Columns 3
				// and 5 hold the unit texts and are set to left alignment against the
				// right-aligned numbers.
				var sens_mvpa = valf.SensitivityDbToMv();
				value = Record.PreCal.date <= 0 ? "---" : Record.FormatValue(valf, LDConstants.TwoDecimals, 999);
				var value3 = Record.PreCal.date <= 0 ? "---" : Record.FormatValue(sens_mvpa, LDConstants.TwoDecimals, 999);
				secondCol = "dB re 1V/Pa";
				var thirdCol = "mV/Pa";
				AddSummaryRow(ws, r, c, key, value, secondCol, value3, thirdCol, "", "", "", "", "", "");
				ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				r++;

				key = Resources.GIDS_postCalibration;
				AddSummaryRow(ws, r, c, key, "", "", "", "", "", "", "", "", "", "");
				r++;

				key = add + Resources.GIDS_dateTime;
				value = Record.PostCal.date <= 0 ? "---" : TaldeFen.GetFormattedDateTime(Record.PostCal.date);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = add + Resources.GIDS_calibratorLevel;
				valf = Record.PostCal.cal_level;
				value = Record.PostCal.cal_level > 0 ? Record.FormatValue(valf, LDConstants.TwoDecimals, 999) : "---";
				secondCol = "dB";
				AddSummaryRow(ws, r, c, key, value, secondCol, "", "", "", "", "", "", "", "");
				ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				r++;

				key = add + Resources.GIDS_meterSensitivity;
				valf = Record.PostCal.sensitivity;
				var sens_mv = valf.SensitivityDbToMv();
				value = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(valf, LDConstants.TwoDecimals, 999);
				value3 = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(sens_mv, LDConstants.TwoDecimals, 999);
				secondCol = "dB re 1V/Pa";
				thirdCol = "mV/Pa";
				AddSummaryRow(ws, r, c, key, value, secondCol, value3, thirdCol, "", "", "", "", "", "");
				ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				r++;

				key = add + Resources.GIDS_sensitivityDelta;
				valf = Record.PostCal.deviation;
				value = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(valf, LDConstants.TwoDecimals, 999);
				// The delta's second figure is the post-calibration minus the pre-calibration
				// sensitivity in mV/Pa. For example, 50.12 before and 49.87 after gives -0.25. It
				// is 0 when the pre value is 0, and an exact 0 shows as "---". The unit texts are
				// the ones left over from the post-sensitivity row above.
				valf = sens_mvpa != 0d ? sens_mv - sens_mvpa : 0;
				var valStr = Record.PostCal.date <= 0 || valf == 0 ? "---" : Record.FormatValue(valf, LDConstants.TwoDecimals, 999);
				value3 = valStr;
				AddSummaryRow(ws, r, c, key, value, secondCol, value3, thirdCol, "", "", "", "", "", "");
				ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				r++;

				key = Resources.GIDS_motionPercentage + " (%)";
				// The percentage is MotionCount × 100 / RunTimeSeconds, so 1800 over a 3600 s run
				// gives 50.0. A zero or negative run time shows "---".
				valf = Record.RunTimeSeconds > 0 ? ((float)Record.MotionCount * 100 / Record.RunTimeSeconds) : 0;
				value = Record.RunTimeSeconds <= 0 ? "---" : Record.FormatValue(valf, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				// Each label here is followed by CellSubscript calls that pick characters of the
				// label by fixed numbers. If a label's text changes, its numbers must change with
				// it.
				key = "LAeq (dB)";
				value = Record.FormatValue(Record.LAeq, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

				// LAeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);

				r++;

				key = "LApk max (dB)";
				value = Record.FormatValue(Record.LApk, 1, 999);
				valStr = TaldeFen.GetFormattedDateTime(Record.TApk);
				AddSummaryRow(ws, r, c, key, value, valStr, "", "", "", "", "", "", "", "");

				// LApk subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);

				r++;

				// GetLwSFMax returns the slow row (label, level, time) in Items 1 to 3 and the
				// fast row in Items 4 to 6. The reused names then mean: value3 is the slow time,
				// and secondCol, thirdCol and valStr are the fast label, level and time.
				var lwsfMax = GetLwSFMax(0);
				key = lwsfMax.Item1;
				value = lwsfMax.Item2;
				value3 = lwsfMax.Item3;
				secondCol = lwsfMax.Item4;
				thirdCol = lwsfMax.Item5;
				valStr = lwsfMax.Item6;
				AddSummaryRow(ws, r, c, key, value, value3, "", "", "", "", "", "", "", "");

				// LASmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;
				AddSummaryRow(ws, r, c, secondCol, thirdCol, valStr, "", "", "", "", "", "", "", "");

				// LAFmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				// LAIeq is shown only when SpartanCompareVersions returns a positive result for
				// the firmware version against LAIeqAvailableVersion. Otherwise the row is skipped
				// and r does not advance.
				if (CompareVersions.SpartanCompareVersions(Record.FwVersion, SpartanConstants.LAIeqAvailableVersion) > 0) {
					key = "LAIeq (dB)";
					value = Record.FormatValue(Record.LAIeq, 1, 999);
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

					// LAIeq subscript
					CellSubscript(ws.Cell(r, c), 3, 2, 9);
					r++;
				}

				key = "LCeq (dB)";
				value = Record.FormatValue(Record.LCeq, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

				// LCeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				key = "LCpk max (dB)";
				value = Record.FormatValue(Record.LCpk, 1, 999);
				valStr = TaldeFen.GetFormattedDateTime(Record.TCpk);
				AddSummaryRow(ws, r, c, key, value, valStr, "", "", "", "", "", "", "", "");

				// LCpk subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				var lwsfMax1 = GetLwSFMax(1);
				key = lwsfMax1.Item1;
				value = lwsfMax1.Item2;
				value3 = lwsfMax1.Item3;
				secondCol = lwsfMax1.Item4;
				thirdCol = lwsfMax1.Item5;
				valStr = lwsfMax1.Item6;
				AddSummaryRow(ws, r, c, key, value, value3, "", "", "", "", "", "", "", "");

				// LCSmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;
				AddSummaryRow(ws, r, c, secondCol, thirdCol, valStr, "", "", "", "", "", "", "", "");

				// LCFmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				// Two subscript calls are needed because the label holds two level names, each
				// with its own subscript span.
				key = "LCeq - LAeq (dB)";
				value = Record.FormatValue(Record.LCminusA, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

				// LCeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);

				// LAeq subscript
				CellSubscript(ws.Cell(r, c), 9, 2, 9);
				r++;

				key = "LZeq (dB)";
				value = Record.FormatValue(Record.LZeq, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

				// LZeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				key = "LZpk max (dB)";
				value = Record.FormatValue(Record.LZpk, 1, 999);
				valStr = TaldeFen.GetFormattedDateTime(Record.TZpk);
				AddSummaryRow(ws, r, c, key, value, valStr, "", "", "", "", "", "", "", "");
				// LZpk subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				var lwsfMax2 = GetLwSFMax(2);
				key = lwsfMax2.Item1;
				value = lwsfMax2.Item2;
				value3 = lwsfMax2.Item3;
				secondCol = lwsfMax2.Item4;
				thirdCol = lwsfMax2.Item5;
				valStr = lwsfMax2.Item6;
				AddSummaryRow(ws, r, c, key, value, value3, "", "", "", "", "", "", "", "");

				// LZSmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;
				AddSummaryRow(ws, r, c, secondCol, thirdCol, valStr, "", "", "", "", "", "", "", "");

				// LZFmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = Resources.GIDS_numOverloads;
				value = $"{Record.OverloadCount}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_overloadDuration + "";
				value = TaldeFen.GetFormattedDuration(Record.OverloadDuration) + "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception er) {
				er.ToFullExceptionString();
			}

			return r;
		}

		/// <summary>
		/// Returns the slow and fast maximum rows for detectors[wgt]: header, level in dB and time
		/// of the maximum for slow, then the same three for fast. Callers pass 0, 1 and 2 for the
		/// A, C and Z blocks. wgt is also passed to MakeLWeightDetectorString as the weighting, so
		/// the detector order must match that weighting numbering.
		/// </summary>
		private (string, string, string, string, string, string) GetLwSFMax(int wgt) {
			var detector = Record.OverallData.detectors[wgt];
			var twf = (int)DetectorSelect.Slow;
			var leqHdr = SlmLegacy.MakeLWeightDetectorString(wgt, twf, "max") + " (dB)";
			var value = Record.FormatValue(detector.slow.max.ToDecibels(), 1, 999);
			var value1 = TaldeFen.GetFormattedDateTime(detector.slow.tmax);
			twf = (int)DetectorSelect.Fast;
			var leqHdr1 = SlmLegacy.MakeLWeightDetectorString(wgt, twf, "max") + " (dB)";
			var value21 = Record.FormatValue(detector.fast.max.ToDecibels(), 1, 999);
			var value3 = TaldeFen.GetFormattedDateTime(detector.fast.tmax);

			return new(leqHdr, value, value1, leqHdr1, value21, value3);
		}

		/// <inheritdoc/>        
		public override int AddMeasurementNotesSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Writes user, location, job description, the general note and, when there are any,
			// issues. Each value spans columns c + 1 to c + 4 as one merged, wrapped cell. Each
			// row number is stored on Record as UserRow, LocationRow, JobDescriptionRow, NoteRow
			// and IssueRow.
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				var startingRow = r;
				var c2 = c + 1;
				var lc = c + 4;
				var key = Resources.GIDS_USER;
				var value = Record.User;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				Record.UserRow = r;
				ws.Range(r, c, r, lc).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
				ws.Range(r, c2, r, lc)
					.Merge()
					.Style.Alignment.SetWrapText();
				r++;

				key = Resources.GIDS_LOCATION;
				value = Record.Location;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				Record.LocationRow = r;
				ws.Range(r, c, r, lc).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
				ws.Range(r, c2, r, lc)
					.Merge()
					.Style.Alignment.SetWrapText();
				r++;

				key = Resources.GIDS_JOB_DESCRIPTION;
				value = Record.JobDescription;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				Record.JobDescriptionRow = r;
				ws.Range(r, c, r, lc).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
				ws.Range(r, c2, r, lc)
					.Merge()
					.Style.Alignment.SetWrapText();
				r++;

				// Issues with long notes...
				key = Resources.GIDS_NOTE;
				value = Record.GenInfoNote;

				if (!string.IsNullOrEmpty(value)) {
					// The note is trimmed, split on '\r' and rebuilt from the lines that are kept.
					// The '\n' after each '\r' stays at the start of the next piece, so kept lines
					// still break. A line is dropped when the text after its first "] " starts
					// with X21_MARKER_CHAR; for "[10:00] text", the test looks at "text". A line
					// with no "] " is tested from its second character, because IndexOf gives -1
					// and the start becomes 1.
					value = value.TrimEnd('\r', '\n', ' ');
					var tokens = value.Split('\r');
					value = string.Empty;

					foreach (var tok in tokens) {
						if (!string.IsNullOrEmpty(tok) && !tok.Substring(tok.IndexOf("] ", StringComparison.InvariantCulture)
																+ 2)
														.StartsWith(LDConstants.X21_MARKER_CHAR))
							value += tok;
					}
				}

				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				ws.Range(r, c, r, lc).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
				ws.Range(r, c2, r, lc)
					.Merge()
					.Style.Alignment.SetWrapText();
				ws.Range(r, c, r, c).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
				Record.NoteRow = r;
				r++;

				if (Record.Issues is not null && Record.Issues.Any()) {
					key = Resources.GIDS_Issues;
					// Issues become a bullet list with one line per issue. They are shown in red
					// on a pale fill in the merged cell.
					value = "• " + string.Join("\n• ", Record.Issues);
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					ws.Range(r, c, r, lc).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
					ws.Range(r, c2, r, lc)
						.Merge()
						.Style
						.Alignment.SetWrapText()
						.Fill.SetBackgroundColor(XLColor.LemonChiffon)
						.Font.FontColor = XLColor.Red;
					ws.Range(r, c, r, c).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

					Record.IssueRow = r;
					r++;
				}

				// Column c + 1 is left-aligned from the first notes row down to r, over the
				// summary sheet's default right alignment.
				ws.Range(startingRow, c2, r, c2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddVirtualDosimetersSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Writes only when at least one dose channel is enabled; otherwise nothing is written
			// and r comes back unchanged. Channels fill columns c + 1 onward, one per
			// DoseChannels. The number and title rows always appear. Dose, TWA and setting rows
			// appear when some channel is in Dose mode. LEP'd and shift rows cover every enabled
			// channel. The AnyDoseModeIso rows fill only channels in Leq mode. Cells for channels
			// that do not qualify stay empty.
			if (Record.AnyDoseEnabled) {
				if (!string.IsNullOrEmpty(heading)) {
					AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
					r++;
				}

				try {
					int i = 0;
					// hdrRow is used as a column index that walks across the channels. It is reset
					// to hdrCol before each row.
					var hdrCol = c + 1;
					int hdrRow = c + 1;
					var key = string.Empty;
					var value = string.Empty;
					ws.Cell(r, c).SetValue(key);

					// Build all four titled columns
					i = 0;
					hdrRow = hdrCol;
					while (i < SpartanConstants.DoseChannels) {
						value = AddPadding($"{i + 1}", 20);
						ws.Cell(r, hdrRow).SetValue(value);
						i++;
						hdrRow++;
					}

					// Column Right Edge
					var re = hdrRow - 1;
					ws.Range(r, hdrCol, r, re).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
						.Font.SetBold();
					r++;

					key = string.Empty;
					ws.Cell(r, c).SetValue(key);
					i = 0;
					hdrRow = hdrCol;

					while (i < SpartanConstants.DoseChannels) {
						var dose = Record.DoseCriteria[i];
						value = dose.Enabled ? dose.Title : Resources.GIDS_off;

						ws.Cell(r, hdrRow).SetValue(value);

						i++;
						hdrRow++;
					}

					ws.Range(r, hdrCol, r, re).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
					r++;

					if (Record.AnyDoseModeDose) {
						key = "Dose (%)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							value = string.Empty;

							var dosemtr = Record.DoseCriteria[i];
							if (dosemtr.Enabled && dosemtr.Mode == DoseMode.Dose) {
								// Dose uses the measured time in Twa[i].time, while the projected
								// row uses the shift time. Criterion and shift hours are turned
								// into seconds first. The exchange rate is converted to a constant
								// with GetExchangeRateConstant before CalculateDose.
								var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
								var fImTime = Record.Twa[i].time;
								var nLc = dosemtr.CriterionLevel;
								var n = Record.GetExchangeRateConstant(dosemtr.ExchangeRate);
								var fLeq = Record.Twa[i].level.ToDecibels();

								var fDose = Record.CalculateDose(fLeq, fImTime, nCriterionTime, n, nLc);
								value = Record.FormatValue(fDose, 1, 999);
							}

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;

						key = Resources.GIDS_projected + " Dose (%)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							value = string.Empty;

							var dosemtr = Record.DoseCriteria[i];
							if (dosemtr.Enabled && dosemtr.Mode == DoseMode.Dose) {
								var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
								var nShiftTime = dosemtr.ShiftTime * LDConstants.SecondsPerHour;
								_ = Record.Twa[i];
								var nLc = dosemtr.CriterionLevel;
								var n = Record.GetExchangeRateConstant(dosemtr.ExchangeRate);
								var fLeq = Record.Twa[i].level.ToDecibels();

								var fDose = Record.CalculateDose(fLeq, nShiftTime, nCriterionTime, n, nLc);
								value = Record.FormatValue(fDose, 1, 999);
							}

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
						key = "Lavg" + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							value = string.Empty;
							var dose = Record.DoseCriteria[i];
							if (dose.Enabled && dose.Mode == DoseMode.Dose) {
								var fLeq = Record.Twa[i].level.ToDecibels();

								value = Record.FormatValue(fLeq, 1, 999);
							}

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						// Lavg subscript
						CellSubscript(ws.Cell(r, c), 1, 3, 9);
						r++;

						key = "TWA(8) (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							value = string.Empty;

							var dosemtr = Record.DoseCriteria[i];
							if (dosemtr.Enabled && dosemtr.Mode == DoseMode.Dose) {
								var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
								var fImTime = Record.Twa[i].time;
								var n = Record.GetExchangeRateConstant(dosemtr.ExchangeRate);
								var fLeq = Record.Twa[i].level.ToDecibels();
								var fTwa = Record.CalculateTwa(fLeq, fImTime, nCriterionTime, n);
								value = Record.FormatValue(fTwa, 1, 999);
							}

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
						key = Resources.GIDS_projected + " TWA(8) (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							value = string.Empty;

							var dosemtr = Record.DoseCriteria[i];
							if (dosemtr.Enabled && dosemtr.Mode == DoseMode.Dose) {
								var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
								var nShiftTime = dosemtr.ShiftTime * LDConstants.SecondsPerHour;
								_ = Record.Twa[i];
								var n = Record.GetExchangeRateConstant(dosemtr.ExchangeRate);
								var fLeq = Record.Twa[i].level.ToDecibels();

								var fTwa = Record.CalculateTwa(fLeq, nShiftTime, nCriterionTime, n);
								value = Record.FormatValue(fTwa, 1, 999);
							}

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
						key = Resources.GIDS_criterionLevel + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							value = dose.Enabled && dose.Mode == DoseMode.Dose ? $"{dose.CriterionLevel:F1}" : string.Empty;
							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
						key = Resources.GIDS_thresholdLevel + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							var enabled = dose.Enabled && dose.Mode == DoseMode.Dose;

							// The threshold cell shows the level when the channel is in Dose mode
							// with the threshold on, "off" when it is in Dose mode with the
							// threshold off, and nothing otherwise.
							value = enabled && dose.ThresholdEnabled ? $"{dose.ThresholdLevel:F1}" :
							enabled ? Resources.GIDS_off : string.Empty;

							ws.Cell(r, hdrRow).SetValue(value);


							i++;
							hdrRow++;
						}

						r++;
						key = Resources.GIDS_exchangeRate + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];

							// The exchange rate's integer value is printed with one decimal, so a
							// value of 3 appears as 3.0.
							value = dose.Enabled && dose.Mode == DoseMode.Dose ? $"{(int)dose.ExchangeRate:F1}" : string.Empty;

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
					}

					// LEP'd uses the overall linear level of the detector for the channel's
					// frequency weighting, divided by the run seconds and converted to dB. The
					// plain row passes Twa[i].time and the projected row passes the shift time.
					// Both are filled for any enabled channel, whatever its mode.
					var iTotal = (float)Record.RunTimeSeconds;
					key = "LEP'd/Lex,8h (dB)";
					ws.Cell(r, c).SetValue(key);

					i = 0;
					hdrRow = hdrCol;
					while (i < SpartanConstants.DoseChannels) {
						value = string.Empty;

						var dosemtr = Record.DoseCriteria[i];
						if (dosemtr.Enabled) {
							var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
							var nPct = Record.Twa[i].time;

							var wi = (int)dosemtr.FreqWeighting;
							var leq = Record.OverallData.detectors[wi].linear.level / iTotal;
							var dBlEq = leq.ToDecibels();
							var fLepD = Record.CalculateLepd(dBlEq, nPct, nCriterionTime);
							value = Record.FormatValue(fLepD, 1, 999);
						}

						ws.Cell(r, hdrRow).SetValue(value);

						i++;
						hdrRow++;
					}

					r++;
					key = Resources.GIDS_projected + " LEP'd/Lex,8h (dB)";
					ws.Cell(r, c).SetValue(key);

					i = 0;
					hdrRow = hdrCol;
					while (i < SpartanConstants.DoseChannels) {
						value = string.Empty;
						var dosemtr = Record.DoseCriteria[i];
						if (dosemtr.Enabled) {
							var nCriterionTime = dosemtr.CriterionTime * LDConstants.SecondsPerHour;
							var nShiftTime = dosemtr.ShiftTime * LDConstants.SecondsPerHour;
							_ = Record.Twa[i];
							var wi = (int)dosemtr.FreqWeighting;
							var leq = Record.OverallData.detectors[wi].linear.level / iTotal;
							var dBlEq = leq.ToDecibels();

							var fLepD = Record.CalculateLepd(dBlEq, nShiftTime, nCriterionTime);
							value = Record.FormatValue(fLepD, 1, 999);
						}

						ws.Cell(r, hdrRow).SetValue(value);

						i++;
						hdrRow++;
					}

					r++;
					key = Resources.GIDS_shiftTime + " (" + Resources.GIDS_HOURS + ")";
					ws.Cell(r, c).SetValue(key);

					i = 0;
					hdrRow = hdrCol;
					while (i < SpartanConstants.DoseChannels) {
						value = string.Empty;

						var dose = Record.DoseCriteria[i];
						value = dose.Enabled ? $"{dose.ShiftTime:F1}" : string.Empty;

						ws.Cell(r, hdrRow).SetValue(value);

						i++;
						hdrRow++;
					}

					r++;
					if (Record.AnyDoseModeIso) {
						key = "LAeq" + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							// Every Leq-mode channel shows the same overall LAeq, because the
							// value does not depend on the channel.
							value = !dose.Enabled || (int)DoseMode.Leq != (int)dose.Mode ? string.Empty : Record.FormatValue(Record.LAeq, 1, 999);

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						// LAeq subscript
						CellSubscript(ws.Cell(r, c), 2, 2, 9);
						r++;

						key = "Lωpk" + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							var valid = dose.Enabled && (int)DoseMode.Leq == (int)dose.Mode;
							// The peak value is LApk or LCpk for A or C PeakWeighting; any other
							// weighting takes LZpk.
							var val = valid ? dose.PeakWeighting == SpartanWeighting.A ? Record.LApk : SpartanWeighting.C == dose.PeakWeighting ? Record.LCpk : Record.LZpk : 0f;
							value = !valid ? string.Empty : Record.FormatValue(val, 1, 999);

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						// Lωpk subscript 
						CellSubscript(ws.Cell(r, c), 2, 2, 9);
						r++;

						key = "LAFmax" + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							value = !dose.Enabled || (int)DoseMode.Leq != (int)dose.Mode ? string.Empty : Record.FormatValue(Record.LAFmax, 1, 999);

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						// LAFmax subscript
						CellSubscript(ws.Cell(r, c), 3, 3, 9);
						r++;

						key = Resources.GIDS_exposureLimit + " (dB)";
						ws.Cell(r, c).SetValue(key);

						i = 0;
						hdrRow = hdrCol;
						while (i < SpartanConstants.DoseChannels) {
							var dose = Record.DoseCriteria[i];
							// The exposure limit cell shows the channel's ThresholdLevel.
							value = !dose.Enabled || (int)DoseMode.Leq != (int)dose.Mode ? string.Empty : Record.FormatValue(dose.ThresholdLevel, 1, 999);

							ws.Cell(r, hdrRow).SetValue(value);

							i++;
							hdrRow++;
						}

						r++;
					}
				}
				catch (Exception er) {
					er.ToFullExceptionString();
				}
			}

			return r;
		}

		/// <inheritdoc/>
		public override int AddAnyDataSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Stacks the A/C/Z level table, the exposure block, statistics when Ln is enabled, the
			// LCeq − LAeq row and the exceedance counts. Sub-blocks are passed an empty heading,
			// so they add no heading rows, and one or two blank rows separate them.
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				//Any Data
				r = AddAnyData(ws, r, c);
				r++;

				//Exposure
				r = AddExposureSection(ws, r, c, "");
				r++;
				r++;

				//Statistics
				if (Record.IsLnEnabled()) {
					r = AddStatisticsSection(ws, r, c, "");
					r++;
					r++;
				}

				var key = "LCeq - LAeq (dB)";
				var value = Record.FormatValue(Record.LCminusA, 1, 999);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");

				// LCeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);

				// LAeq subscript
				CellSubscript(ws.Cell(r, c), 9, 2, 9);
				r++;
				r++;

				//Exceedance Counts
				r = AddExceedanceSection(ws, r, c, "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddAnyData(IXLWorksheet ws, int r, int c) {
			// Builds a table with A, C and Z in columns c + 1 to c + 3. The rows are Lωeq, then
			// peak, slow min and max, fast min and max, and impulse min and max. Each of those is
			// followed by a row with the time the extreme occurred. Afterwards the whole block
			// gets alignment, per-column shading and hair borders, and a grey footnote about ω is
			// added below.
			try {
				var startRow = r;
				var key = string.Empty;
				var colA = "A";
				var colC = "C";
				var colZ = "Z";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				ws.Row(r).Style.Font.SetBold()
					.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				r++;

				key = "Lωeq (dB)";
				// Only the Lωeq row shows "---" for a zero run time. The rows after it are
				// formatted from the detectors whatever the run time is.
				colA = Record.RunTimeSeconds == 0 ? "---" : $"{Record.LAeq:F1}";
				colC = Record.RunTimeSeconds == 0 ? "---" : $"{Record.LCeq:F1}";
				colZ = Record.RunTimeSeconds == 0 ? "---" : $"{Record.LZeq:F1}";

				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// LAeq subscript
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				// A, C and Z weighted detectors
				var sA = Record.OverallData.detectors[0];
				var fA = Record.OverallData.detectors[1];
				var iA = Record.OverallData.detectors[2];

				key = "Lωpk (dB)";
				colA = Record.FormatValue(sA.peak.max.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.peak.max.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.peak.max.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωpk subscript 
				CellSubscript(ws.Cell(r, c), 2, 2, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.peak.tmax);
				colC = TaldeFen.GetFormattedDateTime(fA.peak.tmax);
				colZ = TaldeFen.GetFormattedDateTime(iA.peak.tmax);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				//LSmin 
				key = "LωSmin (dB)";
				colA = Record.FormatValue(sA.slow.min.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.slow.min.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.slow.min.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωsmin subscript 
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.slow.tmin);
				colC = TaldeFen.GetFormattedDateTime(fA.slow.tmin);
				colZ = TaldeFen.GetFormattedDateTime(iA.slow.tmin);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				//LSmax
				key = "LωSmax (dB)";
				colA = Record.FormatValue(sA.slow.max.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.slow.max.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.slow.max.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωsmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.slow.tmax);
				colC = TaldeFen.GetFormattedDateTime(fA.slow.tmax);
				colZ = TaldeFen.GetFormattedDateTime(iA.slow.tmax);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				//LFmin
				key = "LωFmin (dB)";
				colA = Record.FormatValue(sA.fast.min.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.fast.min.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.fast.min.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωfmin subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.fast.tmin);
				colC = TaldeFen.GetFormattedDateTime(fA.fast.tmin);
				colZ = TaldeFen.GetFormattedDateTime(iA.fast.tmin);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				//LFmax
				key = "LωFmax (dB)";
				colA = Record.FormatValue(sA.fast.max.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.fast.max.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.fast.max.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωfmax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.fast.tmax);
				colC = TaldeFen.GetFormattedDateTime(fA.fast.tmax);
				colZ = TaldeFen.GetFormattedDateTime(iA.fast.tmax);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				// Limin
				key = "LωImin (dB)";
				colA = Record.FormatValue(sA.impulse.min.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.impulse.min.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.impulse.min.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωimin subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.impulse.tmin);
				colC = TaldeFen.GetFormattedDateTime(fA.impulse.tmin);
				colZ = TaldeFen.GetFormattedDateTime(iA.impulse.tmin);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");
				r++;

				//LImax
				key = "LωImax (dB)";
				colA = Record.FormatValue(sA.impulse.max.ToDecibels(), 1, 999) ?? "";
				colC = Record.FormatValue(fA.impulse.max.ToDecibels(), 1, 999) ?? "";
				colZ = Record.FormatValue(iA.impulse.max.ToDecibels(), 1, 999) ?? "";
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Lωimax subscript
				CellSubscript(ws.Cell(r, c), 3, 3, 9);
				r++;

				key = string.Empty;
				colA = TaldeFen.GetFormattedDateTime(sA.impulse.tmax);
				colC = TaldeFen.GetFormattedDateTime(fA.impulse.tmax);
				colZ = TaldeFen.GetFormattedDateTime(iA.impulse.tmax);
				AddSummaryRow(ws, r, c, key, colA, colC, colZ, "", "", "", "", "", "", "");

				// Align items
				var fc = c + 1;
				var fc2 = fc + 2;
				// r still points at the last time row here, so these ranges end on it. r advances
				// only afterwards, for the footnote.
				ws.Range(startRow, c, r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				ws.Range(startRow, fc, r, fc2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

				// Shading for weightings
				ws.Range(startRow, fc, r, fc).Style.Fill.SetBackgroundColor(_weightShadings[0]);
				ws.Range(startRow, fc + 1, r, fc + 1).Style.Fill.SetBackgroundColor(_weightShadings[1]);
				ws.Range(startRow, fc + 2, r, fc + 2).Style.Fill.SetBackgroundColor(_weightShadings[2]);

				// Borders for weighting columns
				ws.Range(startRow, fc, r, fc2).Style.Border.SetInsideBorder(XLBorderStyleValues.Hair)
					.Border.SetInsideBorderColor(XLColor.FromArgb(0x7FD0D7E5));
				ws.Range(startRow, fc, r, fc2).Style.Border.SetOutsideBorder(XLBorderStyleValues.Hair)
					.Border.SetOutsideBorderColor(XLColor.FromArgb(0x7FD0D7E5));

				r++;
				AddSummaryRow(ws, r, c, "w = " + Resources.GIDS_ωRepresentsfrequencyweighting, string.Empty, "", "", "", "", "", "", "", "", "");
				ws.Range(r, 1, r, 1).Style.Font.SetFontColor(XLColor.Gray)
					.Font.SetItalic()
					.Font.SetFontSize(10);
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddExceedanceSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// The header row carries the counts and duration headings. The duration heading is
			// merged over columns 3 and 4, so it spans the value and its "s" unit. excd[0] and
			// excd[1] fill the two SPL threshold rows using the record's frequency and time
			// weighting. excd[2] to excd[4] fill the three peak rows using the peak weighting, no
			// time weighting (-1) and the "pk" detector.
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				var key = "";
				// value is the "s" unit written into column 4 of every row.
				string value = "s";
				var secondCol = Resources.GIDS_exceedanceCounts;
				var thirdCol = Resources.GIDS_Duration;

				// Header Row
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				ws.Range(r, 3, r, 4).Merge();
				ws.Row(r).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
					.Font
					.SetBold();
				r++;

				var r1 = r;
				var sp1 = Record.SPL1;
				var sp2 = Record.SPL2;
				var p1 = Record.Peak1;
				var p2 = Record.Peak2;
				var p3 = Record.Peak3;

				var wgt = Record.FreqWeighting;
				var timeWeight = (int)Record.TimeWeighting;
				var peakWeight = (int)Record.PeakWeighting;
				var detector = string.Empty;
				var leqHdr = SlmLegacy.MakeLWeightDetectorString((int)wgt, timeWeight, detector);
				key = $"{leqHdr} > {sp1:F1} dB";
				secondCol = $"{Record.ExcdData.excd[0].count}";
				thirdCol = $"{Record.ExcdData.excd[0].duration}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, value, "", "", "", "", "", "", "");
				r++;

				key = $"{leqHdr} > {sp2:F1} dB";
				secondCol = $"{Record.ExcdData.excd[1].count}";
				thirdCol = $"{Record.ExcdData.excd[1].duration}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, value, "", "", "", "", "", "", "");
				r++;

				detector = "pk";
				leqHdr = SlmLegacy.MakeLWeightDetectorString(peakWeight, -1, detector);
				key = $"{leqHdr} > {p1:F1} dB";
				secondCol = $"{Record.ExcdData.excd[2].count}";
				thirdCol = $"{Record.ExcdData.excd[2].duration}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, value, "", "", "", "", "", "", "");
				r++;

				key = $"{leqHdr} > {p2:F1} dB";
				secondCol = $"{Record.ExcdData.excd[3].count}";
				thirdCol = $"{Record.ExcdData.excd[3].duration}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, value, "", "", "", "", "", "", "");
				r++;

				key = $"{leqHdr} > {p3:F1} dB";
				secondCol = $"{Record.ExcdData.excd[4].count}";
				thirdCol = $"{Record.ExcdData.excd[4].duration}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, value, "", "", "", "", "", "", "");
				r++;
				// r is one past the last exceedance row here, so these format ranges include one
				// extra row. The final r++ then leaves a blank row.
				ws.Range(r1, 2, r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.SIGNIFICANT_DIGITS_4);
				ws.Range(r1, 2, r, 3).Style
					.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
				ws.Range(r1, 4, r, 4).Style
					.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddExposureSection(IXLWorksheet ws, int r, int c, string heading = "") {
			// Works from the record's frequency weighting and its run time in seconds. SEL adds
			// ToDecibels of the run time to Leq. d is the detector's linear level divided by the
			// run seconds; times TwentyMicroPaSquared it becomes a mean square pressure in Pa².
			// The E rows multiply that by the run time, 8 h or 40 h in seconds, and divide by
			// SecondsPerHour for Pa²h. Example: 0.01 Pa² over 3600 s gives 36 Pa²s or 0.01 Pa²h,
			// and E,8h is 288 Pa²s or 0.08 Pa²h. A zero run time or a non-positive result shows
			// "---".
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, 1, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				//Exposure
				var sd = 8; // swap data and text columns
				// The weighting's integer value indexes the detectors, so this enum's order must
				// match the detector array.
				var xoffset = (int)Record.FreqWeighting;
				var wgt = Record.FreqWeighting;
				var tot = Record.RunTimeSeconds;
				var key = $"SEL{wgt} (dB)";
				var dbl = tot > 0 ? Record.Leq + ((float)tot).ToDecibels() : 0;
				var value = dbl > 0 ? Record.FormatValue(dbl, 1, 999) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 3, 1, sd);
				r++;

				key = $"E{wgt} (Pa²s)";
				var d = tot > 0 ? Record.OverallData.detectors[xoffset].linear.level / tot : 0;
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * tot : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 1, sd);
				r++;

				key = $"E{wgt},8h (Pa²s)";
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * LDConstants.SecondsPer8Hours : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 5, sd);
				r++;

				key = $"E{wgt},40h (Pa²s)";
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * LDConstants.SecondsPer40Hours : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 6, sd);
				r++;

				key = $"E{wgt} (Pa²h)";
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * tot / LDConstants.SecondsPerHour : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 1, sd);
				r++;

				key = $"E{wgt},8h (Pa²h)";
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * ((float)LDConstants.SecondsPer8Hours / LDConstants.SecondsPerHour) : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 5, sd);
				r++;
				key = $"E{wgt},40h (Pa²h)";
				dbl = tot > 0 ? ((float)d) * LDConstants.TwentyMicroPaSquared * ((float)LDConstants.SecondsPer40Hours / LDConstants.SecondsPerHour) : 0;
				value = dbl > 0 ? Record.FormatValue(dbl, 1, 0) : "---";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				CellSubscript(ws.Cell(r, c), 1, 6, sd);
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public override int AddStatisticsSection(IXLWorksheet ws, int r, int c, string heading = "") {
			if (!string.IsNullOrEmpty(heading)) {
				AddSectionHeadingRow(ws, r, 1, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;
			}

			try {
				var wgt = Record.LnFreqWeighting;
				// A linear Ln time weighting passes -1 and "eq", so the header reads as an
				// equivalent level. Any other weighting passes its value and an empty detector
				// text.
				var timeWeight = Record.LnTimeWeighting != DetectorSelect.Linear ? (int)Record.LnTimeWeighting : -1;
				var det = Record.LnTimeWeighting != DetectorSelect.Linear ? string.Empty : "eq";
				var leqHdr = SlmLegacy.
					MakeLWeightDetectorString((int)wgt, timeWeight, det);

				// The record's bin configuration is preferred. Without one, a configuration from
				// the SpartanConstants bin size and limits formats the levels.
				var binConfig = Record.LnStatConfig ?? new LnStatConfig(SpartanConstants.LnBinsPerdB, SpartanConstants.LnLowerdB, SpartanConstants.LnUpperdB);
				for (var i = 0; i < SpartanConstants.NumLn; i++) {
					var key = $"{leqHdr} {Record.LnPercentiles[i]:F1} (dB)";
					string value = binConfig.GetFormattedLevelWithinRange(Record.LnData.lnData[i]);
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					r++;
				}
			}
			catch (Exception ex) {
				// Any error replaces the rest of the percentile rows with a single error row.
				AddSummaryRow(ws, r, c, Resources.GIDS_errorInLnSection, "", "", "", "", "", "", "", "", "", "");
				r++;
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddSystemSettingsSection(IXLWorksheet ws, int r, int c) {
			// Reads OverallFile.settings.system from the overall JSON, one row per setting. A
			// missing parent object throws inside the try and ends the section, keeping the
			// earlier rows.
			var sectionHeading = Resources.GIDS_systemSettings;
			AddSectionHeadingRow(ws, r, 1, sectionHeading, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			try {
				var startingRow = r;

				var overall = Record.GetOverallDataJson();

				var key = Resources.GIDS_userDefinedName;
				var value = (string?)overall["OverallFile"]!["settings"]!["system"]!["UserDefinedName"]!;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_Language;
				value = (string?)overall["OverallFile"]!["settings"]!["system"]!["Language"]!;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_decimalCharacter;
				value = (string?)overall["OverallFile"]!["settings"]!["system"]!["DecimalChar"]!;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_autoOffTime;
				value = (string?)overall["OverallFile"]!["settings"]!["system"]!["AutoOffTime"]!;
				// AutoOffTime is compared with the name of AUTO_OFF_NEVER. That value shows
				// "disabled", and any other value, including null, shows "enabled".
				value = value == DosAutoOff_t.AUTO_OFF_NEVER.ToString() ? Resources.GIDS_disabled ?? "" : Resources.GIDS_enabled ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_CalibrationLevel + " (dB)";
				value = (string?)overall["OverallFile"]!["settings"]!["system"]!["CalLevel"]!;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				// left align system info column
				ws.Range(startingRow, 2, r, 2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddMeasurementSettingsSection(IXLWorksheet ws, int r, int c) {
			// The subsections run in a fixed order: dosimeter, alarm, overall, sound record,
			// exceedance and timer. Each starts where the previous one ended, with one blank row
			// between them.
			var sectionHeading = Resources.GIDS_measurementSettings;
			AddSectionHeadingRow(ws, r, 1, sectionHeading, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			try {
				r = AddDosimeterSettingsSection(ws, r, c);
				r++;

				r = AddAlarmSettingsSection(ws, r, c);
				r++;

				r = AddOverallSettingsSection(ws, r, c);
				r++;

				r = AddSoundRecordSettingsSection(ws, r, c);
				r++;

				r = AddExceedanceSettingsSection(ws, r, c);
				r++;

				r = AddTimerSettingsSection(ws, r, c);
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddDosimeterSettingsSection(IXLWorksheet ws, int r, int c) {
			// The four channel columns use DoseCriteria[0] to [3] directly, so the record must
			// provide at least four entries. The channel numbers are left-padded to 50 characters
			// and set in bold.
			try {
				var key = Resources.GIDS_DosimeterSettings;
				AddSubSectionHeadingRow(ws, r, 1, key, SpartanConstants.SpreadsheetDefaultLastColumn);
				r++;

				key = Resources.GIDS_virtualDosimeters;

				var secondCol = "1".PadLeft(50);
				var thirdCol = "2".PadLeft(50);
				var fourthCol = "3".PadLeft(50);
				var fifthCol = "4".PadLeft(50);
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				ws.Range(r, 2, r, 5).Cells().Style.Font.SetBold();
				r++;

				key = Resources.GIDS_enable;
				secondCol = Record.DoseCriteria[0].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				thirdCol = Record.DoseCriteria[1].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				fourthCol = Record.DoseCriteria[2].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				fifthCol = Record.DoseCriteria[3].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;

				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_mode;
				secondCol = Record.DoseCriteria[0].Mode.GetDisplayString(true) ?? "";
				thirdCol = Record.DoseCriteria[1].Mode.GetDisplayString(true) ?? "";
				fourthCol = Record.DoseCriteria[2].Mode.GetDisplayString(true) ?? "";
				fifthCol = Record.DoseCriteria[3].Mode.GetDisplayString(true) ?? "";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_title;
				secondCol = Record.DoseCriteria[0].Title ?? "";
				thirdCol = Record.DoseCriteria[1].Title ?? "";
				fourthCol = Record.DoseCriteria[2].Title ?? "";
				fifthCol = Record.DoseCriteria[3].Title ?? "";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_frequencyWeighting;
				secondCol = $"{Record.DoseCriteria[0].FreqWeighting}";
				thirdCol = $"{Record.DoseCriteria[1].FreqWeighting}";
				fourthCol = $"{Record.DoseCriteria[2].FreqWeighting}";
				fifthCol = $"{Record.DoseCriteria[3].FreqWeighting}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_timeWeighting;
				secondCol = $"{Record.DoseCriteria[0].TimeWeighting}";
				thirdCol = $"{Record.DoseCriteria[1].TimeWeighting}";
				fourthCol = $"{Record.DoseCriteria[2].TimeWeighting}";
				fifthCol = $"{Record.DoseCriteria[3].TimeWeighting}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_peakWeighting;
				secondCol = $"{Record.DoseCriteria[0].PeakWeighting}";
				thirdCol = $"{Record.DoseCriteria[1].PeakWeighting}";
				fourthCol = $"{Record.DoseCriteria[2].PeakWeighting}";
				fifthCol = $"{Record.DoseCriteria[3].PeakWeighting}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_exchangeRate;
				secondCol = Record.DoseCriteria[0].ExchangeRate.GetDisplayString(true);
				thirdCol = Record.DoseCriteria[1].ExchangeRate.GetDisplayString(true);
				fourthCol = Record.DoseCriteria[2].ExchangeRate.GetDisplayString(true);
				fifthCol = Record.DoseCriteria[3].ExchangeRate.GetDisplayString(true);
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_threshold;
				secondCol = Record.DoseCriteria[0].ThresholdEnabled ? $"{Record.DoseCriteria[0].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
				thirdCol = Record.DoseCriteria[1].ThresholdEnabled ? $"{Record.DoseCriteria[1].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
				fourthCol = Record.DoseCriteria[2].ThresholdEnabled ? $"{Record.DoseCriteria[2].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
				fifthCol = Record.DoseCriteria[3].ThresholdEnabled ? $"{Record.DoseCriteria[3].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_criterionLevel;
				secondCol = $"{Record.DoseCriteria[0].CriterionLevel:F1} dB";
				thirdCol = $"{Record.DoseCriteria[1].CriterionLevel:F1} dB";
				fourthCol = $"{Record.DoseCriteria[2].CriterionLevel:F1} dB";
				fifthCol = $"{Record.DoseCriteria[3].CriterionLevel:F1} dB";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_shiftTime;
				// StripNonNumerics keeps digits, '.', ',' and '-', and turns ',' into '.', so a
				// shift of "8,5" prints as "8.5" before the hours label.
				secondCol = $"{StripNonNumerics($"{Record.DoseCriteria[0].ShiftTime}")} {Resources.GIDS_HOURS}";
				thirdCol = $"{StripNonNumerics($"{Record.DoseCriteria[1].ShiftTime}")} {Resources.GIDS_HOURS}";
				fourthCol = $"{StripNonNumerics($"{Record.DoseCriteria[2].ShiftTime}")} {Resources.GIDS_HOURS}";
				fifthCol = $"{StripNonNumerics($"{Record.DoseCriteria[3].ShiftTime}")} {Resources.GIDS_HOURS}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, fourthCol, fifthCol, "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddAlarmSettingsSection(IXLWorksheet ws, int r, int c) {
			// Covers two alarms, DoseAlarm[0] and [1], in columns 2 and 3 under a bold "1"/"2"
			// header.
			try {
				var key = string.Empty;
				string secondCol = "1";
				string thirdCol = "2";

				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				ws.Range(r, 2, r, 3).Cells().Style.Font.SetBold();
				r++;

				key = Resources.GIDS_alarm;
				secondCol = Record.DoseAlarm[0].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				thirdCol = Record.DoseAlarm[1].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;

				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_alarmLEDIndicator;
				secondCol = Record.DoseAlarm[0].LEDIndicator ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				thirdCol = Record.DoseAlarm[1].LEDIndicator ? Resources.GIDS_enabled : Resources.GIDS_disabled;

				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_alarmSource;
				secondCol = Record.DoseAlarm[0].Source.GetDisplayString(true) ?? "";
				thirdCol = Record.DoseAlarm[1].Source.GetDisplayString(true) ?? "";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_alarmActionLevel;
				// Sources whose integer value is 0 or 1 get "dB", and all others "%". The
				// limit-level row reuses the same units.
				var unitsStr0 = (int)Record.DoseAlarm[0].Source <= 1 ? "dB" : "%";
				var unitsStr1 = (int)Record.DoseAlarm[1].Source <= 1 ? "dB" : "%";
				secondCol = $"{Record.DoseAlarm[0].ActionLevel:F1} {unitsStr0}";
				thirdCol = $"{Record.DoseAlarm[1].ActionLevel:F1} {unitsStr1}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_alarmLimitLevel;
				secondCol = $"{Record.DoseAlarm[0].LimitLevel:F1} {unitsStr0}";
				thirdCol = $"{Record.DoseAlarm[1].LimitLevel:F1} {unitsStr1}";
				AddSummaryRow(ws, r, c, key, secondCol, thirdCol, "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddOverallSettingsSection(IXLWorksheet ws, int r, int c) {
			// Time history on/off, its period in seconds from GetTimeHistoryPeriod, and the
			// localized OBA setting.
			try {
				var key = Resources.GIDS_TIME_HISTORY;
				var value = Record.TimeHistoryEnabled ? Resources.GIDS_enabled ?? "" : Resources.GIDS_disabled ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_timeHistoryPeriod;
				var secondCol = Record.GetTimeHistoryPeriod();
				value = $"{secondCol} s";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = "OBA";
				value = Record.MeasSettings.OBAEnable!.GetLocalizedDisplayString(true);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddSoundRecordSettingsSection(IXLWorksheet ws, int r, int c) {
			try {
				var key = Resources.GIDS_eventSoundRecordEnable;
				var value = Record.EventSoundEnabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_soundRecordTriggerSource;
				// The record's trigger source value is cast to SoundRecTriggerSource only to get
				// its display text.
				value = ((SoundRecTriggerSource)Record.SoundRecTriggerSource).GetDisplayString(true) ?? "";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_soundRecordTriggerLevel ?? "";
				value = Record.FormatValue(Record.SoundRecTriggerLevel, 1, 999) + " dB";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_soundRecordMinimumInterval;
				value = $"{Record.SoundRecMinInterval} {Resources.GIDS_SECONDS}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddExceedanceSettingsSection(IXLWorksheet ws, int r, int c) {
			var key = Resources.GIDS_exceedanceSettings;
			AddSubSectionHeadingRow(ws, r, 1, key, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			try {
				key = Resources.GIDS_frequencyWeighting;
				var value = $"{Record.FreqWeighting}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_detector;
				value = $"{Record.TimeWeighting}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_peakWeighting;
				value = $"{Record.PeakWeighting}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_exceedanceThreshold + " (SPL1)";
				value = $"{Record.SPL1:F1}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_exceedanceThreshold + " (SPL2)";
				value = $"{Record.SPL2:F1}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_peakExceedanceThreshold + " (" + Resources.GIDS_peak + "1)";
				value = $"{Record.Peak1:F1}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_peakExceedanceThreshold + " (" + Resources.GIDS_peak + "2)";
				value = $"{Record.Peak2:F1}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_peakExceedanceThreshold + " (" + Resources.GIDS_peak + "3)";
				value = $"{Record.Peak3:F1}";
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddTimerSettingsSection(IXLWorksheet ws, int r, int c) {
			// Writes the timer heading, then the rows for the record's timer mode. An unrecognised
			// mode writes a single "unknown" row.
			var key = Resources.GIDS_timerSettings;
			AddSubSectionHeadingRow(ws, r, 1, key, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			switch (Record.TimerMode) {
				case TimerMode.Manual:
					r = AddManualModeSettings(ws, r, c);
					break;
				case TimerMode.TimedStop:
					r = AddTimedStopModeSettings(ws, r, c);
					break;
				case TimerMode.Daily:
					r = AddDailyModeSettings(ws, r, c);
					break;
				case TimerMode.Continuous:
					r = AddContinuousModeSettings(ws, r, c);
					break;
				default: {
						key = Resources.GIDS_timerMode;
						var value = Resources.GIDS_UNKNOWN;
						AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
						r++;
						break;
					}
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddManualModeSettings(IXLWorksheet ws, int r, int c) {
			try {
				var key = Resources.GIDS_timerMode;
				var value = Resources.GIDS_runModeManual;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddTimedStopModeSettings(IXLWorksheet ws, int r, int c) {
			try {
				var key = Resources.GIDS_timerMode;
				var value = Resources.GIDS_timedStop;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_timerStopDuration;
				var tot = (uint)Record.TimedStopDuration;
				value = TaldeFen.GetFormattedDuration(tot);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddDailyModeSettings(IXLWorksheet ws, int r, int c) {
			// Daily mode lists the start and stop dates and timer 1's times, then timer 2 and 3
			// enable rows. Timer 2's times appear only when it is enabled. Timer 3's times appear
			// only when both timers 2 and 3 are enabled. Times are cast to uint before formatting.
			try {
				var key = Resources.GIDS_timerMode;
				var value = Resources.GIDS_dailyTimer;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_timerStartDate;
				value = TaldeFen.GetFormattedDate(Record.TimerStartDate);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_timerStopDate;
				value = TaldeFen.GetFormattedDate(Record.TimerStopDate);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = string.Format(Resources.GIDS_timerXStartTime, "1");
				value = TaldeFen.GetFormattedTime(((uint)Record.Timer1StartTime));
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = string.Format(Resources.GIDS_timerXStopTime, "1");
				value = TaldeFen.GetFormattedTime(((uint)Record.Timer1StopTime));
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = string.Format(Resources.GIDS_timerXEnable, "2");
				value = Record.Timer2Enabled ? Resources.GIDS_enable : Resources.GIDS_disabled;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				if (Record.Timer2Enabled) {
					key = string.Format(Resources.GIDS_timerXStartTime, "2");
					value = TaldeFen.GetFormattedTime(((uint)Record.Timer2StartTime));
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					r++;

					key = string.Format(Resources.GIDS_timerXStopTime, "2");
					value = TaldeFen.GetFormattedTime(((uint)Record.Timer2StopTime));
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					r++;
				}

				key = string.Format(Resources.GIDS_timerXEnable, "3");
				value = Record.Timer3Enabled ? Resources.GIDS_enable : Resources.GIDS_disabled;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				if (Record.Timer2Enabled && Record.Timer3Enabled) {
					key = string.Format(Resources.GIDS_timerXStartTime, "3");
					value = TaldeFen.GetFormattedTime(((uint)Record.Timer3StartTime));
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					r++;

					key = string.Format(Resources.GIDS_timerXStopTime, "3");
					value = TaldeFen.GetFormattedTime(((uint)Record.Timer3StopTime));
					AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
					r++;
				}

				key = Resources.GIDS_dailyTimerMerge;
				value = Record.DailyTimerMerged ? Resources.GIDS_enable : Resources.GIDS_disabled;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <inheritdoc/>        
		public virtual int AddContinuousModeSettings(IXLWorksheet ws, int r, int c) {
			try {
				var key = Resources.GIDS_timerMode;
				string value = Resources.GIDS_continuous;
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;

				key = Resources.GIDS_autoStoreInterval;
				value = Record.ContinuousInterval.GetLocalizedDisplayString(true);
				AddSummaryRow(ws, r, c, key, value, "", "", "", "", "", "", "", "", "");
				r++;
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return r;
		}

		/// <summary>
		/// Strip off HTML open/close sub
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>        
		public string? RemoveSubscript(string? str) {
			// Removes <sub> and </sub> tags, so "L<sub>A</sub>eq" becomes "LAeq". Null passes
			// through as null.
			str = str?.Replace("<sub>", "")?.Replace("</sub>", "");
			return str;
		}

		/// <inheritdoc/>        
		public override void AddSheetHeaderRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0) {
			// Merges row r from fc to lc into one title cell in 18 pt, not bold, then writes desc
			// into the first cell and sets the row height to 25.
			var headerRow = ws.Range(r, fc, r, lc);
			headerRow.Cells()
				.Style.Font.SetFontSize(18)
				.Font.SetBold(false);
			headerRow.Merge();
			ws.Cell(r, fc).SetValue(desc);

			ws.Row(r).Height = 25;
		}

		/// <summary>
		/// Drops everything up to and including the first space of the value's text, so "a b" gives
		/// "b". Text without a space comes back whole, because IndexOf returns -1 and nothing is
		/// removed.
		/// </summary>
		protected string GetTimeStamp(object timeStamp) {
			var time = timeStamp.ToString();
			return time.Remove(0, time.IndexOf(' ') + 1);
		}

		/// <summary>
		/// Removes " dB", turns every comma into a decimal point, parses the result with the
		/// invariant culture and formats it as "#00.0". Then it appends " dB", five spaces and
		/// tval. Example: "5,4 dB" becomes "05.4 dB     " followed by tval. Text that does not
		/// parse makes float.Parse throw.
		/// </summary>
		protected string FormatValue(object value, string tval) {
			return float.Parse(Regex.Replace(value.ToString()!.Replace(" dB", ""), @"[,]", "."),
					NumberStyles.Any,
					CultureInfo.InvariantCulture)
					.ToString("#00.0") + " dB     " + tval;
		}

		/// <summary>
		/// Keeps digits, ',', '.' and '-', then turns ',' into '.'. "8,5 h" gives "8.5". Null gives
		/// "---".
		/// </summary>
		protected string? StripNonNumerics(string? str) {
			var value = "---";
			if (str != null) {
				value = Regex.Replace(str, @"[^0-9,.-]", "");
				value = Regex.Replace(value, @"[,]", ".");
			}

			return value;
		}

		/// <summary>
		/// Delegates to the PadBy extension; numSpaces defaults to 2.
		/// </summary>
		protected string? AddPadding(string? str, int numSpaces = 2) {
			return str.PadBy(numSpaces);
		}

		/// <summary>
		///  Get the display text for an alarm source
		/// </summary>
		/// <param name="valStr"></param>
		/// <returns></returns>
		protected string GetAlarmSource(string valStr) {
			// Maps alarm source names to display text, adding the localized "projected" word for
			// projected sources. Any name not listed gives an empty string.
			var retVal = string.Empty;

			switch (valStr) {
				case "ALARM_SRC_PROJ_DOSE":
					retVal = Resources.GIDS_projected + " Dose";
					break;
				case "ALARM_SRC_DOSE":
					retVal = "Dose";
					break;
				case "ALARM_SRC_PROJ_TWA":
					retVal = Resources.GIDS_projected + " TWA";
					break;
				case "ALARM_SRC_TWA":
					retVal = "TWA";
					break;
				case "ALARM_SRC_PROJ_LEPD":
					retVal = Resources.GIDS_projected + " LEP,d";
					break;
				case "ALARM_SRC_LEPD":
					retVal = "LEP,d";
					break;
				case "ALARM_SRC_LAEQ":
					retVal = "LAeq";
					break;
				case "ALARM_SRC_LAVG":
					retVal = "LAvg";
					break;
				case "ALARM_SRC_LCPEAK":
					retVal = "LCpk";
					break;
				case "ALARM_SRC_LZPEAK":
					retVal = "LZpk";
					break;
			}

			return retVal;
		}

		/// <inheritdoc/>        
		public virtual DataTable BuildTimeHistoryDataTable() {
			// Builds the time history columns: record type, date/time, one column per metric in
			// Column order, and markers last. Metric columns take the mapping's data type; the
			// others are strings. Linear metric headers get padding.
			var toDt = new DataTable();

			var col = AddPadding(Resources.GIDS_recordType, 2);
			toDt.Columns.Add(col, typeof(string));

			col = AddPadding(Resources.GIDS_dateTime, 14);
			toDt.Columns.Add(col, typeof(string));

			// Sort the metricMeta based on the column property with LINQ as the columns might not be in the correct order
			foreach (var val in Record.MetricMetaMapping.OrderBy(m => m.Column)) {
				col = val.IsLinear ? AddPadding(val.Header, 4) : val.Header;
				toDt.Columns.Add(col, val.DataType);

				switch (val.Id) {
					// Columns.Count right after Add is the 1-based number of the column just
					// added, which matches Excel column numbering. The third column added, for
					// example, records 3.
					case MetricId.Tms: TmsColumn = toDt.Columns.Count; NoDecimalFormatColumn.Add(TmsColumn); break;
					case MetricId.Overload: OverloadColumn = toDt.Columns.Count; NoDecimalFormatColumn.Add(OverloadColumn); break;
					case MetricId.Bump: BumpColumn = toDt.Columns.Count; NoDecimalFormatColumn.Add(InvalidColumn); break;
					case MetricId.Motion: MotionColumn = toDt.Columns.Count; NoDecimalFormatColumn.Add(toDt.Columns.Count); break;
				}
			}

			col = AddPadding(Resources.GIDS_markers, 4);
			toDt.Columns.Add(col, typeof(string));

			return toDt;
		}

		/// <summary>
		/// Populate datatable record from TH_T format
		/// </summary>
		/// <param name="row"></param>
		/// <param name="entry"></param>
		/// <returns></returns>
		public virtual int BuildTimeHistoryDataRecord(DataRow row, TimeHistoryEntry_t entry) {
			// Fills one DataRow from an entry and returns a count of the columns it walked. Column
			// 0 gets the START, STOP or PAUSE label, with START winning because it is tested
			// first. Column 1 gets the timestamp when the entry carries any values. Stop and pause
			// rows get nothing more. Unfilled cells keep DBNull.
			string? value;
			var en = entry.Flags.HasFlag(TimeHistoryFlags.STOP) || entry.Flags.HasFlag(TimeHistoryFlags.PAUSED);
			int colNum;
			switch (entry.Flags) {
				case TimeHistoryFlags flags when flags.HasFlag(TimeHistoryFlags.START):
					value = Resources.GIDS_START;
					break;
				case TimeHistoryFlags flags when flags.HasFlag(TimeHistoryFlags.STOP):
					value = Resources.GIDS_stop1;
					break;
				case TimeHistoryFlags flags when flags.HasFlag(TimeHistoryFlags.PAUSED):
					value = Resources.GIDS_pause;
					break;
				default: value = string.Empty;
					break;
			}

			colNum = 0;
			row[colNum++] = value;
			try {
				if (entry.X21MetricsList.Count + entry.X21SpecialList.Count > 0) {
					row[colNum++] = TaldeFen.GetFormattedDateTime(entry.Timestamp);
				}

				if (!en) {
					// first is 2 when TMS is enabled and 1 otherwise. Metric columns are filled
					// only when the two lists together hold more entries than that.
					var first = Record.TmsEnabled ? 2 : 1;

					if (entry.X21MetricsList.Count + entry.X21SpecialList.Count > first) {
						// Now sort the metricMeta based on the column property with LINQ as the columns might not be in the correct order
						foreach (var val in Record.MetricMetaMapping.OrderBy(m => m.Column)) {
							if (val.DataType.IsNumericHash() && entry.X21MetricsList.Count > val.MetricListIndex) {
								// The row is indexed by val.Column directly. Each mapping's Column
								// must therefore equal the DataTable position built by
								// BuildTimeHistoryDataTable, where positions 0 and 1 are the
								// record type and time.
								row[(int)val.Column] = entry.X21MetricsList[val.MetricListIndex];
							} else if (!val.DataType.IsNumericHash() && entry.X21SpecialList.Count > val.MetricListIndex) {
								switch (val.Id) {
									// Overload, bump and motion show a check mark taken from the
									// entry's flags, not the special list's value. They are filled
									// only when the special list reaches MetricListIndex.
									case MetricId.Overload:
										value =
												entry.Flags.HasFlag(TimeHistoryFlags.OVERLOAD) ? "✓" : string.Empty;
										break;
									case MetricId.Bump:
										value = entry.Flags.HasFlag(TimeHistoryFlags.BUMP) ? "✓" : string.Empty;
										break;
									case MetricId.Motion:
										value = entry.Flags.HasFlag(TimeHistoryFlags.MOTION) ? "✓" : string.Empty;
										break;
									default:
										value = entry.X21SpecialList[val.MetricListIndex];
										break;
								}

								row[(int)val.Column] = value;
							}

							colNum++;
						}
					}
				}
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return colNum;
		}

		/// <summary>
		/// Add record markers into sheet.
		/// </summary>
		/// <param name="wb"></param>
		public virtual void ApplySpartanTimeHistComments(XLWorkbook wb) {
			// Before placement, markers on the "Time History" sheet with a zero timestamp get one
			// from the timestamp cell of their row. Nothing happens when the record has no markers
			// block.
			if (Record != null && Record.MetaRec != null && Record.MetaRec.MarkersBlock != null) {
				foreach (var marker in Record.MetaRec.MarkersBlock.Markers.Where(x => x.Worksheet == "Time History")) {
					if (marker.UnixTimeStampMs == 0) {
						marker.UnixTimeStampMs = GetUnixTimestampFromDateTimeCell(wb, marker);
					}
				}
				InsertTimeHistMarkersIntoWorksheet(wb);
			}
		}

		/// <summary>
		/// Loops through markers and insert markers into worksheet.
		/// </summary>
		/// <param name="wb"></param>
		public virtual void InsertTimeHistMarkersIntoWorksheet(XLWorkbook wb) {
			// Appends each "Time History" marker's text to its target cell. Markers without a row
			// or column are looked up through the notes utility. If that lookup still leaves one
			// negative, the loop stops and no later markers are placed. Errors are logged, not
			// thrown.
			try {
				var col = string.Empty;
				foreach (MarkerInfo marker in Record.MetaRec.MarkersBlock.Markers.Where(x => x.Worksheet == "Time History")) {
					var localized = _notesUtility.GetLocalizedWorksheetName(marker.Worksheet);
					// When the stored sheet name equals its localized form, the stored name is
					// replaced by the English one. The sheet is still looked up by the localized
					// name.
					if (marker.Worksheet == localized) {
						var englishName = _notesUtility.GetEnglishWorksheetName(marker.Worksheet);
						marker.Worksheet = englishName;
					}

					if (wb.Worksheets.TryGetWorksheet(LimitWorksheetNameLength(localized), out IXLWorksheet? ws) && ws is not null) {
						if (marker.Row < 0 || marker.Column < 0) {
							_notesUtility.FindRowAndColumn(Record, marker);
							if (marker.Row < 0 || marker.Column < 0) {
								break;
							}
						}
						if (marker.Row >= 0) {
							col = SpreadsheetHelpers.ConvertColumnNumberToLetters(marker.Column - 1);
							var cell = ws.Cell($"{col}{marker.Row}");
							var current = cell.Value.ToString();

							//  Add comma if no punctuation
							if (!string.IsNullOrEmpty(current)) {
								var lastCharacter = current[current.Length - 1];
								current += char.IsPunctuation(lastCharacter) ? "  " : ", ";
							}

							ws.Cells($"{col}{marker.Row}").Value = current + marker.Content;
						}
					}
				}
			}
			catch (Exception ex) {
				var exception = ex.ToFullExceptionString();
				LogFileStd.WriteLog("SpartanXlsxExport: InsertTimeHistMarkersIntoWorksheet(): Exception: " + exception);
			}
		}

		/// <summary>
		/// Reads the time text in column 2 of the marker's row and converts it to milliseconds
		/// since LDConstants.Epoch. A negative row, a missing sheet or a parse error returns 0.
		/// Errors are logged.
		/// </summary>
		protected ulong GetUnixTimestampFromDateTimeCell(XLWorkbook wb, MarkerInfo marker) {
			ulong unixMs = 0;
			var col = 2; // time stamp col
			try {
				if (marker.Row >= 0) {
					var localName = _notesUtility.GetLocalizedWorksheetName(marker.Worksheet);
					if (wb.Worksheets.TryGetWorksheet(LimitWorksheetNameLength(localName), out IXLWorksheet? ws) && ws is not null) {
						var markerDateTimeUtc = ws.Cell(marker.Row, col).GetValue<string>();
						// The cell text is parsed with the current culture and measured from
						// LDConstants.Epoch to give milliseconds.
						TimeSpan t = (DateTime.FromOADate(DateTime.Parse(markerDateTimeUtc).ToOADate()) - LDConstants.Epoch);
						unixMs = (ulong)t.TotalMilliseconds;
					}
				} else {
					unixMs = 0;
				}
			}
			catch (Exception ex) {
				var exception = ex.ToFullExceptionString();
				LogFileStd.WriteLog("SpartanXlsxExport: GetUnixTimestampFromDateTimeCell(): Exception: " + exception);
			}

			return unixMs;
		}

		/// <summary>
		/// Values below 100 round to one decimal and larger ones to a whole number: 42.46 gives
		/// 42.5 and 123.4 gives 123.
		/// </summary>
		private double RoundConditionally(double val) {
			if (val < 100)
				val = Math.Round(val, 1);
			else
				val = Math.Round(val);
			return val;
		}

		/// <summary>
		/// Finds the worksheet part whose sheet name matches exactly. First throws when there is no
		/// such sheet, so the name must match the one the sheet was created with.
		/// </summary>
		protected WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName) {
			string relId = workbookPart.Workbook.Descendants<Sheet>().Where(s => sheetName.Equals(s.Name))
					.First().Id;
			return (WorksheetPart)workbookPart.GetPartById(relId);
		}

		/// <summary>
		/// Prepares the time history for streaming. It builds the DataTable, splits the rows across
		/// sheets with GetBalancedRowsPerSheet, and adds each sheet with only its header row.
		/// Sheets are numbered from 1 when there is more than one. WriteTimeHistoryViaSax repeats
		/// the same split and naming to find these sheets, so both must stay in step. OverloadRows
		/// and DateTimeColumns are cleared first.
		/// </summary>
		public virtual DataTable SetupTimeHistoryForSax(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory) {
			DataTable toDt = null;
			IList<string[]> toData = new List<string[]>();

			OverloadRows.Clear();
			DateTimeColumns.Clear();

			try {
				// First build the data table for the time history from the time history data and meta mapping
				toDt = BuildTimeHistoryDataTable();

				int total = Record.TimeHistory.Count;
				int remainingRows = total;

				// Limit the number of rows per sheet, but try to balance the number between sheets
				var req = GetBalancedRowsPerSheet(total, toDt.Columns.Count);
				var REQ_ROWS = req.Item1;
				int numSplitSheets = req.Item2;

				// Add the spilt sheets if needed
				for (var lv = 0; lv < numSplitSheets; lv++) {
					var rows = (remainingRows >= REQ_ROWS) ? REQ_ROWS : remainingRows;
					remainingRows -= rows;
					var name = numSplitSheets > 1 ? Resources.GIDS_TIME_HISTORY + " " + (lv + 1) : Resources.GIDS_TIME_HISTORY;

					toData.Clear();

					// Create a worksheet with the data table
					var ws = wb.Worksheets.Add(LimitWorksheetNameLength(name));

					// ClosedXML Core IssueColor: https://github.com/ClosedXML/ClosedXML/issues/1696
					// Workaround: Covert headers to array so we can use .ToArray(),
					toData.Add(toDt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
					var rng = ws.Cell(1, 1).InsertData(toData);

					ws.Columns().AdjustToContents(1, 1);
					var lc = rng.LastColumn().ColumnNumber();
				}
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
			}

			return toDt;
		}

		/// <summary>
		/// Streams the time history rows into the header-only sheets of the saved file. For each
		/// sheet, it copies the old part into a new part, rebuilds SheetData from the header row
		/// plus chunks of generated rows, points the sheet entry at the new part and deletes the
		/// old one. Exceptions are rethrown after logging. The culture set here is restored in
		/// finally.
		/// </summary>
		public override void WriteTimeHistoryViaSax(System.Data.DataTable dt, string filename) {
			var tempCulture = string.Empty;
			var localized = IsLocalized;
			var thName = Resources.GIDS_TIME_HISTORY;
			try {
				var numHistoryItems = Record.NumThItems;
				if (numHistoryItems == 0 && Record.MetricMetaMapping.Count > 0)    // may be older record
					numHistoryItems = Record.MetricMetaMapping.Count;

				var motionCol = Record.MetricMetaMapping.FirstOrDefault(m => m.Id == MetricId.Motion)?.Column;

				// When localized, the current two-letter language is saved and the default culture
				// is switched to "en" while rows are written. The finally block restores it.
				if (localized) {
					tempCulture = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();

					// Need a standard no matter the language
					LDCore.SetDefaultCulture(new CultureInfo("en"));
				}

				using (SpreadsheetDocument myWorkbook = SpreadsheetDocument.Open(filename, true)) {
					var total = Record.TimeHistory.Count;
					var remainingRows = total;

					// Limit the number of rows per sheet, but try to balance the number between sheets
					var req = GetBalancedRowsPerSheet(total, dt.Columns.Count);
					var REQ_ROWS = req.Item1;
					int numSplitSheets = req.Item2;

					var idx = 0;

					StartTime = LDConstants.Epoch.AddSeconds(Record.StartTimeSeconds);

					for (var lv = 0; lv < numSplitSheets; lv++) {
						var rows = (remainingRows >= REQ_ROWS) ? REQ_ROWS : remainingRows;
						// idx runs across all sheets, and rows + splitOffset is where this sheet
						// stops. With 250 rows and 100 per sheet: sheet 1 takes idx 0–99, sheet 2
						// takes 100–199, and sheet 3 takes 200–249.
						var splitOffset = (lv == 0) ? 0 : REQ_ROWS * lv;
						remainingRows -= rows;
						// The number of chunks rounds up. If ChunkSize were 1000, 2500 rows would
						// give 2 full chunks plus 1 partial one, so 3 iterations.
						var iterations = rows / SlmConstants.ChunkSize;

						if ((rows % SlmConstants.ChunkSize) > 0) {
							iterations += 1;
						}

						var name = numSplitSheets > 1 ? thName + " " + (lv + 1) : thName;

						var workbookPart = myWorkbook.WorkbookPart;
						var sheetPart = GetWorksheetPart(workbookPart, LimitWorksheetNameLength(name));
						// The new empty part receives the rewritten sheet. The original part is
						// read from until the swap at the end.
						var emptySheetPart = workbookPart.AddNewPart<WorksheetPart>();

						// Swap empty sheet with data sheet
						string originalPartId = workbookPart.GetIdOfPart(sheetPart);
						string emptySheetPartId = workbookPart.GetIdOfPart(emptySheetPart);

						// Open a Reader and Writer for the parts
						var oxr = OpenXmlReader.Create(sheetPart);
						var oxw = OpenXmlWriter.Create(emptySheetPart);

						while (oxr.Read()) {
							// SheetData is rebuilt rather than copied: its start tag is written
							// new, the header row is copied, then the generated rows follow.
							if (oxr.ElementType == typeof(SheetData)) {
								// The end tag of the old SheetData is skipped, because the rebuilt
								// SheetData was already closed after the data rows.
								if (oxr.IsEndElement)
									continue;

								oxw.WriteStartElement(new SheetData());
								oxr.Read();

								// Copy the existing header row
								do {
									if (oxr.IsStartElement) {
										oxw.WriteStartElement(oxr);
										// Leaf text elements also need their text written; copying
										// only the start tag would lose cell values.
										if (oxr.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement))) {
											oxw.WriteString(oxr.GetText());
										}
									} else if (oxr.IsEndElement) {
										oxw.WriteEndElement();
									}

									oxr.Read();
								} while (!(oxr.ElementType == typeof(Row) && oxr.IsEndElement));

								// The do-while stops on the header row's end tag without writing
								// it, so this closes the header row.
								oxw.WriteEndElement();

								// Now that we have added the header rows add the data rows
								for (var i = 0; i < iterations; i++) {
									// dt serves as a chunk buffer: it is cleared, filled with up
									// to ChunkSize rows, written, and cleared again.
									dt.Rows.Clear();

									for (var j = 0; (idx < (rows + splitOffset)) && j < SlmConstants.ChunkSize; idx++, j++) {
										var row = dt.NewRow();

										var entry = Record.TimeHistory[idx];
										BuildTimeHistoryDataRecord(row, entry);

										dt.Rows.Add(row);
									}

									// Determine row to insert sheet data...
									// + 2 accounts for the header row and the 1-based row index in sheet
									var fr = (2) + (i * SlmConstants.ChunkSize);
									WriteRowsBySax(oxw, dt, fr, ExportTab.TimeHistory);
								}

								// Closes the rebuilt SheetData after the last chunk.
								oxw.WriteEndElement();
							} else {
								// Every element outside SheetData is copied tag for tag, with leaf
								// text, so sheet properties, columns and views survive the
								// rewrite.
								if (oxr.IsStartElement) {
									oxw.WriteStartElement(oxr);
									if (oxr.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement))) {
										oxw.WriteString(oxr.GetText());
									}
								} else if (oxr.IsEndElement) {
									oxw.WriteEndElement();
								}
							}
						}

						// Close the reader and writer and replace part on sheet (in memory)
						oxr.Close();
						oxw.Close();

						//Get all the sheets in the workbook and associate the new worksheet part with an existing sheet
						workbookPart.Workbook.Descendants<Sheet>().First(s => s.Id.Value.Equals(originalPartId)).Id.Value = emptySheetPartId;

						//Delete the original worksheet part as it is no longer required
						workbookPart.DeletePart(sheetPart);
					}
				}
			}
			catch (Exception ex) {
				ex.ToFullExceptionString();
				// Unlike the sheet builders, streaming errors are rethrown after logging, so
				// CreateWorkbook fails rather than returning a half-written file.
				throw;
			}
			finally {
				if (localized) {
					LDCore.SetDefaultCulture(new CultureInfo(tempCulture));
				}
			}
		}

		/// <summary>
		/// Write rows to SAX document
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="dt"></param>
		/// <param name="fr"></param>
		/// <param name="exportType"></param>
		protected virtual void WriteRowsBySax(OpenXmlWriter writer, DataTable dt, int fr, ExportTab exportType) {
			// styles by column...
			IList<uint> columnStyles = new List<uint>();
			// Writes one Row per DataRow, numbered from fr, each with one Cell per DataTable
			// column in column order. Cells carry no reference attribute, so their position is
			// their order in the row.
			var numCol = dt.Columns.Count;
			var startRow = fr;

			// Fixed style indexes for the first thirteen column positions. Later columns get style
			// 0 only when they hold float or decimal values.
			columnStyles.Add(11);
			columnStyles.Add(9);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(0);
			columnStyles.Add(9);
			columnStyles.Add(9);
			columnStyles.Add(9);

			IList<OpenXmlAttribute> attr;

			// The current culture is swapped for a clone with '.' as the decimal separator, so
			// numbers written by ToString use '.'. It is restored after the loop and before any
			// rethrow.
			var prevCulture = System.Globalization.CultureInfo.CurrentCulture;
			var newCulture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
			newCulture.NumberFormat.NumberDecimalSeparator = ".";
			System.Globalization.CultureInfo.CurrentCulture = newCulture;


			// Using DataTable inside as we need to work with rows and columns
			// loop through data to cover chunk (Row) tag
			foreach (DataRow row in dt.Rows) {
				try {
					attr = new List<OpenXmlAttribute>
													{
															new OpenXmlAttribute("r", null, (startRow).ToString())
													};

					writer.WriteStartElement(new Row(), attr);

					for (var ii = 0; ii < numCol; ii++) {
						attr = new List<OpenXmlAttribute>();
						var txtval = string.Empty;
						var type = row[ii].GetType();

						// float, decimal, int and long are written as numbers. DateTime becomes an
						// OLE Automation date number. Everything else, including the DBNull in
						// unfilled cells, is written as "str" text, which needs no shared-string
						// table.
						if (type == typeof(float) || type == typeof(decimal) ||
								type == typeof(int) || type == typeof(long)) {
							attr.Add(new OpenXmlAttribute("t", null, "n"));
							txtval = row[ii].ToString();
						} else if (type == typeof(DateTime)) {
							try {
								attr.Add(new OpenXmlAttribute("t", null, "n"));
								txtval = ((DateTime)row[ii]).ToOADate().ToString();
							} catch {
								// If the date conversion fails, the cell keeps its number type but
								// holds "BAD" plus the value text.
								txtval = "BAD " + row[ii];
							}
						} else {
							attr.Add(new OpenXmlAttribute("t", null, "str"));
							txtval = row[ii].ToString();
						}

						if (ii < columnStyles.Count)
							attr.Add(new OpenXmlAttribute("s", null, columnStyles[ii].ToString()));
						else if (type == typeof(float) || type == typeof(decimal))
							attr.Add(new OpenXmlAttribute("s", null, "0"));

						writer.WriteStartElement(new Cell(), attr);
						writer.WriteElement(new CellValue(txtval));
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}
				catch (Exception ex) {
					ex.ToFullExceptionString();
					System.Globalization.CultureInfo.CurrentCulture = prevCulture;
					throw;
				}

				++startRow;
			}

			System.Globalization.CultureInfo.CurrentCulture = prevCulture;

		}

		/// <summary>
		/// The header column width comes from SpartanConstants.SpreadsheetDefaultLastColumn.
		/// </summary>
		public override int GetHeaderColumnWidth() {
			return SpartanConstants.SpreadsheetDefaultLastColumn;
		}

	}
}
