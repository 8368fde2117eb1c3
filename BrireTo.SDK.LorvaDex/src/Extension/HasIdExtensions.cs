using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class HasIdExtensions
    {
        /// <summary>
        /// Extension to get the next available unused project ID; in case there are gaps in ID numbers
        /// </summary>
        /// <param name="items"></param>
        /// <param name="first">Start with some value other than zero</param>
        /// <returns></returns>
        public static int GetNextId(this IEnumerable<IHasId> items, int first = 0)
        {
            // Duplicate IDs are harmless here, because Except yields only values not found in this
            // set.
            var ids = items.Select(item => item.Id).OrderBy(id => id);
            var length = int.MaxValue - Math.Max(0, first);

            // Gaps are filled first, so {2, 3, 5} with first 2 gives 4. An empty list gives first
            // itself.
            return Enumerable.Range(first, length).Except(ids).FirstOrDefault();
        }

        public static int GetNextProjectId(this IEnumerable<IHasId> items)
        {
            // Project IDs start at 2, so 0 and 1 are never handed out by this method.
            return items.GetNextId(2);
        }
    }
}
