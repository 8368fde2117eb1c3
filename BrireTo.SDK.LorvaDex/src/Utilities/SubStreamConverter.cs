/*
 * Serializes a SubStream with Json.NET as one descriptive string giving its length and offset,
 * without its bytes. Reading one back from JSON always throws NotSupportedException.
 */
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class SubStreamConverter : JsonConverter<SubStream>
{
    public override SubStream? ReadJson(JsonReader reader, Type objectType, SubStream? existingValue, bool hasExistingValue,
        JsonSerializer serializer)
    {
        throw new NotSupportedException("A SubStream cannot be read from JSON");
    }

    public override void WriteJson(JsonWriter writer, SubStream? value, JsonSerializer serializer)
    {
        writer.WriteValue($"Length: {value!.Length}, Offset: {value.Offset}, Data is not included here.");
    }
}
