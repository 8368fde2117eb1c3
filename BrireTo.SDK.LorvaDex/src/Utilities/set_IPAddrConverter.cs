/*
 * Writes a set_IPAddr as a set_String, with the raw address bytes replaced by their text form and
 * teds and flags kept. CanConvert limits it to set_IPAddr, and reading throws.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    using Newtonsoft.Json;
    using System;
    using System.Net;
    using Legacy;

    public class set_IPAddrConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only an exact set_IPAddr is written. Any other value makes this method write
            // nothing.
            if (value.GetType() == typeof(set_IPAddr))
            {
                var ip = (set_IPAddr)value;
                // IPAddress accepts a 4-byte IPv4 or 16-byte IPv6 array and throws for other
                // lengths.
                var addr = new IPAddress(ip.data);
                var data = new set_String
                {
                    data = addr.ToString(),
                    teds = ip.teds,
                    flags = ip.flags
                };
                // The default serializer then writes set_String, so the output has the same shape
                // as a string setting.
                serializer.Serialize(writer, data);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(set_IPAddr) == objectType;
        }
    }
}
