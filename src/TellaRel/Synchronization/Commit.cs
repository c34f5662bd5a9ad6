/*
 * Holds a payload with its string metadata, compares two commits by content, and orders unequal
 * ones by the tick count in their timestamp metadata, latest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralvania.Synchronization;

namespace TellaRel.Synchronization
{
    /// <summary>
    /// Data with its metadata. Two commits are equal when both are; the one whose "timestamp"
    /// metadata (UTC ticks) is later is the newer.
    /// </summary>
    public class Commit : ICommit
    {
        public const string TimestampKey = "timestamp";

        public Commit(byte[] data, IDictionary<string, string> metadata)
        {
            Data = data;
            Metadata = metadata ?? new Dictionary<string, string>();
        }

        public byte[] Data { get; }

        public IDictionary<string, string> Metadata { get; }

        public bool Equals(ICommit other)
        {
            // Null data counts as empty bytes, and the metadata must have the same count and the
            // same value for each key, in any order.
            return other != null
                   && (other.Data ?? new byte[0]).SequenceEqual(Data ?? new byte[0])
                   && other.Metadata.Count == Metadata.Count
                   && Metadata.All(pair => other.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value);
        }

        public int CompareTo(ICommit other)
        {
            if (Equals(other)) return 0;
            // The comparison is negated so the later commit sorts first: ticks of 200 against 100
            // give -1. Commits that differ but have equal ticks give 0.
            return -Timestamp(this).CompareTo(Timestamp(other));
        }

        /// <summary>
        /// A missing or non-integer timestamp counts as 0, the earliest.
        /// </summary>
        private static long Timestamp(ICommit commit)
            => commit.Metadata.TryGetValue(TimestampKey, out var value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) ? ticks : 0;
    }
}
