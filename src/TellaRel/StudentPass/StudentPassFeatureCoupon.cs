/*
 * Serializable student-pass coupon whose created and expires fields are Unix times in
 * milliseconds, with helpers that compare them to the clock.
 */
using System;

namespace TellaRel.StudentPass
{
    [Serializable]
    public class StudentPassFeatureCoupon
    {
        public FeatureCoupon featureCoupon;
        public long created;
        public long expires;

        public bool Expired()
        {
            return expires <= DateTime.Now.ToUnixTimestampMilliseconds();
        }

        public DateTime StartTime()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(created).UtcDateTime;
        }
        public DateTime ExpirationTime()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(expires).UtcDateTime;
        }
        
        public TimeSpan RemainingTime()
        {
            return expires.UnixTimeStampToDateTime() - DateTime.Now;
        }
        
        /// <summary>
        /// Both sides are in UTC, so the local time zone does not shift this result.
        /// </summary>
        public bool IsActive()
        {
            return ExpirationTime() > DateTime.UtcNow;
        }
    }
}
