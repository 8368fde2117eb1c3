/*
 * Deep-copies an object through a Newtonsoft.Json serialize-and-deserialize round trip; null input
 * returns default(T).
 */
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities;

public static class ObjectCopier
{
    public static T? Clone<T>(T source)
    {
        T? dest = default;
        if (source != null)
            dest = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));

        return dest;
    }
}
