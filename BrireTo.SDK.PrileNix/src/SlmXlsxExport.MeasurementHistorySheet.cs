/*
 * Builds two worksheets of an SLM session export with ClosedXML. The measurement history sheet
 * writes one numbered row per recorded interval: it fills a DataTable in chunks of
 * SlmConstants.ChunkSize rows and writes each chunk directly below the previous one. After each
 * chunk it applies conditional formats from shared format lists, which are emptied at the start
 * and read after that chunk's rows are built. Once all chunks are written it adds sheet-wide
 * formats, map hyperlinks, overload highlighting and date/time formats. The marine mammal event
 * history sheet writes either a single message or one numbered row per result, then number formats
 * and heading styles.
 */
#region Using Directives

using ClosedXML.Excel;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

#endregion // Using Directives

namespace BrireTo.SDK.PrileNix
{
	/// <summary>The Microsoft Excel interface for SLM session.</summary>
	public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
	{
		#region Methods - Xlsx Export

		/// <summary>Creates a measurement history sheet.</summary>
		/// <param name="wb">The wb.</param>
		public override void CreateMeasurementHistorySheet(XLWorkbook wb)
		{
			// These lists start empty for this sheet, so the formatting loops below apply only
			// entries present after this sheet's rows are built, not ones left from an earlier
			// sheet.
			BroadbandUnderRangeFormat.Clear();
			ObaFullUnderRangeFormat.Clear();
			ObaThirdUnderRangeFormat.Clear();
			DateTimeColumns.Clear();
			NoDecimalFormatColumn.Clear();

			IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_measurementHistory));
			DataTable dt = null;
			IList<string[]> headings = new List<string[]>();
			IXLRange range = null;

