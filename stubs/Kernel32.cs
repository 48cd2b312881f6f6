/*
 * STAND-IN for the Win32 kernel32 file calls, which only Windows has. Each call does the real work
 * with System.IO on this machine: paths in \\?\ and \\?\UNC\ form, with backslashes, map onto
 * this machine's paths (a drive letter X: maps to /). A failure sets the Win32 last error, so the
 * callers' Marshal.GetLastWin32Error checks work, and keeps the Windows behaviour they rely on:
 * a read-only file refuses deletion and replacement, and a folder lists "." and ".." first.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Evlavia.WindowsApi
{
    public static partial class Kernel32
    {
        static readonly Dictionary<IntPtr, Queue<WIN32_FIND_DATA>> _searches = new Dictionary<IntPtr, Queue<WIN32_FIND_DATA>>();
        static long _nextSearch = 1;

        static string LocalPath(string path)
        {
            if (path.StartsWith(@"\\?\UNC\"))
                path = @"\\" + path.Substring(8);
            else if (path.StartsWith(@"\\?\"))
                path = path.Substring(4);
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
                path = path.Substring(2);
            path = path.Replace('\\', '/');
            return path.Length == 0 ? "/" : path;
        }

        static bool Fail(int error)
        {
            Marshal.SetLastPInvokeError(error);
            return false;
        }

        static bool Fail(Exception e)
        {
            switch (e)
            {
                case FileNotFoundException _: return Fail((int)Win32Error.FileNotFound);
                case DirectoryNotFoundException _: return Fail((int)Win32Error.PathNotFound);
                case UnauthorizedAccessException _: return Fail((int)Win32Error.AccessDenied);
                default: return Fail(e.HResult & 0xFFFF);
            }
        }

        static bool IsReadOnlyFile(string path)
        {
            return File.Exists(path) && File.GetAttributes(path).HasFlag(System.IO.FileAttributes.ReadOnly);
        }

        public static SafeFileHandle CreateFile(string fileName, EFileAccess access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template)
        {
            try
            {
                var fileAccess = access.HasFlag(EFileAccess.GENERIC_WRITE) ? (access.HasFlag(EFileAccess.GENERIC_READ) ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
                // The flags, security and template arguments are ignored here, unlike the real
                // CreateFile, which applies flag bits such as sequential scan and backup
                // semantics.
                return File.OpenHandle(LocalPath(fileName), mode, fileAccess, share);
            }
            catch (Exception e)
            {
                Fail(e);
                return new SafeFileHandle(INVALID_HANDLE_VALUE, false);
            }
        }

        public static System.IO.FileAttributes GetFileAttributes(string fileName)
        {
            string path = LocalPath(fileName);
            if (File.Exists(path) || Directory.Exists(path))
                return File.GetAttributes(path);
            Fail(Directory.Exists(Path.GetDirectoryName(path)) ? (int)Win32Error.FileNotFound : (int)Win32Error.PathNotFound);
            return (System.IO.FileAttributes)(-1);
        }

        public static bool SetFileAttributes(string fileName, System.IO.FileAttributes attributes)
        {
            try
            {
                File.SetAttributes(LocalPath(fileName), attributes);
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        public static bool CreateDirectory(string pathName, IntPtr security)
        {
            string path = LocalPath(pathName);
            if (Directory.Exists(path) || File.Exists(path))
                return Fail((int)Win32Error.ERROR_ALREADY_EXISTS);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                return Fail((int)Win32Error.PathNotFound);
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        public static bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags)
        {
            string from = LocalPath(existingFileName), to = LocalPath(newFileName);
            if (IsReadOnlyFile(to))
                return Fail((int)Win32Error.AccessDenied);
            try
            {
                File.Move(from, to, flags.HasFlag(MoveFileFlags.ReplaceExisting));
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        public static bool DeleteFile(string fileName)
        {
            string path = LocalPath(fileName);
            if (!File.Exists(path) && !IsLink(path))
                return Fail(Directory.Exists(Path.GetDirectoryName(path)) ? (int)Win32Error.FileNotFound : (int)Win32Error.PathNotFound);
            if (IsReadOnlyFile(path))
                return Fail((int)Win32Error.AccessDenied);
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        static bool IsLink(string path)
        {
            return new FileInfo(path).LinkTarget != null;
        }

        public static bool RemoveDirectory(string pathName)
        {
            string path = LocalPath(pathName);
            if (!Directory.Exists(path))
                return Fail((int)Win32Error.FileNotFound);
            if (Directory.EnumerateFileSystemEntries(path).Any())
                return Fail((int)Win32Error.DirectoryNotEmpty);
            try
            {
                Directory.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        public static bool GetFileTime(SafeFileHandle handle, out FileTime creationTime, out FileTime lastAccessTime, out FileTime lastWriteTime)
        {
            creationTime = lastAccessTime = lastWriteTime = new FileTime();
            creationTime.SetUtc(File.GetCreationTimeUtc(handle));
            lastAccessTime.SetUtc(File.GetLastAccessTimeUtc(handle));
            lastWriteTime.SetUtc(File.GetLastWriteTimeUtc(handle));
            // This stub never sets a last error or returns false; a bad handle throws instead. The
            // real call returns false.
            return true;
        }

        public static bool SetFileTime(SafeFileHandle handle, ref FileTime creationTime, ref FileTime lastAccessTime, ref FileTime lastWriteTime)
        {
            try
            {
                // The creation time is ignored here, while the real SetFileTime also sets it when
                // given.
                File.SetLastAccessTimeUtc(handle, DateTime.FromFileTimeUtc(lastAccessTime.Value));
                File.SetLastWriteTimeUtc(handle, DateTime.FromFileTimeUtc(lastWriteTime.Value));
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        static WIN32_FIND_DATA FindData(FileSystemInfo info, string name)
        {
            var data = new WIN32_FIND_DATA { cFileName = name, dwFileAttributes = info.Attributes };
            data.ftCreationTime.SetUtc(info.CreationTimeUtc);
            data.ftLastAccessTime.SetUtc(info.LastAccessTimeUtc);
            data.ftLastWriteTime.SetUtc(info.LastWriteTimeUtc);
            long size = info is FileInfo file && file.Exists ? file.Length : 0;
            data.nFileSizeLow = (uint)size;
            data.nFileSizeHigh = (uint)(size >> 32);
            return data;
        }

        /// <summary>
        /// Only the pattern the callers use, a folder followed by \*, is served.
        /// </summary>
        public static IntPtr FindFirstFile(string fileName, out WIN32_FIND_DATA findFileData)
        {
            findFileData = new WIN32_FIND_DATA();
            string path = LocalPath(fileName);
            // Other wildcards are not expanded and are read as part of the folder name, unlike the
            // real FindFirstFile.
            if (path.EndsWith("/*"))
                path = path.Substring(0, path.Length - 2);
            var folder = new DirectoryInfo(path.Length == 0 ? "/" : path);
            if (!folder.Exists)
            {
                Fail((int)Win32Error.PathNotFound);
                return INVALID_HANDLE_VALUE;
            }
            var entries = new Queue<WIN32_FIND_DATA>();
            // "." and ".." are listed for every folder here, the root included, and ".." carries
            // the folder's own times rather than its parent's.
            entries.Enqueue(FindData(folder, "."));
            entries.Enqueue(FindData(folder, ".."));
            foreach (var info in folder.EnumerateFileSystemInfos())
                entries.Enqueue(FindData(info, info.Name));
            lock (_searches)
            {
                var handle = new IntPtr(_nextSearch++);
                _searches.Add(handle, entries);
                FindNextFile(handle, out findFileData);
                return handle;
            }
        }

        public static bool FindNextFile(IntPtr findFile, out WIN32_FIND_DATA findFileData)
        {
            findFileData = new WIN32_FIND_DATA();
            lock (_searches)
            {
                // An unknown handle gives NoMoreFiles here, whereas Windows reports an invalid
                // handle.
                if (!_searches.TryGetValue(findFile, out var entries) || entries.Count == 0)
                    return Fail((int)Win32Error.NoMoreFiles);
                findFileData = entries.Dequeue();
                return true;
            }
        }

        public static bool FindClose(IntPtr findFile)
        {
            lock (_searches)
                return _searches.Remove(findFile);
        }

        public static uint GetCurrentDirectory(uint bufferLength, StringBuilder buffer)
        {
            string current = Directory.GetCurrentDirectory();
            // This returns this machine's path form, with forward slashes and no drive letter, not
            // a Windows path.
            if (current.Length + 1 > bufferLength)
                return (uint)current.Length + 1;
            buffer.Clear().Append(current);
            return (uint)current.Length;
        }

        public static bool SetCurrentDirectory(string pathName)
        {
            try
            {
                Directory.SetCurrentDirectory(LocalPath(pathName));
                return true;
            }
            catch (Exception e)
            {
                return Fail(e);
            }
        }

        /// <summary>
        /// This machine's file systems have no per-file compression to turn off, so the call has no
        /// effect.
        /// </summary>
        public static bool SetCompression(this SafeFileHandle handle, bool compress)
        {
            return true;
        }
    }
}
