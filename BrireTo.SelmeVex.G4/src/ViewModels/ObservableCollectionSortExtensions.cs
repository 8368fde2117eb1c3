using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public static class ObservableCollectionSortExtensions
    {
        /// <summary>
        /// Reorders the collection in place by the key (descending when asked), moving items so
        /// bound views keep their item containers.
        /// </summary>
        public static void Sort<TSource, TKey>(this ObservableCollection<TSource> collection, Func<TSource, TKey> keySelector, bool descending)
        {
            var sorted = descending ? collection.OrderByDescending(keySelector).ToList() : collection.OrderBy(keySelector).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                var oldIndex = collection.IndexOf(sorted[i]);
                if (oldIndex != i)
                    collection.Move(oldIndex, i);
            }
        }
    }
}
