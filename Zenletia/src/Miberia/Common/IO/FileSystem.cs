/*
 * Picks one platform-specific file-system implementation per process and exposes file opening,
 * attribute and timestamp changes, unique file identities and filtered directory listing through
 * it. GetInstance creates the singleton lazily through NewInstance, which chooses the Windows,
 * macOS or Linux subclass from the running OS. The ListFiles helpers wrap FileSystemEnumerable and
 * hand each matching entry's name, attributes and local last-write time to a caller projection.
 * The Linux subclass calls glibc's versioned stat entry points, fchmod and futimens, retries each
 * call interrupted by EINTR, and reshapes Arm64 stat results into the x86-64 layout so one code
 * path reads both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Miberia.Common.IO;

public abstract partial class FileSystem
{
    /// <summary>
    /// Lazily created singleton shared by all callers of GetInstance.
    /// </summary>
    private static FileSystem instance;

    public abstract FileSystemKind Kind { get; }

    /// <summary>
    /// When anyAuthenticatedUserAccessible is left false, subclasses receive the default.
    /// </summary>
    public abstract FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share,
        int bufferSize, FileOptions options, bool anyAuthenticatedUserAccessible = false);

    /// <summary>
    /// Convenience overload with a 4096-byte buffer and no FileOptions.
    /// </summary>
    public FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        => OpenFileStream(path, mode, access, share, 4096, FileOptions.None);

    public abstract string GetCommonApplicationDataFolder();

    internal abstract void ResetFileAttributes(SafeFileHandle handle);
    internal abstract void SetLastWriteTime(SafeFileHandle handle, DateTime lastWriteTime);
    internal abstract void SetReadonlyAttribute(SafeFileHandle handle);

    public partial struct Result
    {
        /// <summary>
        /// Success compares errorCode against this value, so a default(Result) counts as success;
        /// the Linux GetUniqueFileId relies on that by returning default when stat succeeds.
        /// </summary>
        public static readonly int NoError = 0;
        public static readonly uint Error = uint.MaxValue;

        /// <summary>
        /// One below Error, i.e. uint.MaxValue - 1.
        /// </summary>
        public static readonly uint FileNotFoundError = Error - 1;

        private readonly int osErrorCode;
        private readonly uint errorCode;

        public bool Success => errorCode == NoError;
        public int OsErrorCode => osErrorCode;
        public uint ErrorCode => errorCode;

        /// <summary>
        /// The OS code is kept raw, and errorCode is whatever the supplied mapping function returns
        /// for it.
        /// </summary>
        internal unsafe Result(int osErrorCode, delegate*<int, uint> mapError)
        {
            this.osErrorCode = osErrorCode;
            errorCode = mapError(osErrorCode);
        }
    }

    internal abstract Result GetUniqueFileId(string filename, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler);

    internal abstract Result GetUniqueFileId(SafeFileHandle handle, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler);

    /// <summary>
    /// Several threads may each build an instance at the same time; CompareExchange stores only the
    /// first one, and the others are discarded.
    /// </summary>
    public static FileSystem GetInstance()
    {
        if (instance == null)
            Interlocked.CompareExchange(ref instance, NewInstance(), null);

        return instance;
    }

    /// <summary>
    /// The spans point into the enumerator's current entry and are only valid during the callback,
    /// so a projection must copy anything it keeps.
    /// </summary>
    public delegate T SelectCallback1<T>(in ReadOnlySpan<char> filename, FileAttributes attributes, DateTime lastWriteTime);
    public delegate T SelectCallback2<T>(in ReadOnlySpan<char> folder, in ReadOnlySpan<char> filename, FileAttributes attributes, DateTime lastWriteDateTime);

    /// <summary>
    /// Lists one directory without recursing. The pattern is tested against names in one of three
    /// ways chosen by SplitWildExt, and the optional applies predicate is combined with it.
    /// </summary>
    internal virtual IEnumerable<T> ListFiles<T>(string path, string pattern, SelectCallback1<T> select,
        FindPredicate1 applies = null)
    {
        // Last-write time is converted from UTC to local time before reaching the projection.
        FileSystemEnumerable<T> enumerable = new(path, (ref FileSystemEntry entry)
            => select(entry.FileName, entry.Attributes, entry.LastWriteTimeUtc.LocalDateTime), new()
            { RecurseSubdirectories = false });

        if (SplitWildExt(pattern, out string ext))
        {
            // SplitWildExt returns true with a null ext only for an empty pattern, so this branch
            // applies no name filter and lists every entry that applies accepts.
            if (ext == null) // no wildcards
            {
                if (applies != null)
                    enumerable.ShouldIncludePredicate = (ref FileSystemEntry e)
                        => applies(e.FileName, e.Attributes);
            }
            else
            {
                // Pattern of the form "*suffix" with no other wildcard: a case-insensitive suffix
                // test replaces full pattern matching, e.g. "*.txt" keeps "A.TXT", and "*" gives
                // an empty suffix that every name ends with.
                if (applies != null)
                    enumerable.ShouldIncludePredicate = (ref FileSystemEntry e) =>
                        e.FileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)
                        && applies(e.FileName, e.Attributes);
                else
                    enumerable.ShouldIncludePredicate = (ref FileSystemEntry e)
                        => e.FileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
            }
        }
        else
        {
            // Any other pattern, including a literal name such as "abc" or one starting with '?',
            // goes through FileSystemName's simple-expression matching.
            if (applies != null)
                enumerable.ShouldIncludePredicate = delegate (ref FileSystemEntry e)
                {
                    return FileSystemName.MatchesSimpleExpression(pattern, e.FileName)
                        && applies(e.FileName, e.Attributes);
                };
            else
                enumerable.ShouldIncludePredicate = (ref FileSystemEntry e)
                    => FileSystemName.MatchesSimpleExpression(pattern, e.FileName);
        }

        return enumerable;
    }

    /// <summary>
    /// Like the single-pattern overload, but accepts a name if any of several patterns matches and
    /// can recurse into subdirectories.
    /// </summary>
    internal virtual IEnumerable<T> ListFiles<T>(string path, string[] patterns, bool recurse,
        SelectCallback2<T> select, FindPredicate2 applies = null)
    {
        FileSystemEnumerable<T> enumerable = new(path, (ref FileSystemEntry entry)
            => select(entry.Directory, entry.FileName, entry.Attributes, entry.LastWriteTimeUtc.LocalDateTime),
            new()
            {
                RecurseSubdirectories = recurse,
                MatchCasing = MatchCasing.PlatformDefault
            });

        // For each pattern that matches, applies is called; if it rejects, the next matching
        // pattern calls it again, so applies can run several times for one entry.
        enumerable.ShouldIncludePredicate = (ref FileSystemEntry e) =>
        {
            for (int i = 0, count = patterns.Length; i < count; i++)
                if (FileSystemName.MatchesSimpleExpression(patterns[i], e.FileName)
                    && (applies is null || applies(e.Directory, e.FileName, e.Attributes)))
                    return true;

            return false;
        };

        // Enters every subdirectory, but only when recurse set RecurseSubdirectories to true.
        enumerable.ShouldRecursePredicate = static (ref FileSystemEntry e) => true;
        return enumerable;
    }

    /// <summary>
    /// Clears read-only and other attribute flags on the path.
    /// </summary>
    internal virtual void ResetFileAttributes(string path) => File.SetAttributes(path, FileAttributes.Normal);

    public delegate bool FindPredicate1(in ReadOnlySpan<char> filename, FileAttributes attributes);
    public delegate bool FindPredicate2(in ReadOnlySpan<char> folder, in ReadOnlySpan<char> filename, FileAttributes attributes);

    /// <summary>
    /// Checks Windows, then macOS, then Linux; any other OS throws, so GetInstance cannot return
    /// null.
    /// </summary>
    internal static FileSystem NewInstance()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new WinFileSystem();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return new MacOsFileSystem();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return new LinuxFileSystem();

        throw new InvalidOperationException($"No {nameof(FileSystem)} support yet for '{Environment.OSVersion.VersionString}'.");
    }

    /// <summary>
    /// Returns true when the pattern can be matched by a plain suffix test, putting the suffix in
    /// ext. Example: "*.log" gives ext ".log"; "a*.log" gives false; "" gives true with null ext.
    /// </summary>
    internal static bool SplitWildExt(string pattern, out string ext)
    {
        int endPos = pattern.Length;

        if (endPos == 0)
        {
            ext = null;
            return true;
        }

        // Scans from the last character down to index 1; index 0 is allowed to be '*' and is
        // checked afterwards.
        while (--endPos > 0)
        {
            char c = pattern[endPos];

            if (c == '*' || c == '?')
            {
                ext = null;
                return false;
            }
        }

        if (pattern[0] != '*')
        {
            ext = null;
            return false;
        }

        // Everything after the leading '*'; for the pattern "*" this is the empty string.
        ext = pattern[1..];
        return true;
    }
}


/// <summary>
/// Linux implementation of the Unix file-system operations, built on glibc calls imported from
/// libc.so.6.
/// </summary>
public class LinuxFileSystem : UnixFileSystem
{
    private const int STAT_VER_LINUX = 1;
    /// <summary>
    /// Arm64 uses the generic kernel stat layout (StatStructArm64), whose version is 0.
    /// </summary>
    private const int STAT_VER_KERNEL = 0;
    /// <summary>
    /// Read once per process; selects which stat struct layout and version number the wrappers use.
    /// </summary>
    private static readonly bool isArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    /// <summary>
    /// Special nanosecond values recognised by futimens; UTIME_OMIT leaves that timestamp
    /// unchanged.
    /// </summary>
    private const long UTIME_NOW = (1L << 30) - 1L;		//  1_073_741_823
    private const long UTIME_OMIT = (1L << 30) - 2L;    //  1_073_741_822

    /// <summary>
    /// The x86-64 layout of struct stat; Arm64 results are copied into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StatStruct64
    {
        /// <summary>
        /// Field order follows the x86-64 struct stat, where the hard link count comes before the
        /// mode and is 64-bit.
        /// </summary>
        public ulong DeviceID;
        public ulong InodeNumber;
        public ulong HardLinks;
        public uint Mode;
        public uint UserID;
        public uint GroupID;
        private int pad0;
        public ulong SpecialDeviceID;
        public long Size;
        public long BlockSize;
        public long Blocks;
        public TimeSpec TimeLastAccess;
        public TimeSpec TimeLastModification;
        public TimeSpec TimeLastStatusChange;
        private ulong reserved0;
        private ulong reserved1;
        private ulong reserved2;
    }

    /// <summary>
    /// Arm64 generic stat layout: mode comes before a 32-bit link count, and the block size is
    /// 32-bit with padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StatStructArm64
    {
        public ulong DeviceID;
        public ulong InodeNumber;
        public uint Mode;
        public uint HardLinks;
        public uint UserID;
        public uint GroupID;
        public ulong SpecialDeviceID;
        private ulong pad1;
        public long Size;
        public int BlockSize;
        private int pad2;
        public long Blocks;
        public TimeSpec TimeLastAccess;
        public TimeSpec TimeLastModification;
        public TimeSpec TimeLastStatusChange;
        private uint unused4;
        private uint unused5;

        /// <summary>
        /// Widens HardLinks and BlockSize to the 64-bit fields; padding and unused fields are
        /// dropped.
        /// </summary>
        public StatStruct64 ToStatStruct64() => new()
        {
            DeviceID = DeviceID, InodeNumber = InodeNumber, HardLinks = HardLinks, Mode = Mode,
            UserID = UserID, GroupID = GroupID, SpecialDeviceID = SpecialDeviceID, Size = Size,
            BlockSize = BlockSize, Blocks = Blocks, TimeLastAccess = TimeLastAccess,
            TimeLastModification = TimeLastModification, TimeLastStatusChange = TimeLastStatusChange
        };
    }

    public override FileSystemKind Kind => FileSystemKind.Linux;

    /// <summary>
    /// Changes only the modification time: the access time is marked UTIME_OMIT so futimens leaves
    /// it as it is.
    /// </summary>
    internal override void SetLastWriteTime(SafeFileHandle handle, DateTime lastWriteTime)
    {
        FutimesStruct time = default;
        GetUnixTime(lastWriteTime, out time.ModificationTime);
        time.AccessTime.NanoSeconds = UTIME_OMIT;

        int result;
        // Retries while the call fails with EINTR; any other failure ends the loop and throws
        // below.
        while ((result = futimens(handle, ref time)) < 0 && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0)
            throw new IOException($"Error {result} calling {nameof(futimens)}.");
    }

    /// <summary>
    /// Returns st_mode from fstat, which holds the file type bits as well as the permission bits.
    /// </summary>
    protected override uint GetFileMode(SafeFileHandle handle)
    {
        int result;
        StatStruct64 status;
        while ((result = fstat(handle, out status)) < 0 && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0)
            throw new IOException($"Error {result} calling {nameof(fstat)}. Last error is {Marshal.GetLastWin32Error()}.");

        return status.Mode;
    }

    protected override void SetFileMode(SafeFileHandle handle, uint mode)
    {
        int result;
        while ((result = fchmod(handle, mode)) < 0 && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0)
            throw new IOException($"Error {result} calling {nameof(fchmod)}. Last error is {Marshal.GetLastWin32Error()}.");
    }

    /// <summary>
    /// Identifies a file by inode number and device ID, the latter narrowed to uint. When stat
    /// fails and errorHandler returns true, the mapped error is returned instead of throwing;
    /// uniqueId is still filled from status, so callers must check Success before using it.
    /// </summary>
    internal override unsafe Result GetUniqueFileId(string filename, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        Result errResult = default;
        int result;
        StatStruct64 status;
        while ((result = stat(filename, out status)) < 0 && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0 && (errorHandler == null
            || !errorHandler(errResult = new(Marshal.GetLastWin32Error(), &MapError))))
            throw new IOException($"Error {result} calling {nameof(GetUniqueFileId)}.");

        uniqueId = new(status.InodeNumber, (uint)status.DeviceID);
        return errResult;
    }

    /// <summary>
    /// Same as the path overload but uses fstat on an already open handle.
    /// </summary>
    internal override unsafe Result GetUniqueFileId(SafeFileHandle handle, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        Result errResult = default;
        int result;
        StatStruct64 status;
        while ((result = fstat(handle, out status)) < 0 && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0 && (errorHandler == null
            || !errorHandler(errResult = new(Marshal.GetLastWin32Error(), &MapError))))
            throw new IOException($"Error {result} calling {nameof(GetUniqueFileId)}.");

        uniqueId = new(status.InodeNumber, (uint)status.DeviceID);
        return errResult;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read errno after the call, which the EINTR loops
    /// depend on.
    /// </summary>
    [DllImport("libc.so.6", SetLastError = true)]
    private static extern int fchmod(SafeFileHandle handle, uint mode);

    /// <summary>
    /// __fxstat/__xstat are glibc's versioned stat entry points and take STAT_VER_LINUX as the
    /// first argument (STAT_VER_KERNEL on Arm64).
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "__fxstat", SetLastError = true)]
    private static extern int fstat(int version, SafeFileHandle handle, out StatStruct64 status);

    [DllImport("libc.so.6", EntryPoint = "__xstat", SetLastError = true)]
    private static extern int stat(int version, string path, out StatStruct64 status);

    [DllImport("libc.so.6", SetLastError = true)]
    private static extern int futimens(SafeFileHandle handle, ref FutimesStruct time);

    /// <summary>
    /// Same entry point as above but with the Arm64 struct layout, chosen by the wrappers below.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "__fxstat", SetLastError = true)]
    private static extern int fstat(int version, SafeFileHandle handle, out StatStructArm64 status);

    [DllImport("libc.so.6", EntryPoint = "__xstat", SetLastError = true)]
    private static extern int stat(int version, string path, out StatStructArm64 status);

    /// <summary>
    /// Dispatches to the layout matching the process architecture and always returns an x86-64
    /// shaped struct, so callers never branch on the architecture.
    /// </summary>
    private static int fstat(SafeFileHandle handle, out StatStruct64 status)
    {
        if (!isArm64)
            return fstat(STAT_VER_LINUX, handle, out status);

        int result = fstat(STAT_VER_KERNEL, handle, out StatStructArm64 arm64Status);
        status = arm64Status.ToStatStruct64();
        return result;
    }

    private static int stat(string path, out StatStruct64 status)
    {
        if (!isArm64)
            return stat(STAT_VER_LINUX, path, out status);

        int result = stat(STAT_VER_KERNEL, path, out StatStructArm64 arm64Status);
        status = arm64Status.ToStatStruct64();
        return result;
    }
}
