/*
 * Pairs a stored value, held as object, with its absolute expiration time.
 */
using System;

namespace Halide;

public class CacheServiceCacheItem
{
    public object Value { get; set; }
    public DateTime Expiration { get; set; }
}