			// Initial formatting:
			ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB, false);
			ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
			// Column 1 holds the one-based interval number, so it gets a whole-number format
			// instead of the sheet-wide dB format.
			ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
			ws.Column(1).Style.Font.Bold = true;
			ws.SheetView.FreezeRows(1);

			// Will the data fit in a normal excel table?
			int intervalCount = Record.Intervals.Count;
			// The chunk count is rounded up. For example, with a chunk size of 1000 and 2500
			// intervals, 2500 / 1000 = 2 and the remainder of 500 adds a third chunk.
			int chunkCount = intervalCount / SlmConstants.ChunkSize;
			if (intervalCount % SlmConstants.ChunkSize > 0)
			{
				chunkCount++;
			}
			NoTableOutput = true;

			if (intervalCount > SlmConstants.ChunkSize)
			{
				NoTableOutput = true;
			}

			// Build the measurement history data table.
			dt = BuildMeasurementHistoryDataTable();
			int headingCount = 0;
			int headingStride = 3;

			// headingCount is only tested for being above zero. It decides whether any octave-band
			// headings are added at all.
			if ((Record.PurOptions & (uint)PurchasedOption.FullOctave) > 0 && Record.FullOctaveSpectra.bandWidth > 0)
			{
				headingCount += headingStride * LDConstants.FullOctaveBins;
			}

			if ((Record.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0)
			{
				headingCount += headingStride * LDConstants.ThirdOctaveBins;
			}

			if (headingCount > 0)
			{
				AddObaHeadings(dt, headingStride, ObaBandwidth.Both);
			}

			// The corrected dBA column exists only when tonality and full-octave options are both
			// purchased, full-octave bandwidth is set and the octave weighting is Z.
			if (((Record.PurOptions & (uint)PurchasedOption.QcTonality) > 0) && ((Record.PurOptions & (uint)PurchasedOption.FullOctave) > 0) && Record.FullOctaveSpectra.bandWidth > 0)
			{
				if (Record.ObaWeightIndex == WeightingNdx.Z)
				{
					dt.Columns.Add(Resources.GIDS_correctedDba, typeof(float));
				}
			}

			dt.Columns.Add(Resources.GIDS_markers, typeof(string));

			int col = 0;
			int row = 1;
			int firstCol = 1;
			int lastRow = 0;
			int lastCol = 0;
			int cc = 0;
			int spectumHeaderRowNum = -1;
			int geoLoc = -1;
			if (NoTableOutput)
			{
				// The column names are written once as row 1, and every chunk's data goes from row
				// 2 downward.
				headings.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
				ws.Cell(row, firstCol).InsertData(headings);
			}
			// cc is not reset per chunk, so it keeps counting intervals across chunks. The inner
			// loop stops at intervalCount, which lets the last chunk be partial.
			for (int i = 0; i < chunkCount; i++)
			{
				// Clear the data table.
				dt.Rows.Clear();

				for (int j = 0; (cc < intervalCount) && (j < SlmConstants.ChunkSize); cc++, j++)
				{
					IntervalInfo info = Record.Intervals[cc];
					DataRow dr = dt.NewRow();

					col = 0;
					// The first cell is cc + 1, a one-based interval number. The builder then
					// continues from col, advancing it by reference.
					dr[col++] = cc + 1;

					// spectumHeaderRowNum and geoLoc come back from the row builder. geoLoc is
					// overwritten on every row, so its value from the last row is the one used
					// after the loop.
					BuildMeasurementHistoryDataRecord(info, dr, ref col, ref spectumHeaderRowNum, out geoLoc);

					// Add the row to the table.
					dt.Rows.Add(dr);
				}

				// Every chunk before the last is full, so chunk i starts ChunkSize rows below
				// chunk i-1. For example, with a chunk size of 1000, chunk 0 starts at row 2 and
				// chunk 1 at row 1002.
				row = 2 + (i * SlmConstants.ChunkSize);
				firstCol = 1;

				if (i == 0)
				{
					if (NoTableOutput)
					{
						range = ws.Cell(row, firstCol).InsertData(dt);
					}
					else
					{
						row = 1;
						IXLTable tableA = ws.Cell(row, firstCol).InsertTable(dt, true);
						tableA.ShowAutoFilter = false;
						range = tableA;
					}
				}
				else
				{
					range = ws.Cell(row, firstCol).InsertData(dt);
				}

				// lastRow marks the end of the chunk just written, so each chunk's conditional
				// formats cover only its own rows.
				lastRow = range.LastRow().RowNumber();
				lastCol = range.LastColumn().ColumnNumber();

				// Add conditional formatting to the table based on the instrument configuration.

				// Invalid values
				{
					// A value below zero means no spectrum column was reported, so this format is
					// skipped. Otherwise that single column greys text equal to the invalid value
					// written as text with one decimal.
					if (spectumHeaderRowNum >= 0)
					{
						var x = ws.Range(row, spectumHeaderRowNum, lastRow, spectumHeaderRowNum).AddConditionalFormat();
						string criteria = "=\"" + LDConstants.InvalidVal.ToString("F1") + "\"";
						x.WhenEquals(criteria).Font.SetFontColor(XLColor.LightGray);
					}
				}

				foreach (LDConditionalFormat fmt in BroadbandUnderRangeFormat)
				{
					// firstCol and lastCol are reused from the range bounds, so after these loops
					// they hold the last format's columns and no longer describe the chunk.
					firstCol = fmt.ColFirst;
					lastCol = fmt.ColLast;

					ws.Range(row, firstCol, lastRow, lastCol).AddConditionalFormat()
						.WhenBetween(-99, fmt.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);

					// Columns whose format type is not dB get their own number format, replacing
					// the sheet-wide dB format.
					if (FormatType.dB != fmt.fmtId)
					{
						ws.Range(row, firstCol, lastRow, lastCol).Style.NumberFormat.Format
							= LDCore.GetExcelFormatString(fmt.fmtId, false);
					}
				}

				// Format under range for full octave.
				foreach (LDConditionalFormat fmtFull in ObaFullUnderRangeFormat)
				{
					firstCol = fmtFull.ColFirst;
					lastCol = fmtFull.ColLast;

					ws.Range(row, firstCol, lastRow, lastCol).AddConditionalFormat()
						.WhenBetween(-99, fmtFull.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
				}

				// Format under range for third octave.
				foreach (LDConditionalFormat fmtThird in ObaThirdUnderRangeFormat)
				{
					firstCol = fmtThird.ColFirst;
					lastCol = fmtThird.ColLast;

					ws.Range(row, firstCol, lastRow, lastCol).AddConditionalFormat()
						.WhenBetween(-99, fmtThird.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
				}
			}

			// Reset row and column indexes.
			row = 2;
			firstCol = 1;

			// These bounds are taken from the whole used range, so the later formats cover all
			// chunks.
			lastRow = ws.RangeUsed().LastRow().RowNumber();
			lastCol = ws.RangeUsed().LastColumn().ColumnNumber();

			string cellRef;

			// Insert links for geo information.
			cellRef = string.Empty;  // Clear out the string.
			if (geoLoc >= 0)
			{
				int j = 0;
				// Every row is scanned, including the heading. j advances only on cells containing
				// a degree sign, so the nth such cell links to a map search for the nth interval's
				// latitude and longitude.
				for (int i = 1; i < lastRow + 1; i++)
				{
					IXLCell cell = ws.Cell(i, geoLoc + 1);
					if (((string)cell.Value).Contains("°"))
					{
						cellRef = $"https://www.google.com/maps/place/{Record.Intervals[j].Latitude.deg}° {Record.Intervals[j].Latitude.min:F3}\' + {Record.Intervals[j].Longitude.deg}° {Record.Intervals[j].Longitude.min:F3}\'";
						ws.Cell(i, geoLoc + 1).Hyperlink = new XLHyperlink(cellRef);
						j++;
					}
				}
			}

			if (Record.MeasSnapShotEnable && Record.SessionLog.AudioData.Count > 0)
			{
				// The sound-record column is styled to look like a link from row 2 down.
				ws.Range(row, _soundRecordColumn, lastRow, _soundRecordColumn).Style.Font.SetFontColor(XLColor.FromArgb (255,41,70,127)).Font.SetUnderline(XLFontUnderlineValues.Single).Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			}

			// Conditionally color the overload columns.
			cellRef = "=" + TaldeFen.GetColumnAlpha(OverloadColumn) + "2 > 0";
			ws.Range(row, firstCol, lastRow, firstCol).AddConditionalFormat().WhenIsTrue(cellRef).Fill
				.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);

			// A second rule of the same kind applies to the octave-band overload column, and only
			// when such a column was set.
			if (ObaOverloadColumn > 0)
			{
				cellRef = "=" + TaldeFen.GetColumnAlpha(ObaOverloadColumn) + "2 > 0";
				ws.Range(row, firstCol, lastRow, firstCol).AddConditionalFormat()
					.WhenIsTrue(cellRef).Fill
					.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
			}

			// Whole used-range columns are reformatted here. The heading row is reset to General
			// further down.
			foreach (int no0Dec in NoDecimalFormatColumn)
			{
				ws.RangeUsed().Column(no0Dec).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
			}

			// These conditional formats should be applied in the last step because they need to over write any conditionals set for the column.
			// Conditionally format invalid values.
			ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);

			// Formatting for date and time columns:  We now need to provide formatting for GPS or if GPS is not valid.
			if (((Record.PurOptions & (uint)PurchasedOption.Gps) > 0) && Record.GPSControl != (int)GpsMode.Off)
			{
				// With GPS active the date and time columns sit at 5 to 9. Without GPS they sit at
				// 2 to 6.
				ws.Column(5).Style.DateFormat.Format = PreferredDateFormat;
				ws.Column(6).Style.DateFormat.Format = PreferredTimeFormat;
				ws.Column(7).Style.DateFormat.Format = PreferredTimeFormatMs;
				ws.Column(8).Style.DateFormat.Format = PreferredTimeFormatMs;
				ws.Column(9).Style.DateFormat.Format = PreferredTimeFormatMs;
			}
			else
			{
				ws.Column(2).Style.DateFormat.Format = PreferredDateFormat;
				ws.Column(3).Style.DateFormat.Format = PreferredTimeFormat;
				ws.Column(4).Style.DateFormat.Format = PreferredTimeFormatMs;
				ws.Column(5).Style.DateFormat.Format = PreferredTimeFormatMs;
				ws.Column(6).Style.DateFormat.Format = PreferredTimeFormatMs;
			}

			// Extra columns collected during the build get the time format after the fixed ones.
			foreach (int dateColIndx in DateTimeColumns)
			{
				ws.Column(dateColIndx).Style.DateFormat.Format = PreferredTimeFormat;
			}

			// Format the headings.
			ws.Row(1).Style.Font.Bold = true;
			ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			// This runs after the column formats, so the heading cells keep General rather than a
			// number or date format.
			ws.Row(1).Style.NumberFormat.Format = "General";
			ws.Range(1, 1, 1, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

			// Column widths are fitted to rows 1 to 3 only, which keeps the cost low on long
			// sheets.
			ws.Columns().AdjustToContents(1, 3);
		}
		#endregion // Methods - Xlsx Export, Public

		#region Methods - Xlsx Export - Marine Mammals Event History

		/// <summary>Creates the marine mammal event history.</summary>
		/// <param name="wb">The wb.</param>
		public void CreateMarineMammalEventHistory(XLWorkbook wb)
		{
			IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_mm_eventHistory));
			IList<string[]> headings = new List<string[]>();

			// If no MM events were found, add a message indicating such to the page.
			if (Record.MarineMammalsSummary != null)
			{
				if (Record.MarineMammalsSummary?.Count == 0)
				{
					string[] str = { Resources.GIDS_noMarineMammalsEventsWereFound};
					headings.Add(str);
					ws.Cell(1, 1).InsertData(headings);
				}
				else
				{
					// Set the alignment to Right.
					ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
					ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB, false);

					// Initialize the counters.
					Record.MarineMammalsSummary.MammalSelSummation = 0;
					Record.MarineMammalsSummary.FishSelSummation = 0;

					DataTable dt = BuildMarineMammalsEventHistoryDataTable();

					int recordIndex = 0;
					foreach (MarineMammalsData data in Record.MarineMammalsResults)
					{
						DataRow dr = dt.NewRow();

						int col = 0;
						// The number column is one-based, and recordIndex is also passed to the
						// row builder.
						dr[col++] = recordIndex + 1;

						BuildMarineMammalsEventHistoryDataRecord(data, dr, ref col, recordIndex);

						// Add the row to the table.
						dt.Rows.Add(dr);

						recordIndex++;
					}

					// Will the data fit in a normal excel table?
					NoTableOutput = true;

					if (NoTableOutput)
					{
						headings.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
						ws.Cell(1, 1).InsertData(headings);
						ws.Cell(2, 1).InsertData(dt);
					}
					else
					{
						ws.Cell(1, 1).InsertTable(dt, "EventsTable");
					}

					// Conditionally apply below threshold (less than or equal to -100).
					int firstRow = 2;
					int firstCol = 1;
					// With no results the used range ends at the heading row, and the check below
					// then skips the invalid-value format.
					int lastRow = ws.RangeUsed().LastRow().RowNumber();
					int lastCol = ws.RangeUsed().LastColumn().ColumnNumber();

					if (Record.EnableExceedAudioSnapshot || Record.MeasSnapShotEnable)
					{
						ws.Range(firstRow, _soundRecordColumn, lastRow, _soundRecordColumn).Style.Font.SetFontColor(XLColor.FromArgb(255, 41, 70, 127)).Font.SetUnderline(XLFontUnderlineValues.Single).Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					}

					MarineMammalsEventWorksheetFormulas(ws);

					if (lastRow >= firstRow)
					{
						var rule = ws.Range(firstRow, firstCol, lastRow, lastCol).AddConditionalFormat()
							.WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f)
							.Font.SetFontColor(XLColor.LightGray);
					}

					// Apply formatting to triple and double precision fields.
					// Marine Mammals 2 decimal place
					foreach (int twoDec in TwoDecimalFormatColumn)  // F2
					{
						ws.Range(firstRow, twoDec, lastRow, twoDec).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
					}

					// Marine Mammals 4 decimal place
					foreach (int fourDec in FourDecimalFormatColumn)  // F4
					{
						ws.Range(firstRow, fourDec, lastRow, fourDec).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F4, false);
					}

					// No fractional digits; i.e. Int rather than number format of # ##0.0
					foreach (int no0Dec in NoDecimalFormatColumn)  // F0
					{
						// The whole column is formatted here, unlike the ranges from row 2 above.
						// Row 1 is set back to General below.
						ws.Column(no0Dec).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
					}

					ws.Column(1).Style.Font.Bold = true;
					ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
					ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

					// Format the headings.
					ws.Row(1).Style.Font.Bold = true;
					ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					ws.Row(1).Style.NumberFormat.Format = "General";

					ws.SheetView.FreezeRows(1);

					// As on the history sheet, widths are fitted using rows 1 to 3 only.
					ws.Columns().AdjustToContents(1, 3);
				}
			}
		}
		#endregion //  Methods - Xlsx Export - Marine Mammals Event History
	}
}
