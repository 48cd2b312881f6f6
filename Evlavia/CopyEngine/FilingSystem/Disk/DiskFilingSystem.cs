/*
 * Implements the filing-system interface over local paths, resolving each one under _root through
 * TrueFileName and acting on it with LongNames helpers. A missing file or folder counts as
 * deleted. With the may-overwrite-readonly hint, a read-only file has its read-only bit cleared
 * and the delete is retried. SetShadowCopy can replace _root with a path inside a new volume
 * snapshot, so every later path resolves there; Dispose releases the snapshot components.
 * Credential, encryption and certificate setters return false.
 */
using Alphaleonis.Win32.Vss;
using Evlavia.Extensions;
using Evlavia.WindowsApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evlavia.CopyEngine.FilingSystem.Disk {
	public class DiskFilingSystem: FilingSystemCommon, IFilingSystem, IDisposable {
		string _root;
		bool _hintTryContiguous = false;
		bool _hintMayOverwriteReadonly = false;
		/// <summary>
		/// Set only by SetShadowCopy; a non-null value marks that a snapshot has been taken.
		/// </summary>
		IVssFactory _vssDefaultFactory = null;
		IVssBackupComponents _vssBackupComponents = null;

		public DiskFilingSystem(string rootPath) : base(EIOType.Disk) {
			_root = LongPaths.LongName(rootPath);
		}

		public IEnumerable<IFileDescriptor> EnumerateFiles(string inFolder) {
			return (new LongNames.FileDescriptorEnumerator(this, inFolder));
		}
		public bool DoesDirectoryExist(string folder) {
			return LongNames.DoesDirectoryExist(TrueFileName(folder));
		}
		public bool EnsureDirectoryExists(string folder) {
			return LongNames.CreateDirectoryAll(TrueFileName(folder));
		}
		public IFileDescriptor GetFileInfo(string inFolder, string fileName) {
			throw new NotSupportedException();
		}
		public IFile Open(string inFolder, string fileName) {
			return (new DiskFile(this, TrueFileName(inFolder, fileName)));
		}
		public bool IsCaseSensitive() {
			return false;
		}
		public bool SetTryContiguous() {
			_hintTryContiguous = true;
			return true;
		}
		public bool SetMayOverwriteReadonly(bool mayOverwriteReadonly) {
			_hintMayOverwriteReadonly = mayOverwriteReadonly;
			return true;
		}

		/// <summary>
		/// If the hint says the target exists, it is deleted first. If the rename still fails, the
		/// target is deleted and the rename is tried once more; a second failure throws.
		/// </summary>
		public void Rename(string inFolder, string oldFileName, string newFileName, bool hintDoesTargetExist) {
			if (hintDoesTargetExist) {
				DoDeleteFile(TrueFileName(inFolder, newFileName));
			}
			var result = LongNames.Rename(TrueFileName(inFolder, oldFileName), TrueFileName(inFolder, newFileName));
			if (!result) {
				DoDeleteFile(TrueFileName(inFolder, newFileName));
				if (!LongNames.Rename(TrueFileName(inFolder, oldFileName), TrueFileName(inFolder, newFileName))) {
					int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
					throw new System.ComponentModel.Win32Exception(lastError, $"Error {lastError} renaming to '{TrueFileName(inFolder, newFileName)}'");
				}
			}
		}
		public void SetFileWriteTime(string inFolder, string fileName, DateTime writeTime) {
			LongNames.SetWriteTime(TrueFileName(inFolder, fileName), writeTime);
		}
		public Win32Error DeleteFile(string inFolder, string fileName) {
			return DoDeleteFile(TrueFileName(inFolder, fileName));
		}
		Win32Error DoDeleteFile(string filePath) {
			var result = LongNames.DeleteFile(filePath);
			if (result != Win32Error.Success) {
				// The read-only bit is cleared with XOR only after HasFlag confirmed it is set, so
				// the XOR can only remove it. If the attribute change fails, the original
				// AccessDenied is returned.
				if (result == Win32Error.AccessDenied && _hintMayOverwriteReadonly) {
					// If the file is read-only, we might be able to delete it anyway.
					var attrs = Kernel32.GetFileAttributes(filePath);
					if (attrs.HasFlag(System.IO.FileAttributes.ReadOnly)) {
						attrs ^= System.IO.FileAttributes.ReadOnly;
						if (!Kernel32.SetFileAttributes(filePath, attrs)) {
							return result;
						}
						result = LongNames.DeleteFile(filePath);
					}
				}
				// This check runs after the read-only retry, so a file that is gone by then also
				// counts as deleted; all other errors are returned as they are.
				if (result == Win32Error.FileNotFound) {
					return Win32Error.Success;
				}
			}
			return result;
		}
		public Win32Error DeleteFolder(string folder) {
			return DoDeleteFolder(TrueFileName(folder));
		}
		public Win32Error DeleteFolder(string inFolder, string fileName) {
			return DoDeleteFolder(TrueFileName(inFolder, fileName));
		}

		Win32Error DoDeleteFolder(string truePath) {
			var result = LongNames.DeleteDirectory(truePath);
			if (result != Win32Error.Success) {
				// A non-empty folder is reported to the caller, a missing one counts as success,
				// and any other error falls through to the final return.
				switch (result) {
				case Win32Error.DirectoryNotEmpty:
					return result;
				case Win32Error.FileNotFound:
					return Win32Error.Success;
				}
			}
			return result;
		}

		public string PathName(string folder) {
			return TrueFileName(folder);
		}

		public string PathName(string folder, string fileName) {
			return TrueFileName(folder, fileName);
		}

		public bool SetUsername(string username) {
			return false;
		}

		public bool SetPassword(string password) {
			return false;
		}

		bool IFilingSystem.SetEncryptionMode(EEncryptionMode? encryptionMode) {
			return false;
		}

		bool IFilingSystem.SetIgnoreCertificate(bool doIgnoreCertificate) {
			return false;
		}

		bool IFilingSystem.SetShadowCopy(bool doUseShadowCopy) {
			// Turning shadow copy off is a no-op that reports success.
			if (!doUseShadowCopy) {
				return true;
			}
			var drive = LongNames.DriveLetter(_root);
			// A root with no drive letter can't be snapshotted.
			if (drive == null) {
				return false;
			}
			drive += "\\";
			// For example, a root ending in "C:\data\src" with drive "C:" gives drive "C:\" and
			// afterDrive "data\src". That remainder is joined to the snapshot device path below.
			var afterDrive = _root.AllTextAfter(drive);
			// Only one snapshot is taken per instance; a second request returns false.
			if (_vssBackupComponents != null) {
				return false;
			}
			try {
				_vssDefaultFactory = VssFactoryProvider.Default.GetVssFactory();
			} catch (FileNotFoundException ex) {
				// A missing AlphaVSS.x64 assembly is rethrown with a message naming the Visual C++
				// runtime.
				if (ex.Message.Contains("AlphaVSS.x64")) {
					throw new Exception("Requires Visual C++ runtime to be installed\nThis can be installed from: https://go.microsoft.com/fwlink/?LinkId=746572", ex);
				}
				throw;
			}
			try {
				_vssBackupComponents = _vssDefaultFactory.CreateVssBackupComponents();
			} catch (UnauthorizedAccessException ex) {
				// When the user lacks administrative rights, access failures are rethrown with a
				// message saying the process must run as administrator.
				if (!UserAccountControl.HasAdministrativeRights()) {
					throw new UnauthorizedAccessException("Shadow copy requires run-as-administrator", ex);
				}
				throw;
			}
			// These calls follow the order the VSS backup API needs: initialize, gather writer
			// metadata and status, set the context and backup state, start a set, add the volume,
			// prepare, snapshot, and only then read the snapshot's properties.
			_vssBackupComponents.InitializeForBackup(null);
			_vssBackupComponents.GatherWriterMetadata();
			_vssBackupComponents.GatherWriterStatus();
			_vssBackupComponents.SetContext(VssSnapshotContext.Backup);
			_vssBackupComponents.SetBackupState(false, true, VssBackupType.Full, false);
			var snapshotSetId = _vssBackupComponents.StartSnapshotSet();
			var snapshotId = _vssBackupComponents.AddToSnapshotSet(drive);
			_vssBackupComponents.PrepareForBackup();
			_vssBackupComponents.DoSnapshotSet();
			var snapshotProperties = _vssBackupComponents.GetSnapshotProperties(snapshotId);
			// From here on, TrueFileName builds every path inside the snapshot, so reads see the
			// volume as it was when DoSnapshotSet ran.
			_root = snapshotProperties.SnapshotDeviceObject.Append("\\", afterDrive);
			return true;
		}

		/// <summary>
		/// Only a source at least one second later than the target counts. For example, 1.5 s later
		/// gives true, 0.9 s later gives false, and any older source gives false.
		/// </summary>
		public bool IsNewerThan(DateTime source, DateTime target) {
			if (source == target) {
				return false;
			}
			return (source - target).TotalSeconds >= 1.0;
		}

		/// <summary>
		/// Same joining rules as the FTP backend: an empty folder skips the separator, an empty
		/// name yields _root, and a separator is added only when neither side has one.
		/// </summary>
		internal string TrueFileName(string inFolder, string fileName) {
			if (string.IsNullOrEmpty(inFolder)) {
				return TrueFileName(fileName);
			}
			return TrueFileName(inFolder + "\\" + fileName);
		}
		internal string TrueFileName(string fileName) {
			if (string.IsNullOrEmpty(fileName)) {
				return _root;
			}
			if (_root.EndsWith("\\") || fileName.StartsWith("\\")) {
				return _root + fileName;
			}
			return _root + "\\" + fileName;
		}
		internal bool TryContiguous { get { return _hintTryContiguous; } }


		public void Dispose() {
			// Release the native object
			if (_vssBackupComponents != null) {
				_vssBackupComponents.Dispose();
				_vssBackupComponents = null;
				_vssDefaultFactory = null;
			}
		}

	}
}
