/*
 * Implements the filing-system interface over FTP by running each operation on a client taken from
 * a pool. BorrowClient dequeues an idle client or creates a new one, and clients handed back
 * through ILender.Return are queued for the next borrower. Every path is resolved under _root by
 * TrueFileName. New clients receive the server and credentials, and can read EncryptionMode and
 * DoIgnoreCertificate from here. Dispose drains the idle queue.
 */
using Evlavia.Extensions;
using Evlavia.WindowsApi;
using FluentFTP;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Evlavia.CopyEngine.FilingSystem.FTP {
	public class FtpFilingSystem: FilingSystemCommon, IFilingSystem, IDisposable, BorrowedFtpClient.ILender {
		public enum EMode {
			Auto,
			Passive,
			Active,
		}

		string _root;
		string _server;
		string _username;
		string _password;
		FtpEncryptionMode _encryptionMode;
		EMode _mode = EMode.Auto;
		bool _hintMayOverwriteReadonly = false;
		bool _doIgnoreCertificate = false;
		/// <summary>
		/// Idle clients ready for reuse; every access is under lock(_clients). Dispose sets this to
		/// null, so the pool must not be used after Dispose.
		/// </summary>
		Queue<BorrowedFtpClient> _clients = new Queue<BorrowedFtpClient>();

		/// <summary>
		/// Null until the first IsNewerThan call that needs it; after that the server's answer is
		/// cached for the life of this object.
		/// </summary>
		bool? _canSetModifiedTime = null;


		public FtpFilingSystem(string server, string rootPath, string userName, string password, FtpEncryptionMode encryptionMode = FtpEncryptionMode.None): base(EIOType.FTP) {
			_server = server;
			_root = rootPath;
			_username = userName;
			_password = password;
			_encryptionMode = encryptionMode;
		}

		/// <summary>
		/// Returns Success whenever the client call returns without throwing; the delete and create
		/// methods below follow the same pattern.
		/// </summary>
		Win32Error IFilingSystem.DeleteFile(string inFolder, string fileName) {
			using (var client = BorrowClient()) {
				client.DeleteFile(TrueFileName(inFolder, fileName));
			}
			return Win32Error.Success;
		}
		Win32Error IFilingSystem.DeleteFolder(string folder) {
			using (var client = BorrowClient()) {
				client.DeleteFolder(TrueFileName(folder));
			}
			return Win32Error.Success;
		}
		Win32Error IFilingSystem.DeleteFolder(string folder, string folderName) {
			using (var client = BorrowClient()) {
				client.DeleteFolder(TrueFileName(folder, folderName));
			}
			return Win32Error.Success;
		}

		bool IFilingSystem.DoesDirectoryExist(string folder) {
			using (var client = BorrowClient()) {
				return client.DoesDirectoryExist(TrueFileName(folder));
			}
		}
		bool IFilingSystem.EnsureDirectoryExists(string folder) {
			using (var client = BorrowClient()) {
				client.CreateDirectory(TrueFileName(folder));
			}
			return true;
		}
		IEnumerable<IFileDescriptor> IFilingSystem.EnumerateFiles(string inFolder) {
			using (var client = BorrowClient()) {
				try {
					return client.EnumerateFiles(TrueFileName(inFolder));
				} catch (FtpCommandException ex) {
					if (FtpCodes.IsFileUnavailable(ex) || !client.DoesDirectoryExist(TrueFileName(inFolder))) {
						throw new Win32Exception((int)Win32Error.PathNotFound);
					}
					throw;
				}
			}
		}
		IFileDescriptor IFilingSystem.GetFileInfo(string inFolder, string fileName) {
			using (var client = BorrowClient()) {
				return client.GetFileInfo(TrueFileName(inFolder, fileName));
			}
		}
		bool IFilingSystem.IsCaseSensitive() {
			return true;
		}
		IFile IFilingSystem.Open(string inFolder, string fileName) {
			return (new FtpFile(this, inFolder, fileName));
		}
		string IFilingSystem.PathName(string folder) {
			return TrueFileName(folder);
		}
		string IFilingSystem.PathName(string folder, string fileName) {
			return TrueFileName(folder, fileName);
		}
		void IFilingSystem.Rename(string inFolder, string oldFileName, string newFileName, bool hintDoesTargetExist) {
			using (var client = BorrowClient()) {
				client.Rename(TrueFileName(inFolder, oldFileName), TrueFileName(inFolder, newFileName), hintDoesTargetExist);
			}
		}
		void IFilingSystem.SetFileWriteTime(string inFolder, string fileName, DateTime writeTime) {
			throw new NotSupportedException();
		}
		bool IFilingSystem.SetTryContiguous() {
			return false;
		}
		bool IFilingSystem.SetShadowCopy(bool doUseShadowCopy) {
			return false;
		}

		/// <summary>
		/// A null mode leaves the current setting as it is, and unknown values fall through the
		/// switch; the method returns true either way.
		/// </summary>
		public bool SetEncryptionMode(EEncryptionMode? encryptionMode) {
			if (encryptionMode != null) {
				switch (encryptionMode) {
				case EEncryptionMode.None:
					_encryptionMode = FtpEncryptionMode.None;
					break;
				case EEncryptionMode.Implicit:
					_encryptionMode = FtpEncryptionMode.Implicit;
					break;
				case EEncryptionMode.Explicit:
					_encryptionMode = FtpEncryptionMode.Explicit;
					break;
				}
			}
			return true;
		}
		public bool SetMayOverwriteReadonly(bool mayOverwriteReadonly) {
			_hintMayOverwriteReadonly = mayOverwriteReadonly;
			return true;
		}

		/// <summary>
		/// Equal times are never newer. If the server can set modified times, any gap of one second
		/// or more counts, in either direction: for example, a source 0.4 s off the target gives
		/// false, and a source 2 s older gives true. Otherwise only a strictly later source counts.
		/// </summary>
		bool IFilingSystem.IsNewerThan(DateTime source, DateTime target) {
			if (source == target) {
				return false;
			}

			if (_canSetModifiedTime == null) {
				using (var client = BorrowClient()) {
					_canSetModifiedTime = client.CanSetModifiedTime;
				}
			}
			if (_canSetModifiedTime.Value) {
				if ((source - target).TotalSeconds.Absolute() < 1.0) {
					return false;
				}
				return true;
			} else {
				return source > target;
			}
		}

		public bool SetUsername(string username) {
			_username = username;
			return true;
		}

		public bool SetPassword(string password) {
			_password = password;
			return true;
		}

		public EMode Mode { get { return _mode; } set { _mode = value; } }

		bool IFilingSystem.SetIgnoreCertificate(bool doIgnoreCertificate) {
			_doIgnoreCertificate = doIgnoreCertificate;
			return true;
		}

		internal FtpEncryptionMode EncryptionMode { get => _encryptionMode; }
		internal bool DoIgnoreCertificate { get => _doIgnoreCertificate; }


		/// <summary>
		/// An empty folder skips the separator. For example, root "\pub", folder "in" and name
		/// "a.txt" give "\pub\in\a.txt", while folder "" gives "\pub\a.txt".
		/// </summary>
		internal string TrueFileName(string inFolder, string fileName) {
			if (string.IsNullOrEmpty(inFolder)) {
				return TrueFileName(fileName);
			}
			return TrueFileName(inFolder + "\\" + fileName);
		}
		internal string TrueFileName(string fileName) {
			// An empty name resolves to the root itself. A separator is added only when neither
			// the root's end nor the name's start already has one.
			if (string.IsNullOrEmpty(fileName)) {
				return _root;
			}
			if (_root.EndsWith("\\") || fileName.StartsWith("\\")) {
				return _root + fileName;
			}
			return _root + "\\" + fileName;
		}

		/// <summary>
		/// The lock covers only the dequeue. A new client is built outside it, so other threads can
		/// borrow or return meanwhile. The pool has no upper bound: each borrow that finds the
		/// queue empty creates another client.
		/// </summary>
		internal BorrowedFtpClient BorrowClient() {
			lock (_clients) {
				if (_clients.Count > 0) {
					return _clients.Dequeue().BorrowedFrom(this);
				}
			}
			return new BorrowedFtpClient(this, _server, _username, _password, this);
		}
		void BorrowedFtpClient.ILender.Return(BorrowedFtpClient ftpClient) {
			lock (_clients) {
				_clients.Enqueue(ftpClient);
			}
		}
		public void Dispose() {
			if (_clients != null) {
				lock (_clients) {
					while (_clients.Count > 0) {
						// Each idle client is detached with BorrowedFrom(null) and then disposed
						// by the using block. Clients still on loan are not in the queue and are
						// not touched here.
						using (var client = _clients.Dequeue().BorrowedFrom(null)) {
						}
					}
				}
				_clients = null;
			}
		}

	}
}
