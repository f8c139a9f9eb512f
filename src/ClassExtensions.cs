/*
 * Lazy sequence helpers that split a sequence into chunks, run a side effect while iterating or
 * skip to a given item, plus small comparison and text utilities.
 */
namespace CrmToOnlineExecutable
{
    using System.Collections.Generic;
    using System.Linq;

    public static class ClassExtensions
    {
        /// <summary>
        /// Splits the source into consecutive chunks of up to length items, so items 1..7 with
        /// length 3 give [1,2,3], [4,5,6] and [7]. An empty source yields no chunks.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> source, int length)
        {
            int i = 0;
            var partition = new List<T>();
            foreach (var item in source)
            {
                // i returns to 0 as soon as a chunk fills, so a full chunk is only emitted when
                // the next item arrives. The last chunk, full or partial, is emitted after the
                // loop.
                if (i == 0 && partition.Any())
                {
                    yield return partition;
                    partition = new List<T>();
                }

                i += 1;
                i %= length;
                partition.Add(item);
            }

            if (partition.Any())
            {
                yield return partition;
            }
        }

        public static T Min<T>(this T x, T y) where T : System.IComparable
        {
            // On a tie, x is returned.
            return x.CompareTo(y) <= 0 ? x : y;
        }

        /// <summary>
        /// The action runs only as each element is enumerated, so it does nothing unless the result
        /// is iterated.
        /// </summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, System.Action<T> action)
        {
            foreach (T element in source)
            {
                action(element);
                yield return element;
            }
        }

        public static IEnumerable<T> After<T>(this IEnumerable<T> source, T element)
        {
            var wasReached = false;
            foreach (var item in source)
            {
                if (wasReached)
                {
                    yield return item;
                }

                // The flag is set after the check, so the matching item itself is never yielded.
                wasReached = wasReached || item.Equals(element);
            }
        }

        public static string Scramble(this string s)
        {
            // Even positions become lower case and odd positions upper case, so "abcd" becomes
            // "aBcD".
            return s.Select((a, i) => i % 2 == 1 ? a.ToString().ToUpperInvariant() : a.ToString().ToLowerInvariant()).Aggregate(new System.Text.StringBuilder(), (sb, a) => sb.Append(a)).ToString();
        }

        public static IEnumerable<string> TrimToCore(this IEnumerable<string> source)
        {
            return source.Select(s => s.Trim(new[] { '\r', '\n', ' ', '\t' }));
        }
    }
}
