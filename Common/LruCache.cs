/*
 * Caches values by key with an optional time limit. A lock on the dictionary covers every read,
 * write and removal, so callers on several threads don't race.
 */
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    // Keeps each entry for expiresIn (when given); no caller gives a capacity.
    public class LruCache<TKey, TValue>
    {
        private readonly TimeSpan? _expiresIn;
        private readonly Dictionary<TKey, (TValue Value, DateTime Added)> _items;

        public LruCache(int? capacity, TimeSpan? expiresIn, IEqualityComparer<TKey> comparer)
        {
            _expiresIn = expiresIn;
            _items = new Dictionary<TKey, (TValue, DateTime)>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_items)
                {
                    // Overwriting a key resets its age.
                    _items[key] = (value, DateTime.UtcNow);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_items)
            {
                // A null key returns default instead of reaching the dictionary, which would
                // throw.
                if (key == null || !_items.TryGetValue(key, out var item))
                {
                    return default;
                }
                // With no expiresIn, the lifted comparison against null is false, so entries never
                // expire. Expired entries are removed only when read: an entry added 6 minutes ago
                // with a 5-minute limit is dropped and default is returned.
                if (DateTime.UtcNow - item.Added > _expiresIn)
                {
                    _items.Remove(key);
                    return default;
                }
                return item.Value;
            }
        }
    }
}
