/*
 * Wraps one FluentFTP listing entry as an IFileDescriptor. Of all attributes, only Directory is
 * derived, and Path is always null.
 */
using FluentFTP;
using System;
using System.IO;

namespace Evlavia.CopyEngine.FilingSystem.FTP {
	internal class FtpFileDescriptor: IFileDescriptor {
		FtpListItem _ftpListItem;
		FileAttributes _fileAttributes;

		internal FtpFileDescriptor(FtpListItem listItem) {
			_ftpListItem = listItem;
			// A directory entry gets FileAttributes.Directory; every other entry type gets no
			// flags at all.
			_fileAttributes = (0
				| (_ftpListItem.Type == FtpFileSystemObjectType.Directory ? FileAttributes.Directory : 0)
			);
		}

		public FileAttributes FileAttributes { get => _fileAttributes; }
		public string Name { get { return _ftpListItem.Name; } }
		public string Path { get { return null; } }
		public long Size { get { return _ftpListItem.Size; } }
		public DateTime LastModified { get { return _ftpListItem.Modified.ToLocalTime(); } }
	}
}
