/*
 * Shows copy-engine progress on the console and can append messages to a log file. Summary counts
 * from the engine redraw one console line in place, and a spinner is added once a second has
 * passed since the last full line. Detail and explanation callbacks print whole lines through
 * ShowAndLog, which also writes them to a log file opened on first use. Each whole line overwrites
 * the current progress line and ends it, so the next summary update starts a fresh line. Dispose
 * closes the log and ends any unfinished progress line.
 */
using System;
using System.Text;
using Evlavia.CopyEngine;
using System.IO;
using static DradaRio.Args;

namespace DradaRio
  {
  internal class Output : IProgressSummary, IProgressDetail, IProgressExplained, IDisposable
    {
    Args.EOutput _filter;

    /// <summary>
    /// Text currently on the unfinished console line, or null when the cursor is at the start of a
    /// fresh line. ShowProgressLine compares new text against it.
    /// </summary>
    string _progressSummaryLine = null;

    /// <summary>
    /// Spinner step, cycled through 1 to 4.
    /// </summary>
    int _aliveType = 0;
    StringBuilder _outputBuffer = new StringBuilder();
    /// <summary>
    /// The spinner appears only after this moment, and Show moves the moment a second ahead each
    /// time it prints a whole line.
    /// </summary>
    DateTime _nextShowWirlyThingAfter;
    public bool WirlyThingEnabled { get; set; } = true;
    bool _shownWirlyThing = false;
    string _logFileName;
    StreamWriter _logFile = null;

    public Output (Args.EOutput filter, string logFileName)
      {
      _filter = filter;
      _nextShowWirlyThingAfter = DateTime.Now.AddSeconds(1d);
      _logFileName = logFileName;
      }

    void Close ()
      {
      if (_logFile != null)
        {
        _logFile.Flush();
        _logFile.Close();
        _logFile = null;
        }
      if (_progressSummaryLine != null)
        {
        // Moves back over the spinner glyph and blanks it with a space.
        if (_shownWirlyThing)
          {
          Console.WriteLine ("\b ");
          _shownWirlyThing = false;
          }
        }
      if (_progressSummaryLine != null)
        {
        Console.WriteLine ();
        _progressSummaryLine = null;
        }
      }
    public void Dispose()
      {
      Close();
      }

    void ShowProgressLine (string show)
      {
      if (_progressSummaryLine == null)
        Console.Write (show);
      else
        {
        // Work out the common prefix
        int common = 0;
        // Length of the shared start. For example, "Folders 1/10  Files 5/20" and "Folders 1/10
        // Files 6/20" share 20 characters.
        while (common < _progressSummaryLine.Length  &&  common < show.Length  &&  _progressSummaryLine[common] == show[common])
          common++;
        // The whole line is redrawn after a carriage return only when the new text is at least as
        // long as the old one, so it covers every old character, and less than half of it is
        // shared. Otherwise only the differing tail is rewritten, which in the example above means
        // four backspaces followed by "6/20".
        if (show.Length >= _progressSummaryLine.Length  &&  common < show.Length/2)
          {
          // write the new line
          Console.Write ('\r');
          Console.Write (show);
          }
        else
          {
          // Rewind the end of the line to the common character.
          for (int i=common; i<_progressSummaryLine.Length; i++)
            Console.Write ('\b');
          // Write the new trailing part of the line
          for (int i=common; i<show.Length; i++)
            Console.Write (show [i]);
          // and erase any trailing whitespace
          int extraChars = _progressSummaryLine.Length - show.Length;
          // When the new text is shorter, for example after the spinner's " -" is dropped, the
          // extra columns are overwritten with spaces and the cursor is moved back to the end of
          // the new text.
          if (extraChars > 0)
            {
            for (int i=0; i<extraChars; i++)
              Console.Write (' ');
            for (int i=0; i<extraChars; i++)
              Console.Write ('\b');
            }
          }
        }
      _progressSummaryLine = show;
      }
    internal void Show (string textLine)
      {
      // The message overwrites the progress line using the same comparison, then the line is ended
      // and the progress state is reset.
      ShowProgressLine (textLine);
      Console.Write ('\n');
      _progressSummaryLine = null;
      _shownWirlyThing = false;
      _nextShowWirlyThingAfter = DateTime.Now.AddSeconds (1d);
      }
    void ShowAndLog (string textLine)
      {
      if (!string.IsNullOrEmpty (_logFileName))
        {
        if (_logFile == null)
          _logFile = File.AppendText(_logFileName);
        _logFile.WriteLine (textLine);
        }
      Show (textLine);
      }
    #region "IProgressSummary"
    void IProgressSummary.ProgressUpdate (int filesConsidered, int totalFilesToConsider, int foldersConsidered, int totalFoldersToConsider, int errorCount)
      {
      _outputBuffer.Clear();
      _outputBuffer.Append ("Folders ");
      // The #,##0 format adds group separators for the current culture; for example, 12345 shows
      // as 12,345 where the separator is a comma.
      _outputBuffer.Append (foldersConsidered.ToString ("#,##0"));
      _outputBuffer.Append ("/");
      _outputBuffer.Append (totalFoldersToConsider.ToString ("#,##0"));
      _outputBuffer.Append ("  Files ");
      _outputBuffer.Append (filesConsidered.ToString ("#,##0"));
      _outputBuffer.Append ("/");
      _outputBuffer.Append (totalFilesToConsider.ToString ("#,##0"));
      if (errorCount>0)
        {
        _outputBuffer.Append ("  Errors ");
        _outputBuffer.Append (errorCount.ToString ("#,##0"));
        }
      if (WirlyThingEnabled  &&  DateTime.Now > _nextShowWirlyThingAfter)
        {
        _outputBuffer.Append (' ');
        // (0 % 4) + 1 and (4 % 4) + 1 are both 1, so successive updates cycle the glyph through -,
        // \, | and /.
        _aliveType = (_aliveType % 4) + 1;
        switch (_aliveType)
          {
          case 1: _outputBuffer.Append ('-'); break;
          case 2: _outputBuffer.Append ('\\'); break;
          case 3: _outputBuffer.Append ('|'); break;
          case 4: _outputBuffer.Append ('/'); break;
          }
        _shownWirlyThing = true;
        }
      ShowProgressLine(_outputBuffer.ToString());
      }
    #endregion
    #region "IProgressDetail"
    static string TidyFileName (string fileName)
      {
      // Removes Windows extended-length prefixes: \\?\UNC\server\share becomes \\server\share, and
      // \\?\C:\x becomes C:\x. The UNC form is replaced first so that its prefix is not left half
      // removed.
      return fileName.Replace ("\\\\?\\UNC\\", "\\\\").Replace("\\\\?\\", null);
      }
    void IProgressDetail.CopyProgressing (IProgressMessage progress)
      {
      switch (progress.ProgressType)
        {
        case EProgressType.Error:
          if (string.IsNullOrEmpty (progress.PathName))
            ShowAndLog ("Error: " + progress.ErrorText);
          else
            ShowAndLog ("Error: " + progress.ErrorText + " on " + TidyFileName(progress.PathName));
          break;
        case EProgressType.WarningCompensating:
          if (string.IsNullOrEmpty (progress.PathName))
            ShowAndLog ("Recovering: " + progress.ErrorText);
          else
            ShowAndLog ("Recovering: " + progress.ErrorText + " on " + TidyFileName(progress.PathName));
          break;
        case EProgressType.FileCopyStarted:
          ShowAndLog ("Copying " + TidyFileName(progress.PathName));
          break;
        case EProgressType.FileCopyCompleted:
          break;
        case EProgressType.ScanningFolder:
          // Scanning lines are printed only under Verbose, which is checked here as well as in
          // IsListeningFor.
          if (_filter == Args.EOutput.Verbose)
            ShowAndLog ("Scanning " + TidyFileName(progress.PathName));
          break;
        case EProgressType.DeletingFile:
          ShowAndLog ("Deleting " + TidyFileName(progress.PathName));
          break;
        case EProgressType.DeletingFolder:
          ShowAndLog ("Deleting " + TidyFileName(progress.PathName));
          break;
        case EProgressType.MovedFile:
          ShowAndLog ("Moved " + TidyFileName(progress.PathName));
          break;
        case EProgressType.UnexpectedDestinationFile:
          ShowAndLog ("Redundant file " + TidyFileName(progress.PathName));
          break;
        case EProgressType.UnexpectedDestinationFolder:
          ShowAndLog ("Redundant folder " + TidyFileName(progress.PathName));
          break;
        case EProgressType.VerboseDetail:
          if (string.IsNullOrEmpty (progress.PathName))
            ShowAndLog (progress.ErrorText);
          else
            ShowAndLog (progress.ErrorText + " on " + TidyFileName(progress.PathName));
          break;
        default:
          // Any type without its own message prints its enum name followed by the path.
          ShowAndLog (progress.ProgressType.ToString() + " " + TidyFileName(progress.PathName));
          break;
        }
      }

    bool IProgressDetail.IsListeningFor (EProgressType progressType)
      {
      // Summary and Files give the same answers here. FileCopyStarted is requested even under
      // None, and any type not listed returns false.
      switch (progressType)
        {
        case EProgressType.MovedFile:  return _filter != Args.EOutput.None;
        case EProgressType.DeletingFile:  return _filter != Args.EOutput.None;
        case EProgressType.DeletingFolder: return _filter != Args.EOutput.None;
        case EProgressType.FileCopyCompleted:   return false;
        case EProgressType.FileCopyStarted:   return true;
        case EProgressType.ScanningFolder: return _filter == Args.EOutput.Verbose;
        case EProgressType.UnexpectedDestinationFile: return _filter == Args.EOutput.Verbose;
        case EProgressType.UnexpectedDestinationFolder:  return _filter == Args.EOutput.Verbose;
        case EProgressType.WarningCompensating:  return _filter != Args.EOutput.None;
        case EProgressType.VerboseDetail:  return _filter == Args.EOutput.Verbose;
        default: return false;
        }
      }
    #endregion

    #region "IProgressExplained"
    void IProgressExplained.DestinationFileMissing (string pathName)
      {
      ShowAndLog ("Destination file missing: " + TidyFileName(pathName));
      }
    void IProgressExplained.IsNewerThan (string pathName, DateTime sourceDateStamp, DateTime targetDateStamp)
      {
      // Both timestamps are printed to the millisecond, so stamps that differ by less than a
      // second can still be told apart.
      ShowAndLog ("Source file " + TidyFileName(pathName) + " is newer " + sourceDateStamp.ToString ("yyyy-MM-dd HH:mm:ss.fff") + " than " + targetDateStamp.ToString ("yyyy-MM-dd HH:mm:ss.fff"));
      }
    void IProgressExplained.HasDifferentSize (string pathName, long sourceSize, long targetSize)
      {
      ShowAndLog ("Source file " + TidyFileName(pathName) + " size " + sourceSize.ToString() + " different to " + targetSize.ToString());
      }
    #endregion
    }
  }
