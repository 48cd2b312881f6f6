/*
 * Wraps Win32 file calls for paths that may carry a long-path prefix: opening handles, testing and
 * creating directories, renaming, deleting and setting last-write times. Failed calls either throw
 * a Win32Exception built from the last Win32 error, with the path and arguments in its Data, or
 * return a Win32Error code for the caller to judge, as the delete methods do. The error code is
 * read straight after each native call, so later interop cannot overwrite it. The nested
 * enumerator walks one folder with FindFirstFile and FindNextFile, turns each entry into a
 * DiskFileDescriptor, and releases the find handle when the search ends or on reset, dispose or
 * finalize.
 */
using Evlavia.WindowsApi;
using static Evlavia.WindowsApi.Kernel32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Evlavia.CopyEngine.FilingSystem.Disk
{
    internal static class LongNames
    {
        /// <summary>
        /// GetFileAttributes returns all bits set on failure, and casting -1 gives that same value
        /// for the comparison.
        /// </summary>
        private const System.IO.FileAttributes InvalidFileAttributes = (System.IO.FileAttributes)(-1);

        /// <summary>
        /// Reads the drive from a path with a four-character prefix before the drive letter, so
        /// index 5 must hold the colon; for example `\\?\C:\data` gives "C:". A path shorter than
        /// six characters, or one without a colon at index 5, gives null.
        /// </summary>
        internal static string DriveLetter(string longPath) // specify that you only want single drive letter, null otherwise
        {
            if (string.IsNullOrEmpty(longPath))
            {
                return null;
            }
            else if (longPath.Length < 6)
            {
                return null;
            }
            else if (longPath[5] != ':')
            {
                return null;
            }
            else return longPath.Substring(4, 2);
        }

        /// <summary>
        /// Opens with backup semantics, which the Win32 API needs before it will open a directory
        /// as well as a file. The caller owns the returned SafeFileHandle and must dispose it. On
        /// failure the exception carries all four arguments in Data.
        /// </summary>
        internal static SafeFileHandle CreateFileHandle(string filePath, FileMode fileMode, EFileAccess fileAccess, FileShare fileShare)
        {
            SafeFileHandle result = Kernel32.CreateFile(filePath,
                   fileAccess, fileShare,
                   IntPtr.Zero, fileMode, (uint)EFileAttributes.BackupSemantics,
                   IntPtr.Zero);
            // Read at once, before IsInvalid or any other call can disturb the thread's last
            // error.
            int lastError = Marshal.GetLastWin32Error();
            if (result.IsInvalid)
            {
                Win32Exception exp = new Win32Exception(lastError, $"Error {lastError} creating file handle for file path '{filePath}': {CheckAddDotEnd(new Win32Exception(lastError).Message)}");
                exp.Data["filePath"] = filePath;
                exp.Data["fileMode"] = fileMode;
                exp.Data["fileAccess"] = fileAccess;
                exp.Data["fileShare"] = fileShare;
                throw exp;
            }
            return result;
        }

        /// <summary>
        /// Any failure to read attributes, whether the path is missing or unreadable, gives false,
        /// and an existing file also gives false.
        /// </summary>
        internal static bool DoesDirectoryExist(string directoryPath)
        {
            System.IO.FileAttributes fileAttributes = Kernel32.GetFileAttributes(directoryPath);
            if (InvalidFileAttributes == fileAttributes)
            {
                return false;
            }
            return fileAttributes.HasFlag(System.IO.FileAttributes.Directory);
        }

        /// <summary>
        /// Creates one level only. It throws when the directory already exists or its parent is
        /// missing; CreateDirectoryAll tolerates both.
        /// </summary>
        internal static void CreateDirectory(string directoryPath)
        {
            if (!Kernel32.CreateDirectory(directoryPath, IntPtr.Zero))
            {
                int lastError = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastError, $"Error {lastError} creating directory '{directoryPath}': {CheckAddDotEnd(new Win32Exception(lastError).Message)}");
            }
        }

        /// <summary>
        /// Creates the directory and any missing ancestors by recursion. It tries the full path
        /// first, and only on failure walks up to the parent, creates that, then retries this level
        /// through CreateDirectory, which throws if the retry fails. An existing directory counts
        /// as success. For example, with C:\a missing, C:\a\b fails, C:\a is created, then C:\a\b
        /// is created. Returns false when the walk reaches a path with no parent without creating
        /// anything.
        /// </summary>
        internal static bool CreateDirectoryAll(string directoryPath)
        {
            bool result = Kernel32.CreateDirectory(directoryPath, IntPtr.Zero);
            if (result)
            {
                return true;
            }
            Win32Error lastError = (Win32Error)Marshal.GetLastWin32Error();
            if (lastError == Win32Error.ERROR_ALREADY_EXISTS)
            {
                return true;
            }
            int cut = directoryPath.LastIndexOfAny(new[] { '\\', '/' });
            string parent = cut > 4 ? directoryPath.Substring(0, cut) : null;
            if (parent == null)
            {
                return false;
            }
            if (CreateDirectoryAll(parent))
            {
                CreateDirectory(directoryPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves or renames, overwriting any existing file at newPath. Failure shows only as the
        /// false return and the thread's last error, not as an exception.
        /// </summary>
        internal static bool Rename(string oldPath, string newPath)
        {
            return Kernel32.MoveFileEx(oldPath, newPath, Kernel32.MoveFileFlags.ReplaceExisting);
        }

        /// <summary>
        /// Returns the Win32 error instead of throwing, so callers choose which failures to
        /// tolerate.
        /// </summary>
        internal static Win32Error DeleteFile(string fileName)
        {
            if (Kernel32.DeleteFile(fileName))
            {
                return Win32Error.Success;
            }
            else return (Win32Error)Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// RemoveDirectory removes only an empty directory, so a folder with contents comes back as
        /// an error code and is left in place.
        /// </summary>
        internal static Win32Error DeleteDirectory(string pathName)
        {
            if (Kernel32.RemoveDirectory(pathName))
            {
                return Win32Error.Success;
            }
            else return (Win32Error)Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Internal to keep win32exception messages neat
        /// </summary>
        private static string CheckAddDotEnd(string text)
        {
            // Trim also strips trailing newlines before the check. For example "The system cannot
            // find the file specified" gains a final dot, and a null or empty message becomes a
            // lone dot.
            if (string.IsNullOrEmpty(text))
            {
                return ".";
            }
            text = text.Trim();
            if (text.EndsWith("."))
            {
                return text;
            }
            return $"{text}.";
        }

        /// <summary>
        /// Reads all three times and writes them back with only the last write time replaced, so
        /// creation and access times stay as they were. The handle must allow writing attributes,
        /// and error 5 gets a hint saying so.
        /// </summary>
        internal static void SetWriteTime(SafeFileHandle fileHandle, DateTime writeTime)
        {
            FileTime creationTime, lastAccessTime, lastWriteTime;
            Kernel32.GetFileTime(fileHandle, out creationTime, out lastAccessTime, out lastWriteTime);
            lastWriteTime.SetUtc(writeTime);
            if (!Kernel32.SetFileTime(fileHandle, ref creationTime, ref lastAccessTime, ref lastWriteTime))
            {
                int lastError = Marshal.GetLastWin32Error();
                string hintMsg = null;
                if (lastError == (int)Win32Error.AccessDenied)
                {
                    hintMsg = "Check that handle was opened with FILE_WRITE_ATTRIBUTES";
                }
                throw new Win32Exception(lastError, $"Error {lastError} setting modified time for file '{new Win32Exception(lastError).Message}' {hintMsg}");
            }
        }

        /// <summary>
        /// Opens its own handle with write-attributes access only, sharing reads. It then does the
        /// same read-modify-write of the three times as the handle overload, and closes the handle
        /// as it leaves, whether or not setting the time failed.
        /// </summary>
        internal static void SetWriteTime(string filePath, System.DateTime writeTime)
        {
            using SafeFileHandle handle = Kernel32.CreateFile(filePath, EFileAccess.WriteAttributes, FileShare.Read, IntPtr.Zero, FileMode.Open, (uint)EFileAttributes.Normal, IntPtr.Zero);
            FileTime creationTime, lastAccessTime, lastWriteTime;
            if (handle.IsInvalid)
            {
                int lastError = Marshal.GetLastWin32Error();
                Win32Exception exp =  new Win32Exception(lastError, $"Error {lastError} opening file handle for file path '{filePath}': {CheckAddDotEnd(new Win32Exception(lastError).Message)}");
                exp.Data["filePath"] = filePath;
                throw exp;
            }
            Kernel32.GetFileTime(handle, out creationTime, out lastAccessTime, out lastWriteTime);
            lastWriteTime.SetUtc(writeTime);
            if (!Kernel32.SetFileTime(handle, ref creationTime, ref lastAccessTime, ref lastWriteTime))
            {
                int lastError = Marshal.GetLastWin32Error();
                Win32Exception exp = new Win32Exception(lastError, $"Error {lastError} setting modified time for file path '{filePath}': {CheckAddDotEnd(new Win32Exception(lastError).Message)}");
                exp.Data["filePath"] = filePath;

                throw exp;
            }
        }

        /// <summary>
        /// Acts as both the sequence and its enumerator: GetEnumerator hands back this same object,
        /// so two loops over one instance share a single position and find handle.
        /// </summary>
        [System.Obsolete("Not obsolete, but needs to be merged with FileDescriptorEnumerator in kernel32")]
        internal class FileDescriptorEnumerator : IEnumerable<IFileDescriptor>, IEnumerator<IFileDescriptor>
        {
            private Kernel32.WIN32_FIND_DATA _fileInfo;
            private DiskFilingSystem _dfs;
            private string _inFolder;
            private DiskFileDescriptor _file;
            private bool _beenOpened = false;
            /// <summary>
            /// INVALID_HANDLE_VALUE marks the state both before opening and after closing, and
            /// MoveNext relies on it to stop once the search has ended.
            /// </summary>
            private nint _findHandle = Kernel32.INVALID_HANDLE_VALUE;

            internal FileDescriptorEnumerator(DiskFilingSystem dfs, string inFolder)
            {
                _dfs = dfs;
                _inFolder = inFolder;
                _file = null;
            }

            /// <summary>
            /// The finalizer releases only the native find handle.
            /// </summary>
            ~FileDescriptorEnumerator()
            {
                Dispose(false);
            }

            public IEnumerator<IFileDescriptor> GetEnumerator()
            {
                return this;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this;
            }

            /// <summary>
            /// Null before the first successful MoveNext, and null again once the search has ended
            /// or been closed.
            /// </summary>
            public IFileDescriptor Current
            {
                get
                {
                    return _file;
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return _file;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <param name="calledFromDisposeAndNotFinalize">
            /// true: called from Dispose Method - you should release managed and unmanaged resources  
            /// false: called from finalizer - you should release unmanaged resources
            /// </param>
            protected void Dispose(bool calledFromDisposeAndNotFinalize)
            {
                if (calledFromDisposeAndNotFinalize)
                {
                    // free managed resources here
                    Close();
                }
                else
                {
                    CloseHandle();
                }
            }

            /// <summary>
            /// The first call opens the search and takes FindFirstFile's entry; later calls fetch
            /// the next entry. Entries that IsDotty reports are skipped. When no entries remain,
            /// the handle is closed. Because _beenOpened stays true, every later call returns false
            /// until Reset.
            /// </summary>
            public bool MoveNext()
            {
                if (!_beenOpened)
                {
                    if (!Open())
                        return false;
                }
                else
                {
                    if (_findHandle == Kernel32.INVALID_HANDLE_VALUE)
                        return false;
                    _fileInfo = new Kernel32.WIN32_FIND_DATA();
                    if (!Kernel32.FindNextFile(_findHandle, out _fileInfo))
                    {
                        Kernel32.ThrowUnlessNoMoreFiles(_dfs.TrueFileName(_inFolder));
                        Close();
                        return false;
                    }
                }
                while (_fileInfo.IsDotty())
                {
                    if (!Kernel32.FindNextFile(_findHandle, out _fileInfo))
                    {
                        Kernel32.ThrowUnlessNoMoreFiles(_dfs.TrueFileName(_inFolder));
                        Close();
                        return false;
                    }
                }
                _file = new DiskFileDescriptor(ref _fileInfo);
                return true;
            }

            /// <summary>
            /// Clearing _beenOpened makes the next MoveNext call FindFirstFile again, restarting
            /// from the folder's first entry.
            /// </summary>
            public void Reset()
            {
                Close();
                _beenOpened = false;
            }

            /// <summary>
            /// Searches the name TrueFileName gives with the wildcard `\*` appended. A failure with
            /// a nonzero last error throws with that path in the message. A failure with last error
            /// zero just reports no entries, and because _beenOpened stays false, the next MoveNext
            /// tries again.
            /// </summary>
            private bool Open()
            {
                _fileInfo = new Kernel32.WIN32_FIND_DATA();
                _findHandle = Kernel32.FindFirstFile(_dfs.TrueFileName(_inFolder) + @"\*", out _fileInfo);
                if (_findHandle == Kernel32.INVALID_HANDLE_VALUE)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    if (lastError != 0)
                    {
                        throw new Win32Exception(lastError, new Win32Exception(lastError).Message + " on " + _dfs.TrueFileName(_inFolder));
                    }
                    else
                        return false;
                }
                _beenOpened = true;
                return true;
            }

            private void CloseHandle()
            {
                if (_findHandle != Kernel32.INVALID_HANDLE_VALUE)
                {
                    Kernel32.FindClose(_findHandle);
                    _findHandle = Kernel32.INVALID_HANDLE_VALUE;
                }
            }

            /// <summary>
            /// Also drops the current descriptor, so Current reads null afterwards.
            /// </summary>
            private void Close()
            {
                CloseHandle();
                if (_file != null)
                {
                    _file = null;
                }
            }
        }
    }
}
