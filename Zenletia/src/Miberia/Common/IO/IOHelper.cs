using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;


namespace Miberia.Common.IO
{
    /// <summary>
    /// Declarations for Win32 file functions used through P/Invoke, plus the mapping of Win32 error
    /// codes to .NET exception types.
    /// </summary>
    public class IOHelper
    {
        internal const int MAX_LONG_PATH = 32000;

        /// <summary>
        /// Win32 system error codes as returned by GetLastError; GetExceptionFromWin32Error
        /// switches on these exact values.
        /// </summary>
        internal const int ERROR_FILE_NOT_FOUND = 2;
        internal const int ERROR_PATH_NOT_FOUND = 3;
        internal const int ERROR_ACCESS_DENIED = 5;
        internal const int ERROR_INVALID_DRIVE = 15;
        internal const int ERROR_NO_MORE_FILES = 18;
        internal const int ERROR_INVALID_NAME = 123;
        internal const int ERROR_FILENAME_EXCED_RANGE = 206;
        internal const int ERROR_OPERATION_ABORTED = 995;

        /// <summary>
        /// Bits of the Win32 access mask, passed to CreateFile as dwDesiredAccess; combine them
        /// with bitwise or.
        /// </summary>
        [Flags]
        public enum EFileAccess : uint
        {
            //
            // Standart Section
            //

            ReadControl = 0x20000,
            WriteDAC = 0x40000,

            FileWriteAttributes = 0x0100,        // all
 
            //
            // Generic Section
            //

            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
        }

        [Flags]
        public enum EFileShare : uint
        {
            None = 0x00000000,
            /// <summary>
            /// Enables subsequent open operations on an object to request read access. 
            /// Otherwise, other processes cannot open the object if they request read access. 
            /// If this flag is not specified, but the object has been opened for read access, the function fails.
            /// </summary>
            Read = 0x00000001,
            /// <summary>
            /// Enables subsequent open operations on an object to request write access. 
            /// Otherwise, other processes cannot open the object if they request write access. 
            /// If this flag is not specified, but the object has been opened for write access, the function fails.
            /// </summary>
            Write = 0x00000002,
            /// <summary>
            /// Enables subsequent open operations on an object to request delete access. 
            /// Otherwise, other processes cannot open the object if they request delete access.
            /// If this flag is not specified, but the object has been opened for delete access, the function fails.
            /// </summary>
            Delete = 0x00000004
        }

        public enum ECreationDisposition : uint
        {
            /// <summary>
            /// Creates a new file. The function fails if a specified file exists.
            /// </summary>
            New = 1,
            /// <summary>
            /// Creates a new file, always. 
            /// If a file exists, the function overwrites the file, clears the existing attributes, combines the specified file attributes, 
            /// and flags with FILE_ATTRIBUTE_ARCHIVE, but does not set the security descriptor that the SECURITY_ATTRIBUTES structure specifies.
            /// </summary>
            CreateAlways = 2,
            /// <summary>
            /// Opens a file. The function fails if the file does not exist.
            /// </summary>
            OpenExisting = 3,
            /// <summary>
            /// Opens a file, always. 
            /// If a file does not exist, the function creates a file as if dwCreationDisposition is CREATE_NEW.
            /// </summary>
            OpenAlways = 4,
            /// <summary>
            /// Opens a file and truncates it so that its size is 0 (zero) bytes. The function fails if the file does not exist.
            /// The calling process must open the file with the GENERIC_WRITE access right. 
            /// </summary>
            TruncateExisting = 5
        }

        /// <summary>
        /// Attribute bits in the low word and open flags in the high bits share one value, matching
        /// CreateFile's dwFlagsAndAttributes argument.
        /// </summary>
        [Flags]
        public enum EFileAttributes : uint
        {
            // https://learn.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants

            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            WriteThrough = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        /// <summary>
        /// Filled in by FindFirstFile and FindNextFile through marshalling, so field order, types
        /// and the fixed buffer sizes must match the native find-data layout exactly.
        /// </summary>
        [System.Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto), BestFitMapping(false)]
        [CLSCompliant(false)]
        public unsafe struct Win32FindData
        {
            private uint attributes;
            private FileTime CreationTime;
            private FileTime LastAccessTime;
            private FileTime LastWriteTime;
            /// <summary>
            /// The file size arrives split into high and low 32-bit halves; GetFileSize joins them.
            /// </summary>
            private uint FileSizeHi;
            private uint FileSizeLo;
            private uint reserved0; // reserved for future use
            private uint reserved1; // future reserved

            // On Windows 10, MAX_PATH limitations have been removed from common Win32 file and directory
            // functions. However it needs an application manifest and also some registry changes.
            private fixed char fileName[260];
            /// <summary>
            /// Fourteen chars hold an 8.3 short name plus its terminating NUL.
            /// </summary>
            private fixed char altFilename[14];
            private uint fileType; // Obsolete. Do not use
            private uint creatorType; // Obsolete. Do not use
            private ushort finderFlags; // Obsolete. Do not use


            /// <summary>
            /// Scans to the first NUL but never past 260 chars, so a buffer without a terminator
            /// still yields at most the whole field.
            /// </summary>
            public unsafe ReadOnlySpan<char> GetFilename()
            {
                fixed (char* baseAddress = fileName)
                {
                    var ptr = baseAddress;
                    while (*ptr != '\0' && (ptr - baseAddress) < 260) ptr++;

                    return new ReadOnlySpan<char>(
                        baseAddress,
                        (int)(ptr - baseAddress));
                }
            }

