/*
 * Stores values with absolute expiration times and runs a background sweep started by the
 * constructor. Each write turns its lifetime into a DateTime based on DateTime.Now. Reads do not
 * check expiration, so an expired item stays readable until a sweep deletes it. Each sweep waits
 * GarbageCollectionSeconds, deletes expired items, then trims a positive MaxItemCount overflow by
 * removing the earliest-expiring items. Dispose cancels the token that stops the sweep.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Halide;

public class CacheServiceCache : IDisposable
{
    /// <summary>
    /// Item keys use the dictionary's default string comparison and are not lowercased, unlike
    /// group names in CacheService.
    /// </summary>
    public ConcurrentDictionary<string, CacheServiceCacheItem> Cache { get; }
    public int MaxItemCount => CacheServiceOptions.MaxItemCount;
    private CacheServiceOptions CacheServiceOptions { get; init; }
    public long Count => Cache.Count;

    private readonly CancellationTokenSource _jobTokenSource;

    /// <summary>
    /// Trial division after ruling out 2 and 3, testing only divisors of the form 6k-1 and 6k+1;
    /// for example, 25 fails at i = 5.
    /// </summary>
    private static bool IsPrime(int n)
    {
        if (n <= 1) return false;
        if (n <= 3) return true;
        if (n % 2 == 0 || n % 3 == 0) return false;
        for (var i = 5; i * i <= n; i += 6)
            if (n % i == 0 || n % (i + 2) == 0)
                return false;
        return true;
    }

    /// <summary>
    /// Returns the smallest prime strictly greater than n, so 1300 gives 1301 and 7 gives 11.
    /// </summary>
    private static int NextPrime(int n)
    {
        if (n <= 1) return 2;
        var num = n;
        var found = false;
        while (!found)
        {
            num++;
            if (IsPrime(num))
                found = true;
        }

        return num;
    }
    
    public CacheServiceCache(CacheServiceOptions cacheServiceOptions = null)
    {
        CacheServiceOptions = new CacheServiceOptions();
        if (cacheServiceOptions != null)
            CacheServiceOptions = cacheServiceOptions;
        // Suggested ConcurrentDictionary initial capacity starting point.
        var suggestedStartingCapacity = 0;
        // The capacity is padded by 30% and rounded up to a prime. For example, a MaxItemCount of
        // 1000 gives 1300, then 1301. A limit of zero or less starts at zero.
        if (CacheServiceOptions.MaxItemCount > 0)
            suggestedStartingCapacity = NextPrime((int) (CacheServiceOptions.MaxItemCount * 1.3));
        // The concurrency level is twice the processor count, for example 16 on eight cores.
        Cache = new ConcurrentDictionary<string, CacheServiceCacheItem>(Environment.ProcessorCount * 2, suggestedStartingCapacity);
        _jobTokenSource = new CancellationTokenSource();
        StartGarbageCollector();
    }

    public void Add<T>(string key, T value, int expirationSeconds)
    {
        // A zero or negative number of seconds makes the item already expired, so the next sweep
        // removes it.
        Add(key, value, DateTime.Now.AddSeconds(expirationSeconds));
    }

    public void Add<T>(string key, T value, TimeSpan timespan)
    {
        Add(key, value, DateTime.Now.Add(timespan));
    }

    public void Add<T>(string key, T value, DateTime expirationDateTime)
    {
        if (key.HasValue())
        {
            var cacheItem = new CacheServiceCacheItem
            {
                Value = value, Expiration = expirationDateTime
            };
            ProcessAddUpdate(key, cacheItem);
        }
    }
    
    public void AddPermanent<T>(string key, T value)
    {
        // "Permanent" means ten years from now; the item can still be trimmed by MaxItemCount,
        // after items that expire earlier.
        Add(key, value, DateTime.Now.AddYears(10));
    }

    /// <summary>
    /// Inserts a new key, or replaces the stored item only while it is still the one just read; the
    /// results of TryAdd and TryUpdate are not checked.
    /// </summary>
    private void ProcessAddUpdate(string key, CacheServiceCacheItem cacheItem)
    {
        if (key.HasValue() && cacheItem != null)
        {
            if (!Cache.TryGetValue(key, out var foundItem))
            {
                Cache.TryAdd(key, cacheItem);
            }
            else
            {
                Cache.TryUpdate(key, cacheItem, foundItem);
            }
        }
    }

    public void Delete(string key)
    {
        // A missing key, or one HasValue rejects, leaves the dictionary unchanged.
        if (Exists(key))
            Cache.TryRemove(key, out _);
    }

    public void DeleteByKeyPrefix(string keyPrefix)
    {
        if (keyPrefix.HasValue())
        {
            // Matching keys are collected first and deleted afterwards; StartsWith with a plain
            // string argument compares using the current culture.
            var itemsToDelete = new List<string>();
            foreach (var (key, _) in Cache.Where(c => c.Key.StartsWith(keyPrefix)))
                itemsToDelete.Add(key);

            foreach (var key in itemsToDelete)
                Delete(key);
        }
    }
    
    public void Clear()
    {
        Cache.Clear();
    }

    public bool Exists(string key)
    {
        var exists = false;
        if (key.HasValue())
            exists = Cache.ContainsKey(key);
        return exists;
    }

    /// <summary>
    /// Returns default(T) when the key is rejected or absent. It also returns default when a stored
    /// null is cast to a value type or the stored type does not match, because those exceptions are
    /// caught. Value&lt;int&gt; therefore gives 0 for a missing key as well as for a stored 0;
    /// Exists tells them apart.
    /// </summary>
    public T Value<T>(string key)
    {
        try
        {
            if (key.HasValue())
            {
                if (Exists(key))
                {
                    if (Cache.TryGetValue(key, out var cachedItem))
                        return (T) cachedItem.Value;

                    return default;
                }

                return default;
            }

            return default;
        }
        catch (Exception e) when (e is InvalidCastException or NullReferenceException)
        {
            return default;
        }
    }

    private void StartGarbageCollector()
    {
        Task.Run(async () =>
        {
            while (!_jobTokenSource.Token.IsCancellationRequested)
                try
                {
                    // When Dispose cancels the token during this wait, the cancellation exception
                    // is caught and logged below, and the loop condition then ends the task.
                    await Task.Delay(new TimeSpan(0, 0, CacheServiceOptions.GarbageCollectionSeconds), _jobTokenSource.Token);

                    // A ConcurrentDictionary allows deletes while it is being enumerated.
                    foreach (var (key, _) in Cache.Where(c => c.Value.Expiration < DateTime.Now))
                        Delete(key);

                    if (CacheServiceOptions.MaxItemCount > 0 && Cache.Count > CacheServiceOptions.MaxItemCount)
                    {
                        while (Cache.Count > CacheServiceOptions.MaxItemCount)
                        {
                            // Each pass sorts every item to remove the one expiring soonest; with
                            // a limit of 1000 and 1003 items, three passes run.
                            var (key, _) = Cache.OrderBy(c => c.Value.Expiration).First();
                            Delete(key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is written to the console and the loop continues with the next
                    // wait.
                    await Console.Out.WriteLineAsync("Halide => ICacheService Garbage Collector Exception => " + ex.Message);
                }
        }, _jobTokenSource.Token);
    }

    public void Dispose()
    {
        // Only the sweep stops; stored items stay in place, and the store still accepts reads and
        // writes.
        _jobTokenSource.Cancel();
    }
}
