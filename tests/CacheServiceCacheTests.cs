/*
 * Tests the timed sweep of one cache group. Expired entries vanish. A group over its limit loses
 * its soonest-expiring entry before any permanent one. A non-positive limit keeps everything, and
 * disposing stops the sweep. Each cache sweeps every second.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Halide;

public class CacheServiceCacheTests
{
    /// <summary>
    /// Polls every 50 ms until the condition holds or time runs out, then checks once more so that
    /// a condition met at the deadline still counts.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, int seconds = 5)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until)
            Thread.Sleep(50);
        return condition();
    }

    [Fact]
    public void SweepDropsExpiredEntries()
    {
        using var cache = new CacheServiceCache(new CacheServiceOptions {GarbageCollectionSeconds = 1});
        cache.Add("expired", 1, DateTime.Now.AddSeconds(-1));
        cache.Add("fresh", 2, 60);

        // An expired entry still exists right after being added, because only the sweep removes
        // it.
        Assert.True(cache.Exists("expired"));
        Assert.True(WaitFor(() => !cache.Exists("expired")));
        Assert.True(cache.Exists("fresh"));
    }

    [Fact]
    public void SweepEvictsSoonestExpiringFirstAndPermanentLast()
    {
        using var cache = new CacheServiceCache(new CacheServiceOptions {MaxItemCount = 2, GarbageCollectionSeconds = 1});
        cache.AddPermanent("permanent", 1);
        cache.Add("later", 2, 120);
        cache.Add("sooner", 3, 60);

        // With a limit of 2 and three entries, the sweep must drop one. The test expects that to
        // be "sooner" (60 s), not "later" (120 s) or the permanent entry.
        Assert.True(WaitFor(() => cache.Count == 2));
        Assert.False(cache.Exists("sooner"));
        Assert.True(cache.Exists("later"));
        Assert.True(cache.Exists("permanent"));
    }

    [Fact]
    public void NoLimitWhenMaxItemCountIsNotPositive()
    {
        using var cache = new CacheServiceCache(new CacheServiceOptions {MaxItemCount = -1, GarbageCollectionSeconds = 1});
        cache.AddPermanent("a", 1);
        cache.AddPermanent("b", 2);
        Thread.Sleep(1500);

        Assert.Equal(2, cache.Count);
    }

    [Fact]
    public void DisposeStopsTheSweepAndKeepsEntries()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var cache = new CacheServiceCache(new CacheServiceOptions {GarbageCollectionSeconds = 1});
            cache.Add("first", 1, DateTime.Now.AddSeconds(-1));
            Assert.True(WaitFor(() => !cache.Exists("first")));
            Thread.Sleep(100);

            // After Dispose, this expired entry survives the 1.5 s wait. The stopped sweep is
            // expected to print a "Garbage Collector Exception" message to the captured console.
            cache.Add("second", 2, DateTime.Now.AddSeconds(-1));
            cache.Dispose();
            Thread.Sleep(1500);

            Assert.True(cache.Exists("second"));
            Assert.Contains("Garbage Collector Exception", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
