using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    // Keeps at most capacity entries (when given), dropping the least recently used, each for expiresIn (when given).
    public class LruCache<TKey, TValue>
    {
        private readonly int? _capacity;
        private readonly TimeSpan? _expiresIn;
        private readonly Dictionary<TKey, (TValue Value, DateTime Added, DateTime Used)> _items;

        public LruCache(int? capacity, TimeSpan? expiresIn, IEqualityComparer<TKey> comparer)
        {
            _capacity = capacity;
            _expiresIn = expiresIn;
            _items = new Dictionary<TKey, (TValue, DateTime, DateTime)>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_items)
                {
                    _items[key] = (value, DateTime.UtcNow, DateTime.UtcNow);
                    if (_items.Count > _capacity)
                    {
                        _items.Remove(_items.MinBy(item => item.Value.Used).Key);
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_items)
            {
                if (key == null || !_items.TryGetValue(key, out var item))
                {
                    return default;
                }
                if (DateTime.UtcNow - item.Added > _expiresIn)
                {
                    _items.Remove(key);
                    return default;
                }
                _items[key] = (item.Value, item.Added, DateTime.UtcNow);
                return item.Value;
            }
        }
    }
}
