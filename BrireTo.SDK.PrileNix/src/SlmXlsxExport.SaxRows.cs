/*
 * Streams a DataTable into worksheet rows and cells through an OpenXmlWriter, numbering rows
 * upward from a given start. Each cell is typed numeric or string from its value's runtime type
 * and styled from a per-tab list of style indices chosen by the export type. On the time history
 * tab, the gust and average wind direction columns are filled by row position from GustVals and
 * AwdVals rather than from the table. The thread culture uses a dot decimal separator during the
 * loop and is restored afterwards, or when a row throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Base;

namespace BrireTo.SDK.PrileNix {
  public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord> {

    #region Workers

    /// <summary>
    /// fr becomes the r attribute of the first row and rises by one per table row.
    /// </summary>
    protected void WriteRowsBySAX(OpenXmlWriter writer, DataTable dt, int fr, ExportTab exportType) {

      // Style indices are matched to columns by position; later columns get no style attribute,
      // except float and decimal values, which get style 0.
      IList<uint> stylesCol = new List<uint>();

      int cols = dt.Columns.Count;
      int gustCount = 0;
      int x = fr;
      switch (exportType) {
        case ExportTab.EventTimeHistory:
          stylesCol.Add(11);
          stylesCol.Add(10);
          stylesCol.Add(4);
          stylesCol.Add(0);
          break;

        case ExportTab.TimeHistory:
          stylesCol.Add(10);
          stylesCol.Add(11);
          stylesCol.Add(8);
          stylesCol.Add(7);
          if (_tmsEnabled) {
            stylesCol.Add(10);
          }
          break;
      }

      IList<OpenXmlAttribute> attributes;
      var currentCulture = System.Globalization.CultureInfo.CurrentCulture;
      // The clone is writable, so the separator can be changed without touching the shared culture
      // object; float and decimal text then uses "." whatever the user's locale.
      var newCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
      newCulture.NumberFormat.NumberDecimalSeparator = ".";
      Thread.CurrentThread.CurrentCulture = newCulture;
      foreach (DataRow dr in dt.Rows) {
        try {
          attributes = new List<OpenXmlAttribute>() {
            new OpenXmlAttribute("r", null, x.ToString())
          };
          writer.WriteStartElement(new Row(), attributes);
          for (int i = 0; i < cols; i++) {
            attributes = new List<OpenXmlAttribute>();
            string val = string.Empty;
            if (ExportTab.TimeHistory == exportType) {
              // Both column numbers are one-based, so they are compared to i + 1, and zero or less
              // disables them; GustCol 3 matches i = 2.
              if ((GustCol > 0 && (i + 1) == GustCol) || (AveWindDirCol > 0 && (i + 1) == AveWindDirCol)) {
                // Compass directions are written as text, other modes as numbers.
                if (Record.WindDirection != WindDirection.Compass) {
                  attributes.Add(new OpenXmlAttribute("t", null, "n"));
                } else {
                  attributes.Add(new OpenXmlAttribute("t", null, "str"));
                }
                writer.WriteStartElement(new Cell(), attributes);
                // When the list is shorter than the table, val stays empty for the remaining rows.
                if ((i + 1) == GustCol && gustCount < GustVals.Count) {
                  val = GustVals[gustCount];
                } else if ((i + 1) == AveWindDirCol && gustCount < AwdVals.Count) {
                  val = AwdVals[gustCount];
                }


                writer.WriteElement(new CellValue(val));
                writer.WriteEndElement();
                continue;
              }
            }

            // A database null has type DBNull, so it falls to the string branch and is written as
            // empty text.
            Type t = dr[i].GetType();
            if (t == typeof(float) || t == typeof(decimal) || t == typeof(int) || t == typeof(long)) {
              attributes.Add(new OpenXmlAttribute("t", null, "n"));
              val = dr[i].ToString();
            }
            else if (t == typeof(DateTime)) {
              try {
                attributes.Add(new OpenXmlAttribute("t", null, "n"));
                // ToOADate gives a day count as a double, which a style can display as a date.
                val = ((DateTime)dr[i]).ToOADate().ToString();
              }
              catch {
                val = "BAD " + dr[i].ToString();
              }
            }
            else {
              attributes.Add(new OpenXmlAttribute("t", null, "str"));
              val = dr[i].ToString();
            }
            if (stylesCol != null && i < stylesCol.Count) {
              attributes.Add(new OpenXmlAttribute("s", null, stylesCol[i].ToString()));
            }
            else if (t == typeof(float) || t == typeof(decimal)) {
              attributes.Add(new OpenXmlAttribute("s", null, "0"));    //Default stype if not specified
            }
            writer.WriteStartElement(new Cell(), attributes);
            writer.WriteElement(new CellValue(val));
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
        }
        catch (Exception) {
          // Restores the culture before rethrowing, so a failed row does not leave the thread with
          // the altered separator.
          Thread.CurrentThread.CurrentCulture = currentCulture;
          throw;
        }
        // Advances once per row, so each row lines up with its gust and wind direction entries.
        gustCount++;
        x++;
      }
      Thread.CurrentThread.CurrentCulture = currentCulture;

    }
    #endregion
  }
}
