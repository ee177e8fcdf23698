/*
 * Provides a left outer join over two sequences that pairs each outer item with every inner item
 * sharing its key. An outer item with no matches is paired once with the default inner value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Arguments are checked here, outside the iterator, so a null argument throws at the call
        /// and not later at the first enumeration.
        /// </summary>
        public static IEnumerable<(TOuter outer, TInner inner)> LeftOuterJoin<TOuter, TInner, TKey>(this IEnumerable<TOuter> outer,
                                                                                              IEnumerable<TInner> inner,
                                                                                              Func<TOuter, TKey> outerKeySelector,
                                                                                              Func<TInner, TKey> innerKeySelector)
        {
            if (outer == null)
                throw new ArgumentNullException(nameof(outer));
            if (inner == null)
                throw new ArgumentNullException(nameof(inner));
            if (outerKeySelector == null)
                throw new ArgumentNullException(nameof(outerKeySelector));
            if (innerKeySelector == null)
                throw new ArgumentNullException(nameof(innerKeySelector));

            return LeftOuterJoinCore(outer, inner, outerKeySelector, innerKeySelector);
        }

        private static IEnumerable<(TOuter outer, TInner inner)> LeftOuterJoinCore<TOuter, TInner, TKey>(
            this IEnumerable<TOuter> outer,
            IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector,
            Func<TInner, TKey> innerKeySelector)
        {
            // The inner sequence is read once, when enumeration starts, and grouped by key; outer
            // items are streamed in their original order.
            var groupedInner = inner.ToLookup(innerKeySelector);

            foreach (var outerItem in outer)
            {
                var outerKey = outerKeySelector(outerItem);
                // The lookup's indexer returns an empty group for a missing key, which would
                // silently drop the outer item, so the key is tested first.
                if (groupedInner.Contains(outerKey))
                {
                    foreach (TInner innerItem in groupedInner[outerKey])
                    {
                        yield return (outerItem, innerItem);
                    }
                }
                else
                {
                    // For a reference-type inner element this is null: outer keys {1, 2} against
                    // inner keys {1, 1} give (1,a), (1,b), (2,null).
                    yield return (outerItem, default(TInner));
                }
            }
        }
    }
}
