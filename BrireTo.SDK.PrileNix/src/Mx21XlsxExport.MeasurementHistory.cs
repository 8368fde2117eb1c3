using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrireTo.SDK.PrileNix
{
	public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport, ISpartanXlsxExport, IXlsxExport<ISpartanRecord>, IDisposable
	{

		public override void CreateMeasurementHistorySheet(XLWorkbook wb)
		{
			// These lists are filled by BuildMeasurementHistoryDataTable as columns are added, so
			// they are emptied first; otherwise a second export would repeat every column index
			// and formatting rule.
			BroadbandUnderRangeFormat.Clear();
			ObaFullUnderRangeFormat.Clear();
			ObaThirdUnderRangeFormat.Clear();
			DateTimeColumns.Clear();
			NoDecimalFormatColumn.Clear();

			IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_measurementHistory));

			DataTable dtAll = null;
			IList<string[]> headersAll = new List<string[]>();
			IXLRange range = null;

			// Configure the sheet settings
			ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.None);                    // By default, use the "no format" formatting (e.g., 1-9999 input, 1-9999 visible)
			ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;  // By default, right align the cells (good for numerics)

			ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;                  // Center the first column (recordNum)
			ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.FIVE_DIGITS);   // Use the "five digits (e.g., 00000)" format on the RecordNum
			ws.Column(1).Style.Font.Bold = true;                      // Make the font bold
			ws.SheetView.FreezeRows(1);                                         // Freeze the header row

			// Measurement Records
			int num = Record.Intervals.Count; // Actual number of records
			// This is a ceiling division. For example, with a ChunkSize of 1000 and 2500 intervals
			// there are 2 full chunks and a remainder of 500, which gives 3 chunks.
			int chunks = num / SlmConstants.ChunkSize;                          // Compute the number of chunks of records
			int chunkRem = num % SlmConstants.ChunkSize;                        // Compute the remainder of records
			if (0 < chunkRem)                                                   // If there were any remainder records
			{
				chunks += 1;                                                    // Then increment the count of record chunks
			}

			// Determine whether the data is small enough to export directly as a table
			NoTableOutput = true;
			if (num > SlmConstants.ChunkSize)
			{
				NoTableOutput = true;
			}

			// The table's column order and the index lists built here must match the order in
			// which BuildMeasurementHistoryDataRecord fills each row.
			dtAll = BuildMeasurementHistoryDataTable();

			int dataCol = 0;
			int row = 1;
			int col = 1;
			int rowLast = 0;
			int colLast = 0;
			int iSummaryRow = 0;

			// Check to see if Measurement History worksheet is Not-A-Table (NAT)
			if (NoTableOutput)
			{
				// The column names become row 1 of the sheet, so each data chunk then starts at
				// row 2.
				headersAll.Add(dtAll.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

				// Not A Table (NAT), just insert the data with the headers
				ws.Cell(row, col).InsertData(headersAll);
			}

			// Iterate through each record chunk
			for (int i = 0; i < chunks; i++)
			{
				// The schema is reused for each chunk and only its rows are cleared, so no more
				// than ChunkSize rows are held in memory at once.
				dtAll.Rows.Clear();

				// Build the data records for this chunk
				for (int j = 0; j < SlmConstants.ChunkSize && iSummaryRow < num; j++, iSummaryRow++)
				{
					// Records are numbered from 1 across all chunks, because iSummaryRow runs on
					// from one chunk to the next.
					SpartanInterval interval = Record.Intervals[iSummaryRow];
					DataRow r = dtAll.NewRow();
					dataCol = 0;

					// Build and insert the record meta data to this row
					r[dataCol++] = iSummaryRow + 1;

					// Build and insert the interval measurement data into the row
					BuildMeasurementHistoryDataRecord(interval, r, ref dataCol);
					dtAll.Rows.Add(r);
				}

				// Now that the summary (records) are in place
				// Determine where the summary records table will start
				row = 2 + i * SlmConstants.ChunkSize;
				col = 1;

				// If this is the first chunk, insert the table or NAT
				if (0 == i)
				{
					// Verify if this is a table or NAT output
					if (NoTableOutput)
					{
						// Not A Table (NAT), just insert the data with the headers
						range = ws.Cell(row, col).InsertData(dtAll);
					}
					else
					{
						// This is a table, so reset the starting row
						// Then insert the data as a table
						row = 1;
						// A table inserted with its header takes row 1 itself, which is why the
						// start row is reset first.
						IXLTable table = ws.Cell(row, col).InsertTable(dtAll, true);
						table.ShowAutoFilter = false;   // Disable the auto-filter
						range = table;
					}
				}
				// Otherwise, insert an un-named table for subsequent chuncks of data
				else
				{
					range = ws.Cell(row, col).InsertData(dtAll);
				}

				// Compute the start and end ranges to define where the table is located
				// Include the header and data rows
				rowLast = range.LastRow().RowNumber();
				colLast = range.LastColumn().ColumnNumber();

				// Build the broadband under range conditional formatting
				foreach (LDConditionalFormat cf in BroadbandUnderRangeFormat)
				{
					col = cf.ColFirst;
					colLast = cf.ColLast;
					// Broadband values from -99 up to the column's under-range limit are shaded
					// light gray.
					ws.Range(row, col, rowLast, colLast).AddConditionalFormat().WhenBetween(-99, cf.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
					if (FormatType.None != cf.fmtId)
						ws.Range(row, col, rowLast, colLast).Style.NumberFormat.Format = LDCore.GetExcelFormatString(cf.fmtId);
				}
			}

			// Process any markers associated with this worksheet
			foreach (MarkerInfo marker in Record.MetaRec.MarkersBlock.Markers.Where(x => x.Worksheet == "Measurement History"))
			{
				// Markers are written after the data, so a marker cell replaces any value already
				// at that position.
				ws.Cell(marker.Row, marker.Column).SetValue(marker.Content);
			}

			row = 2;
			col = 1;
			// RangeUsed also counts marker cells, so the formats below reach any marker written
			// beyond the data.
			rowLast = ws.RangeUsed().LastRow().RowNumber();
			colLast = ws.RangeUsed().LastColumn().ColumnNumber();

			// Date, Time, etc. Clean-up Clocktime and etc. formatting
			// Configure the number formats for the date/time columns
			ws.Column(2).Style.DateFormat.Format = PreferredDateFormat;         // Date
			ws.Column(3).Style.DateFormat.Format = PreferredTimeFormat;         // Time
			ws.Column(4).Style.DateFormat.Format = PreferredTimeFormatMs;       // Run
			ws.Column(5).Style.DateFormat.Format = PreferredTimeFormatMs;       // Pause
			ws.Column(6).Style.DateFormat.Format = PreferredTimeFormatMs;       // Interval

			// Apply the over load conditional format for cells greater than 0
			string f = "=$" + TaldeFen.GetColumnAlpha(OverloadColumn) + "2>0";
			ws.Range(row, col, rowLast, col).AddConditionalFormat().WhenIsTrue(f).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.FIVE_DIGITS));

			foreach (int c in NoDecimalFormatColumn)
			{
				ws.RangeUsed().Column(c).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.FIVE_DIGITS);
			}

			// Gray out values at or below the invalid value
			ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);

			// Configure the time format of the min/max/peak time columns
			foreach (int c in DateTimeColumns)
			{
				ws.Column(c).Style.DateFormat.Format = PreferredTimeFormat;
			}

			ws.Row(1).Style.Font.Bold = true;
			ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			// Row 1 is set to General so that column formats such as five digits are not applied
			// to the header text.
			ws.Row(1).Style.NumberFormat.Format = "General";

			ws.Range(1, 1, 1, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

			// Only rows 1 to 3 are measured, so sizing stays quick however many records there are.
			ws.Columns().AdjustToContents(1, 3);

			// Left justify the last column (markers)
			ws.Column(colLast).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			ws.Column(colLast).Width = 80;
		}

		public override DataTable BuildMeasurementHistoryDataTable()
		{
			DataTable dt = new DataTable();
			string name;

			// Header
			name = Resources.GIDS_recordNum;
			dt.Columns.Add(name, typeof(int));
			// The count after adding a column equals its 1-based worksheet column, because data is
			// inserted from column 1.
			NoDecimalFormatColumn.Add(dt.Columns.Count);

			name = Resources.GIDS_date;
			dt.Columns.Add(name, typeof(DateTime));

			name = Resources.GIDS_time;
			dt.Columns.Add(name, typeof(DateTime));

			name = Resources.GIDS_runDuration;
			dt.Columns.Add(name, typeof(TimeSpan));

			name = Resources.GIDS_runTime;
			dt.Columns.Add(name, typeof(TimeSpan));

			name = Resources.GIDS_pause;
			dt.Columns.Add(name, typeof(TimeSpan));

			// Fmt, Det, etc.
			int weight;
			// The value -1 selects the equivalent-level text. The detector loop below ends with
			// det at -1, so the peak heading also uses -1.
			int det = -1;

			// Broadband data
			for (weight = 0; weight < SpartanConstants.NumWeightings; weight++)
			{
				name = SlmLegacy.MakeLWeightDetectorString(weight, det, "eq");
				dt.Columns.Add(name, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);

				name = SlmLegacy.MakeLWeightDetectorString(weight, det, "E");
				dt.Columns.Add(name, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);

				name = SlmLegacy.MakeLWeightDetectorString(weight, 0, "eq");
				dt.Columns.Add(name, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);

				// Detectors run from 2 down to 0. The record builder must use the same order.
				for (det = 2; det >= 0; det--)
				{
					name = SlmLegacy.MakeLWeightDetectorString(weight, det, "min");
					dt.Columns.Add(name, typeof(float));
					AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);

					name = name + " " + Resources.GIDS_time;
					dt.Columns.Add(name, typeof(DateTime));
					DateTimeColumns.Add(dt.Columns.Count);

					name = SlmLegacy.MakeLWeightDetectorString(weight, det, "max");
					dt.Columns.Add(name, typeof(float));
					AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);

					name = name + " " + Resources.GIDS_time;
					dt.Columns.Add(name, typeof(DateTime));
					DateTimeColumns.Add(dt.Columns.Count);
				}

				name = SlmLegacy.MakeLWeightDetectorString(weight, det, "pk (max)");
				dt.Columns.Add(name, typeof(float));
				// Unlike the other broadband columns, peak columns pass false to this call.
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, false, FormatType.None);

				name = name + " " + Resources.GIDS_time;
				dt.Columns.Add(name, typeof(DateTime));
				DateTimeColumns.Add(dt.Columns.Count);
			}

			// LN Data
			if (Record.IsMeasHistLnAvailable())
			{
				weight = (int)Record.MeasSettings.LNFrequencyWeighting;
				det = DetectorSelect_t.DETECTOR_LINEAR == Record.MeasSettings.LNTimeWeighting ? -1 : (int)Record.MeasSettings.LNTimeWeighting;
				string sdet = DetectorSelect_t.DETECTOR_LINEAR == Record.MeasSettings.LNTimeWeighting ? "eq" : string.Empty;
				string weightDetStr = SlmLegacy.MakeLWeightDetectorString(weight, det, sdet);

				// A heading is made only for percentiles that exist, up to NumLn.
				for (int i = 0; i < SpartanConstants.NumLn && i < Record.LnPercentiles.Length; i++)
				{
					name = $"{weightDetStr} {Record.LnPercentiles[i]:F1}";
					// DataTable rejects duplicate column names, so repeated percentile labels are
					// made distinct with trailing spaces.
					while (dt.Columns.Contains(name))
					{
						name += " ";
					}
					// The type is IConvertible so that a cell can hold either a level or text such
					// as "<20.0".
					dt.Columns.Add(name, typeof(IConvertible));
					AddBroadbandConditionalFormat(dt.Columns.Count, weight, FormatType.None);
				}
			}

			// 1/1 and 1/3 OBA
			if (Record.IsMeasHistObaAvailable())
			{
				ObaBandwidth band = PropObaSetting_t.PROP_11 == Record.MeasSettings.OBAEnable ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;
				// Headings are taken from the first interval's spectra, so at least one interval
				// must exist when OBA data is available.
				SpectraInfo_t spectra = ObaBandwidth.FullOctave == band ? Record.Intervals[0].FullOctaveSpectra : Record.Intervals[0].ThirdOctaveSpectra;
				AddObaHeadings(dt, band, spectra);
			}

			// Overload count and duration
			name = Resources.GIDS_numOverloads;
			dt.Columns.Add(name, typeof(int));
			// This 1-based column number is used by the overload highlight formula.
			OverloadColumn = dt.Columns.Count;
			NoDecimalFormatColumn.Add(dt.Columns.Count);

			name = Resources.GIDS_overloadDuration;
			dt.Columns.Add(name, typeof(float));

			// Marker
			name = Resources.GIDS_markers;
			dt.Columns.Add(name, typeof(string));

			return dt;
		}

		/// <summary>
		/// Values are written in the same column order as BuildMeasurementHistoryDataTable. col
		/// arrives already past the record number and leaves past the overload duration.
		/// </summary>
		public void BuildMeasurementHistoryDataRecord(SpartanInterval interval, DataRow row, ref int col)
		{
			int i = 0, j;

			// Start with start time, run duration, run time, and pause time to the spreadsheet
			try
			{
				// Date and time come from the same instant and are told apart only by their column
				// formats.
				row[col++] = LDConstants.Epoch.AddSeconds(interval.StartTime);
				row[col++] = LDConstants.Epoch.AddSeconds(interval.StartTime);
			}
			catch { col++; }

			try
			{
				// The run duration is run time plus pause time. For example, 50 s of run time and
				// 10 s of pause gives 00:01:00.
				row[col++] = TimeSpan.FromSeconds(interval.RunTime + interval.PauseTime);
			}
			catch { }

			try
			{
				row[col++] = TimeSpan.FromSeconds(interval.RunTime);
			}
			catch { }

			// Pause time
			try
			{
				row[col++] = TimeSpan.FromSeconds(interval.PauseTime);
			}
			catch { }

			int weight, det;
			for (weight = 0; weight < SpartanConstants.NumWeightings; weight++)
			{
				// 1) lweq, 2) SEL
				row[col++] = interval.Lweq[weight];
				row[col++] = interval.SEL[weight];

				// 3) lweqTAU 0;
				row[col++] = interval.Lwteq[weight, 0];

				// Min, Min Time, Max, Max Time pairs for each detector, then Peak Max
				for (det = 2; det >= 0; det--)
				{
					row[col++] = interval.Min[weight, det];
					try
					{
						row[col++] = LDConstants.Epoch.AddSeconds(interval.MinTime[weight, det]);
					}
					catch { }
					row[col++] = interval.Max[weight, det];
					try
					{
						row[col++] = LDConstants.Epoch.AddSeconds(interval.MaxTime[weight, det]);
					}
					catch { }
				}
				row[col++] = interval.Peak[weight];
				try
				{
					row[col++] = LDConstants.Epoch.AddSeconds(interval.PeakTime[weight]);
				}
				catch { }
			}

			// LN
			if (Record.IsMeasHistLnAvailable())
			{
				// When the record has no Ln configuration, the default bin layout and dB range are
				// used.
				LnStatConfig lnStatConfig = Record.LnStatConfig ?? new LnStatConfig(
					SpartanConstants.LnBinsPerdB,
					SpartanConstants.LnLowerdB,
					SpartanConstants.LnUpperdB
				);
				for (i = 0; i < SpartanConstants.NumLn && i < Record.LnPercentiles.Length; i++)
				{
					float lnValue = interval.LnValues[i];
					(float level, bool isUnder, bool isOver) = lnStatConfig.GetLevelWithinRange(lnValue);
					// Out-of-range percentiles are written as text with a < or > prefix to mark
					// the clipped bound.
					if (isUnder)
					{
						row[col++] = $"<{level:F1}";
					}
					else if (isOver)
					{
						row[col++] = $">{level:F1}";
					}
					else
					{
						row[col++] = level;
					}
				}
			}

			// OBA
			if (Record.IsMeasHistObaAvailable())
			{
				// Configure based on the band selected
				ObaBandwidth band = PropObaSetting_t.PROP_11 == Record.MeasSettings.OBAEnable ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;
				SpectraInfo_t spectra = ObaBandwidth.FullOctave == band ? interval.FullOctaveSpectra : interval.ThirdOctaveSpectra;
				int num = ObaBandwidth.FullOctave == band ? SpartanConstants.Num821OctaveBins : SpartanConstants.Num821ThirdBins;

				// Overall, max and min blocks follow the order of the eq, max and min headings
				// built in AddObaHeadings.
				for (j = 0; j < num; j++)
				{
					float data = spectra.overallSpectra[j];
					row[col++] = data;
				}

				for (j = 0; j < num; j++)
				{
					float data = spectra.maxSpectra[j];
					row[col++] = data;
				}

				for (j = 0; j < num; j++)
				{
					float data = spectra.minSpectra[j];
					row[col++] = data;
				}
			}

			// Overloads
			row[col++] = interval.Overloads.slm.count;
			row[col++] = interval.Overloads.slm.duration;
		}

		protected void AddObaHeadings(DataTable dt, ObaBandwidth band, SpectraInfo_t spectra)
		{
			int weight = (int)Record.MeasSettings.OBAFreqWeight;
			int det = (int)Record.MeasSettings.OBATimeWeight;
			// {0} and {1} are placeholders that MakeLWeightDetectorString fills in.
			string bandText = ObaBandwidth.FullOctave == band ? "1/1 L{0}{1}" : "1/3 L{0}{1}";
			string baseHeading, fullHeading;

			string[] obaHeading = {
				SlmLegacy.MakeLWeightDetectorString(weight, -1, "eq", bandText ),
				SlmLegacy.MakeLWeightDetectorString(weight, det, "max", bandText),
				SlmLegacy.MakeLWeightDetectorString(weight, det, "min", bandText)
			};

			// A spectrum with zero bandwidth produces no OBA headings.
			if (ObaBandwidth.FullOctave == band && 0 < spectra.bandWidth)
			{
				for (int j = 0; j < obaHeading.Length; j++)
				{
					for (int i = 0; i < LDConstants.FullOctaveBins; i++)
					{
						baseHeading = SlmConstants.GetObaFrequencyLabel(band, i, LabelFormat.NoHz, true, "");
						fullHeading = obaHeading[j] + " " + baseHeading;
						dt.Columns.Add(fullHeading, typeof(float));
						AddObaConditionalFormat(band, dt.Columns.Count, i, FormatType.None);
					}
				}
			}
			if (ObaBandwidth.ThirdOctave == band && 0 < spectra.bandWidth)
			{
				for (int j = 0; j < obaHeading.Length; j++)
				{
					for (int i = 0; i < LDConstants.ThirdOctaveBins; i++)
					{
						baseHeading = SlmConstants.GetObaFrequencyLabel(band, i, LabelFormat.NoHz, true, "");
						fullHeading = obaHeading[j] + " " + baseHeading;
						dt.Columns.Add(fullHeading, typeof(float));
						AddObaConditionalFormat(band, dt.Columns.Count, i, FormatType.None);
					}
				}
			}
		}
	}
}
