/*
 * ListWithDefault is a list whose indexer returns a fallback value, instead of throwing, when a
 * read falls outside the stored items. Every other IList member passes straight through to an
 * inner List, so adding, removing and enumerating behave as usual.
 */
namespace BrireTo.SDK.LorvaDex.Core;

using Newtonsoft.Json;
using ReactiveUI;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

internal class LDStructs
{
}
public class ListWithDefault<T> : IList<T>
{
    readonly T _defaultValue;
    List<T> _internal = new List<T>();


    public ListWithDefault(T defaultValue)
    {
        _defaultValue = defaultValue;
    }

    /// <summary>
    /// Virtual, so a subclass can produce a fresh default for each read rather than sharing the
    /// single instance given to the constructor.
    /// </summary>
    protected virtual T GetDefault() => _defaultValue;

    #region IList impl

    public T this[int index]
    {
        get
        {
            // Example: with two items and a default of -1, both list[5] and list[-1] return -1.
            if ((index < 0) || (index >= _internal.Count))
                return GetDefault();

            return _internal[index];
        }
        set
        {
            // Writes have no such guard: list[5] = 3 on a two-item list throws
            // ArgumentOutOfRangeException, and a write never grows the list.
            _internal[index] = value;
        }
    }

    public int Count => _internal.Count;

    public bool IsReadOnly => ((ICollection<T>)_internal).IsReadOnly;

    public void Add(T item)
    {
        ((ICollection<T>)_internal).Add(item);
    }

    public void Clear()
    {
        ((ICollection<T>)_internal).Clear();
    }

    public bool Contains(T item)
    {
        return ((ICollection<T>)_internal).Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        ((ICollection<T>)_internal).CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
        return ((IEnumerable<T>)_internal).GetEnumerator();
    }

    public int IndexOf(T item)
    {
        return ((IList<T>)_internal).IndexOf(item);
    }

    public void Insert(int index, T item)
    {
        ((IList<T>)_internal).Insert(index, item);
    }

    public bool Remove(T item)
    {
        return ((ICollection<T>)_internal).Remove(item);
    }

    public void RemoveAt(int index)
    {
        ((IList<T>)_internal).RemoveAt(index);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)_internal).GetEnumerator();
    }

    #endregion
}
