using Evlavia.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using System;
using Evlavia.CopyEngine.FilingSystem.FTP;
using Evlavia.CopyEngine.FilingSystem.Local;
using Evlavia.CopyEngine.FilingSystem.Share;

namespace Evlavia.CopyEngine.FilingSystem
{
  public class FilingSystemCommon
  {
    private IReportRecovering _reportRecoveringTo;
    private int _numberOfRetries;

    protected FilingSystemCommon(int numberOfRetries)
    {
      this._numberOfRetries = numberOfRetries;
    }

    internal void CompensatingFor(String what, String pathName = null)
    {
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
      if(numberOfRetries.HasValue)
      {
        _numberOfRetries = numberOfRetries.Value;
      }
      return true;
    }

    public int NumberOfRetries { get => _numberOfRetries;}
  }
}
