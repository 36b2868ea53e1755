namespace Halide;

internal static class CacheServiceExtensions
{
    /// <summary>
    /// True when the string is neither null nor empty.
    /// </summary>
    public static bool HasValue(this string value)
    {
        return !string.IsNullOrEmpty(value);
    }
}