            /// <summary>
            /// Win32 attribute bits share their values with System.IO.FileAttributes, so a plain
            /// cast is enough.
            /// </summary>
            public FileAttributes GetAttributes() => (FileAttributes)(int)attributes;
            public DateTime GetCreationDateTime() => CreationTime.GetDateTime();
            public DateTime GetLastAccessDateTime() => LastAccessTime.GetDateTime();
            public DateTime GetLastWriteDateTime() => LastWriteTime.GetDateTime();
            /// <summary>
            /// Example: FileSizeHi = 1 and FileSizeLo = 5 give 4294967296 + 5 = 4294967301 bytes.
            /// </summary>
            public ulong GetFileSize() => ((ulong)FileSizeHi << 32) | FileSizeLo;
        }

        /// <summary>
        /// Mirrors the native FILETIME: low half first, then high half, counting 100-nanosecond
        /// ticks.
        /// </summary>
        [System.Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public struct FileTime
        {
            public uint DateTimeLo;
            public uint DateTimeHi;

            public DateTime GetDateTime()
            {
                // FromFileTime treats the value as UTC and returns local time.
                return DateTime.FromFileTime(((long)DateTimeHi << 32) | (long)DateTimeLo);
            }
        }

        /// <summary>
        /// The Unicode charset binds the wide entry point. SetLastError lets callers read the
        /// failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            EFileAccess dwDesiredAccess,
            EFileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile
            );

        /// <summary>
        /// Returns the previous error mode, so a caller can put it back afterwards.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern int SetErrorMode(int newMode);

        /// <remarks>
        /// Returns 0 on failure, nonzero on success.
        /// </remarks>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool FindNextFile(SafeFindHandle hndFindFile, out Win32FindData lpFindFileData);

        /// <summary>
        /// Writes at most nSize chars into lpBuffer and returns how many it wrote, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern int FormatMessage(int dwFlags, IntPtr lpSource,
            int dwMessageId, int dwLanguageId, StringBuilder lpBuffer,
            int nSize, IntPtr vaListArguments);

        /// <summary>
        /// On failure the handle is -1, which SafeHandleZeroOrMinusOneIsInvalid reports as invalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFindHandle FindFirstFile(
            string fileName, out Win32FindData data);

        /// <summary>
        /// Takes the raw handle value so ReleaseHandle can call it with the handle the SafeHandle
        /// holds.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool FindClose(nint handle);

        /// <summary>
        /// Owns a find handle. Passing true to the base class lets the runtime close it through
        /// ReleaseHandle on dispose or finalization.
        /// </summary>
        internal sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            internal SafeFindHandle()
                : base(true)
            {
            }

            protected override bool ReleaseHandle() => FindClose(handle);

            internal bool CloseHandle()
            {
                bool result = ReleaseHandle();
                SetHandleAsInvalid();
                return result;
            }
        }

        /// <summary>
        /// The message always comes from the system text for the code. parameterName is used only
        /// for ERROR_INVALID_NAME.
        /// </summary>
        internal static Exception GetExceptionFromWin32Error(int errorCode, string parameterName)
        {
            string message = GetMessage(errorCode);

            switch (errorCode)
            {
                case ERROR_FILE_NOT_FOUND:
                    return new FileNotFoundException(message);
                case ERROR_PATH_NOT_FOUND:
                    return new DirectoryNotFoundException(message);
                case ERROR_ACCESS_DENIED:
                    return new UnauthorizedAccessException(message);
                case ERROR_FILENAME_EXCED_RANGE:
                    return new PathTooLongException(message);
                case ERROR_INVALID_DRIVE:
                    return new DriveNotFoundException(message);
                case ERROR_OPERATION_ABORTED:
                    return new OperationCanceledException(message);
                case ERROR_INVALID_NAME:
                    return new ArgumentException(message, parameterName);
                default:
                    // Codes without their own exception type become an IOException whose HResult
                    // is the raw Win32 code.
                    return new IOException(message, errorCode);
            }
        }

        internal static string GetMessage(int errorCode)
        {
            // The builder's capacity is passed as nSize, so it caps how long the returned message
            // can be.
            var sb = new StringBuilder(512);
            // FROM_SYSTEM reads the system message table. IGNORE_INSERTS leaves any %n
            // placeholders as literal text, since no arguments are supplied.
            if (FormatMessage(/*FORMAT_MESSAGE_IGNORE_INSERTS*/0x00000200 | /*FORMAT_MESSAGE_ARGUMENT_ARRAY*/0x00002000 | /*FORMAT_MESSAGE_FROM_SYSTEM*/0x00001000,
                          IntPtr.Zero,
                          errorCode,
                          0,  // Use default language
                          sb,
                          sb.Capacity,
                          IntPtr.Zero) != 0)
            {
                // Remove trailing new lines
                int i = sb.Length - 1;
                while (i >= 0 && (sb[i] == '\r' || sb[i] == '\n'))
                {
                    i--;
                }

                // Cuts the builder off just after the last char kept by the loop above.
                sb.Length = i + 1;

                return sb.ToString();
            }
            else
            {
                // Used when the system has no message text for the code.
                return "Unknown error number: " + errorCode.ToString();
            }
       }
    }
}
