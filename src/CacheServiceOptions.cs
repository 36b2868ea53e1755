/*
 * Per-store settings: item limit and sweep interval in seconds.
 */
namespace Halide;

public class CacheServiceOptions
{
    public int MaxItemCount { get; set; } = 1000;
    public int GarbageCollectionSeconds { get; set; } = 10;
}
