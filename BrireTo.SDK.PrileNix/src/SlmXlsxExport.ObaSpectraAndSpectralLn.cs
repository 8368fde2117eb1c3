/*
 * Writes octave-band spectra, reference spectra, under-range limits and statistical level
 * distributions into ClosedXML worksheets. The band writers share one pattern. They clear the two
 * under-range format lists and build a band table with BuildObaDataTable. They fill one row per
 * label and value array, paired by position, and insert the rows at the caller's row and column.
 * Then they apply the dB number format and light-gray conditional formats, and move the row cursor
 * just past the inserted block. The sheet builders choose a current or legacy level-distribution
 * table from Record.LnInfo.version and write it under a frozen, bold header row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix {
  public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport {
    /// <summary>
    /// Returns the first free row below the block it writes. Full octave reads every third element
    /// of each stored array, starting at element 1. Third octave reads the arrays element by
    /// element. Only the third-octave table gets the extra blank row and L(20-200Hz) row.
    /// </summary>
    public override int WriteObaSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c) {
      // The lists are cleared before BuildObaDataTable is called, so the format loops further down
      // see only entries added after this point.
      ObaFullUnderRangeFormat.Clear();
      ObaThirdUnderRangeFormat.Clear();
      SpectraInfo_t spectra;
      IList<string> columnLabels = new List<string>();
      IList<float[]> valueArrays = new List<float[]>();
      int numValues = 0;
      int start = 0;
      int step = 1;

      // Build table
      DataTable table = BuildObaDataTable(band);
      // Any band other than full octave is written as third octave.
      switch (band) {
        case ObaBandwidth.FullOctave: {
            spectra = Record.FullOctaveSpectra;
            numValues = LDConstants.FullOctaveBins;
            columnLabels.Add(Resources.GIDS_overallFullSpectra);
            columnLabels.Add(Resources.GIDS_maxFullSpectra);
            columnLabels.Add(Resources.GIDS_minFullSpectra);
            start = 1; // start at element index 1
            step = 3; // take every third element
            break;
          }
        case ObaBandwidth.ThirdOctave: {
            spectra = Record.ThirdOctaveSpectra;
            numValues = LDConstants.ThirdOctaveBins;
            columnLabels.Add(Resources.GIDS_overallThirdSpectra);
            columnLabels.Add(Resources.GIDS_maxThirdSpectra);
            columnLabels.Add(Resources.GIDS_minThirdSpectra);
            start = 0; // start at element index 0
            step = 1;
            break;
          }
        default: {
            spectra = Record.ThirdOctaveSpectra;
            numValues = LDConstants.ThirdOctaveBins;
            columnLabels.Add(Resources.GIDS_overallThirdSpectra);
            columnLabels.Add(Resources.GIDS_maxThirdSpectra);
            columnLabels.Add(Resources.GIDS_minThirdSpectra);
            start = 0; // start at element index 0
            step = 1;
            break;
          }

      }

      // The order here must match the label order above (overall, max, min), because the row loop
      // pairs labels and arrays by position.
      valueArrays.Add(spectra.overallSpectra);
      valueArrays.Add(spectra.maxSpectra);
      valueArrays.Add(spectra.minSpectra);

      for(int i = 0; i < columnLabels.Count && i < valueArrays.Count; ++i) {
        DataRow row = table.NewRow();
        int col = 0;
        int index = 0;

        // Add label column Ex: "L(A)"
        row[col++] = columnLabels[i];

        // Add all bin values of current OBA for this row
        for(int j = 0; j < numValues && j < valueArrays[i].Length; ++j) {
          // With full octave (start 1, step 3), bins j = 0, 1, 2 read elements 1, 4 and 7. With
          // third octave the element index equals j.
          index = j * step + start;
          row[col++] = valueArrays[i][index];
        }
        // Add this completed row to the table
        table.Rows.Add(row);
      }

      // Add LWAY for third octave
      int LEQ_offset = 0;
      // The band sum covers elements 5 through 15 of the overall spectrum, 11 bins in all, and is
      // written under the label L(20-200Hz).
      if(ObaBandwidth.ThirdOctave == band) {
        // First add an empty space row of blank cells
        table.Rows.Add(table.NewRow());

        // Now add LWAY (20-200Hz)
        DataRow lwayrow = table.NewRow();
        int lwaycol = 0;
        double lwayval = 0.0;
        double lwaycalc = 0.0;
        lwayrow[lwaycol++] = "L(20-200Hz)";
        bool valid = true;
        // Each level L is turned into power 10^(L/10), the powers are summed, and the sum goes
        // back to decibels. For example, two bins at 60 dB give 2,000,000, and 10·log10 of that is
        // about 63.01 dB.
        for(int index = 5; index <= 15; ++index) {
          // early exit if invalid values are determined.
          if(valueArrays[0][index] <= LDConstants.InvalidVal) {
            valid = false;
            lwayval = LDConstants.InvalidVal;// default invalid for spreadsheets if any values are invalid.
            break;
          }
          lwaycalc += Math.Pow(10, valueArrays[0][index] / 10.0);
        }
        if(valid) {
          lwayval = 10.0f * Math.Log10(lwaycalc);
        }
        lwayrow[lwaycol++] = lwayval;
        table.Rows.Add(lwayrow);
        // Counts the blank row and the L(20-200Hz) row, so the third-octave shading below can stop
        // above them.
        LEQ_offset = 2;
      }

      // Write table to worksheet
      IList<string[]> listOfHeaders = new List<string[]>();
      // Builds a bold header row from the table's column names and places it one row above the
      // data.
      listOfHeaders.Add((from DataColumn x in table.Columns
        select x.ColumnName).ToArray());
      ws.Cell(r, c).InsertData(listOfHeaders);
      ws.Row(r).Style.Font.Bold = true;
      r += 1;
      int csr = r;
      int cc = c;
      int res = 0;
      int rer = 0;
      // The inserted range spans only the data rows. Its last row and last column bound the
      // shading ranges that follow.
      var inserted = ws.Cell(csr, cc).InsertData(table);
      inserted.Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      res = inserted.LastRow().RowNumber();
      rer = inserted.LastColumn().ColumnNumber();
      // Each entry shades, over all data rows of its column span, cells whose value lies between
      // -99 and the entry's ValOne.
      foreach(LDConditionalFormat conditionalFormat in ObaFullUnderRangeFormat) {
        cc = conditionalFormat.ColFirst;
        rer = conditionalFormat.ColLast;
        ws.Range(csr, cc, res, rer)
          .AddConditionalFormat()
          .WhenBetween(-99,conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
      }
      foreach(LDConditionalFormat conditionalFormat in ObaThirdUnderRangeFormat) {
        cc = conditionalFormat.ColFirst;
        rer = conditionalFormat.ColLast;
        // Subtracting LEQ_offset leaves the blank row and the band-sum row out of the column
        // shading.
        ws.Range(csr, cc, res - LEQ_offset, rer)
          .AddConditionalFormat()
          .WhenBetween(-99,conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
      }
      // The band-sum row is shaded on its own, from the entry's first column to absolute worksheet
      // column 2.
      if(LEQ_offset > 0) {
        foreach(LDConditionalFormat conditionalFormat in ObaThirdUnderRangeFormat) {
          cc = conditionalFormat.ColFirst;
          rer = 2;
          ws.Range(res, cc, res, rer)
            .AddConditionalFormat()
            .WhenBetween(-99, conditionalFormat.ValOne)
            .Fill.SetBackgroundColor(XLColor.LightGray);
        }
      }
      r = res + 1;
      return r;
    }

    /// <summary>
    /// Writes one row per Ln percentage, each holding one computed level per band bin. No header
    /// row is written, and on return r points below the block while c is left unchanged.
    /// </summary>
    protected void WriteSlmObaSpectraLn(IXLWorksheet ws, ObaBandwidth band, ref int r, ref int c) {
      ObaFullUnderRangeFormat.Clear();
      ObaThirdUnderRangeFormat.Clear();
      IList<string> columnLabels = new List<string>();
      IList<float[]> valueArrays = new List<float[]>();
      int numValues = 0;

      // Build table
      DataTable table = BuildObaDataTable(band);

      // Any band other than full octave uses the third-octave bin count.
      switch (band) {
        case ObaBandwidth.FullOctave: {
            numValues = LDConstants.FullOctaveBins;
            break;
          }
        case ObaBandwidth.ThirdOctave: {
            numValues = LDConstants.ThirdOctaveBins;
            break;
          }
        default: {
            numValues = LDConstants.ThirdOctaveBins;
            break;
          }
      }

      // Generate column labels
      // There are three column sets associated with selected level and percents
      // Add block label Ex: "LAS30.00" to labels
      string lnLabelBase = Record.IsFrenchNf30Active()
          ? "LNF" : SlmLegacy.MakeLWeightDetectorString(
            (int)Record.ObaWeightIndex,
            (int)Record.DetectorIndex,
            string.Empty
          );
      for (int lnNdx = 0; lnNdx < SlmConstants.NumLns; ++lnNdx) {
        float lnVal = Record.LnValues[lnNdx];
        // The percentage is appended with two decimals, so a value of 10 gives the base followed
        // by "10.00".
        string lnLabel = $"{lnLabelBase}{lnVal:F2}";
        columnLabels.Add(lnLabel);

        float[] spectralData = new float[numValues];
        for(int binNdx = 0; binNdx < numValues; ++binNdx) {
          // Tables at or below the legacy version are read from the SpectralLns matrix by bin
          // index. Newer tables use each bin's own ObaSpectraLn entry.
          spectralData[binNdx] = (Record.LnInfo.version <= SlmConstants.LegacyLnTableVersion)
            ? Record.CalcLn(lnVal, Record.SpectralLns, binNdx)
            : Record.CalcLn(lnVal, Record.ObaSpectraLn[binNdx], true);
        }

        valueArrays.Add(spectralData);
      }
   
      for (int i = 0; i < columnLabels.Count && i < valueArrays.Count; ++i) {
        DataRow row = table.NewRow();
        int col = 0;

        // Add label column Ex: "L(A)"
        row[col++] = columnLabels[i];

        // Add all bin values of current OBA for this row
        for(int j = 0; j < numValues && j < valueArrays[i].Length; ++j) {
          row[col++] = valueArrays[i][j];
        }
        // Add this completed row to the table
        table.Rows.Add(row);
      }

      // Write table to worksheet
      int csr = r;
      int cc = c;
      int res = 0;
      int rer = 0;
      var inserted = ws.Cell(csr, cc).InsertData(table);
      inserted.Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      res = inserted.LastRow().RowNumber();
      rer = inserted.LastColumn().ColumnNumber();
      // blank underrange columns - conditional format
      ws.Range(csr, cc, res, rer)
        .AddConditionalFormat()
        .WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05)
        .Font.SetFontColor(XLColor.LightGray);

      foreach(LDConditionalFormat conditionalFormat in ObaFullUnderRangeFormat) {
        cc = conditionalFormat.ColFirst;
        rer = conditionalFormat.ColLast;
        ws.Range(csr, cc, res, rer)
          .AddConditionalFormat()
          .WhenBetween(-99, conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
      }
      foreach(LDConditionalFormat conditionalFormat in ObaThirdUnderRangeFormat) {
        cc = conditionalFormat.ColFirst;
        rer = conditionalFormat.ColLast;
        ws.Range(csr, cc, res, rer)
          .AddConditionalFormat()
          .WhenBetween(-99, conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
      }
      r = res + 1;
    }
    /// <summary>
    /// Writes four named reference spectra. Only full octave and third octave are handled, and any
    /// other band leaves both lists empty, so no data rows are added.
    /// </summary>
    protected void WriteReferenceSpectra(IXLWorksheet ws, ObaBandwidth band, ref int r, ref int c) {
      ObaFullUnderRangeFormat.Clear();
      ObaThirdUnderRangeFormat.Clear();
      IList<string> columnLabels = new List<string>();
      IList<float[]> valueArrays = new List<float[]>();
      int numValues = 0;

      // Build table
      DataTable table = BuildObaDataTable(band);
      switch(band) {
        case ObaBandwidth.FullOctave: {
            numValues = LDConstants.FullOctaveBins;
            columnLabels.Add(Record.FullOctaveReferenceSpectra1Name);
            columnLabels.Add(Record.FullOctaveReferenceSpectra2Name);
            columnLabels.Add(Record.FullOctaveReferenceSpectra3Name);
            columnLabels.Add(Record.FullOctaveReferenceSpectra4Name);
            valueArrays.Add(Record.FullOctaveReferenceSpectra1);
            valueArrays.Add(Record.FullOctaveReferenceSpectra2);
            valueArrays.Add(Record.FullOctaveReferenceSpectra3);
            valueArrays.Add(Record.FullOctaveReferenceSpectra4);
            break;
          }
        case ObaBandwidth.ThirdOctave: {
            numValues = LDConstants.ThirdOctaveBins;
            columnLabels.Add(Record.ThirdOctaveReferenceSpectra1Name);
            columnLabels.Add(Record.ThirdOctaveReferenceSpectra2Name);
            columnLabels.Add(Record.ThirdOctaveReferenceSpectra3Name);
            columnLabels.Add(Record.ThirdOctaveReferenceSpectra4Name);
            valueArrays.Add(Record.ThirdOctaveReferenceSpectra1);
            valueArrays.Add(Record.ThirdOctaveReferenceSpectra2);
            valueArrays.Add(Record.ThirdOctaveReferenceSpectra3);
            valueArrays.Add(Record.ThirdOctaveReferenceSpectra4);
            break;
          }
      }

      for(int i = 0; i < columnLabels.Count && i < valueArrays.Count; ++i) {
        DataRow row = table.NewRow();
        int col = 0;
        int labelAsInt = 0;

        // Add label column Ex: "L(A)"
        if(int.TryParse(columnLabels[i], out labelAsInt) && labelAsInt != 0){
          row[col++] = labelAsInt;
        }
        else {
          row[col++] = columnLabels[i];
        }

        // Add all bin values of current OBA for this row
        for(int j = 0; j < numValues && j < valueArrays[i].Length; ++j) {
          row[col++] = valueArrays[i][j];
        }
        // Add this completed row to the table
        table.Rows.Add(row);
      }

      // Write table to worksheet
      IList<string[]> listOfHeaders = new List<string[]>();
      listOfHeaders.Add((from DataColumn x in table.Columns
        select x.ColumnName).ToArray());
      ws.Cell(r, c).InsertData(listOfHeaders);
      ws.Row(r).Style.Font.Bold = true;
      r += 1;
      int csr = r;
      int cc = c;
      int res = 0;
      int rer = 0;
      var inserted = ws.Cell(csr, cc).InsertData(table);
      // Only the first inserted column, which holds the labels, gets right alignment and the dB
      // format.
      inserted.Column(cc).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
      inserted.Column(cc).Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      res = inserted.LastRow().RowNumber();
      rer = inserted.LastColumn().ColumnNumber();
      // blank underrange columns - conditional format
      ws.Range(csr, cc, res, rer)
        .AddConditionalFormat()
        .WhenEqualOrLessThan(
             LDConstants.InvalidVal + 2e-05
         )
        .Font.SetFontColor(XLColor.LightGray);
      r = res + 1;
    }
    /// <summary>
    /// Writes two rows, the under-range limit and the noise floor, taken from the per-band arrays
    /// held on this object. It clears the format lists like the other writers but applies no
    /// shading itself.
    /// </summary>
    protected void WriteUnderRangeSpectra(IXLWorksheet ws, ObaBandwidth band, ref int r, ref int c) {
      ObaFullUnderRangeFormat.Clear();
      ObaThirdUnderRangeFormat.Clear();
      IList<string> columnLabels = new List<string>();
      IList<float[]> valueArrays = new List<float[]>();
      int numValues = 0;

      // Build table
      DataTable table = BuildObaDataTable(band);
      columnLabels.Add(Resources.GIDS_underRangeLimit);
      columnLabels.Add(Resources.GIDS_noiseFloor);
      // Any band other than full octave uses the third-octave arrays.
      switch (band) {
        case ObaBandwidth.FullOctave: {
            numValues = LDConstants.FullOctaveBins;
            valueArrays.Add(ObaUnderRangeFullOctave);
            valueArrays.Add(NoiseFloorFullOctave);
            break;
          }
        case ObaBandwidth.ThirdOctave: {
            numValues = LDConstants.ThirdOctaveBins;
            valueArrays.Add(ObaUnderRangeThirdOctave);
            valueArrays.Add(NoiseFloorThirdOctave);
            break;
          }
        default: {
            numValues = LDConstants.ThirdOctaveBins;
            valueArrays.Add(ObaUnderRangeThirdOctave);
            valueArrays.Add(NoiseFloorThirdOctave);
            break;
          }
      }
      for(int i = 0; i < columnLabels.Count && i < valueArrays.Count; ++i) {
        DataRow row = table.NewRow();
        int col = 0;

        // Add label column Ex: "L(A)"
        row[col++] = columnLabels[i];

        // Add all bin values of current OBA for this row
        for(int j = 0; j < numValues && j < valueArrays[i].Length; ++j) {
          row[col++] = valueArrays[i][j];
        }
        // Add this completed row to the table
        table.Rows.Add(row);
      }

      // Write table to worksheet
      IList<string[]> listOfHeaders = new List<string[]>();
      listOfHeaders.Add((from DataColumn x in table.Columns
        select x.ColumnName).ToArray());
      ws.Cell(r, c).InsertData(listOfHeaders);
      ws.Row(r).Style.Font.Bold = true;
      r += 1;
      int csr = r;
      int cc = c;
      int res = 0;
      int rer = 0;
      var inserted = ws.Cell(csr, cc).InsertData(table);

      inserted.Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      res = inserted.LastRow().RowNumber();
      rer = inserted.LastColumn().ColumnNumber();
      r = res + 1;
    }

    // Constructs a worksheet in the workbook containing spectral LN data
    public virtual void CreateSpectralLnSheet(XLWorkbook wb) {
      // Tables at or below the legacy version come from the SpectralLns matrix. Newer ones come
      // from the per-band ObaSpectraLn tables.
      DataTable table = (Record.LnInfo.version <= SlmConstants.LegacyLnTableVersion)
        ? BuildLegacySpectralLnDataTable()
        : BuildSpectralLnDataTable();
      // A null table means there is no distribution data, and the workbook then gets no sheet.
      if (table == null) {
        return;
      }
      IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_spectralStatistics));
      IList<string[]> headers = new List<string[]>();
      ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
      ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.Row(1).Style.Font.Bold = true;
      ws.Row(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.Column(1).Style.Font.Bold = true;
      ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      ws.SheetView.FreezeRows(1);
      headers.Add((from DataColumn x in table.Columns
                   select x.ColumnName).ToArray());
      ws.Cell(1, 1).InsertData(headers);
      ws.Cell(2, 1).InsertData(table);

      // Row 1 holds the headers and row 2 the "under" row. The last used row is the "over" row, so
      // only the numbered level labels between them are converted.
      int firstDataRow = 3;
      int lastDataRow = (ws.RangeUsed().LastRow().RowNumber() - 1);
      if (lastDataRow >= firstDataRow) {
        var datesRange = ws.Range(firstDataRow, 1, lastDataRow, 1);
        // The labels were written as invariant-culture text such as "35.5". Setting the type turns
        // them into numeric cells.
        datesRange.SetDataType(XLDataType.Number);
      }
      AdjustColumnWidths(ws);
    }

    // Constructs a worksheet in the workbook containing spectral LN data
    public virtual void CreateMHSpectralLnExport(XLWorkbook wb) {
      DataTable table = BuildMHSpectralLnDataTable();
      if (table == null) {
        return;
      }
      IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_mhSpectralLn));
      IList<string[]> headers = new List<string[]>();
      ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
      ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.Row(1).Style.Font.Bold = true;
      ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      ws.Column(1).Style.Font.Bold = true;
      ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      ws.Column(2).Style.Font.Bold = true;
      ws.Column(2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(
          FormatType.dB, false
      );
      ws.SheetView.FreezeRows(1);
      headers.Add((from DataColumn x in table.Columns
                   select x.ColumnName).ToArray());
      ws.Cell(1, 1).InsertData(headers);
      ws.Cell(2, 1).InsertData(table);
      int firstDataRow = 2;
      int lastDataRow = ws.RangeUsed().LastRow().RowNumber();
        // The format lists are read as they stand, without being cleared. The shading runs from
        // the first data row to the last used row and uses InvalidVal as its lower bound rather
        // than -99.
        foreach(LDConditionalFormat conditionalFormat in ObaFullUnderRangeFormat) {
          int concf = conditionalFormat.ColFirst;
          int conCL = conditionalFormat.ColLast;
          ws.Range(firstDataRow, concf, lastDataRow, conCL)
          .AddConditionalFormat()
          .WhenBetween(LDConstants.InvalidVal,conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
        }
        foreach(LDConditionalFormat conditionalFormat in ObaThirdUnderRangeFormat) {
          int concf = conditionalFormat.ColFirst;
          int conCL = conditionalFormat.ColLast;
          ws.Range(firstDataRow, concf, lastDataRow, conCL)
          .AddConditionalFormat()
          .WhenBetween(LDConstants.InvalidVal,conditionalFormat.ValOne)
          .Fill.SetBackgroundColor(XLColor.LightGray);
        }
      AdjustColumnWidths(ws);
      // Set after AdjustColumnWidths so that it overrides the width computed for column 2.
      ws.Column(2).Width = 8;
    }

    // Constructs the LN DataTable
    protected DataTable BuildSpectralLnDataTable() {
      DataTable returnValue = null;
      if(Record.ObaSpectraLn != null && Record.NumOBA > 0) {
        returnValue = new DataTable();
        // The bin count of the first band sets the range for every band and the index of the
        // "over" bin.
        int totalBins = Record.ObaSpectraLn[0].numBins;

        // Get table limits
        int minCountBin = totalBins;
        int maxCountBin = 0;

        {
          // Narrows the range to the lowest and highest bins that GetTableLimits reports across
          // all bands.
          for(int i = 0; i < Record.NumOBA; ++i) {
            (int minCount, int maxCount) = GetTableLimits(Record.ObaSpectraLn[i]);
            maxCountBin = (maxCount > maxCountBin) ? maxCount : maxCountBin;
            minCountBin = (minCount < minCountBin) ? minCount : minCountBin;
          }


          // If no band moves the limits, the minimum stays at totalBins and the maximum at 0. With
          // 5 bins that gives 0 - 5 + 1 = -4, and null is returned.
          int stepsNeeded = maxCountBin - minCountBin + 1;
          if(stepsNeeded < 0) {
            return null;
          }
          string colName = "dB";

          returnValue.Columns.Add(colName, typeof(string));

          // Create Header
          {
            IList<string> headers = Record.GetObaFrequencyLabels(Record.NumOBA, true);
            foreach (string sHdr in headers) {
              returnValue.Columns.Add(sHdr, typeof(int));
            }
          }

          // Add records
          int underBin = Record.LnStatConfig?.UnderBin ?? 0;
          int recordIndexOffset = underBin + 1;
          int loopBinRangeShift = recordIndexOffset;
          DataRow row;
          int col;
          // Add underBin
          {
            row = returnValue.NewRow();
            col = 0;
            colName = Resources.GIDS_under;
            row[col++] = colName;
            col = AddObaSpectraLns(row, col, underBin);
            returnValue.Rows.Add(row);
            // Raising the minimum past the under bin keeps that bin from also showing up as a
            // numbered row.
            if(minCountBin < recordIndexOffset) {
              minCountBin = recordIndexOffset;
            }
          }
          // Add the bins until you've gotten the overange bin.
          for(int i = minCountBin; i <= maxCountBin; ++i) {
            row = returnValue.NewRow();
            col = 0;
            // Labels are tenths of a decibel counted from the bin just above the under bin. With
            // underBin 0, bin 1 gives "0.0" and bin 356 gives "35.5".
            float binLabel = (i - loopBinRangeShift) / 10.0f;
            colName = string.Format(CultureInfo.InvariantCulture, "{0:F1}", binLabel);
            row[col++] = colName;
            col = AddObaSpectraLns(row, col, i);
            returnValue.Rows.Add(row);
          }
          // Add the overBin
          {
            row = returnValue.NewRow();
            col = 0;
            colName = Resources.GIDS_over;
            row[col++] = colName;
            col = AddObaSpectraLns(row, col, totalBins - 1);
            returnValue.Rows.Add(row);
          }
        }

      }
      return returnValue;
    }

    // Constructs the LN DataTable
    protected DataTable BuildLegacySpectralLnDataTable() {
      if(Record.SpectralLns == null || Record.NumOBA == 0) {
        return null;
      }
      DataTable returnValue = new DataTable();
      bool isCalcLnVersion = (Record.LnInfo.version == SlmConstants.NewCalcLnVersion);
      bool usesRollOverBin = (Record.LnInfo.version >= SlmConstants.NewCalcLnVersion);
      int numBins = isCalcLnVersion
        ? SlmConstants.NumLnStatBins
        : SlmConstants.NumStatBins;
  
      // Get table limits
      int minCountBin = numBins;
      int maxCountBin = 0;

      for(int i = 0; i < Record.NumOBA; ++i) {
        (int minCount, int maxCount) = GetTableLimits(Record.SpectralLns, i);
        maxCountBin = (maxCount > maxCountBin) ? maxCount : maxCountBin;
        minCountBin = (minCount < minCountBin) ? minCount : minCountBin;
      }


      string colName = "dB";

      returnValue.Columns.Add(colName, typeof(string));

      // Create Header
      {
        IList<string> headers = Record.GetObaFrequencyLabels(Record.NumOBA, true);
        foreach (string sHdr in headers) {
          returnValue.Columns.Add(sHdr, typeof(int));
        }
      }

      // Add records
      int underBin = 1;
      int recordIndexOffset = underBin + 1;
      int loopBinRangeShift = usesRollOverBin ? recordIndexOffset : 0;
      DataRow row;
      int col;
      // Add underBin
      {
        row = returnValue.NewRow();
        col = 0;
        colName = Resources.GIDS_under;
        row[col++] = colName;
        col = AddLegacyObaSpectralLns(row, col, underBin);
        returnValue.Rows.Add(row);
        if(minCountBin < recordIndexOffset) {
          minCountBin = recordIndexOffset;
        }
      }
      // Add the bins until you've gotten the overange bin.  
      for(int i = minCountBin; i <= maxCountBin; ++i) {
        row = returnValue.NewRow();
        col = 0;
        float binLabel = (i - loopBinRangeShift) / 10.0f;
        colName = string.Format(CultureInfo.InvariantCulture, "{0:F1}", binLabel);
        row[col++] = colName;
        col = AddLegacyObaSpectralLns(row, col, i);
        returnValue.Rows.Add(row);
      }
      // Add the overBin
      {
        row = returnValue.NewRow();
        col = 0;
        colName = Resources.GIDS_over;
        row[col++] = colName;
        col = AddLegacyObaSpectralLns(row, col, numBins - 1);
        returnValue.Rows.Add(row);
      }

      return returnValue;
    }

    // Take a DataRow, col, and bin to add LnPositions.
    protected int AddObaSpectraLns(DataRow row, int col, int bin) {
      for(int i = 0; i < Record.NumOBA; ++i) {
        row[col++] = Record.ObaSpectraLn[i].lnTable.table[bin];
      }
      return col;
    }

    // Take a DataRow, col, and bin to add LnPositions.
    protected int AddLegacyObaSpectralLns(DataRow row, int col, int bin) {
      for(int i = 0; i < Record.NumOBA; ++i) {
        row[col++] = Record.SpectralLns[i, bin];
      }
      return col;
    }
  }
}
