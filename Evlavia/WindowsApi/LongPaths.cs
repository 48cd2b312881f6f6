/*
 * Converts ordinary, relative and UNC paths into the \\?\ extended-length form and passes them
 * straight to kernel32 calls. Those calls delete files and folders, read attributes, change the
 * current directory and list a folder's entries. Every operation sends its path through LongName
 * first, and NormalisePath does the dot-folder cleanup that the extended form skips. Failures are
 * read from the last Win32 error and thrown as Win32Exception, except SetCurrentDirectory, which
 * returns the system's success flag. FileDescriptorEnumerator keeps a live find handle between
 * calls, so it must be disposed or run to its end to release it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Evlavia.WindowsApi
{
    public static class LongPaths
    {
        /// <summary>
        /// Example: \\server\share\a.txt becomes \\?\UNC\server\share\a.txt, because Substring(1)
        /// drops one of the two leading backslashes. C:\x\..\y.txt becomes \\?\C:\y.txt, and a
        /// relative name is resolved against the process's current directory and then converted
        /// the same way, so one below a share's folder takes the UNC form. A null fileName
        /// throws NullReferenceException at the first StartsWith.
        /// </summary>
        public static string LongName(string fileName)
        {
            // the filename might be a UNC one (weird but true)
            if (fileName.StartsWith(@"\\"))
            {
                // if it's genuinely a long filename, it must already be reformatted in long form
                if (fileName.StartsWith(@"\\?\"))
                {
                    // Returned unchanged so the prefix is never applied twice.
                    return fileName;
                }
                // safe to replace the first char of the UNC, because backslash is never the first char
                // on a path
                return @"\\?\UNC" + fileName.Substring(1);
            }
            // only drop ons will be rooted and include spaces
            else if (Path.IsPathRooted(fileName))
            {
                // .net would normalise the path, but we're going to bypass that, so need to
                // help out (in case this was a direct drag on)
                return @"\\?\" + NormalisePath(fileName);
            }
            // will get back the current directory
            return LongName(Path.GetFullPath(fileName));
        }

        /// <summary>
        /// Resolves . and .. segments purely as text, without touching the file system, and rejoins
        /// the pieces with single backslashes.
        /// </summary>
        private static string NormalisePath(string filePath)
        {
            // FOR NOW: only normalise where we need to - in this case if we have '..'
            if (filePath.Contains('.'))
            {
                // Empty pieces from trailing backslashes are dropped as well, so C:\dir.d\ comes
                // back as C:\dir.d.
                string[] bits = filePath.Split('\\');
                List<string> newBits = new List<string>();
                foreach (var s in bits)
                {
                    // ignore doubled slashes
                    if (string.IsNullOrEmpty(s)) continue;
                    // any kind of dot folder needs preprocessing
                    if (s[0] == '.')
                    {
                        // ignore if this is just single dot
                        if (s == ".") continue;
                        // remove last element of path (if it's there) if it's double dot
                        if (s == "..")
                        {
                            // A .. with nothing before it is simply discarded, so the result never
                            // starts with a .. segment.
                            if (newBits.Count > 0) newBits.RemoveAt(newBits.Count - 1);
                            continue;
                        }
                    }
                    // Names that only begin with a dot, such as .git or ..., are kept as ordinary
                    // segments.
                    newBits.Add(s);
                }

                filePath = string.Join(@"\", newBits);
            }
            return filePath;
        }

        /// <summary>
        /// Acts as both the sequence and its cursor: GetEnumerator returns this same object. Two
        /// loops over one instance therefore share one handle and position. After a foreach
        /// finishes, a second one yields nothing unless Reset is called first.
        /// </summary>
        public class FileDescriptorEnumerator : IEnumerable<Kernel32.WIN32_FIND_DATA>, IEnumerator<Kernel32.WIN32_FIND_DATA>
        {
            private Kernel32.WIN32_FIND_DATA _fileInfo;
            private string _inFolder;
            private bool _beenOpened = false;
            /// <summary>
            /// INVALID_HANDLE_VALUE means no search is open. Every close path restores it, so
            /// FindClose runs at most once per handle.
            /// </summary>
            private IntPtr _findHandle = Kernel32.INVALID_HANDLE_VALUE;

            public FileDescriptorEnumerator(string inFolder)
            {
              // Converted once here. Open appends \* so FindFirstFile matches every entry; for
              // C:\data it searches \\?\C:\data\*.
              _inFolder = LongName(inFolder);
            }

            #region IEnumerable<Kernel32.WIN32_FIND_DATA> Members

            public IEnumerator<Kernel32.WIN32_FIND_DATA> GetEnumerator()
            {
                return this;
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this;
            }

            #endregion

            #region IEnumerator<Kernel32.WIN32_FIND_DATA> Members

            public Kernel32.WIN32_FIND_DATA Current
            {
                get { return _fileInfo; }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// Both branches end in CloseHandle; the finalizer path just calls it directly.
            /// </summary>
            protected void Dispose(bool calledFromDisposeAndNotFinalize)
            {
                if (calledFromDisposeAndNotFinalize)
                {
                    Close();
                }
                else
                {
                    CloseHandle();
                }
            }

            ~FileDescriptorEnumerator()
            {
                Dispose(false);
            }

            #endregion

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get { return _fileInfo; }
            }

            /// <summary>
            /// The first call opens the search, and FindFirstFile has already filled _fileInfo with
            /// the first entry. Later calls advance with FindNextFile. Once the search has ended,
            /// _beenOpened stays true while the handle is invalid, so further calls return false
            /// without calling the system.
            /// </summary>
            public bool MoveNext()
            {
                if (!_beenOpened)
                {
                    if (!Open()) return false;
                }
                else
                {
                    if (_findHandle == Kernel32.INVALID_HANDLE_VALUE) return false;

                    // zero out the structure, it will be filled for the next file
                    _fileInfo = new Kernel32.WIN32_FIND_DATA();
                    if (!Kernel32.FindNextFile(_findHandle, out _fileInfo))
                    {
                        Kernel32.ThrowUnlessNoMoreFiles(_inFolder);
                        Close();
                        return false;
                    }
                }

                // even over the network, Windows returns "." and ".." as the first and second file
                // so get the next one.
                while (Kernel32.IsDotty(_fileInfo))
                {
                    // If only . or .. entries remain, the search ends here and the handle is
                    // released.
                    if (!Kernel32.FindNextFile(_findHandle, out _fileInfo))
                    {
                        Kernel32.ThrowUnlessNoMoreFiles(_inFolder);
                        Close();
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Clearing _beenOpened makes the next MoveNext run a fresh FindFirstFile from the
            /// folder's first entry.
            /// </summary>
            public void Reset()
            {
                Close();
                _beenOpened = false;
            }

            #endregion

            private bool Open()
            {
                _fileInfo = new Kernel32.WIN32_FIND_DATA();

                _findHandle = Kernel32.FindFirstFile(_inFolder + @"\*", out _fileInfo);

                if (_findHandle == Kernel32.INVALID_HANDLE_VALUE)
                {
                    int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // An invalid handle with last error 0 counts as an empty folder. Because
                    // _beenOpened stays false, the next MoveNext tries Open again.
                    if (error != 0)
                    {
                        // A first Win32Exception only supplies the system message for this code. The
                        // thrown one carries that text plus the folder, under the same error code.
                        throw new Win32Exception(error, new Win32Exception(error).Message + " on " + _inFolder);
                    }
                    return false;
                }

                _beenOpened = true;
                return true;
            }

            // close the find handle, which will have no effect if we haven't opened it
            private void CloseHandle()
            {
                if (_findHandle != Kernel32.INVALID_HANDLE_VALUE)
                {
                    Kernel32.FindClose(_findHandle);
                    _findHandle = Kernel32.INVALID_HANDLE_VALUE;
                }
            }

            private void Close()
            {
                CloseHandle();
            }
        }

        public class File
        {
            public static void Delete(string fileName)
            {
                if (!Kernel32.DeleteFile(LongName(fileName)))
                {
                    throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
            }

            public static FileAttributes GetAttributes(string fileName)
            {
                FileAttributes attributes = Kernel32.GetFileAttributes(LongName(fileName));

                // GetFileAttributes reports failure with all bits set, which equals -1 after the
                // cast. Any other value, even 0, is returned as valid attributes.
                if (attributes==(FileAttributes)(-1)) throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                return attributes;
            }
        }

        public class Directory
        {
            public static void Delete(string folder)
            {
                // RemoveDirectory fails on a folder that still has entries, and that failure
                // surfaces here as the exception.
                if (!Kernel32.RemoveDirectory(LongName(folder)))
                {
                    throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
            }

            public static string GetCurrentDirectory()
            {
                // 260 characters is the classic MAX_PATH size, so most directories fit on the
                // first call.
                StringBuilder sb = new StringBuilder(260);
                uint capacity = Kernel32.GetCurrentDirectory((uint)sb.Capacity, sb);
                if (capacity == 0)
                {
                    throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                // When the buffer is too small, the call returns the size needed including the
                // terminating null rather than the length. Example: a 300-character directory
                // returns 301, the buffer is rebuilt at 301, and the second call returns 300.
                if (capacity > sb.Capacity)
                {
                    sb = new StringBuilder((int)capacity);
                    capacity = Kernel32.GetCurrentDirectory((uint)sb.Capacity, sb);
                    if (capacity == 0)
                    {
                        throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    // Still too small means the current directory grew between the two calls; that
                    // case is thrown rather than retried.
                    if (capacity > sb.Capacity)
                    {
                        throw new Exception("Size issue");
                    }
                }
                return sb.ToString();
            }

            public static bool SetCurrentDirectory(string toFolder)
            {
              // Unlike the other members, this returns the success flag instead of throwing, so
              // callers must check it.
              return Kernel32.SetCurrentDirectory(LongName(toFolder));
            }
        }

        public class FileInfo
        {
            private DirectoryInfo _inDirectory;
            /// <summary>
            /// Internal so that code in this assembly can fill the record after construction; every
            /// property reads from it.
            /// </summary>
            internal Kernel32.WIN32_FIND_DATA _fileInfo = new Kernel32.WIN32_FIND_DATA();
            private DateTime? _lastWriteTime = null;
            private DateTime? _createdOn = null;

            public FileInfo(DirectoryInfo inDirectory)
            {
                _inDirectory = inDirectory;
            }

            public FileAttributes Attributes
            {
                get
                {
                    return Kernel32.FileAttributes(_fileInfo);
                }
            }

            /// <summary>
            /// Gets the full path of the file.
            /// </summary>
            public string FullName
            {
                get
                {
                    // The result takes whatever form the owning DirectoryInfo's FullName has; no
                    // extended-length prefix is added here.
                    return _inDirectory.FullName + @"\" + _fileInfo.cFileName;
                }
            }

            internal bool IsDotty()
            {
               // Exact comparison, so names such as .git or ... are not treated as dotty.
               return _fileInfo.cFileName == "." || _fileInfo.cFileName == "..";
            }

            public bool IsDirectory
            {
                get
                {
                    return Kernel32.IsDirectory(_fileInfo);
                }
            }

            public DateTime CreatedOn
            {
              get
              {
                return GetCreationTime();
              }
            }

            public DateTime LastModified
            {
                get
                {
                    return GetLastWriteTime();
                }
            }

            #region File Times
            private DateTime GetLastWriteTime()
            {
                // Converted on first read and cached; later reads return the stored value.
                if (_lastWriteTime == null)
                {
                    _lastWriteTime = ConvertFromFileTime(_fileInfo.ftLastWriteTime);
                }
                return (DateTime)_lastWriteTime;
            }

            private DateTime GetCreationTime()
            {
                if (_createdOn == null)
                {
                    _createdOn = ConvertFromFileTime(_fileInfo.ftCreationTime);
                }
                return (DateTime)_createdOn;
            }

            /// <summary>
            /// Both time properties go through this one conversion via Kernel32.Local.
            /// </summary>
            private static DateTime ConvertFromFileTime(Kernel32.FileTime ft)
            {
                return Kernel32.Local(ft);
            }
            #endregion
        }
    }
}
