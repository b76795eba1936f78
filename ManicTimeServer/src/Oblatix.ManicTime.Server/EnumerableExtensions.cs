/*
 * Small collection helpers: a check that treats a null list the same as an empty one, and two Each
 * overloads that run an action on every item, one also passing the item's position.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IList<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        public static void Each<T>(this IEnumerable<T> items, System.Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static void Each<T>(this IEnumerable<T> items, System.Action<T, int> action)
        {
            var index = 0;
            foreach (var item in items)
            {
                // The post-increment passes the current value before adding one, so the first item
                // gets index 0.
                action(item, index++);
            }
        }
    }
}
