/*
 * The start: reads the arguments, shows the usage, sets each filing system up from the switches
 * of its side, runs the copy engine with Output's progress interfaces as the output level asks,
 * and exits non-zero after any error.
 */
using System;
using Evlavia.CopyEngine;
using Evlavia.CopyEngine.FilingSystem;
using Evlavia.CopyEngine.FilingSystem.FTP;
using Evlavia.Diagnostics;
using Evlavia.Diagnostics.Console;
using Evlavia.Diagnostics.LogFile;

namespace DradaRio
  {
  static class Program
    {
    const string Usage = @"Copies or mirrors a folder tree; either side is a folder or ftp://host/path.

Usage: DradaRio <source> <destination> [switches] [patterns]

  /h               Show this help.
  /sub             Include subfolders.
  /newer           Copy only files missing in the destination or newer in the source.
  /ifdifferent     Copy only files missing or differing in size or modified time.
  /delete          Delete destination files and folders that the source lacks.
  /readonly        Replace or delete read-only destination files.
  /continue        Carry on after an error (by default the first error stops the run).
  /threads:N       Copy on N threads at once (1 to 7).
  /o:n|s|f|v       Output: none, summary (default), files or verbose.
  /log:file        Append the lines shown to a file.
  /error:file      Append each error to a file.
  /quiet           No spinner on the progress line.
  /echo            Echo each argument as it is read.
  /source          The switches that follow apply to the source.
  /destination     The switches that follow apply to the destination.

Switches for a side (after /source or /destination):
  /username:name   FTP user name.
  /password:word   FTP password.
  /passive         FTP passive data connections.
  /active          FTP active data connections.
  /auto            FTP data connection chosen automatically (default).
  /explicit        FTPS by AUTH TLS.
  /implicit        FTPS with TLS from the start (port 990).
  /ignorecertificate  Accept any server certificate.
  /retries:N       Retry a failing FTP read or listing N times (1 to 9).
  /zip[:password]  Each file is stored as name.zip holding the file (encrypted with a password).
  /contiguous      Preallocate space before writing.
  /shadow          Read the source through a volume snapshot (source only).

Patterns (* is a wildcard, R: makes the rest a regular expression, a trailing \ means folders):
  -pattern         Skip matching source files (-pattern\ folders).
  #pattern         Skip matching files on both sides (#pattern\ folders).
  +pattern         Copy only the matching source files.
  ^pattern         Move matching files: delete them from the source once copied.
  !pattern         Always delete matching destination files that the source lacks (!pattern\ folders).";

    /// <summary>
    /// Returns 0 on success and 1 in these cases: the arguments had errors, either side could not
    /// be opened, the engine counted any error, the run was cancelled, or an exception escaped.
    /// Help alone exits 0 unless reading the arguments also failed.
    /// </summary>
    static int Main ()
      {
      DiagnosticsConsoleOutput.Register ();
      Args args = new Args ();
      if (args.ShowHelp)
        {
        Console.WriteLine (Usage);
        // Help is shown even when reading the arguments failed, but the exit code still reports
        // that failure.
        return args.HaveErrored ? 1 : 0;
        }
      if (args.HaveErrored)
        return 1;
      // The error log is registered only when /error gave a name; an empty name counts as none.
      if (!string.IsNullOrEmpty (args.ErrorLogFile))
        DiagnosticLogFile.Register (args.ErrorLogFile);
      // Setting e.Cancel keeps the process alive after Ctrl+C. The flag reaches the engine because
      // args is also its settings, so its Cancelled check stops new work and Main then exits 1.
      Console.CancelKeyPress += (sender, e) =>
        {
        e.Cancel = true;
        args.Cancelled = true;
        };

      // Both are declared outside the try, so the finally disposes whichever side was opened even
      // when the second Open throws or returns null.
      IFilingSystem source = null;
      IFilingSystem target = null;
      try
        {
        source = Open (args.Source, "source", args);
        target = Open (args.Target, "destination", args);
        // Open has already printed which switch was refused.
        if (source == null  ||  target == null)
          return 1;
        using (Output output = new Output (args.Output, args.LogFile) { WirlyThingEnabled = !args.BeQuiet })
          {
          // The output level picks the sinks. With /o:s, output serves only as the summary. With
          // /o:f it is also the per-file detail. With /o:v it is also the explanations. The >=
          // test relies on Files ranking below Verbose in Args.EOutput.
          FileCopyEngine engine = new FileCopyEngine (args, source, target,
            args.Output == Args.EOutput.None ? null : output,
            args.Output >= Args.EOutput.Files ? output : null,
            args.Output == Args.EOutput.Verbose ? output : null);
          // Any counted error or a cancellation gives exit code 1.
          return engine.Run () > 0  ||  args.Cancelled ? 1 : 0;
          }
        }
      catch (Exception e)
        {
        // Exceptions from creating a filing system or from the engine are logged and become exit
        // code 1.
        BriansDiagnostics.LogError (e);
        return 1;
        }
      finally
        {
        source?.Dispose ();
        target?.Dispose ();
        }
      }

    // Sets a filing system up from its side's switches; null when it cannot take one of them.
    static IFilingSystem Open (Args.ArgTarget side, string sideName, Args args)
      {
      // Retries and the read-only setting go to every kind of filing system unconditionally; Mode
      // is set only when the root gave an FTP one.
      IFilingSystem filingSystem = FilingSystemMain.Create (side.Root);
      if (filingSystem is FtpFilingSystem ftp)
        ftp.Mode = side.Mode;
      filingSystem.SetRetries (side.Retries);
      filingSystem.SetMayOverwriteReadonly (args.OverwriteReadonly);
      // Each switch that was given is applied in turn. The || chain stops at the first refused
      // switch, so only that one is reported. For example, if SetShadowCopy returns false for an
      // FTP destination, the output is "Cannot use /shadow on the destination '…'" and Open
      // returns null.
      if (Refuses (side.Username != null, () => filingSystem.SetUsername (side.Username), "/username", sideName, side)
       || Refuses (side.Password != null, () => filingSystem.SetPassword (side.Password), "/password", sideName, side)
       || Refuses (side.EncryptionMode != null, () => filingSystem.SetEncryptionMode (side.EncryptionMode), "/explicit or /implicit", sideName, side)
       || Refuses (side.IgnoreCertificate, () => filingSystem.SetIgnoreCertificate (true), "/ignorecertificate", sideName, side)
       || Refuses (side.Contiguous, () => filingSystem.SetTryContiguous (), "/contiguous", sideName, side)
       || Refuses (side.ShadowCopy, () => filingSystem.SetShadowCopy (true), "/shadow", sideName, side))
        {
        // Disposed here because the caller only disposes what Open returns.
        filingSystem.Dispose ();
        return null;
        }
      return filingSystem;
      }

    /// <summary>
    /// True only when the switch was given and its setter returned false; for a switch not given,
    /// the setter is never called.
    /// </summary>
    static bool Refuses (bool given, Func<bool> set, string switchName, string sideName, Args.ArgTarget side)
      {
      if (!given  ||  set ())
        return false;
      Console.Error.WriteLine ("Cannot use " + switchName + " on the " + sideName + " '" + side.Root + "'.");
      return true;
      }
    }
  }
