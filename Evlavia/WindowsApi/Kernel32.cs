/*
 * The kernel32 structures, flags and helpers the file code uses. The calls themselves are the
 * other part of this partial class.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Evlavia.WindowsApi
{
    public static partial class Kernel32
    {
        /// <summary>
        /// The handle value -1, which CreateFile and FindFirstFile give back on failure. CreateFile
        /// wraps it in a SafeFileHandle, so callers compare against it before they use a handle.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [Flags]
        public enum EFileAccess : uint
        {
            WriteAttributes = 0x100,
            FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_READ = 0x80000000,
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x80,
            /// <summary>
            /// BackupSemantics is the flag CreateFile needs to open a folder rather than a file.
            /// </summary>
            BackupSemantics = 0x02000000,
        }

        [Flags]
        public enum MoveFileFlags : uint
        {
            ReplaceExisting = 0x1,
        }

        /// <summary>
        /// A Win32 FILETIME: a count of 100-nanosecond intervals since the Windows file-time epoch,
        /// split into two 32-bit halves with the low half first.
        /// </summary>
        public struct FileTime
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;

            public long Value
            {
                // Joins the halves, so high 1 and low 5 give (1 << 32) | 5 = 4294967301. The low
                // half is a uint, so it widens with no sign extension.
                get { return ((long)dwHighDateTime << 32) | dwLowDateTime; }
            }

            public void SetUtc(DateTime time)
            {
                // ToFileTimeUtc converts to UTC ticks first. The two casts then keep the low and
                // the high 32 bits, which undoes Value.
                long value = time.ToFileTimeUtc();
                dwLowDateTime = (uint)value;
                dwHighDateTime = (uint)(value >> 32);
            }
        }

        public struct WIN32_FIND_DATA
        {
            /// <summary>
            /// Uses the System.IO enum, whose Directory, ReadOnly, Hidden and System bits have the
            /// Win32 values, so the helpers below can test them with HasFlag.
            /// </summary>
            public FileAttributes dwFileAttributes;
            public FileTime ftCreationTime;
            public FileTime ftLastAccessTime;
            public FileTime ftLastWriteTime;
            /// <summary>
            /// The size is split into high and low halves as in FileTime, and Size joins them in
            /// the same way.
            /// </summary>
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public string cFileName;
        }

        public static bool IsDotty(this WIN32_FIND_DATA data)
        {
            // A folder listing also names the folder itself and its parent. Callers use this test
            // to skip those two entries.
            return data.cFileName == "." || data.cFileName == "..";
        }

        public static FileAttributes FileAttributes(this WIN32_FIND_DATA data)
        {
            return data.dwFileAttributes;
        }

        public static bool IsDirectory(this WIN32_FIND_DATA data)
        {
            return data.dwFileAttributes.HasFlag(System.IO.FileAttributes.Directory);
        }

        public static bool IsReadOnly(this WIN32_FIND_DATA data)
        {
            return data.dwFileAttributes.HasFlag(System.IO.FileAttributes.ReadOnly);
        }

        public static bool IsHidden(this WIN32_FIND_DATA data)
        {
            return data.dwFileAttributes.HasFlag(System.IO.FileAttributes.Hidden);
        }

        public static bool IsSystem(this WIN32_FIND_DATA data)
        {
            return data.dwFileAttributes.HasFlag(System.IO.FileAttributes.System);
        }

        public static long Size(this WIN32_FIND_DATA data)
        {
            return ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow;
        }

        public static DateTime Local(this FileTime fileTime)
        {
            // Reads Value as a UTC file time and converts it to the local time zone.
            return DateTime.FromFileTime(fileTime.Value);
        }

        /// <summary>
        /// After FindNextFile fails: the normal end of a folder's entries returns, and any other
        /// error throws with the folder named, as a failed FindFirstFile does.
        /// </summary>
        public static void ThrowUnlessNoMoreFiles(string inFolder)
        {
            // The last error has to be read before any other call can overwrite it, so this must
            // run right after FindNextFile fails.
            int error = Marshal.GetLastWin32Error();
            // The outer exception keeps the error code. Its message is the system text for that
            // code, followed by " on " and the folder.
            if (error != (int)Win32Error.NoMoreFiles)
                throw new Win32Exception(error, new Win32Exception(error).Message + " on " + inFolder);
        }
    }
}
