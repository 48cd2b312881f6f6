/*
 * Wraps one FluentFTP connection that an ILender hands out. Disposing a client with a lender
 * returns it to that lender; disposing one with no lender disconnects it. Each connection is built
 * from the owning FtpFilingSystem's mode, encryption and certificate settings. When a listing or a
 * read fails to open, the connection is rebuilt and the call is retried up to NumberOfRetries
 * times, each retry reported through CompensatingFor. EnumerateFiles turns a listing into
 * FtpFileDescriptor objects one item at a time, and FtpCodes classifies FTP reply codes.
 */
using Evlavia.Extensions;
using FluentFTP;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;

namespace Evlavia.CopyEngine.FilingSystem.FTP
{

  internal class BorrowedFtpClient: IDisposable
  {
    internal interface ILender
    {
      void Return(BorrowedFtpClient ftpClient);
    }

    /// <summary>
    /// Null when the client is not on loan; BorrowedFrom sets it again when the client is handed
    /// out once more.
    /// </summary>
    private ILender _lender;
    private FtpFilingSystem _ftpFilingSystem;
    private string _host;
    private string _username;
    private string _password;

    private FtpClient _ftpClient = null;

    internal BorrowedFtpClient(ILender lender, string host, string username, string password, FtpFilingSystem ftpFilingSystem)
    {
      this._lender = lender;
      this._ftpFilingSystem = ftpFilingSystem;
      this._host = host;
      this._username = username;
      this._password = password;
      this.OpenResetFtpClient();
    }

    /// <summary>
    /// Used both by the constructor and by every retry. Any existing connection is closed first,
    /// and the settings are read again from the filing system each time.
    /// </summary>
    private void OpenResetFtpClient()
    {
      if (_ftpClient != null)
      {
        this._ftpClient.Disconnect();
        this._ftpClient.Dispose();
        this._ftpClient = null;
      }
      this._ftpClient = new FtpClient(_host, _username, _password);
      this._ftpClient.SocketKeepAlive = true;
      this._ftpClient.EnableThreadSafeDataConnections = false;
      // Active maps to AutoActive; Passive and every other mode, including the /auto default, map
      // to AutoPassive.
      switch (_ftpFilingSystem.Mode)
      {
        case FtpFilingSystem.EMode.Active:
          this._ftpClient.DataConnectionType = FtpDataConnectionType.AutoActive;
          break;
        case FtpFilingSystem.EMode.Passive:
          this._ftpClient.DataConnectionType = FtpDataConnectionType.AutoPassive;
          break;
        default:
          this._ftpClient.DataConnectionType = FtpDataConnectionType.AutoPassive;
          break;
      }
      this._ftpClient.EncryptionMode = _ftpFilingSystem.EncryptionMode;
      // Implicit FTPS is limited to TLS 1.2 and 1.3.
      if (this._ftpClient.EncryptionMode == FtpEncryptionMode.Implicit)
      {
        this._ftpClient.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
      }
      if (_ftpFilingSystem.DoIgnoreCertificate)
      {
        // With /ignorecertificate, this handler accepts every server certificate.
        this._ftpClient.ValidateCertificate += (FtpClient control, FtpSslValidationEventArgs e) => {
          e.Accept = true;
        };
      }
      this.TryConnecting();
    }

    // When implicit FTPS times out, fall back to explicit mode.
    private void TryConnecting()
    {
      try
      {
        // After the mode is switched to Explicit, a second timeout is rethrown, so this recursion
        // runs at most once.
        this._ftpClient.Connect();
      }
      catch (TimeoutException)
      {
        if (this._ftpClient.EncryptionMode == FtpEncryptionMode.Implicit)
        {
          this._ftpFilingSystem.CompensatingFor("Implicit FTPS timed out. Falling back on Explicit.");
          this._ftpClient.EncryptionMode = FtpEncryptionMode.Explicit;
          this.TryConnecting();
          return;
        }
        throw;
      }
      catch (FtpSecurityNotAvailableException e)
      {
        // A server without FTPS is reported with FluentFTP's message wrapped in a plain Exception.
        throw new Exception("FTPS not supported by server (" + e.Message + ")");
      }
      catch (AuthenticationException)
      {   // Note: some FTP servers interrupt connection when receiving wrong password
        throw;
      }
    }

