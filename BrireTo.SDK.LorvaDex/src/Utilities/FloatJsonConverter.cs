/*
 * Reads and writes float JSON values, always writing them with invariant culture.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class FloatJsonConverter : JsonConverter<float>
	{
		public override float ReadJson(JsonReader reader, Type objectType, float existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			// Text that does not parse gives 0 rather than an exception.
			float.TryParse(reader.Value.ToString(), out float value);
			return value;
		}

		public override void WriteJson(JsonWriter writer, float value, JsonSerializer serializer)
		{
            // Writes "1.5" even where the current culture would give "1,5".
            writer.WriteRawValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
