using System;
using System.Threading.Tasks;

namespace Halide;

/// <summary>
/// Writes the background sweep's messages to standard output.
/// </summary>
internal static class SysOut
{
    public static Task WriteLineAsync(string text)
    {
        return Console.Out.WriteLineAsync(text);
    }
}
