/*
 * Holds settings shared by the disk and FTP filing systems: which kind this one is, an optional
 * listener for recovery reports, and a retry count.
 */
using Evlavia.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using System;
using Evlavia.CopyEngine.FilingSystem.FTP;

namespace Evlavia.CopyEngine.FilingSystem
{
  public enum EIOType
  {
    Disk,
    FTP
  }

  public class FilingSystemCommon
  {
    private IReportRecovering _reportRecoveringTo;
    private int _numberOfRetries;
    private EIOType _ioType;

    protected FilingSystemCommon(EIOType ioType)
    {
      this._ioType = ioType;
    }

    internal void CompensatingFor(String what, String pathName = null)
    {
      // With no listener set, the report is dropped silently.
      if(_reportRecoveringTo != null)
      {
        _reportRecoveringTo.CompensatingFor(what, pathName);
      }
    }

    public void SetReportRecovering(IReportRecovering reportRecoveringTo)
    {
      _reportRecoveringTo = reportRecoveringTo;
    }

    public bool SetRetries(int? numberOfRetries)
    {
      // A null leaves the previous count in place, which is 0 until first set, and the result is
      // true in every case.
      if(numberOfRetries.HasValue)
      {
        _numberOfRetries = numberOfRetries.Value;
      }
      return true;
    }

    public int NumberOfRetries { get => _numberOfRetries;}
  }
}
