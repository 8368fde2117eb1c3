/*
 * Builds a compact, single-line JSON object with five named fields from a MeasureRt60.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class ToJsonString
{
    public static string ToJson(this MeasureRt60 measureRt60)
    {
        return new JObject {
            { "IncludeInAvg", measureRt60.IncludeInAvg },
            { "Position", measureRt60.Position },
            { "Rt60", JObject.FromObject(measureRt60.Rt60) },
            { "Rt60ByTime", JObject.FromObject(measureRt60.Rt60ByTime) },
            { "Rt60CalcLines", JObject.FromObject(measureRt60.Rt60CalcLines) }
            }.ToString(Formatting.None);
        }
    }
