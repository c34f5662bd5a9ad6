/*
 * Converts between DateTime and milliseconds since the Unix epoch in UTC.
 */
using System;

namespace TellaRel
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// UTC timestamp in milliseconds
        /// </summary>
        public static long ToUnixTimestampMilliseconds(this DateTime date)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Local and unspecified times are first shifted to UTC, and the cast drops fractional
            // milliseconds.
            return (long)(date.ToUniversalTime() - epoch).TotalMilliseconds;
        }

        public static DateTime UnixTimeStampToDateTime(this long unixTimeStamp)
        {
            // Unix timestamp is milliseconds past epoch
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The result is local time, so a round trip gives back the same instant with a Local
            // kind.
            dateTime = dateTime.AddMilliseconds(unixTimeStamp).ToLocalTime();
            return dateTime;
        }
    }
}
