/*
 * Adds to the Spartan contract one method filling a DataRow from a SpartanInterval; col is passed
 * by ref, so changes the method makes reach the caller.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Data;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface IMx21XlsxExport : ISpartanXlsxExport, IXlsxExport<ISpartanRecord>
    {
        void BuildMeasurementHistoryDataRecord(SpartanInterval interval, DataRow row, ref int col);
    }
}
