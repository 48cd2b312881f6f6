/*
 * Reads and writes one file on an FTP filing system, either as raw bytes or as a single-entry zip
 * archive. A client is borrowed from the owning FtpFilingSystem on first use and kept in a field.
 * Write and Zip release that client after the upload and timestamp, while OpenReader and OpenZip
 * keep it and their streams until Dispose.
 */
using Evlavia.Extensions;

using FluentFTP;

using ICSharpCode.SharpZipLib.Zip;

using System;
using System.IO;

namespace Evlavia.CopyEngine.FilingSystem.FTP
{
  internal class FtpFile: IFile, IDisposable
  {
    private FtpFilingSystem _ftpFilingSystem;
    private string _pathName;
    private string _fileName;

    /// <summary>
    /// Cached so that repeated BorrowFtpClient calls within one operation reuse one client instead
    /// of borrowing again.
    /// </summary>
    private BorrowedFtpClient _borrowedFtpClient = null;
    private Stream _readStream = null;
    private ZipInputStream _readZip = null;
    private SubStream _subStream = null;

    internal FtpFile(FtpFilingSystem ffs, string inFolder, string fileName)
    {
      _ftpFilingSystem = ffs;
      _pathName = inFolder;
      _fileName = fileName;
    }

    private BorrowedFtpClient BorrowFtpClient()
    {
      if (_borrowedFtpClient == null)
      {
        _borrowedFtpClient = this._ftpFilingSystem.BorrowClient();
      }
      return _borrowedFtpClient;
    }

    private void ReleaseFtpClient() {
      if (_borrowedFtpClient != null)
      {
        ((IDisposable)_borrowedFtpClient).Dispose();
        _borrowedFtpClient = null;
      }
    }

    public Stream OpenReader()
    {
      this._readStream = BorrowFtpClient().OpenRead(PathName());
      return _readStream;
    }

    public Stream OpenZip(string password)
    {
      var inStream = OpenReader();
      this._readZip = new ZipInputStream(inStream);
      this._readZip.Password = password;

      var entry = _readZip.GetNextEntry();
      if (entry == null)
      {
        this.CloseStream();
        return null;
      }
      // Only the first entry is read, and the file name must end with that entry's name plus
      // ".zip", ignoring case, so entry "data.csv" passes for "Data.CSV.zip" but not for
      // "other.zip".
      string expectedEntryName = entry.Name;
      expectedEntryName += ".zip";
      if (!this._fileName.EndsWith(expectedEntryName, StringComparison.OrdinalIgnoreCase))
      {
        this.CloseStream();
        return null; // Avoid opening zip files beginning with other name.
      }

      this._subStream = new SubStream(_readZip, 0, entry.Size, true);
      return _subStream;
    }

    public String PathName()
    {
      return _ftpFilingSystem.TrueFileName(_pathName, _fileName);
    }

    void IFile.Write(Stream content, long hintSize, DateTime hintLastModified)
    {
      using (var strm = BorrowFtpClient().OpenWrite(PathName()))
      {
        strm.SetLength(hintSize);
        strm.CopyFrom(content);
        strm.Close();
      }
      // The timestamp is set only after the upload stream is closed, and the client is then
      // released so a later call borrows afresh.
      BorrowFtpClient().SetModifiedTime(PathName(), hintLastModified);
      ReleaseFtpClient();
    }

    void IFile.Zip(Stream content, string name, long hintSize, DateTime hintLastModified, string password)
    {
      using (Stream strm = BorrowFtpClient().OpenWrite(PathName()))
      {
        strm.SetLength(hintSize);
        using (var zip = new ZipOutputStream(strm))
        {
          if (!string.IsNullOrEmpty(password))
          {
            zip.Password = password;
          }
          zip.SetLevel(6); // Don't need max.
          // This also keeps strm open after the zip stream is disposed, which the SetLength below
          // needs.
          zip.IsStreamOwner = false; // Avoid closing the strm for several files.

          var entry = new ZipEntry(name)
          {
            DateTime = hintLastModified,
            Size = hintSize
          };
          zip.PutNextEntry(entry);

          content.CopyTo(zip);
        }
        // hintSize is the uncompressed length, so the file is cut back to the compressed bytes
        // actually written.
        strm.SetLength(strm.Position);
        strm.Close();
      }
      BorrowFtpClient().SetModifiedTime(PathName(), hintLastModified);
      ReleaseFtpClient();
    }

    void CloseStream()
    {

      // Wrappers close from the outermost inward, and each field is nulled so that a second call
      // does nothing.
      if (this._subStream != null)
      {
        this._subStream.Close();
        this._subStream.Dispose();
        this._subStream = null;
      }

      if (this._readZip != null)
      {
        this._readZip.Close();
        this._readZip.Dispose();
        this._readZip = null;
      }

      if (this._readStream != null)
      {
        this._readStream.Close();
        this._readStream.Dispose();
        this._readStream = null;
      }
    }

    private void Dispose(bool calledFromDisposeAndNotFinalize)
    {
      // From the finalizer, the streams and client are left alone and only the field is cleared,
      // because they may already be finalized.
      if (calledFromDisposeAndNotFinalize)
      {
        CloseStream();
      }

      if (this._borrowedFtpClient != null)
      {
        if (calledFromDisposeAndNotFinalize)
        {
          ReleaseFtpClient();
        }
        this._borrowedFtpClient = null;
      }
    }

    void IDisposable.Dispose()
    {
      this.Dispose(true);
    }

    ~FtpFile()
    {
      this.Dispose(false);
    }
  }
}
