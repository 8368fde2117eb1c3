/*
 * Writes a meter record's time history, room acoustics results and meter details into a ClosedXML
 * workbook. CreateTimeHistorySheet spreads the history entries over one or more worksheets. Each
 * sheet is filled in chunks through a single reusable DataTable. Conditional formats are then
 * added from the column lists that are cleared before the table is built. CreateRoomAcousticsSheet
 * writes a title, then the octave-band table through WriteRoomsOba, then the NC, RC and NR
 * summaries that are enabled, passing one row cursor from step to step. Each public method catches
 * its own exceptions, so a caller gets no throw and may receive a partly written workbook.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix;

public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
{
	/// <summary>
	/// Returns the table that held the last chunk written, or null if building the table threw.
	/// </summary>
	public override DataTable? CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory)
	{
		DataTable? sqlTable = null;
		// These lists are emptied before the table is built and read later when formats are added,
		// so formats from an earlier export do not carry over.
		BroadbandUnderRangeFormat.Clear();
		ObaFullUnderRangeFormat.Clear();
		ObaThirdUnderRangeFormat.Clear();
		DateTimeColumns.Clear();
		NoDecimalFormatColumn.Clear();
		try
		{
			sqlTable = BuildTimeHistoryDataTable();
			var recordIndex = 0;
			// rowsLeft keeps the whole entry count for the threshold test; totalRowsLeft shrinks
			// as each sheet takes its share.
			var rowsLeft = Record.TimeHistory.Count;
			var totalRowsLeft = rowsLeft;
			var (rowsPerSheet, totalSheets) = GetBalancedRowsPerSheet(rowsLeft, sqlTable.Columns.Count);
			var r = 0; // count of rows exported in previous sheets
			// batch-insert history records into the worksheet
			IList<string[]> list = new List<string[]>();
			for (var sheet = 0; sheet < totalSheets; sheet++)
			{
				// Every sheet takes rowsPerSheet rows except one that has fewer left. For example,
				// 2500 rows at 1000 per sheet gives 1000, 1000 and 500.
				var rowsForThisSheet = totalRowsLeft < rowsPerSheet ? totalRowsLeft : rowsPerSheet;
				totalRowsLeft -= rowsForThisSheet;
				// This is a ceiling division. With a chunk size of 500, 1200 rows give 2 full
				// chunks plus 1 for the remaining 200, so 3 iterations.
				var iterations = rowsForThisSheet / SlmConstants.ChunkSize;
				if (rowsForThisSheet % SlmConstants.ChunkSize > 0)
				{
					iterations++;
				}

				// A number is added to the sheet name only when the history spans more than one
				// sheet.
				var sheetName = totalSheets > 1 ? $"{Resources.GIDS_TIME_HISTORY} {sheet + 1}" : Resources.GIDS_TIME_HISTORY;
				list.Clear();
				var ws = wb.Worksheets.Add(LimitWorksheetNameLength(sheetName));
				// create header row
				list.Add(sqlTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
				// create all the header cells at once
				var dt = ws.Cell(1, 1).InsertData(list);
				ws.Columns().AdjustToContents(1, 1);

				// Row 1 is the header, so data runs from row 2 to rowsForThisSheet + 1. The gray
				// font rule starts at column 3, which leaves the first two columns out.
				var rMin = 2;
				var cMin = 3;
				var rMax = rowsForThisSheet + 1;
				var cMax = dt.LastColumn().ColumnNumber();
				MarkRowAsSectionHeader(ws, 1, 1, cMax);
				ws.Row(1).Style.NumberFormat.Format = "General";
				ws.Row(1).Style.Font.Bold = true;
				ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
				ws.SheetView.FreezeRows(1);
				// The 0.00002 margin also catches values stored just above the invalid sentinel.
				ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
				// The column letter is absolute and the row is relative from 2. Each row therefore
				// tests its own band cell for the erase text, and the whole row is filled.
				ws.Range(rMin, 1, rMax, cMax).AddConditionalFormat().WhenIsTrue($"=ISNUMBER(SEARCH(\"{Resources.GIDS_backErase}\", ${ws.Column(BandColumn).ColumnLetter()}2))")
				  .Fill.SetBackgroundColor(XLColor.CarrotOrange);
				var showOverloadColumn = true;
				var showInvalidColumn = true;
				// Data rows are written only when the whole record has fewer entries than
				// SaxThreshold. Otherwise this block is skipped, and both marker columns keep
				// their default of shown.
				if (rowsLeft < SpartanConstants.SaxThreshold)
				{
					showOverloadColumn = false;
					showInvalidColumn = false;
					// The last column is left out of the optional-decimal format. The no-decimal
					// columns below are set afterwards, so they override this format.
					ws.Range(rMin, 1, rMax, cMax - 1).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.OPTIONAL_DECIMAL)).Alignment
					  .SetHorizontal(XLAlignmentHorizontalValues.Right);
					foreach (var c in NoDecimalFormatColumn)
					{
						ws.Column(c).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.F0)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
					}

					// Our export speed is super slow unless we do the cell update in chunks of SlmConstants.ChunkSize as each chunk will have its
					// own table inserted into the worksheet.  The call to ws.Cell().InsertData() is the slowest part of the XLWorbook exporter.
					// The overhead of closedxml making a table from the datatable per chunks is way faster than just using 1 large chunk, for us.
					for (var it = 0; it < iterations; it++)
					{
						// Clearing only the rows keeps the column layout, so each chunk reuses the
						// same schema.
						sqlTable.Rows.Clear();
						// Filling stops at the end of the record, at the end of this sheet's share
						// (r rows were already used by earlier sheets), or when the chunk is full.
						for (var i = 0; recordIndex < Record.TimeHistory.Count && recordIndex < rowsForThisSheet + r && i < SlmConstants.ChunkSize; recordIndex++, i++)
						{
							var row = sqlTable.NewRow();
							var entry = Record.TimeHistory[recordIndex];
							BuildTimeHistoryDataRecord(row, entry);
							sqlTable.Rows.Add(row);
						}

						// The streaks reset for each chunk, so a run that crosses a chunk boundary
						// is labelled again at the start of the next chunk.
						var invalidStreak = 0;
						var overloadStreak = 0;
						// Every earlier chunk held exactly ChunkSize rows, so chunk it starts at
						// row 2 + it × ChunkSize of this sheet.
						rMin = 2 + (it * SlmConstants.ChunkSize);
						cMin = 1;
						// batch-insert the table
						var ix = ws.Cell(rMin, cMin).InsertData(sqlTable);
						// The bound is inclusive of the last inserted row, because InsertData
						// places the chunk's first data row at rMin, so every data row of the
						// chunk is scanned.
						for (var rr = rMin; rr <= ix.LastRow().RowNumber(); rr++)
						{
							// A column index of zero or less means the table has no such column.
							var invalid = InvalidColumn > 0 && ws.Cell(rr, InvalidColumn).GetValue<string>() == "✓";
							var overload = OverloadColumn > 0 && ws.Cell(rr, OverloadColumn).GetValue<string>() == "✓";
							if (invalid)
							{
								showInvalidColumn = true;
								var v = ws.Cell(rr, 1).GetValue<string>();
								// An invalid label may replace an overload label already in column
								// 1, so invalid takes precedence.
								if (string.IsNullOrEmpty(v) || v == Resources.GIDS_overload)
								{
									// Only the first row of a consecutive run is labelled. Three
									// invalid rows in a row get the label on the first row only.
									if (invalidStreak++ == 0)
									{
										ws.Cell(rr, 1).SetValue<string>(Resources.GIDS_invalid).Style.Font.SetFontColor(XLColor.LightGray).Font.FontSize = 10;
									}
								}
							}
							else
							{
								invalidStreak = 0;
							}

							// A row that is both invalid and overloaded counts only as invalid,
							// and it breaks the overload streak.
							if (overload && !invalid)
							{
								showOverloadColumn = true;
								var v = ws.Cell(rr, 1).GetValue<string>();
								if (string.IsNullOrEmpty(v))
								{
									if (overloadStreak++ == 0)
									{
										ws.Cell(rr, 1).SetValue<string>(Resources.GIDS_overload).Style.Font.SetFontColor(XLColor.LightGray).Font.FontSize = 10;
									}
								}
							}
							else
							{
								overloadStreak = 0;
							}
						}

					} // end chunks loop

					// This call sits inside the per-sheet loop.
					if (Record.HasComments || Record.HasNotes)
					{
						ApplySpartanTimeHistComments(wb); // adds a worksheet for the notes and comments
					}
				}

				// rMin and cMin were changed in the chunk loop, so they are reset to cover the
				// full data block of this sheet.
				rMin = 2;
				cMin = 1;
				rMax = rowsForThisSheet + 1;
				cMax = dt.LastColumn().ColumnNumber();
				if (showInvalidColumn)
				{
					// The row in the formula is relative from 2, so each cell in column 1 checks
					// the invalid marker on its own row.
					var xformula = "=" + TaldeFen.GetColumnAlpha(InvalidColumn) + "2 = \"✓\"";
					var d = ws.Range(rMin, cMin, rMax, cMin).AddConditionalFormat().WhenIsTrue(xformula);
					d.Fill.SetBackgroundColor(XLColor.CarrotOrange);
					d.Font.SetFontColor(XLColor.White);
					d.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
				}

				if (showOverloadColumn)
				{
					var xformula = "=" + TaldeFen.GetColumnAlpha(OverloadColumn) + "2 = \"✓\"";
					var d = ws.Range(rMin, cMin, rMax, cMin).AddConditionalFormat().WhenIsTrue(xformula);
					d.Fill.SetBackgroundColor(XLColor.DarkRed);
					d.Font.SetFontColor(XLColor.White);
					d.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
				}

				// Each entry gives a span of columns. Blank cells get a white fill with a hair
				// border, and values from -99 up to ValOne are shaded gray with the entry's number
				// format.
				foreach (var c in BroadbandUnderRangeFormat)
				{
					cMin = c!.ColFirst;
					cMax = c!.ColLast;
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenIsBlank().Fill.SetBackgroundColor(XLColor.White).Border.SetOutsideBorder(XLBorderStyleValues.Hair)
					  .Border.SetOutsideBorderColor(XLColor.LightGray);
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenBetween(-99, c.ValOne).Fill.SetBackgroundColor(XLColor.LightGray).NumberFormat
					  .Format = LDCore.GetExcelFormatString(c.fmtId);
				}

				foreach (var c in ObaFullUnderRangeFormat)
				{
					cMin = c!.ColFirst;
					cMax = c!.ColLast;
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenIsBlank().Fill.SetBackgroundColor(XLColor.White).Border.SetOutsideBorder(XLBorderStyleValues.Hair)
					  .Border.SetOutsideBorderColor(XLColor.LightGray);
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenBetween(-99, c.ValOne).Fill.SetBackgroundColor(XLColor.LightGray).NumberFormat
					  .Format = LDCore.GetExcelFormatString(c.fmtId);
				}

				foreach (var c in ObaThirdUnderRangeFormat)
				{
					cMin = c!.ColFirst;
					cMax = c!.ColLast;
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenIsBlank().Fill.SetBackgroundColor(XLColor.White).Border.SetOutsideBorder(XLBorderStyleValues.Hair)
					  .Border.SetOutsideBorderColor(XLColor.LightGray);
					ws.Range(rMin, cMin, rMax, cMax).AddConditionalFormat().WhenBetween(-99, c.ValOne).Fill.SetBackgroundColor(XLColor.LightGray).NumberFormat
					  .Format = LDCore.GetExcelFormatString(c.fmtId);
				}

				// PreferredDateTimeFormat overrides the general formats set earlier for these
				// columns.
				foreach (var c in DateTimeColumns)
				{
					ws.Column(c).Style.DateFormat.SetFormat(PreferredDateTimeFormat).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
				}

				if (MarkersColumn > 0)
				{
					ws.Column(MarkersColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				}

				if (BandColumn > 0)
				{
					ws.Column(BandColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
				}

				// Moves the record window forward so the next sheet starts after the rows written
				// here.
				r += rowsForThisSheet;
			}
		}
		catch (Exception e)
		{
			// The exception is caught, so the method returns whatever table was built before the
			// failure.
			e.ToFullExceptionString();
		}

		return sqlTable;
	}

	/// <summary>
	/// Builds one Room Acoustics sheet synchronously and returns a task that has already completed.
	/// </summary>
	public Task CreateRoomAcousticsSheet(XLWorkbook wb)
	{
		try
		{
			// Create the new worksheet
			var ws = wb.Worksheets.Add(LimitWorksheetNameLength("Room Acoustics"));
			// The sheet defaults to right-aligned whole numbers. Column 1 holds bold labels in
			// General format instead.
			ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
			ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
			ws.Column(1).Style.NumberFormat.Format = "General";
			ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			ws.Column(1).Style.Font.Bold = true;
			ws.SheetView.FreezeRows(1);
			// Add labels and sections
			var r = 1;
			const int  c = 1;
			var  rMin = r;
			// Twelve columns cover the label column, the hidden weighting column and ten band
			// columns, matching BuildRoomsObaDataTable.
			var cMax = c + 10 + 1;

			var s = Record.MeterType.GetFullModelString() + " " + Resources.GIDS_RoomAcoustics;
			AddSheetHeaderRow(ws, r, c, s, cMax);
			r++;

			s = Resources.GIDS_MeasuredOba;
			AddSectionHeadingRow(ws, r, c, s, cMax);
			r++;
			// The row where the OBA table starts is kept for the gray sentinel rule at the end.
			var obaRow = r;
			// WriteRoomsOba returns the first row after the table it wrote.
			r = WriteRoomsOba(ws, r, c);

			// Leaves a blank row between sections.
			r++;
			if (Record.IsRaNcEnabled())
			{
				// Noise Criteria
				s = Resources.GIDS_NoiseCriteria;
				AddSectionHeadingRow(ws, r, c, s, cMax);
				r++;
				s = Resources.GIDS_result ?? "";
				// Frequencies above 999.9 are shown in kHz. For example, 2000 becomes "2 kHz" and
				// 500 stays "500 Hz".
				var sb = Record.Rooms.Nc.Freq > 999.9f ? Record.Rooms.Nc.Freq / 1000 : Record.Rooms.Nc.Freq;
				var sf = Record.Rooms.Nc.Freq > 999.9f ? "kHz" : "Hz";
				var at = $"{Record.Rooms.Nc.Display} ({sb:F0} {sf})";
				AddSummaryRow(ws, r, c, s, at);
				r++;
				s = (Resources.GIDS_Method ?? "");
				at = Resources.GIDS_NcMethodTangency ?? "";
				AddSummaryRow(ws, r, c, s, at);
				r++;
				s = "SIL";
				// SIL is cast to int, which drops any fraction.
				var ad = (int)Record.Rooms.Nc.Sil;
				var fm = LDCore.GetExcelFormatString(FormatType.F0);
				AddSummaryRow(ws, r, c, s, ad, cellFormat: fm);
				r++;
				r++;
			}

			if (Record.IsRaRcEnabled())
			{
				// Room Criteria
				s = Resources.GIDS_RoomCriteria;
				AddSectionHeadingRow(ws, r, c, s, cMax);
				r++;
				s = Resources.GIDS_result ?? "";
				// Only the classification-mask bits are kept. A class suffix is added only when
				// the masked value is a defined enum member.
				var cls = (RcSpectrumClass)((long)Record.Rooms.Rc.Classification &
				                            (long)LDConstants.ClassificationMask);
				var addClassText = cls.IsDefined() ? $" ({cls.GetShortDisplayString(true)})" : string.Empty;
				var at = Record.Rooms.Rc.Display + addClassText;
				AddSummaryRow(ws, r, c, s, at);
				r++;

				s = "LMF";
				// An LMF below the sentinel is raised to the sentinel, so the gray rule below
				// still matches it.
				var asf = Record.Rooms.Rc.Lmf < LDConstants.InvalidVal ? LDConstants.InvalidVal : Record.Rooms.Rc.Lmf;
				var fm = LDCore.GetExcelFormatString(FormatType.OPTIONAL_DECIMAL);
				AddSummaryRow(ws, r, c, s, asf, cellFormat: fm);
				r++;
				r++;
			}

			if (Record.IsRaNrEnabled())
			{
				// Noise Rating
				s = Resources.GIDS_NoiseRating;
				AddSectionHeadingRow(ws, r, c, s, cMax);
				r++;
				s = Resources.GIDS_result ?? "";
				var sb = Record.Rooms.Nr.Freq > 999.9f ? Record.Rooms.Nr.Freq / 1000 : Record.Rooms.Nr.Freq;
				var sf = Record.Rooms.Nr.Freq > 999.9f ? "kHz" : "Hz";
				var at = $"{Record.Rooms.Nr.Display} ({sb:F0} {sf})";
				AddSummaryRow(ws, r, c, s, at);
				r++;
			}

			var rMax = r;
			// The rule covers columns 1 to cMax, from the OBA header row down to rMax, and grays
			// cells at or near the sentinel.
			ws.Range(obaRow, rMin, rMax, cMax).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
		}
		catch (Exception e)
		{
			e.ToFullExceptionString();
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Writes a header row of column names at r and one data row under it, then returns the next
	/// free row. For example, r = 3 puts the header on 3 and the data on 4, and returns 5.
	/// </summary>
	public int WriteRoomsOba(IXLWorksheet ws, int r, int c)
	{
		// Write the table headers
		var obaTable = BuildRoomsObaDataTable();
		var frq = Record.ObaFreqWeighting;
		const int det = -1;
		var units = SlmLegacy.MakeLWeightDetectorString((int)frq, det, "eq");
		// The first row contains the weighting info
		var col = 0;
		var row = obaTable.NewRow();
		// The first cell holds the weighting label and the second stays empty under the hidden
		// column.
		row[col++] = units + " (dB)";
		row[col++] = "";
		// At most ten bands are written. If RaOba is shorter, the remaining band cells stay empty.
		for (var i = 0; i < 10 && i < Record.Rooms.RaOba.Length; i++)
		{
			// Values below the sentinel are stored as the sentinel, so the sheet's gray rule can
			// find them.
			row[col++] = Record.Rooms.RaOba[i] < LDConstants.InvalidVal ? LDConstants.InvalidVal : Record.Rooms.RaOba[i];
		}

		obaTable.Rows.Add(row);
		IList<string[]> list = new List<string[]> { obaTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray() };
		ws.Cell(r, c).InsertData(list);
		ws.Row(r).Style.Font.Bold = true;
		// The "_" header is hidden with a white 1-point font.
		ws.Cell(r, c + 1).Style.Font.SetFontColor(XLColor.White).Font.SetFontSize(1);
		// Write the row data
		r++;
		var range = ws.Cell(r, c).InsertData(obaTable);
		range.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
		r = range.LastRow().RowNumber(); // index of last data row
		r++;
		return r;
	}

	// Build the format so we can create the table
	public DataTable BuildRoomsObaDataTable()
	{
		// The label column and the "_" column are strings. The ten band columns are floats named
		// by the display strings of RaBin 0 to 9.
		var dt = new DataTable();
		var fieldName = Resources.GIDS_frequency + " (Hz)";
		dt.Columns.Add(fieldName, typeof(string));
		// Store the weighting in a bogus column and add a dummy row
		dt.Columns.Add("_", typeof(string));
		for (var i = 0; i < 10; i++)
		{
			fieldName = ((RaBin)i).GetDisplayString(true);
			dt.Columns.Add(fieldName, typeof(float));
		}

		return dt;
	}

	/// <summary>
	/// Writes an optional heading, a row of model and serial labels, then rows for meter, preamp,
	/// microphone and unique file id. Returns the next free row.
	/// </summary>
	public override int AddMeterGeneralInfoSection(IXLWorksheet ws, int r, int c, string heading = "")
	{
		if (!string.IsNullOrEmpty(heading))
		{
			AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn, false);
			r++;
		}

		try
		{
			AddSummaryRow(ws, r, c, "", Resources.GIDS_MODEL, Resources.GIDS_SERIAL);
			ws.Row(r).Style.Font.Bold = true;
			r++;
			// A null firmware version counts as not containing "A".
			var firmwareVersionContainsA = Record.FwVersion?.Contains("A") ?? false;
			var lbl = Resources.GIDS_meter;
			var val = Record.MeterType.GetFullModelString();
			if (firmwareVersionContainsA)
			{
				// For that firmware, the model string gets a different prefix.
				val = val.Replace("Spartan ", "WD-");
			}

			var ser = Record.SerialNumber;
			AddSummaryRow(ws, r, c, lbl, val, ser);
			r++;
			lbl = Resources.GIDS_preamp;
			val = Record.PreampName;
			ser = Record.SysSettings.PreampSerial;
			AddSummaryRow(ws, r, c, lbl, val, ser);
			r++;
			lbl = Resources.GIDS_microphone;
			val = Record.SysSettings.MicModel;
			ser = Record.SysSettings.MicSerial;
			AddSummaryRow(ws, r, c, lbl, val, ser);
			r++;
			lbl = Resources.GIDS_UniqueFileId;
			val = Record.UniqueFileId;
			AddSummaryRow(ws, r, c, lbl, val);
			r++;
		}
		catch (Exception e)
		{
			// After a failure, the returned row is the one reached before the throw, so later
			// sections continue from there.
			e.ToFullExceptionString();
		}

		return r;
	}
}
