using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	/// <summary>
	/// Writes a value as {"value":v,"units":u} when units are available, and as a bare value
	/// otherwise. Reading accepts either shape, with "units" before or after "value", and ignores
	/// the units.
	/// </summary>
	public class UnitSerializingConverter<T> : JsonConverter<T>
	{
        readonly JsonConverter _innerConverter = null;
        readonly System.Func<string> _getUnits = null;

        public UnitSerializingConverter(JsonConverter innerConverter, System.Func<string> getUnits)
        {
			_innerConverter = innerConverter;
			_getUnits = getUnits;   
        }

        public override T ReadJson(JsonReader reader, System.Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Assume current value
            T result = existingValue;

            // A bare token, meaning no object, is converted straight from reader.Value.
            if (reader.TokenType == JsonToken.StartObject && reader.Read())
            {
                // ConsumeUnits returns true when "units" came first. The value can then be read at
                // the current property name.
                var first = ConsumeUnits(reader); // if units is present, it is treated as an ignored element
                if ((reader.Value as string).ToLower() == "value" && reader.Read())
                {
					// Let JSON inner converter read the value, if exists
					if (_innerConverter != null)
					{
						// An inner converter's result is used only when it has type T. Any other
						// result leaves existingValue.
						var innerValue = _innerConverter.ReadJson(reader, objectType, existingValue, serializer);
						if (innerValue is T typedValue)
						{
							result = typedValue;
						}
					}
					else
					{
						reader.Value.Convert(out result);
					}

					// Consume the value argument which would be units 
					reader.Read();
                }

                if(!first)
                {
                    ConsumeUnits(reader); // if units is here, it is ignored
                }
            }
            else
            {
                reader.Value.Convert(out result);
            }
            return result;
        }

        /// <summary>
        /// Skips a "units" name and its value, leaving the reader on the next token. It returns
        /// false and moves nothing when the current token is not "units".
        /// </summary>
        bool ConsumeUnits(JsonReader reader)
        {
            bool result = false;
            // if units is present, it is treated as an ignored element
            if (reader.Value?.ToString().ToLower() == "units" && reader.Read())
            {
                result = true;
                reader.Read(); // move to next token
            }
            return result;
        }

		public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
			// A null or empty units result gives the plain, unwrapped form, which keeps the output
			// compatible with readers that expect a bare value.
			var units = _getUnits?.Invoke();
            // Check for units availability
            if(string.IsNullOrEmpty(units))
			{
				// Let inner JSON converter write the value, if exists
				if (_innerConverter != null)
				{
					_innerConverter.WriteJson(writer, value, serializer); // just the number
				}
				else
				{
					writer.WriteValue(value);
				}
                return;
            }

            // Write the units with the value
            writer.WriteStartObject();
            writer.WritePropertyName("value");

            // Let inner JSON converter write the value, if exists
            if (_innerConverter != null)
            {
                _innerConverter.WriteJson(writer, value, serializer);
            }
            else
            {
                writer.WriteValue(value);
            }

            writer.WritePropertyName("units");
            writer.WriteValue(units);
            writer.WriteEndObject();
        }
	}
}
