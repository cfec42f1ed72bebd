/*
 * Tests the generic Cache through its public Set, Get, indexer, Remove and Flush, timing expiry
 * with real sleeps. Each sleep lands a second before or after a two- or three-second lifetime.
 * Every test builds its own cache, so no state passes between tests. The last test runs a
 * background reader against repeated overwrites to show that a read finding an expired entry
 * leaves a newer value in place.
 */
using System;
using System.Threading;
using Xunit;

namespace Vallevan.Caching.Tests
{
    /// <summary>
    /// Each job of Cache through its public API; every expiry has at least a second of margin.
    /// </summary>
    public class CacheTests
    {
        /// <summary>
        /// With this lifetime, a sleep to 2 s lands a second before expiry and a sleep to 4 s lands
        /// a second after it.
        /// </summary>
        static readonly TimeSpan ThreeSeconds = TimeSpan.FromSeconds(3);
        static readonly TimeSpan TwoSeconds = TimeSpan.FromSeconds(2);

        [Fact]
        public void AbsoluteEntryReadsUntilItsTimeAndReadsDoNotExtendIt()
        {
            Cache<string, string> cache = new Cache<string, string>();
            cache.Set("k", "v", ExpirationType.AbsoluteExpiration, ThreeSeconds);

            Assert.Equal("v", cache.Get("k"));
            Assert.Equal("v", cache["k"]);
            Thread.Sleep(2000);
            Assert.Equal("v", cache.Get("k"));
            // Expired at 3 s; had the read at 2 s extended it, it would live until 5 s.
            Thread.Sleep(2000);
            Assert.Null(cache.Get("k"));
            Assert.Null(cache["k"]);
        }

        [Fact]
        public void SlidingEntryIsKeptAliveByReadsAndExpiresAfterAQuietSpell()
        {
            Cache<string, string> cache = new Cache<string, string>();
            cache.Set("k", "v", ExpirationType.SlidingExpiration, TwoSeconds);

            // Reads come every second, each a second inside the two-second window; the last comes
            // at 4 s, past the first deadline of 2 s, so the entry must still be alive because
            // reads slide the deadline forward.
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(1000);
                Assert.Equal("v", cache["k"]);
            }
            // Three quiet seconds run a second past the two-second window, so the entry has
            // expired.
            Thread.Sleep(3000);
            Assert.Null(cache.Get("k"));
        }

        [Fact]
        public void KeyNeverSetReadsNull()
        {
            Cache<string, string> cache = new Cache<string, string>();
            cache.Set("k", "v", ExpirationType.AbsoluteExpiration, ThreeSeconds);

            // Because "k" is present, this null shows that a miss on an unknown key reads null
            // even when the cache holds other entries.
            Assert.Null(cache.Get("other"));
            Assert.Null(cache["other"]);
        }

        [Fact]
        public void SettingAKeyAgainReplacesItsValueAndRestartsItsClock()
        {
            Cache<string, string> cache = new Cache<string, string>();
            cache.Set("k", "first", ExpirationType.AbsoluteExpiration, ThreeSeconds);
            Thread.Sleep(2000);
            cache.Set("k", "second", ExpirationType.AbsoluteExpiration, ThreeSeconds);
            Thread.Sleep(2000);

            // The first clock ran out at 3 s; the second runs until 5 s.
            Assert.Equal("second", cache.Get("k"));
        }

        [Fact]
        public void RemoveDropsOnlyThatKeyAndFlushDropsAll()
        {
            Cache<string, string> cache = new Cache<string, string>();
            // One-hour lifetimes keep expiry out of this test; mixing the two expiration types
            // shows that Remove and Flush act on both.
            cache.Set("a", "1", ExpirationType.AbsoluteExpiration, TimeSpan.FromHours(1));
            cache.Set("b", "2", ExpirationType.SlidingExpiration, TimeSpan.FromHours(1));
            cache.Set("c", "3", ExpirationType.AbsoluteExpiration, TimeSpan.FromHours(1));

            cache.Remove("a");
            Assert.Null(cache.Get("a"));
            Assert.Equal("2", cache.Get("b"));

            cache.Flush();
            Assert.Null(cache.Get("b"));
            Assert.Null(cache.Get("c"));
        }

        [Fact]
        public void ReadOfAnExpiredEntryDoesNotRemoveAValueSetMeanwhileByAnotherThread()
        {
            Cache<string, string> cache = new Cache<string, string>();
            // Only this flag is shared with the reader; Volatile reads and writes make sure the
            // loop sees the stop signal.
            bool done = false;
            Thread reader = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    cache.Get("k");
                }
            });
            reader.Start();

            int lost = 0;
            for (int i = 0; i < 200000; i++)
            {
                // A negative lifetime stores "old" as already expired, so the reader's Get can
                // find an expired entry just as the next Set replaces it.
                cache.Set("k", "old", ExpirationType.AbsoluteExpiration, TimeSpan.FromSeconds(-1));
                cache.Set("k", "new", ExpirationType.AbsoluteExpiration, TimeSpan.FromHours(1));
                // A null here means a one-hour value set a moment ago was lost, which could happen
                // if a read removed the entry after finding "old" expired.
                if (cache.Get("k") == null)
                {
                    lost++;
                }
            }
            Volatile.Write(ref done, true);
            reader.Join();

            Assert.Equal(0, lost);
        }
    }
}
