/*
 * Declares what an exporter exposes for conditional formatting: seven float arrays, four
 * LDConditionalFormat lists, four int lists and two int columns, all read-write, plus three
 * asynchronous methods. T must implement or derive from ILDRecord.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrireTo.SDK.PrileNix.Interface
{
    public interface IConditionalFormatSupport<T> where T : ILDRecord
    {
        float[] BroadbandUnderRangePeak { get; set; }
        float[] BroadbandUnderRangeRms { get; set; }
        float[] BroadbandNoiseFloor { get; set; }
        float[] ObaUnderRangeFullOctave { get; set; }
        float[] ObaUnderRangeThirdOctave { get; set; }
        float[] NoiseFloorFullOctave {  get; set; }
        float[] NoiseFloorThirdOctave {  get; set; }
        IList<LDConditionalFormat> BroadbandUnderRangeFormat { get; set; }
        IList<LDConditionalFormat> ObaFullUnderRangeFormat { get; set; }
        IList<LDConditionalFormat> ObaThirdUnderRangeFormat { get; set; }
        IList<LDConditionalFormat> ObaLnUnderRangeFormat { get; set; }
        IList<int> NoDecimalFormatColumn { get; set; }
        IList<int> TwoDecimalFormatColumn { get; set; }
        IList<int> FourDecimalFormatColumn { get; set; }
        IList<int> OverloadRows { get; set; }
        int OverloadColumn { get; set; }
        int ObaOverloadColumn { get; set; }

        Task InitUnderRangeArrays();

        Task AddBroadbandConditionalFormat(int col, int ndx, FormatType fmt = FormatType.F2);
        /// <summary>
        /// Differs from the overload above only by isRms. Since fmt is an enum, a call with just
        /// col and ndx binds to the overload above, and a call passing a bool binds here. Both
        /// default fmt to FormatType.F2.
        /// </summary>
        Task AddBroadbandConditionalFormat(int col, int ndx, bool isRms, FormatType fmt = FormatType.F2);
        Task AddObaConditionalFormat(ObaBandwidth band, int col, int ndx, FormatType fmt = FormatType.F2);
    }
}
