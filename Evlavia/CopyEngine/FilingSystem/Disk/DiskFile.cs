/*
 * Reads and writes one local file through handles from LongNames. Write copies a stream into the
 * file. Zip writes the stream as the single entry of a zip, optionally password-protected. OpenZip
 * reads such a file back, accepting it only if its one entry's name matches the file name without
 * ".zip". Both writers preallocate space first. Read-side streams are kept in fields so
 * CloseStream or Dispose can close them.
 */
using Evlavia.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using static Evlavia.WindowsApi.Kernel32;

namespace Evlavia.CopyEngine.FilingSystem.Disk {
	public class DiskFile: IFile, IDisposable {
		DiskFilingSystem _dfs;
		string _filePath;
		Stream _readStream = null;
		ZipInputStream _readZip = null;
		SubStream _subStream = null;
		/// <summary>
		/// Static, so only one file at a time is extended by the contiguous preallocation below,
		/// across all instances.
		/// </summary>
		static object _preallocateLock = new object();

		internal DiskFile(DiskFilingSystem dfs, string filePath) {
			_dfs = dfs;
			_filePath = filePath;
		}

		public Stream OpenReader() {
			// The file is opened with ReadWrite sharing, so other processes can keep it open for
			// writing while it is read.
			var file = LongNames.CreateFileHandle(_filePath, FileMode.Open, EFileAccess.GENERIC_READ, FileShare.ReadWrite);
			_readStream = new FileStream(file, FileAccess.Read);
			return _readStream;
		}

		public Stream OpenZip(string password) {
			var inStream = OpenReader();
			_readZip = new ZipInputStream(inStream);
			_readZip.Password = password;
			// An archive with no entries closes everything and returns null.
			var entry = _readZip.GetNextEntry();
			if (entry == null) {
				CloseStream();
				return null;
			}
			string expectedFilePath = entry.Name;
			expectedFilePath += ".zip";
			// The entry name plus ".zip" must end the file path, compared case-insensitively. For
			// example, entry "report.txt" is accepted only for a path ending "report.txt.zip"; any
			// mismatch closes the streams and returns null.
			if (!_filePath.EndsWith(expectedFilePath, StringComparison.OrdinalIgnoreCase)) {
				CloseStream();
				return null;
			}
			// The returned stream is built over the zip stream with the entry's size; the zip and
			// file streams stay open until CloseStream or Dispose.
			_subStream = new SubStream(_readZip, 0, entry.Size, leaveOpen: true);
			return _subStream;
		}
		public string PathName() {
			return _filePath;
		}

		public void Write(Stream content, long hintSize, DateTime hintLastModified) {
			// FileMode.Create truncates any existing file before the copy.
			var file = LongNames.CreateFileHandle(_filePath, FileMode.Create, EFileAccess.GENERIC_WRITE | EFileAccess.FILE_FLAG_SEQUENTIAL_SCAN, FileShare.None);
			using (var fs = new FileStream(file, FileAccess.Write)) {
				PreallocateSpace(fs, hintSize);
				fs.CopyFrom(content);
				// Trims the file to the bytes copied, in case the content was shorter than hintSize.
				fs.SetLength(fs.Position);
				fs.Flush();
				LongNames.SetWriteTime(file, hintLastModified);
			}
		}

		public void Zip(Stream content, string name, long hintSize, DateTime hintLastModified, string password = null) {
			var file = LongNames.CreateFileHandle(_filePath, FileMode.Create, EFileAccess.GENERIC_READ | EFileAccess.GENERIC_WRITE | EFileAccess.FILE_FLAG_SEQUENTIAL_SCAN, FileShare.None);
			file.SetCompression(false);
			using (var fs = new FileStream(file, FileAccess.Write)) {
				PreallocateSpace(fs, hintSize);
				using (ZipOutputStream zipper = new ZipOutputStream(fs)) {
					if (!string.IsNullOrEmpty(password)) {
						zipper.Password = password;
					}
					zipper.SetLevel(6);
					// IsStreamOwner is false, so disposing the zipper leaves fs open for the
					// SetLength call after it.
					zipper.IsStreamOwner = false;
					zipper.PutNextEntry(new ZipEntry(name) {
						DateTime = hintLastModified,
						Size = hintSize,
					});
					zipper.CopyFrom(content);
				}
				// Trims the file to the bytes the zip actually wrote. The compressed output is
				// usually shorter than the hintSize preallocated above.
				fs.SetLength(fs.Position);
				fs.Flush();
				LongNames.SetWriteTime(file, hintLastModified);
			}
		}

		void PreallocateSpace(FileStream fs, long hintSize) {
			// Sets the file length to the expected size first. In the contiguous case, one zero
			// byte is written at offset hintSize-1, then the position is rewound to 0 so the copy
			// starts at the beginning. This is done only for seekable files over 4096 bytes with
			// the TryContiguous hint set.
			fs.SetLength(hintSize);
			if (fs.CanSeek && _dfs.TryContiguous && hintSize > 4096) {
				lock (_preallocateLock) {
					fs.Seek(hintSize - 1, SeekOrigin.Begin);
					fs.WriteByte(0);
					fs.Seek(0, SeekOrigin.Begin);
				}
			}
		}
		void CloseStream() {
			// Closes from the outermost wrapper to the base file stream and nulls each field, so
			// calling this again, or Dispose after it, does nothing.
			if (_subStream != null) {
				_subStream.Close();
				_subStream.Dispose();
				_subStream = null;
			}
			if (_readZip != null) {
				_readZip.Close();
				_readZip.Dispose();
				_readZip = null;
			}
			if (_readStream != null) {
				_readStream.Close();
				_readStream.Dispose();
				_readStream = null;
			}
		}
		public void Dispose() {
			CloseStream();
		}
	}
}
