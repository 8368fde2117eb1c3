using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension;

using System.Collections.Generic;

public static class ConversionExtension
{
    /// <summary>
    /// Builds a JArray and casts it to TOut through dynamic, so TOut must accept a JArray at run
    /// time. Always returns true. Unmatched input goes through ToString() and JArray.Parse, which
    /// throws if the text is not a JSON array.
    /// </summary>
    private static bool ConvertToJArray<T1, TOut>(T1 input, ref TOut output)
    {
        bool handled = false;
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
            // A string is parsed as JSON text, not treated as a sequence of characters.
            output = (TOut)(dynamic)JArray.Parse(strArr);
            handled = true;
        }
        else
        {
            var str = input.ToString();
            output = (TOut)(dynamic)JArray.Parse(str);
            handled = true;
        }

        return handled;
    }

    /// <summary>
    /// Same pattern for JObject. Input that is not a matching dictionary or string is parsed from
    /// ToString() and throws if that is not a JSON object.
    /// </summary>
    private static bool ConvertToJObject<T1, TOut>(T1 input, ref TOut output)
    {
        bool handled = false;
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