    internal BorrowedFtpClient BorrowedFrom(ILender lender)
    {
      this._lender = lender;
      return this;
    }

    /// <summary>
    /// The lender is cleared before Return, so one Dispose returns the client only once; a later
    /// Dispose with no new lender closes the connection.
    /// </summary>
    void IDisposable.Dispose()
    {
      if(_lender != null)
      {
        var lender = this._lender;
        this._lender = null;
        lender.Return(this);
      }
      else
      {
        this._ftpClient.Disconnect();
        this._ftpClient.Dispose();
        this._ftpClient = null;
      }
    }

    internal void DeleteFile(string pathName)
    {
      _ftpClient.DeleteFile(pathName);
    }
    internal void DeleteFolder(string pathName)
    {
      _ftpClient.DeleteDirectory(pathName);
    }
    internal bool DoesDirectoryExist(string pathName)
    {
      return _ftpClient.DirectoryExists(pathName);
    }
    internal void CreateDirectory(string pathName)
    {
      _ftpClient.CreateDirectory(pathName);
    }

    internal IEnumerable<IFileDescriptor> EnumerateFiles(string inFolder)
    {
      return TryEnumerateFiles(inFolder, _ftpFilingSystem.NumberOfRetries);
    }

    /// <summary>
    /// GetListing runs inside the try, so listing failures are caught here rather than during
    /// enumeration. With NumberOfRetries at 2 there are up to three attempts, each retry on a fresh
    /// connection.
    /// </summary>
    internal IEnumerable<IFileDescriptor> TryEnumerateFiles(string inFolder, int maxRetries)
    {
      try
      {
        return new EnumerateFiles(_ftpClient.GetListing(inFolder));
      }
      catch (Exception e)
      {
        if (maxRetries > 0)
        {
          _ftpFilingSystem.CompensatingFor(e.Message, inFolder);
          this.OpenResetFtpClient();
          return this.TryEnumerateFiles(inFolder, maxRetries - 1);
        }
        throw;
      }
    }

    internal IFileDescriptor GetFileInfo(string pathName)
    {
      var ftpListItem = _ftpClient.GetObjectInfo(pathName, false);
      if(ftpListItem == null)
      {
        return null;
      }
      return new FtpFileDescriptor(ftpListItem);
    }

    internal string WorkingDirectory
    {
      get
      {
        return this._ftpClient.GetWorkingDirectory();
      }
      set
      {
        this._ftpClient.SetWorkingDirectory(value);
      }
    }

    internal Stream OpenRead(string pathName)
    {
      return TryOpenReadOf(pathName, _ftpFilingSystem.NumberOfRetries);
    }

    /// <summary>
    /// Only opening the stream is retried; failures while reading it are not.
    /// </summary>
    private Stream TryOpenReadOf(string pathName, int maxRetries)
    {
      try
      {
        var stream = new ActionStream(_ftpClient.OpenRead(pathName));
        // After the data stream closes, FluentFTP needs GetReply to read the transfer's final
        // reply before the control connection can take the next command.
        stream.OnClose.Add(() => {
          _ftpClient.GetReply();
        });
        return stream;
      }
      catch (Exception e)
      {
        if (maxRetries > 0)
        {
          _ftpFilingSystem.CompensatingFor(e.Message, pathName);
          this.OpenResetFtpClient();
          return this.TryOpenReadOf(pathName, maxRetries - 1);
        }
        throw;
      }
    }

    /// <summary>
    /// Unlike reads, opening for writing is not retried.
    /// </summary>
    internal Stream OpenWrite(string pathName)
    {
      var stream = new ActionStream(_ftpClient.OpenWrite(pathName, FtpDataType.Binary));
      stream.OnClose.Add(() => {
        _ftpClient.GetReply();
      });
      return stream;
    }

