using System;

namespace Vallevan.Caching
{
    internal class CacheItem<TValue>
    {
        TValue value;
        ExpirationType expirationType;
        TimeSpan expirationTime;

        /// <summary>
        /// Set from the UTC clock, so local time changes do not move it; with UtcNow at 12:00 and
        /// a time of 30 s this becomes 12:00:30.
        /// </summary>
        internal DateTime AbsoluteExpiration { get; private set; }

        public CacheItem(TValue value, ExpirationType expirationType, TimeSpan expirationTime)
        {
            this.value = value;
            this.expirationType = expirationType;
            this.expirationTime = expirationTime;

            AbsoluteExpiration = DateTime.UtcNow.Add(expirationTime);
        }

        public void ExtendExpirationIfSliding()
        {
            if (this.expirationType == ExpirationType.SlidingExpiration)
            {
                this.AbsoluteExpiration = DateTime.UtcNow.Add(this.expirationTime);
            }
        }

        public bool IsExpired()
        {
            // Strictly later: an entry read exactly at its expiry instant still counts as live.
            return DateTime.UtcNow > this.AbsoluteExpiration;
        }

        public TValue Value
        {
            get { return value; }
        }
    }
}
