using System.Runtime.InteropServices;

namespace Miberia.Common.IO;

/// <summary>
/// The times[2] argument of futimens: [0] is the access time, [1] the modification time.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FutimesStruct
{
    public TimeSpec AccessTime;
    public TimeSpec ModificationTime;
}
