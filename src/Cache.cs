/*
 * Stores values under keys with their expiration settings and returns only those not yet expired,
 * guarding the dictionary with one private lock object. Set wraps the value in a CacheItem that
 * carries its deadline. Get looks the item up and drops it if it is absent or expired; otherwise
 * it extends a sliding deadline before returning the value. The base class's background thread
 * calls RemoveExpiredItems periodically to sweep entries no reader has touched. TValue must be a
 * class, so null serves as the miss result.
 */
using System;
using System.Collections.Generic;

namespace Vallevan.Caching
{
    public class Cache<TKey, TValue> : BaseCache 
        where TValue : class
    {
        Dictionary<TKey, CacheItem<TValue>> content = null;
        object contentLock;

        public Cache()
        {
            content = new Dictionary<TKey, CacheItem<TValue>>();
            contentLock = new object();
        }

        #region Public Methods

        public void Set(TKey key, TValue item, ExpirationType expirationType, TimeSpan expirationTime)
        {
            CacheItem<TValue> cachedItem = new CacheItem<TValue>(item, expirationType, expirationTime);

            lock(contentLock)
            {
                // Indexer assignment replaces any existing entry for the key and restarts its
                // expiration, instead of throwing on a duplicate as Add would.
                this.content[key] = cachedItem;
            }
        }

        public TValue this[TKey key]
        {
            get { return Get(key); }
        }

        public TValue Get(TKey key)
        {
            // Held across lookup and removal so a value set in between by another thread is kept.
            lock (contentLock)
            {
                CacheItem<TValue> cachedItem = GetCacheItem(key);

                if (cachedItem == null || cachedItem.IsExpired())
                {
                    // Removing an absent key is harmless, so a miss and an expiry share this path.
                    Remove(key);
                    return null;
                }

                return GetValue(cachedItem);
            }
        }

        #endregion

        protected override void RemoveExpiredItems()
        {
            // Keys are collected first and removed afterwards, because the dictionary cannot be
            // changed while it is enumerated; the lock is held across both steps so a key set again
            // in between is not swept away.
            lock (contentLock)
            {
                IList<TKey> itemsToRemove = GetItemsToRemove();
            
                foreach (TKey key in itemsToRemove)
                {
                    Remove(key);
                }
            }
        }

        private IList<TKey> GetItemsToRemove()
        {
            IList<TKey> itemsToRemove = new List<TKey>();

            // Monitor locks are re-entrant, so taking contentLock again here while the caller
            // already holds it does not block.
            lock (contentLock)
            {
                foreach (KeyValuePair<TKey, CacheItem<TValue>> item in this.content)
                {
                    CacheItem<TValue> cachedItem = GetCacheItem(item.Key);
                    if (cachedItem == null || cachedItem.IsExpired())
                    {
                        itemsToRemove.Add(item.Key);
                    }
                }
            }

            return itemsToRemove;
        }

        private CacheItem<TValue> GetCacheItem(TKey key)
        {
            CacheItem<TValue> cachedItem;
            lock (contentLock)
            {
                if (this.content.TryGetValue(key, out cachedItem))
                {
                    return cachedItem;
                }
            }
            return null;
        }

        public void Remove(TKey key)
        {
            lock(contentLock)
            {
                this.content.Remove(key);
            }
        }

        #region Private Methods

        private TValue GetValue(CacheItem<TValue> cacheItem)
        {
            // Only sliding items move their deadline on read; for example, a 30 s sliding item
            // read at 12:00:20 now expires at 12:00:50.
            cacheItem.ExtendExpirationIfSliding();
            
            return cacheItem.Value;
        }

        #endregion

        public void Flush()
        {
            lock (contentLock)
            {
                content.Clear();
            }
        }
    }
}
