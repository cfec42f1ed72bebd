/*
 * Tracks every constructed cache through weak references and sweeps expired entries from each one
 * on a background thread. The static constructor starts one below-normal-priority thread that
 * wakes every 60 seconds. Under the list's lock, the thread first drops references whose cache was
 * garbage collected, then asks each remaining cache to remove its expired items. The weak
 * references mean registration does not keep a cache alive.
 */
using System.Collections.Generic;
using System.Threading;

namespace Vallevan.Caching
{
    public abstract class BaseCache
    {
        /// <summary>
        /// In milliseconds, as passed to Thread.Sleep, so the sweep runs about once a minute.
        /// </summary>
        const int cleanupInterval = 60000;

        static IList<System.WeakReference> cachesToCleanup;

        static BaseCache()
        {
            cachesToCleanup = new List<System.WeakReference>();

            Thread t = new Thread(CleanupCachesThread);
            // A background thread keeps the endless loop from holding the process open at exit.
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        private static void CleanupCachesThread()
        {
            while (true)
            {
                Thread.Sleep(cleanupInterval);

                lock (cachesToCleanup)
                {
                    // Dead references are dropped before the sweep, though a cache collected in
                    // between is still skipped by the null check in CleanupCaches.
                    RemoveGarbageCollectedCaches();
                    CleanupCaches();
                }
            }
        }

        private static void RemoveGarbageCollectedCaches()
        {
            IList<System.WeakReference> referencesToRemove = GetReferencesToRemove();

            foreach (System.WeakReference reference in referencesToRemove)
            {
                cachesToCleanup.Remove(reference);
            }
        }

        private static IList<System.WeakReference> GetReferencesToRemove()
        {
            IList<System.WeakReference> referencesToRemove = new List<System.WeakReference>();

            for (int i = 0; i < cachesToCleanup.Count; i++)
            {
                System.WeakReference reference = cachesToCleanup[i];
                BaseCache cache = GetCache(reference);
                if (cache == null)
                {
                    referencesToRemove.Add(reference);
                }
            }

            return referencesToRemove;
        }

        private static void CleanupCaches()
        {
            for (int i = 0; i < cachesToCleanup.Count; i++)
            {
                System.WeakReference reference = cachesToCleanup[i];
                BaseCache cache = GetCache(reference);
                if (cache != null)
                {
                    cache.RemoveExpiredItems();
                }
            }
        }

        private static BaseCache GetCache(System.WeakReference reference)
        {
            return reference.Target as BaseCache;
        }

        public BaseCache()
        {
            lock (cachesToCleanup)
            {
                cachesToCleanup.Add(new System.WeakReference(this));
            }
        }

        protected abstract void RemoveExpiredItems();
    }
}
