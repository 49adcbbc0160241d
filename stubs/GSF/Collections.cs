// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
using System;
using System.Collections.Generic;

namespace GSF.Collections
{
    /// <summary>
    /// Delimited string conversions for collections.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Joins the items of <paramref name="source"/> with <paramref name="delimiter"/>.
        /// </summary>
        public static string ToDelimitedString<T>(this IEnumerable<T> source, char delimiter) => string.Join(delimiter, source);

        /// <summary>
        /// Adds each non-empty item of <paramref name="delimitedString"/>, converted, to <paramref name="destination"/>.
        /// </summary>
        public static void LoadDelimitedString<T>(this IList<T> destination, string delimitedString, char delimiter, Func<string, T> convertFromString)
        {
            foreach (string item in (delimitedString ?? "").Split(delimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                destination.Add(convertFromString(item));
        }
    }

    /// <summary>
    /// A thread-safe queue whose whole content is taken at once.
    /// </summary>
    public class DoubleBufferedQueue<T>
    {
        private readonly object m_lock = new object();
        private List<T> m_items = new List<T>();

        /// <summary>
        /// Adds <paramref name="items"/> to the queue.
        /// </summary>
        public void Enqueue(IEnumerable<T> items)
        {
            List<T> list = new List<T>(items);

            lock (m_lock)
                m_items.AddRange(list);
        }

        /// <summary>
        /// Takes all queued items into <paramref name="items"/>.
        /// </summary>
        /// <returns>The number of items left queued.</returns>
        public int TryDequeue(out IList<T> items)
        {
            lock (m_lock)
            {
                items = m_items;
                m_items = new List<T>();

                return m_items.Count;
            }
        }

        /// <summary>
        /// Drops all queued items.
        /// </summary>
        public void Clear()
        {
            lock (m_lock)
                m_items.Clear();
        }
    }
}
