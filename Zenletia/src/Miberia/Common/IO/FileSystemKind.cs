using Microsoft.Win32.SafeHandles;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Miberia.Common.IO
{
    /// <summary>
    /// Expectable features of a file system.
    /// </summary>
    [Flags]
    public enum FileSystemKind
    {
        /// <summary>
        /// Windows FileSystem.
        /// </summary>
        Windows = 0x01,

        /// <summary>
        /// Linux FileSystem.
        /// </summary>
        Linux = 0x02,

        /// <summary>
        /// MacOS FileSystem.
        /// </summary>
        MacOS = 0x04,

        /// <summary>
        /// Windows FileSystem (Can use FileFlags specialized for Windows).
        /// </summary>
        WindowsWithFramework = 0x08
    }
}
