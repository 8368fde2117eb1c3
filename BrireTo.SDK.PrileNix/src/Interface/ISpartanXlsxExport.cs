/*
 * Specializes the generic exporter for ISpartanRecord. It declares, separately, the same
 * StartTime, weight, detector and NoTableOutput properties as ISlmXlsxExport, so a class
 * implementing both can satisfy each pair with one member. It also adds a properties-sheet builder
 * and five settings writers, each taking a worksheet, a row r and a column c and returning an int.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface ISpartanXlsxExport : IXlsxExport<ISpartanRecord>
    {
        DateTime StartTime { get; set; }
        bool ShowTimeHistoryObaOverloadColumn { get; set; }
        string RmsWeight { get; set; }
        string PeakWeight { get; set; }
        string Detector { get; set; }
        string DetectorLong { get; set; }
        bool NoTableOutput { get; set; }

        void CreatePropertiesSheet(XLWorkbook wb);

        int AddTimerSettingsSection(IXLWorksheet ws, int r, int c);

        int AddManualModeSettings(IXLWorksheet ws, int r, int c);

        int AddTimedStopModeSettings(IXLWorksheet ws, int r, int c);

        int AddDailyModeSettings(IXLWorksheet ws, int r, int c);

        int AddContinuousModeSettings(IXLWorksheet ws, int r, int c);
    }
}
