using System;
using Evlavia.CopyEngine.FilingSystem.Disk;
using Evlavia.CopyEngine.FilingSystem.FTP;

namespace Evlavia.CopyEngine.FilingSystem
{
  /// <summary>
  /// Creates the filing system a root names: ftp://host/path gives FTP, anything else the disk.
  /// </summary>
  public static class FilingSystemMain
  {
    public static IFilingSystem Create(string root)
    {
      if (root.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
      {
        var uri = new Uri(root);
        return new FtpFilingSystem(uri.Host, Uri.UnescapeDataString(uri.AbsolutePath), null, null);
      }
      return new DiskFilingSystem(root);
    }
  }
}
