using System.Runtime.InteropServices;

namespace Miberia.Common.IO;

/// <summary>
/// Native struct timespec of 64-bit Unix systems: whole seconds since 1970-01-01 UTC plus the
/// nanoseconds within that second.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct TimeSpec
{
    public long Seconds;
    public long NanoSeconds;
}
