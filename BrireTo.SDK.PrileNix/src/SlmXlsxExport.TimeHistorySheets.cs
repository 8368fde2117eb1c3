/*
 * Builds the event and interval time history worksheets of an XLSX export with ClosedXML, and
 * streams event time history data into an existing file with the Open XML SDK.
 * CreateEventTimeHistorySheet makes header-only sheets with conditional formatting and returns the
 * column table. WriteEventTimeHistoryViaSax then reopens the saved file and fills those sheets
 * chunk by chunk. Both compute sheet sizes with GetBalancedRowsPerSheet from the same record count
 * and column count, and both derive names the same way, so each streamed section finds its sheet.
 * InsertInstrumentIDsSection writes a two-row block for summary sheets and returns the next free
 * row.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.PrileNix
{
	public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport, IXlsxExport<ISlmRecord>, IDisposable
	{
		/// <summary>
		/// Creates one header-only worksheet per balanced section and returns the column table that
		/// WriteEventTimeHistoryViaSax uses later; data rows are added by that method, but the
		/// formatting ranges set here already cover rows 2 through rowCount + 1.
		/// </summary>
		public virtual DataTable CreateEventTimeHistorySheet(XLWorkbook wb)
		{
			DataTable evtTHTable = null;

			// The under-range lists are read after BuildEventTimeHistoryDataTable; clearing them
			// first means entries from an earlier export are not applied to these sheets.
			BroadbandUnderRangeFormat.Clear();
			ObaFullUnderRangeFormat.Clear();
			ObaThirdUnderRangeFormat.Clear();

			IList<string[]> data = new List<string[]>();
			int evtCnt = Record.GetEventTimeHistoryCount();
			var totalEvtTHRecords = evtCnt;
			evtTHTable = BuildEventTimeHistoryDataTable();

			(int rowsPerSheet, int numSheets) = GetBalancedRowsPerSheet(evtCnt, evtTHTable.Columns.Count);

			for (int evtNum = 0; evtNum < numSheets; evtNum++)
			{
				// Each sheet takes a full share until the remainder is smaller; for example, 2500
				// records with 1000 rows per sheet give 1000, 1000 and 500.
				var rowCount = totalEvtTHRecords < rowsPerSheet ? totalEvtTHRecords : rowsPerSheet;
				totalEvtTHRecords -= rowCount;

				// A single sheet keeps the plain name; with several, a 1-based suffix is added,
				// and WriteEventTimeHistoryViaSax must build the same names to locate them.
				var sheetName = numSheets > 1
					? $"{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_eventTimeHistory} {evtNum + 1}"
					: BrireTo.SDK.MimeMex.Properties.Resources.GIDS_eventTimeHistory;

				data.Clear();
				IXLWorksheet wsAL = wb.Worksheets.Add(LimitWorksheetNameLength(sheetName));
				wsAL.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
				wsAL.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.None);
				data.Add(evtTHTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
				// Only the header row is inserted, so row 1 is the column names and data rows
				// start at 2.
				IXLRange insTHData = wsAL.Cell(1, 1).InsertData(data);

				// Gray out NA fields
				var colStart = 4;
				// The grayed range runs from column 4 to the last header column, over rows 2
				// through rowCount + 1.
				var rowStart = 2;
				var rowCnt = rowCount + 1;
				var colCnt = insTHData.LastColumn().ColumnNumber();
				wsAL.Range(rowStart, colStart, rowCnt, colCnt)
					.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05f)
					.Font.SetFontColor(XLColor.LightGray);
				// The last column is also compared as text with InvalidVal in one-decimal form,
				// because it may hold the value as a string rather than a number.
				wsAL.Range(rowStart, colCnt, rowCnt, colCnt)
					.AddConditionalFormat().WhenEquals($"=\"{LDConstants.InvalidVal:F1}\"")
					.Font.SetFontColor(XLColor.LightGray);

				// Gray out under range Broadband fields
				foreach (var cf in BroadbandUnderRangeFormat)
				{
					colStart = cf.ColFirst;
					colCnt = cf.ColLast;
					// Values from -99 up to the recorded threshold get a gray fill; the number
					// format is set only when the entry carries a format other than None.
					wsAL.Range(rowStart, colStart, rowCnt, colCnt)
						.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);

					if (cf.fmtId != FormatType.None)
					{ wsAL.Range(rowStart, colStart, rowCnt, colCnt).Style.NumberFormat.Format = LDCore.GetExcelFormatString(cf.fmtId); }
				}

				// Gray out under range ObaFull fields
				foreach (var cf in ObaFullUnderRangeFormat)
				{
					colStart = cf.ColFirst;
					colCnt = cf.ColLast;
					wsAL.Range(rowStart, colStart, rowCnt, colCnt)
					.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
					.Fill.SetBackgroundColor(XLColor.LightGray);
				}

				// Gray out under range ObaThird fields
				foreach (var cf in ObaThirdUnderRangeFormat)
				{
					colStart = cf.ColFirst;
					colCnt = cf.ColLast;
					wsAL.Range(rowStart, colStart, rowCnt, colCnt)
						.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
				}

				// Font Properties
				wsAL.Row(1).Style.Font.Bold = true;
				wsAL.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
				wsAL.Row(1).Style.NumberFormat.Format = "General";

				// Freeze Panes
				wsAL.SheetView.FreezeRows(1);
				// Widths are fitted from the header row only, then the first three columns are
				// given fixed widths.
				wsAL.Columns().AdjustToContents(1, 1);
				wsAL.Column(1).Width = 8;
				wsAL.Column(2).Width = 8;
				wsAL.Column(3).Width = 10;
			}
			return evtTHTable;
		}
		/// <summary>
		/// Writes a header row of ordinal labels in columns 2 to 4 and, below it, the instrument
		/// title with three user strings, then returns the row after the block; with r = 5 it fills
		/// rows 5 and 6 and returns 7.
		/// </summary>
		protected int InsertInstrumentIDsSection(IXLWorksheet ws, int r)
		{
			var col = 1;
			var instrumentTitle = Resources.GIDS_instrumentIdentification;
			AddSummaryRow(ws, r, col, "", Resources.GIDS_1stFirstCapitalized,
						  Resources.GIDS_2ndSecondCapitalized, Resources.GIDS_3rdThirdCapitalized, "", "", "", "", "", "", "");
			r++;

			// When UserString is present, indexes 0 to 2 are read, so it must hold at least three
			// entries; when it is null the three cells are left empty.
			if (Record.SysProperties.UserString != null)
			{
				AddSummaryRow(ws, r, col, instrumentTitle, Record.SysProperties.UserString[0].data, Record.SysProperties.UserString[1].data, Record.SysProperties.UserString[2].data,
							 "", "", "", "", "", "", "");
			}
			else
			{
				AddSummaryRow(ws, r, col, instrumentTitle, "", "", "",
							 "", "", "", "", "", "", "");
			}
			r++;
			// r was advanced twice, so r - 2 is the label row and r - 1 the value row; both are
			// right-aligned and only the label row is bolded.
			ws.Range(r - 2, col + 1, r - 1, col + 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
			ws.Range(r - 2, col + 1, r - 2, col + 3).Style.Font.Bold = true;
			return r;
		}
		/// <summary>
		/// Fills the event time history sheets of an existing file by streaming: each sheet part is
		/// copied into a new part with its data rows written in chunks, then the workbook is
		/// pointed at the new part and the old one removed.
		/// </summary>
		public void WriteEventTimeHistoryViaSax(DataTable dt, string filename)
		{
			// If localized
			var entryCultureInfo = string.Empty;
			var localized = IsLocalized;
			var evtTHName = Resources.GIDS_eventTimeHistory;

			try
			{
				// While localized, the default culture is switched to English for the write and
				// restored to the entry language in the finally block.
				if (localized)
				{
					entryCultureInfo = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
					LDCore.SetDefaultCulture(new CultureInfo("en"));
				}

				using (var dstDoc = SpreadsheetDocument.Open(filename, true))
				{
					// Determine number of tabs required to export data
					int totalTHRecords = Record.GetEventTimeHistoryCount();
					var totalEvtTHRecords = totalTHRecords;
					(int rowsPerSheet, int numSheets) = GetBalancedRowsPerSheet(totalTHRecords, dt.Columns.Count);

					// x is the event index and evtSample the sample to resume at inside that
					// event; both live outside the section loop so an event cut at a chunk or
					// sheet boundary continues in the next one.
					int x = 0, z = 0, evtSample = 0, rowsPerTab = 0;
					var samplePeriod = Record.GetTimeHistorySamplePeriod(Record.ExcdTHPeriod);
					var time = 0.0f;

					for (int section = 0; section < numSheets; section++)
					{
						var rowCount = totalEvtTHRecords < rowsPerSheet ? totalEvtTHRecords : rowsPerSheet;
						rowsPerTab = rowsPerSheet * section;
						totalEvtTHRecords -= rowCount;
						// Rounds up; if ChunkSize were 1000, a 2500-row section would give 2 full
						// chunks plus 1 for the remaining 500, so 3.
						long chunks = rowCount / SlmConstants.ChunkSize;
						if (rowCount % SlmConstants.ChunkSize > 0) { chunks++; };

						var sheetName = LimitWorksheetNameLength(numSheets <= 1
							? evtTHName
							: $"{evtTHName} {section + 1}");

						WorkbookPart workbookPart = dstDoc.WorkbookPart;
						// Sheet names here follow the same pattern as CreateEventTimeHistorySheet,
						// so this looks up the part it created.
						WorksheetPart originalWSP = GetWorksheetPart(workbookPart, sheetName);
						WorksheetPart replacementWSP = workbookPart.AddNewPart<WorksheetPart>();
						string originalPartId = workbookPart.GetIdOfPart(originalWSP);
						string replacementPartId = workbookPart.GetIdOfPart(replacementWSP);

						// First pass: Copy all sheet data up to "SheetData" element
						OpenXmlReader reader = OpenXmlReader.Create(originalWSP);
						OpenXmlWriter writer = OpenXmlWriter.Create(replacementWSP);
						// Every element outside SheetData is copied unchanged, so the column
						// settings, conditional formats and frozen pane from the original part
						// carry over.
						while (reader.Read())
						{
							if (reader.ElementType == typeof(SheetData))
							{
								// The closing SheetData tag is skipped because the branch below
								// writes its own end element.
								if (reader.IsEndElement)
									continue;

								// Insert new "sheetData" element
								writer.WriteStartElement(new SheetData());

								// Write header
								reader.Read();
								// Copies the existing header row element by element and stops at
								// its closing Row tag; this relies on SheetData starting with the
								// header row.
								do
								{
									if (reader.IsStartElement)
									{
										writer.WriteStartElement(reader);
										if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
											writer.WriteString(reader.GetText());
									}
									else if (reader.IsEndElement)
										writer.WriteEndElement();
									reader.Read();
								} while (!(reader.ElementType == typeof(Row) && reader.IsEndElement));
								writer.WriteEndElement(); // End header "row" element
								// currentRow counts rows across all sections, so this section
								// stops once it reaches rowCount + rowsPerTab.
								var currentRow = rowsPerTab;
								string evtNumStr = string.Empty;

								// Second pass: Append time history data to new Worksheet via SAX Parsing
								for (var i = 0; i < chunks; i++)
								{
									// The table is reused for each chunk and holds no more than
									// ChunkSize rows at a time.
									dt.Rows.Clear();
									// Build a subrange of the time history table
									var x1 = 0;
									while (x < Record.Events.Count && x1 < SlmConstants.ChunkSize)
									{
										// Get Event to process
										EventInfo evt = Record.Events[x];
										var evtNumHdr = string.Empty;
										var startSample2 = 0;

										if (evt != null)
										{
											// At the start of an event, the first row gets an
											// "Event N" label and time starts at minus the
											// pre-trigger length; for example, 10 pre-trigger
											// samples at 0.1 s start at -1.0.
											if (evtSample == 0)
											{
												evtNumHdr = $"{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_event} {x + 1}";
												evtNumStr = $"{x + 1}";
												time = 0;
												time = time - ((float)evt.NumPreTrigTHSamples * samplePeriod);
											}
											else
											{
												// A resumed event gets only its number, so the label
												// appears once per event, and time carries on from
												// the previous chunk.
												evtNumHdr = evtNumStr;
											}

											startSample2 = evtSample;
											// Stops at the end of the event's samples, when the
											// section is full or when the chunk is full, whichever
											// comes first.
											for (; (startSample2 < evt.ETHData.NumSamples) && currentRow < (rowCount + rowsPerTab) && x1 < SlmConstants.ChunkSize; startSample2++, currentRow++, x1++)
											{
												DataRow r = dt.NewRow();
												var t = 0;

												r[t++] = startSample2 == evtSample ? evtNumHdr : evtNumStr;
												r[t++] = startSample2 + 1;
												r[t++] = time;
												BuildEventTimeHistoryDataRecord(evt.ETHData, r, startSample2, ref t);
												dt.Rows.Add(r);
												time += samplePeriod;
											}
											// When the chunk or section filled before the event
											// ended, the resume sample is saved and the loop exits
											// without x++, so the same event continues next time.
											if ((x1 == SlmConstants.ChunkSize || currentRow >= (rowCount + rowsPerTab)) && startSample2 < evt.ETHData.NumSamples)
											{
												evtSample = startSample2;
												break;
											}
											// The event finished, so the next event starts from
											// sample 0; null events are skipped with only the
											// index advanced.
											evtSample = 0;
										}
										x++;
									}
									Debug.Print($"{SpreadsheetName}:EventTimeHistory:{x - z}");
									z = x;
									// Row 1 holds the header, so chunk i starts at row 2 + i ×
									// ChunkSize.
									var startRow = 2 + (i * SlmConstants.ChunkSize);
									WriteRowsBySAX(writer, dt, startRow, ExportTab.EventTimeHistory);
								}
								writer.WriteEndElement(); // Write sheetData endTag - added in OpenXmlWriter
							}
							else if (reader.IsStartElement)
							{
								writer.WriteStartElement(reader);
								if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
									writer.WriteString(reader.GetText());
							}
							else if (reader.IsEndElement)
								writer.WriteEndElement();
						}
						reader.Close();
						writer.Close();

						// Update Time History worksheet reference to new Worksheet
						Sheet replacementSheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(originalPartId)).First();
						replacementSheet.Id.Value = replacementPartId;

						// Remove original Time History Worksheet
						workbookPart.DeletePart(originalWSP);

					}
				}
			}
			catch (Exception exn)
			{
				_ = exn.ToFullExceptionString();
				// A bare throw rethrows while keeping the original stack trace.
				throw;
			}
			finally
			{
				if (localized) LDCore.SetDefaultCulture(new CultureInfo(entryCultureInfo));
			}
		}
		/// <summary>
		/// Creates one formatted, header-only interval time history sheet per balanced section and
		/// returns the column table; the gust and wind-direction column positions found while
		/// building it are stored on the instance.
		/// </summary>
		public override DataTable CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory)
		{
			DataTable thTable = null;

			BroadbandUnderRangeFormat.Clear();
			ObaFullUnderRangeFormat.Clear();
			ObaThirdUnderRangeFormat.Clear();
			OverloadRows.Clear();
			DateTimeColumns.Clear();
			NoDecimalFormatColumn.Clear();
			GustVals.Clear();
			AwdVals.Clear();

			IList<string[]> data = new List<string[]>();
			IList<stTHItemInfo_t> thlist = Record.TimeHistOptions.BuildTHItemInfoList((SlmRecord)Record);

			int gustCol = 0;
			int awdCol = 0;

			// Items whose id lies from OBALeq11 to OBASPL13 inclusive are octave-band items; if
			// there is at least one, the OBA overload column rule is added below.
			IEnumerable<stTHItemInfo_t> THIObaBands = thlist.Where(x => (int)x.id >= (int)THOptionId.OBALeq11 && (int)x.id <= (int)THOptionId.OBASPL13);
			ShowTimeHistoryObaOverloadColumn = (THIObaBands != null) ? THIObaBands.Count() > 0 : false;

			thTable = BuildTimeHistoryDataTable(thlist, ref gustCol, ref awdCol);
			GustCol = gustCol;
			AveWindDirCol = awdCol;

			var totalTHRecords = Record.THMngr.NumTHRecords;
			var total_th_records = totalTHRecords;
			(int recs_per_sheet, int num_sheets) = GetBalancedRowsPerSheet(totalTHRecords, thTable.Columns.Count);

			for (var section = 0; section < num_sheets; section++)
			{
				// Add Time History Sheet
				var num = total_th_records < recs_per_sheet ? total_th_records : recs_per_sheet;
				total_th_records -= num;
				var name = num_sheets > 1
					? $"{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_TIME_HISTORY} {section + 1}"
					: BrireTo.SDK.MimeMex.Properties.Resources.GIDS_TIME_HISTORY;

				data.Clear();
				// Insert column header and data
				IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(name));
				data.Add(thTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
				IXLRange insTHData = ws.Cell(1, 1).InsertData(data);

				ws.Columns().AdjustToContents(1, 1);

				var colStart = 2;
				// Range takes row first, so colStart (2) is the first row and rowStart (5) the
				// first column: rows 2 through num + 1, from column E onward.
				var rowStart = 5;
				var rowCnt = num + 1;
				var colCnt = insTHData.LastColumn().ColumnNumber();

				// Grey Out NA Cells
				var formulaName = $"=LEN($B2)>0";
				// Column B rows 2 through num + 1 get a blue fill and border where the cell is not
				// empty; the relative $B2 shifts down by row.
				ws.Range(colStart, 2, rowCnt, 2)
				.AddConditionalFormat().WhenIsTrue(formulaName)
				.Fill.SetBackgroundColor(XLColor.AliceBlue)
				.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(XLColor.LightGray);

				ws.Range(colStart, rowStart, rowCnt, colCnt)
				    .AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05)
					.Font.SetFontColor(XLColor.LightGray);

				// Gray out under range Broadband fields
				foreach (var cf in BroadbandUnderRangeFormat)
				{
					// Here too the first argument is row 2, and the under-range entry's ColFirst
					// and ColLast set the column span.
					rowStart = cf.ColFirst;
					colCnt = cf.ColLast;
					ws.Range(colStart, rowStart, rowCnt, colCnt)
						.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
					if (cf.fmtId != FormatType.None)
					{ ws.Range(colStart, rowStart, rowCnt, colCnt).Style.NumberFormat.Format = LDCore.GetExcelFormatString(cf.fmtId); }
				}

				// Gray out under range ObaFull fields
				foreach (var cf in ObaFullUnderRangeFormat)
				{
					rowStart = cf.ColFirst;
					colCnt = cf.ColLast;
					ws.Range(colStart, rowStart, rowCnt, colCnt)
						.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
				}

				// Gray out under range ObaThird fields
				foreach (var cf in ObaThirdUnderRangeFormat)
				{
					rowStart = cf.ColFirst;
					colCnt = cf.ColLast;
					ws.Range(colStart, rowStart, rowCnt, colCnt)
						.AddConditionalFormat().WhenBetween(-99, cf.ValOne)
						.Fill.SetBackgroundColor(XLColor.LightGray);
				}

				// OverLoad Columns
				colStart = 2;
				rowStart = 1;
				// Column A, rows 2 through num + 1, turns dark red with white text where the
				// overload column on that row reads "Yes".
				formulaName = $"={TaldeFen.GetColumnAlpha(OverloadColumn)}2 = \"Yes\"";
				ws.Range(colStart, rowStart, rowCnt, rowStart)
				  .AddConditionalFormat().WhenIsTrue(formulaName)
				  .Fill.SetBackgroundColor(XLColor.DarkRed)
				  .Font.SetFontColor(XLColor.White)
				  .NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.None));

				if (ShowTimeHistoryObaOverloadColumn)
				{
					formulaName = $"={TaldeFen.GetColumnAlpha(ObaOverloadColumn)}2 = \"Yes\"";
					ws.Range(colStart, rowStart, rowCnt, rowStart)
						.AddConditionalFormat().WhenIsTrue(formulaName)
						.Fill.SetBackgroundColor(XLColor.DarkRed)
						.Font.SetFontColor(XLColor.White)
						.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.None));
				}

				// Gust/Dir Column
				if (Record.GustDirectionColumn > 0)
				{
					// The sheet column is the record's column value plus one; -99.9 is compared
					// both as a number and as text, so either form of the value is shown in gray.
					ws.Range(colStart, Record.GustDirectionColumn + 1, rowCnt, Record.GustDirectionColumn + 1)
					  .AddConditionalFormat().WhenEquals(-99.9)
					  .Font.SetFontColor(XLColor.LightGray);
					ws.Range(colStart, Record.GustDirectionColumn + 1, rowCnt, Record.GustDirectionColumn + 1)
				      .AddConditionalFormat().WhenEquals("=\"-99.9\"")
				      .Font.SetFontColor(XLColor.LightGray);
				}

				// Wind Dir Column
				if (Record.WindDirectionColumn > 0)
				{
					ws.Range(colStart, Record.WindDirectionColumn + 1, rowCnt, Record.WindDirectionColumn + 1)
					  .AddConditionalFormat().WhenEquals(-99.9)
					  .Font.SetFontColor(XLColor.LightGray);
					ws.Range(colStart, Record.WindDirectionColumn + 1, rowCnt, Record.WindDirectionColumn + 1)
				      .AddConditionalFormat().WhenEquals("=\"-99.9\"")
				      .Font.SetFontColor(XLColor.LightGray);
				}
				// Font Properties
				ws.Row(1).Style.NumberFormat.Format = "General";
				ws.Row(1).Style.Font.Bold = true;
				ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

				// Freeze Panes
				ws.SheetView.FreezeRows(1);
				AdjustColumnWidths(ws);
				// Columns 3 and 4 are given fixed widths after AdjustColumnWidths, so these widths
				// take precedence.
				ws.Column(3).Width = 12;
				ws.Column(4).Width = 10;
			}
			return thTable;
		}
	}
}
