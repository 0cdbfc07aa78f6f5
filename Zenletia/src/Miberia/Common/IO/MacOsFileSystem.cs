/*
 * Gets a file's identity on macOS as an inode number paired with a device number, and passes file
 * modes and write times through to the .NET file APIs. The two GetUniqueFileId overloads work the
 * same way: they call the native stat or fstat into StatStruct, retry on interruption, and then
 * either return the pair or hand the failure to the caller's error handler. The native entry point
 * is picked once per process from the CPU architecture. EINTR and MapError come from the Unix base
 * class and are shared with it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Miberia.Common.IO;

public class MacOsFileSystem : UnixFileSystem
{
    /// <summary>
    /// On x86-64 the plain stat/fstat keep 32-bit inode numbers; the $INODE64 entry points fill
    /// StatStruct. On Arm64 the plain ones already do.
    /// </summary>
    private static readonly bool isArm64 = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

    /// <summary>
    /// struct stat of macOS with 64-bit inode numbers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StatStruct
    {
        /// <summary>
        /// Field order and sizes must match the native struct exactly, because libc writes into
        /// this memory by layout; one wrong width shifts every field after it.
        /// </summary>
        public int DeviceID;
        public ushort Mode;
        public ushort HardLinks;
        public ulong InodeNumber;
        public uint UserID;
        public uint GroupID;
        public int SpecialDeviceID;
        public TimeSpec TimeLastAccess;
        public TimeSpec TimeLastModification;
        public TimeSpec TimeLastStatusChange;
        public TimeSpec TimeBirth;
        public long Size;
        public long Blocks;
        public int BlockSize;
        public uint Flags;
        public uint Generation;
        /// <summary>
        /// The spare fields are never read, but they keep the managed struct as large as the native
        /// one, so the call has room for its full record.
        /// </summary>
        private int lspare;
        private long qspare0;
        private long qspare1;
    }

    public override FileSystemKind Kind => FileSystemKind.MacOS;

    internal override void SetLastWriteTime(SafeFileHandle handle, DateTime lastWriteTime)
        => File.SetLastWriteTime(handle, lastWriteTime);

    protected override uint GetFileMode(SafeFileHandle handle) => (uint)File.GetUnixFileMode(handle);

    protected override void SetFileMode(SafeFileHandle handle, uint mode) => File.SetUnixFileMode(handle, (UnixFileMode)mode);

    /// <summary>
    /// Works on a path, so a symbolic link is followed and the id belongs to its target.
    /// </summary>
    internal override unsafe Result GetUniqueFileId(string filename, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        Result errResult = default;
        int result;
        StatStruct status;
        // A call interrupted by a signal fails with EINTR and is simply repeated; any other
        // failure leaves the loop with result below zero.
        while ((result = isArm64 ? stat(filename, out status) : stat64(filename, out status)) < 0
            && Marshal.GetLastWin32Error() == EINTR)
        { }

        // errResult is set only inside the handler call, so a successful stat returns default.
        // When the handler returns true the error is returned instead of thrown, and with no
        // handler every failure throws.
        if (result < 0 && (errorHandler == null
            || !errorHandler(errResult = new(Marshal.GetLastWin32Error(), &MapError))))
            throw new IOException($"Error {result} calling {nameof(GetUniqueFileId)}.");

        // Inode numbers are unique only within one device, so the device ID is paired with the
        // inode to identify a file across mounts.
        uniqueId = new(status.InodeNumber, (uint)status.DeviceID);
        return errResult;
    }

    /// <summary>
    /// Same steps as the path overload, but fstat reads the already open file, so no path lookup or
    /// link resolution takes place.
    /// </summary>
    internal override unsafe Result GetUniqueFileId(SafeFileHandle handle, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        Result errResult = default;
        int result;
        StatStruct status;
        while ((result = isArm64 ? fstat(handle, out status) : fstat64(handle, out status)) < 0
            && Marshal.GetLastWin32Error() == EINTR)
        { }

        if (result < 0 && (errorHandler == null
            || !errorHandler(errResult = new(Marshal.GetLastWin32Error(), &MapError))))
            throw new IOException($"Error {result} calling {nameof(GetUniqueFileId)}.");

        uniqueId = new(status.InodeNumber, (uint)status.DeviceID);
        return errResult;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int fstat(SafeFileHandle handle, out StatStruct status);

    [DllImport("libc", SetLastError = true)]
    private static extern int stat(string path, out StatStruct status);

    /// <summary>
    /// These symbol names select the variants that fill the 64-bit inode layout on x86-64; isArm64
    /// decides between them and the plain ones.
    /// </summary>
    [DllImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static extern int fstat64(SafeFileHandle handle, out StatStruct status);

    [DllImport("libc", EntryPoint = "stat$INODE64", SetLastError = true)]
    private static extern int stat64(string path, out StatStruct status);
}
