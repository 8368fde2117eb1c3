/*
 * Finds the zero-based position of an item in any sequence, and writes a sequence to an IDataStore
 * as JSON array text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Extension;

public static class EnumerableExtensions
{
    public static int FindIndex<T> (this IEnumerable<T> items, Func<T, bool> predicate)
    {
        int ndx = -1;

        try
        {
            // First throws when nothing matches, and the catch turns that into -1. Exceptions
            // thrown by the predicate or by enumeration also give -1.
            ndx = items.Select((T val, int ndx) => new { val, ndx })
                       .Where(x => predicate(x.val))
                       .Select(x => x.ndx)
                       .First();
        }
        catch (Exception)
        {
            ndx = -1;
        }

        return ndx;
    }

    public static int IndexOf<T> (this IEnumerable<T> items, T item)
    {
        // Uses the default equality comparer, so a null item matches the first null element.
        return items.FindIndex(i => EqualityComparer<T>.Default.Equals(item, i));
    }

    public static void WriteAsJson<T>(this IEnumerable<T> items, IDataStore dataStore)
    {
        // An empty sequence still serializes to "[]", so it is written as well.
        var strJson = JArray.FromObject(items).ToString();
        if (string.IsNullOrEmpty(strJson) == false)
        {
            dataStore.Write(strJson);
        }
    }
}
