/*
 * Converts arbitrary values into Newtonsoft JSON tokens, or reads them back as other types.
 * Convert is the only public entry point and always picks exactly one path. JArray and JObject
 * targets go to their own helpers. JToken targets and plain value targets go through a token built
 * from the input. Every exception on any path is caught in Convert, so callers only ever see true
 * or false.
 */
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension;

using System.Collections.Generic;

public static class ConversionExtension
{
    /// <summary>
    /// Converts input to TOut: to JArray, JObject or JToken by building JSON, from a JToken by
    /// reading it as TOut, and between plain values through JSON. Returns false, with output left
    /// at default, when the value cannot be converted.
    /// </summary>
    public static bool Convert<T1, TOut>(this T1 input, out TOut output)
    {
        output = default(TOut);
        try
        {
            if (input is null)
            {
                return false;
            }
            // When TOut is object, the direct return is skipped, so the input goes through a JSON
            // round trip instead of being handed back unchanged.
            if (input is TOut same && typeof(TOut) != typeof(object))
            {
                output = same;
                return true;
            }
            if (typeof(TOut) == typeof(JArray))
            {
                // The helper never returns false itself; unsupported or malformed input fails by
                // throwing, and the catch below turns that into false.
                return ConvertToJArray(input, ref output);
            }
            if (typeof(TOut) == typeof(JObject))
            {
                return ConvertToJObject(input, ref output);
            }
            // A JToken input is used as it is; any other value is serialized, so an int 5 becomes
            // a JValue holding 5.
            var token = input as JToken ?? JToken.FromObject(input);
            if (typeof(JToken).IsAssignableFrom(typeof(TOut)))
            {
                // When TOut is a JToken subtype that the built token is not, for example JValue
                // when the token is a JObject, this cast throws and Convert returns false.
                output = (TOut)(object)token;
                return true;
            }
            // Plain targets are read back from the token: an int 5 converted to double gives 5.0.
            output = token.ToObject<TOut>();
            return true;
        }
        catch
        {
            output = default(TOut);
            return false;
        }
    }

    private static bool ConvertToJArray<T1, TOut>(T1 input, ref TOut output)
    {
        bool handled = false;
        // Only these five element types are serialized directly. Any other list goes to the
        // ToString branch, and because a List<long> prints its type name rather than JSON, parsing
        // it throws.
        if (input is IList<int> lstInt)
        {
            output = (TOut)(dynamic)JArray.FromObject(lstInt);
            handled = true;
        }
        else if (input is IList<double> lstDbl)
        {
            output = (TOut)(dynamic)JArray.FromObject(lstDbl);
            handled = true;
        }
        else if (input is IList<float> lstFlt)
        {
            output = (TOut)(dynamic)JArray.FromObject(lstFlt);
            handled = true;
        }
        else if (input is IList<bool> lstBln)
        {
            output = (TOut)(dynamic)JArray.FromObject(lstBln);
            handled = true;
        }
        else if (input is IList<string> lstStr)
        {
            output = (TOut)(dynamic)JArray.FromObject(lstStr);
            handled = true;
        }
        else if (input is string strArr)
        {
            output = (TOut)(dynamic)JArray.Parse(strArr);
            handled = true;
        }
        else
        {
            // This branch suits objects whose ToString is JSON text, such as a JToken. A JObject's
            // text starts with "{", so JArray.Parse throws on it.
            var str = input.ToString();
            output = (TOut)(dynamic)JArray.Parse(str);
            handled = true;
        }

        return handled;
    }

    private static bool ConvertToJObject<T1, TOut>(T1 input, ref TOut output)
    {
        bool handled = false;
        // Dictionaries must have string keys and int, double, bool or string values. Other
        // dictionaries reach the ToString branch.
        if (input is IDictionary<string, int> dicInt)
        {
            output = (TOut)(dynamic)JObject.FromObject(dicInt);
            handled = true;
        }
        else if (input is IDictionary<string, double> dicDbl)
        {
            output = (TOut)(dynamic)JObject.FromObject(dicDbl);
            handled = true;
        }
        else if (input is IDictionary<string, bool> dicBln)
        {
            output = (TOut)(dynamic)JObject.FromObject(dicBln);
            handled = true;
        }
        else if (input is IDictionary<string, string> dicStr)
        {
            output = (TOut)(dynamic)JObject.FromObject(dicStr);
            handled = true;
        }
        else if (input is string strObj)
        {
            output = (TOut)(dynamic)JObject.Parse(strObj);
            handled = true;
        }
        else
        {
            var str = input.ToString();
            output = (TOut)(dynamic)JObject.Parse(str);
            handled = true;
        }

        return handled;
    }
}
