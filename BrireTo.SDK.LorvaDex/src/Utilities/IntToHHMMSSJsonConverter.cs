/*
 * Stores a seconds count as TimeSpan text. For example, 3725 is written as "01:02:05". Reading
 * accepts either a plain integer or that kind of text.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class IntToHHMMSSJsonConverter : JsonConverter<int>
    {
        public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
			int result = 0;
			string str = reader.Value.ToString();
			// For example, "90" parses as an int and gives 90, and "01:02:05" gives 3725. Text
			// that fits neither form reaches the else branch and gives 0.
			if (!int.TryParse(str, out result) && TimeSpan.TryParse(str, out TimeSpan value))
			{ 
				result = (int)value.TotalSeconds;
			}
			else
			{
				int.TryParse(str, out result);
			}
            return result;
        }

        public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
        {
			// The "c" format puts days first, so 90061 becomes "1.01:01:01".
			var ts = TimeSpan.FromSeconds(value);
			writer.WriteValue(ts.ToString("c"));
        }
    }
}
