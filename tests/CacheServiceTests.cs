/*
 * Tests CacheService, whose own Add, Value, Exists, Delete and Count act on a base group kept
 * among named groups. The cases cover expiry forms, typed reads, empty keys, prefix deletion,
 * group names that ignore case, and unknown group names.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

namespace Halide;

public class CacheServiceTests
{
    /// <summary>
    /// NoInlining keeps the indexer's result out of the caller's frame. That leaves the
    /// WeakReference as the only reference, so the throwaway group can be collected.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference UnknownGroup(CacheService service) => new(service["unknown"]);

    [Fact]
    public void StoresAndReadsInTheBaseGroup()
    {
        var service = new CacheService();
        service.Add("seconds", "a", 60);
        service.Add("date", 2, DateTime.Now.AddMinutes(1));
        service.Add("span", 3.5, TimeSpan.FromMinutes(1));
        service.AddPermanent("permanent", true);

        Assert.Equal("a", service.Value<string>("seconds"));
        Assert.Equal(2, service.Value<int>("date"));
        Assert.Equal(3.5, service.Value<double>("span"));
        Assert.True(service.Value<bool>("permanent"));
        Assert.True(service.Exists("span"));
        Assert.Equal(4, service.Count);
        // A permanent entry gets an expiration more than nine years ahead.
        Assert.True(service.BaseCache.Cache["permanent"].Expiration > DateTime.Now.AddYears(9));
    }

    [Fact]
    public void ValueGivesDefaultForMissingEmptyAndOtherTypes()
    {
        var service = new CacheService();
        service.Add("text", "a", 60);
        service.Add<string>("null", null, 60);

        // A missing key, an empty key, a value of another type and a stored null all read as the
        // type's default, here 0 or null.
        Assert.Equal(0, service.Value<int>("missing"));
        Assert.Null(service.Value<string>(""));
        Assert.Equal(0, service.Value<int>("text"));
        Assert.Equal(0, service.Value<int>("null"));
    }

    [Fact]
    public void AddIgnoresEmptyKeysAndReplacesExistingOnes()
    {
        var service = new CacheService();
        // Empty and null keys are ignored, and adding an existing key replaces it. Count therefore
        // ends at 1 and the value at 2.
        service.Add("", 1, 60);
        service.Add(null, 1, 60);
        service.Add("key", 1, 60);
        service.AddPermanent("key", 2);

        Assert.Equal(1, service.Count);
        Assert.False(service.Exists(null));
        Assert.Equal(2, service.Value<int>("key"));
    }

    [Fact]
    public void RemovesFromTheBaseGroup()
    {
        var service = new CacheService();
        foreach (var key in new[] {"user:1", "user:2", "order:1", "other"})
            service.AddPermanent(key, key);

        service.Delete("other");
        service.Delete("missing");
        Assert.False(service.Exists("other"));

        // An empty or null prefix deletes nothing, which leaves the three entries remaining after
        // "other" was removed.
        service.DeleteByKeyPrefix("");
        service.DeleteByKeyPrefix(null);
        Assert.Equal(3, service.Count);

        service.DeleteByKeyPrefix("user:");
        Assert.Equal(new[] {"order:1"}, service.BaseCache.Cache.Keys);

        service.Clear();
        Assert.Equal(0, service.Count);
    }

    [Fact]
    public void AddsAndDeletesNamedGroups()
    {
        var service = new CacheService(new CacheServiceOptions {MaxItemCount = 5});
        Assert.Equal(5, service.MaxItemCount);

        // Entries added through the "USERS" lookup stay in that group and never appear in the base
        // group.
        Assert.True(service.AddCacheGroup("Users"));
        service["USERS"].Add("alice", "Alice", 60);
        Assert.Equal("Alice", service["users"].Value<string>("alice"));
        Assert.False(service.Exists("alice"));

        Assert.True(service.DeleteCacheGroup("users"));
        Assert.False(service.Cache.ContainsKey("users"));
    }

    [Fact]
    public void AddCacheGroupKeepsExistingGroupsAndRefusesEmptyNames()
    {
        var service = new CacheService();
        // A new service holds exactly one group, the base group, whose name the test reads rather
        // than assumes.
        var baseGroup = service.Cache.Keys.Single();
        Assert.Same(service.Cache[baseGroup], service.BaseCache);

        Assert.True(service.AddCacheGroup("orders", new CacheServiceOptions {MaxItemCount = 7}));
        Assert.Equal(7, service["orders"].MaxItemCount);
        var orders = service["orders"];
        // Re-adding an existing name in other casing returns true but keeps the first group and
        // its limit of 7.
        Assert.True(service.AddCacheGroup("Orders", new CacheServiceOptions {MaxItemCount = 9}));
        Assert.Same(orders, service["orders"]);
        Assert.Equal(7, service["orders"].MaxItemCount);

        // The same holds for the base group, which keeps its default limit of 1000.
        Assert.True(service.AddCacheGroup(baseGroup.ToUpper(), new CacheServiceOptions {MaxItemCount = 9}));
        Assert.Equal(1000, service.MaxItemCount);

        Assert.False(service.AddCacheGroup(""));
        Assert.False(service.AddCacheGroup(null));
        Assert.Equal(2, service.Cache.Count);
    }

    [Fact]
    public void UnknownGroupsAreNotKeptAndDeleteCacheGroupRefusesTheBaseGroup()
    {
        var service = new CacheService();
        var baseGroup = service.Cache.Keys.Single();

        // Writes through an unknown name go to a group that is never stored, so a second lookup
        // finds no key.
        service["unknown"].AddPermanent("key", 1);
        Assert.False(service["unknown"].Exists("key"));
        Assert.Single(service.Cache);
        // Its sweep is stopped, so nothing keeps the store alive.
        var unknown = UnknownGroup(service);
        for (var i = 0; i < 100 && unknown.IsAlive; i++)
        {
            GC.Collect();
            Thread.Sleep(50);
        }
        Assert.False(unknown.IsAlive);

        // Deleting a missing name reports true, while the base group and an empty name are refused
        // and the base group stays.
        Assert.True(service.DeleteCacheGroup("missing"));
        Assert.False(service.DeleteCacheGroup(baseGroup));
        Assert.False(service.DeleteCacheGroup(""));
        Assert.Same(service.Cache[baseGroup], service.BaseCache);
    }
}
