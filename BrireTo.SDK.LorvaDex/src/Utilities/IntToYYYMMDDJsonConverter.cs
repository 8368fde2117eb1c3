using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Stores seconds since SlmConstants.Epoch as a "yyyy-MM-dd" date. The time of day is lost when
    /// written, so a read gives midnight of that day.
    /// </summary>
    public class IntToYYYMMDDJsonConverter : JsonConverter<uint>
    {
        public override uint ReadJson(JsonReader reader, Type objectType, uint existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            uint result = 0;
            string str = reader.Value.ToString();
            if (DateTime.TryParse(str, out DateTime value))
            {
                result = (uint)(value - SlmConstants.Epoch).TotalSeconds;
            }
            else
            {
                // Falls back to raw seconds when the text is not a date. Anything unparsable gives
                // 0.
                uint.TryParse(str, out result);
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, uint value, JsonSerializer serializer)
        {
            var ts = SlmConstants.Epoch.AddSeconds(value);
            writer.WriteValue(ts.ToString("yyyy-MM-dd"));
        }
    }
}
