/*
 * Bundles the values that MelvaNiaView.ClearAndRegenerateHeatMap copies from its view model into
 * one object for MelvaNiaModel.CreateSingleObaHeatMap: the record, the interval data, the scale
 * settings and the series selectors.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.MelvaNia.Models
{
    public class HeatMapConfig
    {
        public HvmRecord Record { get; set; }
        public List<H1IntervalData> H200Data { get; set; }
        public bool AutoScale { get; set; }
        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        public ObaType Type { get; set; }
        public LDAxis Axis { get; set; }
        public SeriesName Name { get; set; }
    }
}
