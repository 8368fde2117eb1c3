/*
 * Dictionary of named arguments whose indexer returns null for a missing key, with GetArgs
 * building a plain dictionary that subclasses can shape key by key.
 */
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Utilities;

using ArgsType = IDictionary<string, object>;

/// <summary>
/// A dictionary of named arguments that returns null for missing keys
/// </summary>
public class LDArgs : Dictionary<string, object>
{
    public LDArgs()
    {
    }

    public LDArgs(IDictionary<string, object> dictionary) : base(dictionary)
    {
    }

    /// <summary>
    /// Hides the base indexer, so reading a missing key gives null instead of throwing. Writing
    /// adds or replaces the entry.
    /// </summary>
    public new object? this[string key]
    {
        get
        {
            return TryGetValue(key, out var ret) ? ret : null;
        }
        set
        {
            base[key] = value!;
        }
    }

    virtual protected void SerializeProperty(string key, ref ArgsType args)
    {
    }

    /// <summary>
    /// Each key is first offered to SerializeProperty, which may add its own entry. Only keys it
    /// leaves out, and whose value is not null, are copied as they are.
    /// </summary>
    public ArgsType GetArgs()
    {
        ArgsType dict = new Dictionary<string, object>();
        foreach (string key in Keys)
        {
            SerializeProperty(key, ref dict);
            if (!dict.ContainsKey(key) && this[key] is not null)
            {
                dict.Add(key, this[key]);
            }
        }

        return dict;
    }
}
