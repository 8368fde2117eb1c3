/*
 * Extends the SLM export contract for RT60 output with a Rt60SumColumns_t value, one list of
 * conditional formats, two column indexes and three sheet builders writing into a caller-supplied
 * ClosedXML workbook.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface IRt60XlsxExport : ISlmXlsxExport, IXlsxExport<ISlmRecord>
    {
        Rt60SumColumns_t Rt60SumColumns {  get; set; }
        IList<LDConditionalFormat> Rt60Format { get; set; }
        int ExcludeCol { get; set; }
        int FreqCol { get; set; }

        void CreateDetailSheet(XLWorkbook wb);
        void CreateByTimeAverageSheet(XLWorkbook wb);
        void CreateDetailTimeSeriesSheet(XLWorkbook wb);
    }
}
