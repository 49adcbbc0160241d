// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GSF
{
    /// <summary>
    /// A time as a count of 100-nanosecond <see cref="DateTime"/> ticks.
    /// </summary>
    public readonly struct Ticks
    {
        private readonly long m_value;

        /// <summary>
        /// Creates a new <see cref="Ticks"/> from a tick count.
        /// </summary>
        public Ticks(long value)
        {
            m_value = value;
        }

        /// <summary>
        /// Converts a tick count to <see cref="Ticks"/>.
        /// </summary>
        public static implicit operator Ticks(long value) => new Ticks(value);

        /// <summary>
        /// Converts <see cref="Ticks"/> to its tick count.
        /// </summary>
        public static implicit operator long(Ticks value) => value.m_value;
    }

    /// <summary>
    /// Writes values in big-endian byte order.
    /// </summary>
    public static class BigEndian
    {
        /// <summary>
        /// Copies <paramref name="value"/> into <paramref name="destination"/> at <paramref name="startIndex"/>.
        /// </summary>
        public static void CopyBytes(ushort value, byte[] destination, int startIndex) => BinaryPrimitives.WriteUInt16BigEndian(destination.AsSpan(startIndex), value);

        /// <summary>
        /// Copies <paramref name="value"/> into <paramref name="destination"/> at <paramref name="startIndex"/>.
        /// </summary>
        public static void CopyBytes(int value, byte[] destination, int startIndex) => BinaryPrimitives.WriteInt32BigEndian(destination.AsSpan(startIndex), value);
    }

    /// <summary>
    /// Event arguments carrying one value.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        /// <summary>
        /// Creates new <see cref="EventArgs{T}"/>.
        /// </summary>
        public EventArgs(T argument)
        {
            Argument = argument;
        }

        /// <summary>
        /// Gets the value carried by the event.
        /// </summary>
        public T Argument { get; }
    }

    /// <summary>
    /// Key/value string parsing.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Parses "key=value" pairs into a case-insensitive dictionary; a value wrapped in start and end
        /// delimiters (nesting allowed) is kept whole, without its outer delimiters.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter, char keyValueDelimiter, char startValueDelimiter, char endValueDelimiter, bool ignoreDuplicateKeys)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string pair in Split(value ?? "", parameterDelimiter, startValueDelimiter, endValueDelimiter))
            {
                if (pair.Trim().Length == 0)
                    continue;

                int index = pair.IndexOf(keyValueDelimiter);

                if (index < 0)
                    throw new FormatException($"Parameter \"{pair.Trim()}\" has no \"{keyValueDelimiter}\".");

                string key = pair.Substring(0, index).Trim();
                string setting = pair.Substring(index + 1).Trim();

                if (setting.Length > 1 && setting[0] == startValueDelimiter && setting[^1] == endValueDelimiter)
                    setting = setting.Substring(1, setting.Length - 2);

                if (!ignoreDuplicateKeys && pairs.ContainsKey(key))
                    throw new ArgumentException($"Duplicate key \"{key}\".");

                pairs[key] = setting;
            }

            return pairs;
        }

        /// <summary>
        /// Joins key/value pairs into a string that <see cref="ParseKeyValuePairs"/> reads back; values that
        /// hold a delimiter are wrapped in the start and end delimiters.
        /// </summary>
        public static string JoinKeyValuePairs(this Dictionary<string, string> pairs, char parameterDelimiter, char keyValueDelimiter, char startValueDelimiter, char endValueDelimiter)
        {
            char[] delimiters = { parameterDelimiter, keyValueDelimiter, startValueDelimiter, endValueDelimiter };

            return string.Join($"{parameterDelimiter} ", pairs.Select(pair => pair.Key + keyValueDelimiter +
                (pair.Value.IndexOfAny(delimiters) < 0 ? pair.Value : startValueDelimiter + pair.Value + endValueDelimiter)));
        }

        /// <summary>
        /// Splits <paramref name="value"/> on <paramref name="delimiter"/> outside of start and end delimiters.
        /// </summary>
        internal static List<string> Split(string value, char delimiter, char startValueDelimiter, char endValueDelimiter)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            int depth = 0;

            foreach (char c in value)
            {
                if (c == startValueDelimiter)
                    depth++;
                else if (c == endValueDelimiter && depth > 0)
                    depth--;

                if (c == delimiter && depth == 0)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }

            parts.Add(part.ToString());

            return parts;
        }
    }
}
