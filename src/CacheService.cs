/*
 * Keeps named cache stores in a concurrent dictionary, starting with a base store under
 * "halide-base" that the constructor creates and that cannot be deleted. Group names are
 * lowercased before every lookup, add and delete, so names differing only in case share one store.
 * The service's own keyed methods act only on the base store. Other groups are created with
 * AddCacheGroup, reached through the indexer and removed with DeleteCacheGroup, which disposes the
 * removed store.
 */
using System;
using System.Collections.Concurrent;

namespace Halide;

public interface ICacheService
{
    ConcurrentDictionary<string, CacheServiceCache> Cache { get; }
    CacheServiceCache BaseCache { get; }
    long Count { get; }
    int MaxItemCount { get; }
    CacheServiceCache this[string group] { get; }
    bool AddCacheGroup(string group);
    bool AddCacheGroup(string group, CacheServiceOptions cacheServiceOptions);
    bool DeleteCacheGroup(string group);
    void Add<T>(string key, T value, int expirationSeconds);
    void Add<T>(string key, T value, DateTime expirationDateTime);
    void Add<T>(string key, T value, TimeSpan timespan);
    void AddPermanent<T>(string key, T value);
    void Delete(string key);
    void DeleteByKeyPrefix(string keyPrefix);
    void Clear();
    bool Exists(string key);
    T Value<T>(string key);
}

public class CacheService : ICacheService
{
    /// <summary>
    /// Reserved name: EnsureCacheExists reports success for it without creating a store, and
    /// DeleteCacheGroup refuses it.
    /// </summary>
    private const string BaseGroup = "halide-base";
    public ConcurrentDictionary<string, CacheServiceCache> Cache { get; }
    public CacheServiceCache BaseCache
    {
        get
        {
            // A null or empty dictionary yields null instead of a lookup.
            if (Cache is {Count: > 0}) return Cache[BaseGroup];
            return null;
        }
    }

    /// <summary>
    /// Both figures describe the base store alone, not the other groups, and fall back to 0 when
    /// BaseCache is null.
    /// </summary>
    public long Count => BaseCache?.Count ?? 0;
    public int MaxItemCount => BaseCache?.MaxItemCount ?? 0;

    public CacheServiceCache this[string group]
    {
        get
        {
            group = group?.ToLower();
            // An unknown group returns a new store that is not registered, so anything written to
            // it is not kept in the service. Nothing would dispose it, so its sweep is stopped here.
            if (!Cache.ContainsKey(group))
            {
                var unregistered = new CacheServiceCache();
                unregistered.Dispose();
                return unregistered;
            }
            return Cache[group];
        }
    }

    /// <summary>
    /// The options shape only the base store; null gives the defaults of 1000 items and a 10-second
    /// sweep.
    /// </summary>
    public CacheService(CacheServiceOptions cacheServiceOptions = null)
    {
        Cache = new ConcurrentDictionary<string, CacheServiceCache>();
        Cache.TryAdd(BaseGroup, new CacheServiceCache(cacheServiceOptions ?? new CacheServiceOptions()));
    }

    /// <summary>
    /// Returns true when the group already exists or is added here, and false for a name HasValue
    /// rejects. Options take effect only when this call creates the store, so an existing group
    /// keeps its first settings.
    /// </summary>
    private bool EnsureCacheExists(string group, CacheServiceOptions cacheServiceOptions = null)
    {
        var success = false;
        if (group.HasValue())
        {
            if (cacheServiceOptions == null) cacheServiceOptions = new CacheServiceOptions();
            // Any exception is swallowed, and the call then returns false.
            try
            {
                // Lowercasing here matches the indexer and DeleteCacheGroup, so "Images" and
                // "images" resolve to one group.
                group = group.ToLower();
                if (group == BaseGroup)
                {
                    success = true;
                }
                else if (!Cache.ContainsKey(group))
                {
                    // A store that loses the race to another thread is disposed, so its sweep stops.
                    var cache = new CacheServiceCache(cacheServiceOptions);
                    if (Cache.TryAdd(group, cache)) success = true;
                    else cache.Dispose();
                }
                else
                {
                    success = true;
                }
            }
            catch
            {
            }
        }

        return success;
    }

    public bool AddCacheGroup(string group)
    {
        return EnsureCacheExists(group);
    }

    public bool AddCacheGroup(string group, CacheServiceOptions cacheServiceOptions)
    {
        return EnsureCacheExists(group, cacheServiceOptions);
    }

    /// <summary>
    /// Returns true when the group was removed or was already absent. It returns false for the base
    /// group, for a name HasValue rejects, or when another thread removes the group between
    /// ContainsKey and TryRemove.
    /// </summary>
    public bool DeleteCacheGroup(string group)
    {
        var success = false;
        group = group?.ToLower();
        if (group.HasValue() && group != BaseGroup)
        {
            if (Cache.ContainsKey(group))
            {
                // The store that is removed is disposed, so its sweep task stops.
                if (Cache.TryRemove(group, out var removed))
                {
                    removed.Dispose();
                    success = true;
                }
            }
            else
            {
                success = true;
            }
        }

        return success;
    }

    public void Add<T>(string key, T value, int expirationSeconds)
    {
        // Like the methods below, this always targets the base store; for another group, call the
        // store from the indexer, for example service["images"].Add(key, value, 60).
        Cache[BaseGroup].Add(key, value, expirationSeconds);
    }

    public void Add<T>(string key, T value, DateTime expirationDateTime)
    {
        Cache[BaseGroup].Add(key, value, expirationDateTime);
    }

    public void Add<T>(string key, T value, TimeSpan timespan)
    {
        Cache[BaseGroup].Add(key, value, timespan);
    }

    public void AddPermanent<T>(string key, T value)
    {
        Cache[BaseGroup].AddPermanent(key, value);
    }

    public void Delete(string key)
    {
        Cache[BaseGroup].Delete(key);
    }

    public void DeleteByKeyPrefix(string keyPrefix)
    {
        Cache[BaseGroup].DeleteByKeyPrefix(keyPrefix);
    }
    
    public void Clear()
    {
        Cache[BaseGroup].Clear();
    }

    public bool Exists(string key)
    {
        return Cache[BaseGroup].Exists(key);
    }

    public T Value<T>(string key)
    {
        return Cache[BaseGroup].Value<T>(key);
    }
}
