/*
 * Steps through an IList<T> by index. A counter starts before the first element, MoveNext advances
 * it, and Current reads the element at that index. Reset returns to the start position, and
 * Dispose also releases the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class GenericEnumerator<T> : IEnumerator<T> where T : class
    {
        IList<T> _conns;
        /// <summary>
        /// Index of the current element; -1 means MoveNext has not yet been called.
        /// </summary>
        int _skipped = -1;

        public GenericEnumerator(IList<T> conns)
        {
            _conns = conns;
        }

        public T Current
        {
            get
            {
                if (_skipped < 0) return default(T);
                // Skip/Take walks from the start on each read, so reading index n costs n steps.
                // Past the end, FirstOrDefault gives null.
                return _conns.Skip(_skipped).Take(1).FirstOrDefault();
            }
        }

        object IEnumerator.Current { get => Current; }

        public void Dispose()
        {
            _conns = null;
            _skipped = -1;
        }

        public bool MoveNext()
        {
            _skipped++;
            return (_skipped < _conns.Count);
        }

        public void Reset()
        {
            _skipped = -1;
        }
    }
}