    /// <summary>
    /// When the target is hinted to exist, it is deleted first, and a failure there is ignored. If
    /// the rename is still refused with 553, the target is deleted and the rename tried once more.
    /// </summary>
    internal void Rename(string oldName, string newName, bool hintDoesTargetExist = false)
    {
      if(hintDoesTargetExist)
      {
        try
        {
          _ftpClient.DeleteFile(newName);
        }
        catch (Exception) { }
      }

      try
      {
        _ftpClient.Rename(oldName, newName);
      }
      catch (FtpCommandException e)
      {
        if (e.IsFileNameNotAllowed())
        {
          _ftpClient.DeleteFile(newName);
          _ftpClient.Rename(oldName, newName);
          return;
        }
        throw;
      }
    }

    /// <summary>
    /// True when the server announced MFMT among its capabilities.
    /// </summary>
    internal bool CanSetModifiedTime { get => this._ftpClient.Capabilities.Contains(FtpCapability.MFMT); }

    /// <summary>
    /// Does nothing on servers without MFMT. The time is sent as UTC.
    /// </summary>
    internal void SetModifiedTime(string pathName, DateTime newLastModifiedTime)
    {
      if (this.CanSetModifiedTime)
      {
        _ftpClient.SetModifiedTime(pathName, newLastModifiedTime.ToUniversalTime());
      }
    }
  }

  /// <summary>
  /// Serves as both the listing and its enumerator. GetEnumerator hands out a fresh instance over
  /// the same array, so each loop starts at index -1 and one loop's Dispose does not clear
  /// another's array.
  /// </summary>
  internal class EnumerateFiles: IEnumerable<IFileDescriptor>, IEnumerator<IFileDescriptor>, IEnumerator
  {
    private FtpListItem[] _files;
    private int _index;
    private FtpFileDescriptor _fileDescriptor = null;

    internal EnumerateFiles(FtpListItem[] files)
    {
      _files = files;
      _index = -1;
    }

    ~EnumerateFiles()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
    }

    protected void Dispose(bool calledFromDisposeAndNotFinalize)
    {
      Close();
    }

    private void Close()
    {
      if (_files != null)
      {
        _files = null;
      }
    }

    // Each loop gets its own enumerator, so one loop's Dispose leaves the listing whole for the next.
    public IEnumerator<IFileDescriptor> GetEnumerator()
    {
      return new EnumerateFiles(_files);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return new EnumerateFiles(_files);
    }

    public IFileDescriptor Current { get => _fileDescriptor; }
    object IEnumerator.Current { get => _fileDescriptor; }

    public bool MoveNext()
    {
      _index++;
      if (_index >= _files.Length) return false;
      // A descriptor is built only when the loop reaches its item.
      _fileDescriptor = new FtpFileDescriptor(_files[_index]);
      return true;
    }

    public void Reset()
    {
      _index = -1;
      _fileDescriptor = null;
    }
  }

  public static class FtpCodes
  {
    public enum Code
    {
      Success = 200,
      FileUnavailable = 550,
      FileNameNotAllowed = 553,
    }

    /// <summary>
    /// These test the first digit of the three-digit reply: "150" is positive preliminary and "550"
    /// is permanent negative.
    /// </summary>
    public static bool IsPositivePreliminary(string code) { return code.StartsWith("1"); }
    public static bool IsPositiveCompletion(string code) { return code.StartsWith("2"); }
    public static bool IsPositiveIntermediate(string code) { return code.StartsWith("3"); }
    public static bool IsTransientNegative(string code) { return code.StartsWith("4"); }
    public static bool IsPermanentNegative(string code) { return code.StartsWith("5"); }


    /// <summary>
    /// Compares the exception's completion code with 550 (file unavailable) or 553 (file name not
    /// allowed).
    /// </summary>
    public static bool IsFileUnavailable(this FtpCommandException e) { return e.CompletionCode.AsInt() == (int)Code.FileUnavailable; }
    public static bool IsFileNameNotAllowed(this FtpCommandException e) { return e.CompletionCode.AsInt() == (int)Code.FileNameNotAllowed; }
  }

}
