/*
 * Writes float and double values to JSON, replacing NaN, infinity, or any value at or below a
 * configured threshold with null. Reading is not supported and throws.
 */
using Newtonsoft.Json;
using System;
using static System.Math;

namespace BrireTo.SDK.LorvaDex.Converters
{
    public class InvalidValueToNullConverter : JsonConverter
    {
        private readonly double _invalidValue;
        
        public InvalidValueToNullConverter(double invalidValue)
        {
            _invalidValue = invalidValue;
        }
        
        public InvalidValueToNullConverter(float invalidValue)
        {
            // Rounding to five decimals stores a float threshold such as -99.9f as -99.9, rather
            // than its widened double value of about -99.9000015.
            _invalidValue = Round(invalidValue, 5);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(float) || objectType == typeof(double);
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is double || value is float)
            {
                var floatValue = Convert.ToSingle(value);
                // The value is narrowed to float and then compared with the double threshold. With
                // a threshold of -99.9, an input of -100 writes null, while 12.5 writes 12.5.
                if (floatValue <= _invalidValue || Single.IsNaN(floatValue) || Single.IsInfinity(floatValue))
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteValue(floatValue);
                }
            }
        }
    }
}
