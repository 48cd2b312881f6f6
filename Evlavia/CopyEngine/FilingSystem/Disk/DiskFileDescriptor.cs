/*
 * Holds a snapshot of one Win32 find-data record, taken at construction, so later changes to the
 * file don't show through.
 */
using System;
using System.IO;
using static Evlavia.WindowsApi.Kernel32;

namespace Evlavia.CopyEngine.FilingSystem.Disk {
	public class DiskFileDescriptor: IFileDescriptor {
		FileAttributes _fileAttributes;
		string _name;
		string _path;
		long _size;
		DateTime _lastModified;

		internal DiskFileDescriptor(ref WIN32_FIND_DATA win32FileInfo) {
			// Only the read-only, hidden, system and directory bits are carried over; any other
			// attribute the record holds is dropped.
			_fileAttributes = (0
				| (win32FileInfo.IsReadOnly() ? FileAttributes.ReadOnly : 0)
				| (win32FileInfo.IsHidden() ? FileAttributes.Hidden : 0)
				| (win32FileInfo.IsSystem() ? FileAttributes.System : 0)
				| (win32FileInfo.IsDirectory() ? FileAttributes.Directory : 0)
			);

			_name = win32FileInfo.cFileName;
			// Path is always null for disk entries.
			_path = null;
			_size = win32FileInfo.Size();
			// The last-write time is converted with Local() before it is stored.
			_lastModified = win32FileInfo.ftLastWriteTime.Local();
		}

		public FileAttributes FileAttributes { get { return _fileAttributes; } }
		public DateTime LastModified { get { return _lastModified; } }
		public string Name { get { return _name; } }
		public string Path { get { return _path; } }
		public long Size { get { return _size; } }
	}
}
