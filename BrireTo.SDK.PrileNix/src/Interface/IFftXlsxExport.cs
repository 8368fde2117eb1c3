/*
 * Extends the SLM export contract with FFT format lists, three column indexes and three sheet
 * builders, each writing into a ClosedXML XLWorkbook that the caller supplies.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface IFftXlsxExport : ISlmXlsxExport, IXlsxExport<ISlmRecord>
    {
        IList<LDConditionalFormat> FftFrequencyUnderRange { get; set; }
        IList<LDConditionalFormat> FftLowFreqFormat { get; set; }
        IList<LDConditionalFormat> QiTimeFormat { get; set; }
        IList<LDConditionalFormat> QiBtoneFormat { get; set; }
        IList<LDConditionalFormat> QiBeffFormat { get; set; }
        int CritCol { get; set; }
        int BtoneCol { get; set; }
        int BeffCol { get; set; }

        void CreateFftOverallSheet(XLWorkbook wb);

        /// <summary>
        /// The only builder here that takes an argument besides the workbook: a FftLevel given on
        /// each call.
        /// </summary>
        void CreateFftHistorySheet(XLWorkbook wb, FftLevel level);

        void CreateFftTonalitySheet(XLWorkbook wb);
    }
}
