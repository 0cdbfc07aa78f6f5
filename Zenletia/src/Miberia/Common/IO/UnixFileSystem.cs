using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Miberia.Common.IO;

/// <summary>
/// What Linux and macOS share: errno values and their mapping, Unix times, and the file
/// attributes expressed through the permission bits of the file mode.
/// </summary>
public abstract class UnixFileSystem : FileSystem
{
    protected const int EINTR = 4;
    private const int ENOENT = 2;
    private const int ENOTDIR = 20;

    /// <summary>
    /// Permission bits (07777), the write bits of owner, group and others (0222), the owner write
    /// bit (0200) and read/write for everyone (0666).
    /// </summary>
    private const uint PermissionBits = 0xFFF, WriteBits = 0x92, OwnerWrite = 0x80, ReadWriteAll = 0x1B6;

    protected abstract uint GetFileMode(SafeFileHandle handle);
    protected abstract void SetFileMode(SafeFileHandle handle, uint mode);

    public override FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share,
        int bufferSize, FileOptions options, bool anyAuthenticatedUserAccessible = false)
    {
        var stream = new FileStream(path, mode, access, share, bufferSize, options);
        // Unix has no group of authenticated users, so a shared file is made readable and
        // writable by everyone (0666); the umask would have removed these bits at creation.
        if (anyAuthenticatedUserAccessible)
            SetFileMode(stream.SafeFileHandle, GetFileMode(stream.SafeFileHandle) & PermissionBits | ReadWriteAll);
        return stream;
    }

    public override string GetCommonApplicationDataFolder()
        => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Gives the owner the write permission back, as File.SetAttributes(Normal) does here.
    /// </summary>
    internal override void ResetFileAttributes(SafeFileHandle handle)
        => SetFileMode(handle, GetFileMode(handle) & PermissionBits | OwnerWrite);

    /// <summary>
    /// Read-only means that nobody has the write permission.
    /// </summary>
    internal override void SetReadonlyAttribute(SafeFileHandle handle)
        => SetFileMode(handle, GetFileMode(handle) & PermissionBits & ~WriteBits);

    /// <summary>
    /// A missing file or a missing folder on its path is FileNotFoundError; other errno values
    /// are Error.
    /// </summary>
    protected static uint MapError(int errno)
        => errno is ENOENT or ENOTDIR ? Result.FileNotFoundError : Result.Error;

    /// <summary>
    /// Converts to UTC time since 1970-01-01; times before it get negative seconds and
    /// nanoseconds from 0 to 999 999 999.
    /// </summary>
    protected static void GetUnixTime(DateTime dateTime, out TimeSpec time)
    {
        long ticks = dateTime.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks;
        time.Seconds = Math.DivRem(ticks, TimeSpan.TicksPerSecond, out long rest);
        if (rest < 0)
        {
            time.Seconds--;
            rest += TimeSpan.TicksPerSecond;
        }
        time.NanoSeconds = rest * 100;
    }
}
