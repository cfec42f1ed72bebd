/*
 * Tests that the cleanup thread drops expired values even when nothing reads them, and that a
 * running cleanup thread does not keep an unreferenced cache alive. The helpers create objects
 * inside frames that are not inlined, so the test methods hold only weak references. After a
 * forced collection, each weak reference shows whether anything still holds the object.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Vallevan.Caching.Tests
{
    /// <summary>
    /// The BaseCache cleanup thread, whose period is one minute; a class of its own so its long
    /// wait runs beside the other tests.
    /// </summary>
    public class CleanupThreadTests
    {
        [Fact]
        public void ExpiredValueIsReleasedWithoutAnyReadWithinTwoPeriods()
        {
            Cache<string, object> cache = new Cache<string, object>();
            WeakReference value = SetValueHeldOnlyByCache(cache);

            Stopwatch watch = Stopwatch.StartNew();
            // The loop polls once a second for up to 150 s, which covers two one-minute periods.
            // It forces a collection on each pass and stops as soon as the value is gone.
            while (IsAliveAfterCollection(value) && watch.Elapsed < TimeSpan.FromSeconds(150))
            {
                Thread.Sleep(1000);
            }

            Assert.False(value.IsAlive);
            // This keeps the cache reachable to the end, so the value's release can only mean the
            // cache dropped it.
            GC.KeepAlive(cache);
        }

        [Fact]
        public void CacheNobodyReferencesCanBeCollected()
        {
            WeakReference cache = CreateCache();

            Assert.False(IsAliveAfterCollection(cache));
        }

        /// <summary>
        /// Without inlining, the local holding the value goes away when this frame returns, which
        /// leaves the cache as its only holder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference SetValueHeldOnlyByCache(Cache<string, object> cache)
        {
            object value = new object();
            cache.Set("k", value, ExpirationType.AbsoluteExpiration, TimeSpan.FromSeconds(1));
            return new WeakReference(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference CreateCache()
        {
            Cache<string, object> cache = new Cache<string, object>();
            cache.Set("k", new object(), ExpirationType.AbsoluteExpiration, TimeSpan.FromHours(1));
            return new WeakReference(cache);
        }

        static bool IsAliveAfterCollection(WeakReference reference)
        {
            // The second collection reclaims objects that finalizers released during the wait.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return reference.IsAlive;
        }
    }
}
