using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Core.Hvm
{
    /// <summary>
    /// Holds the sections of one HVM record as loosely typed JSON objects and arrays, plus a
    /// numeric time history in which each list entry is one row of doubles.
    /// </summary>
    public class HvmIntermediate
    {
        public JObject Header { get; set; }
        public JObject MeasurementProperties { get; set; }
        public JObject CalCheck { get; set; }
        public JObject TimeHistoryColumns { get; set; }
        public List<double[]> TimeHistory { get; set; }
        public JArray Notes { get; set; }
        public JArray EditBands { get; set; }
        public JObject Summary { get; set; }
    }
}
