/*
 * Saves and loads one object as JSON through an IDataStore, and swallows every error.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities;

public static class JsonHelpers
{
    /// <summary>
    /// Returns true whenever serialization succeeds, and an object that serializes to {} is skipped
    /// but still counts as saved. An exception from serializing or writing returns false.
    /// </summary>
    public static bool SaveJson<T>(IDataStore dataStore, T obj)
    {
        bool saved = false;
        try
        {
            string json = JsonConvert.SerializeObject(obj);
            if (json != "{}")
            {
                _ = dataStore.Write(json);
            }
            saved = true;
        }
        catch { }
        return saved;
    }

    /// <summary>
    /// A read or parse failure, or a null result, yields a new T, so callers never get null.
    /// </summary>
    public static T LoadJson<T>(IDataStore dataStore) where T : class, new()
    {
        T retVal = default!;
        try
        {
            retVal = JsonConvert.DeserializeObject<T>(dataStore.Read()) ?? new();
        }
        catch (Exception e)
        {
            _ = $"TabHeaderList -- Read() failed  dataStore.Read() OR DeserializeObject(){Environment.NewLine}Exception: {e.Message}";
        }

        if (retVal is null)
        {
            retVal = new();
        }


        return retVal;
    }
}
