/*
 * Implements the Windows side of the file system layer. Files get an identity made of the NTFS
 * file index and the volume serial number. A caller can also ask for a new file stream to be
 * writable by any authenticated user. Both GetUniqueFileId overloads report failures through
 * HandleError, which either throws or returns a mapped Result, depending on the caller's handler.
 * Attribute and write time changes are thin wrappers over the handle-based File methods.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Miberia.Common.IO;

public class WinFileSystem : FileSystem
{
    /// <summary>
    /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout field for field, so
    /// GetFileInformationByHandle can fill it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public IOHelper.FileTime CreationTime;
        public IOHelper.FileTime LastAccessTime;
        public IOHelper.FileTime LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        /// <summary>
        /// The 64-bit file index comes in two 32-bit halves, which GetUniqueFileId joins.
        /// </summary>
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    public override FileSystemKind Kind => FileSystemKind.Windows;

    /// <summary>
    /// A shared file also grants modify rights to every authenticated user, as the ID mutex does.
    /// </summary>
    public override FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share,
        int bufferSize, FileOptions options, bool anyAuthenticatedUserAccessible = false)
    {
        // The stream is created first and its access list changed afterwards, so the extra rule is
        // set on a file that already exists.
        var stream = new FileStream(path, mode, access, share, bufferSize, options);
        if (anyAuthenticatedUserAccessible)
        {
            FileSecurity security = stream.GetAccessControl();
            // A null domain SID is enough because AuthenticatedUserSid is a well-known,
            // domain-independent identity; Modify covers read, write and delete.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                FileSystemRights.Modify, AccessControlType.Allow));
            stream.SetAccessControl(security);
        }
        return stream;
    }

    public override string GetCommonApplicationDataFolder()
        => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// Normal replaces every attribute, which also clears ReadOnly.
    /// </summary>
    internal override void ResetFileAttributes(SafeFileHandle handle) => File.SetAttributes(handle, FileAttributes.Normal);

    internal override void SetLastWriteTime(SafeFileHandle handle, DateTime lastWriteTime)
        => File.SetLastWriteTime(handle, lastWriteTime);

    /// <summary>
    /// The current attributes are read and ReadOnly is added with OR, so flags such as Hidden
    /// survive.
    /// </summary>
    internal override void SetReadonlyAttribute(SafeFileHandle handle)
        => File.SetAttributes(handle, File.GetAttributes(handle) | FileAttributes.ReadOnly);

    /// <summary>
    /// The file is opened without access rights (backup semantics also opens folders) just to
    /// read its index and volume.
    /// </summary>
    internal override Result GetUniqueFileId(string filename, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        // Access 0 asks for no read or write rights, and all three share modes are given, so the
        // open does not block or collide with other openers. The handle is closed when the method
        // returns.
        using var handle = IOHelper.CreateFile(filename, 0,
            IOHelper.EFileShare.Read | IOHelper.EFileShare.Write | IOHelper.EFileShare.Delete, IntPtr.Zero,
            IOHelper.ECreationDisposition.OpenExisting, IOHelper.EFileAttributes.BackupSemantics, IntPtr.Zero);

        // An invalid handle means CreateFile failed, so the last Win32 error still belongs to that
        // call.
        if (handle.IsInvalid)
            return HandleError(out uniqueId, errorHandler);

        // A valid handle reuses the handle overload, so both paths build the id the same way.
        return GetUniqueFileId(handle, out uniqueId, errorHandler);
    }

    internal override Result GetUniqueFileId(SafeFileHandle handle, [UnscopedRef] out (ulong, uint) uniqueId,
        Func<Result, bool> errorHandler)
    {
        if (!GetFileInformationByHandle(handle, out var info))
            return HandleError(out uniqueId, errorHandler);

        // The high half moves into the upper 32 bits. For example, FileIndexHigh 1 and
        // FileIndexLow 2 give 0x100000002, that is 4294967298, paired with the volume serial.
        uniqueId = new(((ulong)info.FileIndexHigh << 32) | info.FileIndexLow, info.VolumeSerialNumber);
        return default;
    }

    /// <summary>
    /// An error handler that returns true suppresses the exception; the id is then all zeros.
    /// </summary>
    private static unsafe Result HandleError(out (ulong, uint) uniqueId, Func<Result, bool> errorHandler)
    {
        // Read at once, before any other native call can overwrite the thread's last error.
        int error = Marshal.GetLastWin32Error();
        Result errResult = new(error, &MapError);
        if (errorHandler == null || !errorHandler(errResult))
            throw IOHelper.GetExceptionFromWin32Error(error, "filename");

        uniqueId = default;
        return errResult;
    }

    /// <summary>
    /// Both "not found" codes become FileNotFoundError, so callers can tell a missing file from any
    /// other failure, which maps to Error.
    /// </summary>
    private static uint MapError(int error)
        => error is IOHelper.ERROR_FILE_NOT_FOUND or IOHelper.ERROR_PATH_NOT_FOUND ? Result.FileNotFoundError : Result.Error;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);
}
