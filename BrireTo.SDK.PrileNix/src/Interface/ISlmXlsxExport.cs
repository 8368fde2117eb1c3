/*
 * Specializes the generic exporter for ISlmRecord. It adds GustCol and AveWindDirCol with their
 * GustVals and AwdVals string lists, start time, weighting and detector text, a NoTableOutput
 * flag, and four sheet builders that take a ClosedXML workbook.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Collections.Generic;
using System.Data;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface ISlmXlsxExport : IXlsxExport<ISlmRecord>
    {
        int GustCol { get; set; }
        IList<String> GustVals { get; set; }
        int AveWindDirCol { get; set; }
        IList<String> AwdVals { get; set; }
        DateTime StartTime { get; set; }
        bool ShowTimeHistoryObaOverloadColumn { get; set; }
        string RmsWeight { get; set; }
        string PeakWeight { get; set; }
        string Detector { get; set; }
        string DetectorLong { get; set; }
        bool NoTableOutput { get; set; }

        void CreateSpectralLnSheet(XLWorkbook wb);
        void CreateStatisticsSheet(XLWorkbook wb);
        void CreateEventHistorySheet(XLWorkbook wb);
        /// <summary>
        /// Unlike the other builders here, this one returns a DataTable, the type that
        /// WriteTimeHistoryViaSax accepts.
        /// </summary>
        DataTable CreateEventTimeHistorySheet(XLWorkbook wb);
    }
}
