/*
 * Empty chart entry type whose only role is implementing IChartInfo.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class ChartInfo : IChartInfo
    {
        public ChartInfo()
        {
        }
    }
}
