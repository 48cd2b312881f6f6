/*
 * Turns the process's command-line arguments into the settings the copy engine reads. It also
 * answers the engine's per-path questions about which files and folders to skip, always delete or
 * move. The constructor walks the arguments once, left to right, and matches switches by short
 * case-insensitive prefixes. /source and /destination choose which ArgTarget the later per-side
 * switches change, pattern arguments become regex text stored in eight lists, and the first two
 * bare arguments become the two roots. Parsing stops at the first bad argument with HaveErrored
 * set, so callers check HaveErrored and ShowHelp before giving this object to the engine.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Evlavia;
using Evlavia.CopyEngine;
using Evlavia.CopyEngine.FilingSystem;
using Evlavia.CopyEngine.FilingSystem.FTP;
using Evlavia.Extensions;

namespace DradaRio
  {
  class Args : ICopyEngineSettings
    {
    /// <summary>
    /// Per-side settings. There is one instance for Source and one for Target, and each is filled
    /// by whichever of /source or /destination came last before a per-side switch. EncryptionMode
    /// and Retries stay null unless their switch was given.
    /// </summary>
    public class ArgTarget : ICopyEngineDeviceSettings
      {
      public FtpFilingSystem.EMode         Mode             { get; set; } = FtpFilingSystem.EMode.Auto;
      public bool                          IgnoreCertificate{ get; set; } = false;
      public string                        Password         { get; set; }
      public string                        Username         { get; set; }
      public string                        Root             { get; set; }
      public bool                          DoZip            { get; set; } = false;
      public string                        ZipPassword      { get; set; }
      public bool                          ShadowCopy       { get; set; } = false;
      public bool                          Contiguous       { get; set; } = false;
      public EEncryptionMode?              EncryptionMode   { get; set; }
      public int?                          Retries          { get; set; }
      }

    public enum  EOutput
      {
      None,
      Summary,
      Files,
      Verbose
      }

    /// <summary>
    /// Stays Summary unless an /o: switch sets another level.
    /// </summary>
    EOutput      output           = EOutput.Summary;

    /// <summary>
    /// Each list holds regex text built by the pattern branch of the constructor, either anchored
    /// wildcard text or a raw R: expression; the lists are read only through Matches.
    /// </summary>
    List<string> _ignoreSourceFiles   = new List<string> ();
    List<string> _ignoreSourceFolders = new List<string> ();
    List<string> _ignoreTargetFiles   = new List<string> ();
    List<string> _ignoreTargetFolders = new List<string> ();
    /// <summary>
    /// When non-empty, this list works as a whitelist: a source file that matches none of its
    /// patterns is ignored.
    /// </summary>
    List<string> _copySourceFiles     = new List<string> ();
    List<string> _moveFiles           = new List<string> ();
    List<string> _alwaysDeleteFiles   = new List<string> ();
    List<string> _alwaysDeleteFolders = new List<string> ();

    public bool  Continue         { get; set; } = false;
    public bool  ShowHelp         { get; set; } = false;
    public bool  HaveErrored      { get; set; } = false;
    public bool  BeQuiet          { get; set; } = false;
    public bool  DeleteOld        { get; set; } = false;
    public bool  Newer            { get; set; } = false;
    public bool  OverwriteReadonly{ get; set; } = false;
    public bool  ConsiderSubdirectories{ get; set; } = false;
    public bool  IfDifferent      { get; set; } = false;
    public string LogFile         { get; set; } = null;
    public string ErrorLogFile    { get; set; } = null;
    /// <summary>
    /// The /t parser keeps this between 1 and 7.
    /// </summary>
    public int   NumThreads       { get; set; } = 1;
    public ArgTarget Source       { get; } = new ArgTarget();
    public ArgTarget Target       { get; } = new ArgTarget();

    public List<string>          IgnoreSourceFiles => _ignoreSourceFiles;
    public List<string>          IgnoreSourceFolders => _ignoreSourceFolders;
    public List<string>          IgnoreTargetFiles => _ignoreTargetFiles;
    public List<string>          IgnoreTargetFolders => _ignoreTargetFolders;
    public List<string>          CopySourceFiles => _copySourceFiles;
    public List<string>          MoveFiles  => _moveFiles;
    public List<string>          AlwaysDeleteFiles  => _alwaysDeleteFiles;
    public List<string>          AlwaysDeleteFolders  => _alwaysDeleteFolders;

    public EOutput               Output { get { return output; } set { output = value; } }

    public bool                  Cancelled { get; set; } = false;
    public int                   NumberOfThreads => NumThreads;
    public bool                  DoDeleteOldFiles => DeleteOld;
    public bool                  DoSubDirectories => ConsiderSubdirectories;
    public bool                  NewerFiles => Newer;
    /// <summary>
    /// The engine stops on the first error unless /continue was given.
    /// </summary>
    public bool                  DoStopOnError => !Continue;
    public string                TemporaryCopyPostfix => ".DradaRio~";
    ICopyEngineDeviceSettings    ICopyEngineSettings.Source => Source;
    ICopyEngineDeviceSettings    ICopyEngineSettings.Target => Target;

    // A pattern is tested against the entry's name and against its path below the root.
    static bool Matches (List<string> patterns, string path, bool caseSensitive)
      {
      RegexOptions options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
      // With no backslash, LastIndexOf returns -1 and the name is the whole path; for "sub\a.tmp"
      // the name is "a.tmp".
      string name = path.Substring (path.LastIndexOf ('\\') + 1);
      // True if any pattern matches either the name or the whole path, and false for an empty
      // list. For example, "^a\.tmp$" matches "sub\a.tmp" through its name even though the full
      // path fails the anchors.
      return patterns.Exists (p => Regex.IsMatch (name, p, options)  ||  Regex.IsMatch (path, p, options));
      }
    public bool DoIgnoreFile (string filePath, bool onSource, bool caseSensitive)
      {
      // The target ignore list is filled by # patterns and also by ^ move patterns.
      if (!onSource)
        return Matches (_ignoreTargetFiles, filePath, caseSensitive);
      // On the source, a file is skipped if an ignore pattern matches it, or if + patterns exist
      // and none of them matches it.
      return Matches (_ignoreSourceFiles, filePath, caseSensitive)
          || (_copySourceFiles.Count > 0  &&  !Matches (_copySourceFiles, filePath, caseSensitive));
      }
    public bool DoIgnoreFolder (string filePath, bool onSource, bool caseSensitive)
      {
      // Folder patterns come only from - (source) and # (both sides) arguments that end in a
      // backslash.
      return Matches (onSource ? _ignoreSourceFolders : _ignoreTargetFolders, filePath, caseSensitive);
      }
    public bool DoAlwaysDeleteFile (string filePath, bool onSource, bool caseSensitive)
      {
      // Filled by ! patterns without a trailing backslash; the same list is used for either side.
      return Matches (_alwaysDeleteFiles, filePath, caseSensitive);
      }
    public bool DoAlwaysDeleteFolder (string filePath, bool onSource, bool caseSensitive)
      {
      return Matches (_alwaysDeleteFolders, filePath, caseSensitive);
      }
    public bool IsMovingSourceFile (string filePath, bool caseSensitive)
      {
      // Filled by ^ patterns. Each of these is also on the target ignore list, so DoIgnoreFile on
      // the target returns true for the same names.
      return Matches (_moveFiles, filePath, caseSensitive);
      }

    public Args ()
      {
      // get command line args
      List<string> args = Evlavia.CommandLine.Arguments.List ();
      // Fewer than two arguments cannot name both roots, so help is requested and the run is
      // marked as failed without parsing anything.
      if (args.Count < 2)
        {
        ShowHelp = true;
        HaveErrored = true;
        }
      else
        {
        // Set by /echo. Only arguments after it are printed, because the echo check runs before
        // the current argument is parsed.
        bool echoArg = false;
        // Null until /source or /destination is seen, so a per-side switch before either one is an
        // error.
        ArgTarget flagTarget = null;
        for (int i=0; i<args.Count; i++)
          {
          string arg = args [i];
          if (echoArg)
            Console.WriteLine ("Arg: " + arg);
          // Prefixes are tested in this order, so a longer prefix must come before a shorter one
          // with the same start. /ac and /au are checked before /c, /rea before /ret, and /p with
          // a colon is read as a password before plain /p means passive.
          if (arg.StartsWith ("/ac", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /active\n");
              HaveErrored = true;
              return;
              }
            flagTarget.Mode = FtpFilingSystem.EMode.Active;
            }
          else if (arg.StartsWith ("/au", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /auto\n");
              HaveErrored = true;
              return;
              }
            flagTarget.Mode = FtpFilingSystem.EMode.Auto;
            }
          else if (arg.StartsWith ("/c", StringComparison.OrdinalIgnoreCase))
            {
            // /c means continue when no side is chosen yet or when it is spelled /contin…. After
            // /source or /destination, any other /c form, such as /contiguous, sets Contiguous on
            // that side instead.
            if (flagTarget == null  ||  arg.StartsWith ("/contin", StringComparison.OrdinalIgnoreCase))
              Continue = true;
            else
              flagTarget.Contiguous = true;
            }
          else if (arg.StartsWith ("/del", StringComparison.OrdinalIgnoreCase))
            {
            // Tested before /des, so /delete and /destination are told apart by their fourth
            // character.
            DeleteOld = true;
            }
          else if (arg.StartsWith ("/des", StringComparison.OrdinalIgnoreCase))
            {
            flagTarget = Target;
            }
          else if (arg.StartsWith ("/ec", StringComparison.OrdinalIgnoreCase))
            {
            echoArg = true;
            }
          else if (arg.StartsWith ("/er", StringComparison.OrdinalIgnoreCase))
            {
            // Unlike /retries and /t, /er and /l take whatever follows the colon without checking
            // that a colon is present.
            ErrorLogFile = arg.AllTextAfter (":");
            }
          else if (arg.StartsWith ("/ex", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /explicit\n");
              HaveErrored = true;
              return;
              }
            flagTarget.EncryptionMode = EEncryptionMode.Explicit;
            }
          else if (arg.StartsWith ("/h", StringComparison.OrdinalIgnoreCase))
            {
            ShowHelp = true;
            }
          else if (arg.StartsWith ("/if", StringComparison.OrdinalIgnoreCase))
            {
            IfDifferent = true;
            }
          else if (arg.StartsWith ("/ig", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /ignorecertificate\n");
              HaveErrored = true;
              return;
              }
            flagTarget.IgnoreCertificate = true;
            }
          else if (arg.StartsWith ("/im", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /implicit\n");
              HaveErrored = true;
              return;
              }
            flagTarget.EncryptionMode = EEncryptionMode.Implicit;
            }
          else if (arg.StartsWith ("/l", StringComparison.OrdinalIgnoreCase))
            {
            LogFile = arg.AllTextAfter (":");
            }
          else if (arg.StartsWith ("/n", StringComparison.OrdinalIgnoreCase))
            {
            Newer = true;
            }
          else if (arg.StartsWith ("/q", StringComparison.OrdinalIgnoreCase))
            {
            BeQuiet = true;
            }
          else if (arg.StartsWith ("/rea", StringComparison.OrdinalIgnoreCase))
            {
            OverwriteReadonly = true;
            }
          else if (arg.StartsWith ("/ret", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /retries\n");
              HaveErrored = true;
              return;
              }
            // For example, /retries:3 sets Retries to 3 on the chosen side. A missing colon, a
            // non-number or a value outside 1–9 stops parsing.
            if (!arg.Contains (":"))
              {
              Console.Error.WriteLine ("Missing retry-count on '" + arg + "'");
              HaveErrored = true;
              return;
              }
            string retriesText = arg.AllTextAfter (":");
            if (!int.TryParse (retriesText, out int requestedRetries))
              {
              Console.Error.WriteLine ("Failed to read retry-count from '" + arg + "'");
              HaveErrored = true;
              return;
              }
            if (requestedRetries < 1  ||  requestedRetries> 9)
              {
              Console.Error.WriteLine ("Number of retries must be between 1 and 9.");
              HaveErrored = true;
              return;
              }
            flagTarget.Retries = requestedRetries;
            }
          else if (arg.StartsWith ("/sh", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source before /shadow");
              HaveErrored = true;
              return;
              }
            // /shadow is accepted only while the source is the chosen side.
            if (flagTarget == Target)
              {
              Console.Error.WriteLine ("/shadow is only applicable to the source");
              HaveErrored = true;
              return;
              }
            flagTarget.ShadowCopy = true;
            }
          else if (arg.StartsWith ("/so", StringComparison.OrdinalIgnoreCase))
            {
            flagTarget = Source;
            }
          else if (arg.StartsWith ("/su", StringComparison.OrdinalIgnoreCase))
            {
            ConsiderSubdirectories = true;
            }
          else if (arg.StartsWith ("/o", StringComparison.OrdinalIgnoreCase))
            {
            if (!arg.Contains (":"))
              {
              Console.Error.WriteLine ("Missing output type on '" + arg + "'");
              HaveErrored = true;
              return;
              }
            string outputFilter = arg.AllTextAfter (":");
            // Only the first letter of the value counts, so /o:v and /o:verbose both select
            // Verbose.
            if (outputFilter.StartsWith ("n", StringComparison.OrdinalIgnoreCase))
              output = EOutput.None;
            else if (outputFilter.StartsWith ("s", StringComparison.OrdinalIgnoreCase))
              output = EOutput.Summary;
            else if (outputFilter.StartsWith ("f", StringComparison.OrdinalIgnoreCase))
              output = EOutput.Files;
            else if (outputFilter.StartsWith ("v", StringComparison.OrdinalIgnoreCase))
              output = EOutput.Verbose;
            else
              {
              Console.Error.WriteLine ("Output flag not recognised: '" + arg + "'");
              HaveErrored = true;
              return;
              }
            }
          else if (arg.StartsWith ("/t", StringComparison.OrdinalIgnoreCase))
            {
            // Follows the same scheme as /retries, but the range is 1–7 and the value is global,
            // not per side.
            if (!arg.Contains (":"))
              {
              Console.Error.WriteLine ("Missing number of threads on '" + arg + "'");
              HaveErrored = true;
              return;
              }
            string threadString = arg.AllTextAfter (":");
            if (!int.TryParse (threadString, out int threads))
              {
              Console.Error.WriteLine ("Failed to read number of threads from '" + arg + "'");
              HaveErrored = true;
              return;
              }
            if (threads < 1  ||  threads > 7)
              {
              Console.Error.WriteLine ("Number of threads must be between 1 and 7.");
              HaveErrored = true;
              return;
              }
            NumThreads = threads;
            }
          else if (arg.StartsWith ("/p", StringComparison.OrdinalIgnoreCase)  &&  arg.Contains (':'))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /password\n");
              HaveErrored = true;
              return;
              }
            flagTarget.Password = arg.AllTextAfter (":");
            }
          else if (arg.StartsWith ("/p", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /passive\n");
              HaveErrored = true;
              return;
              }
            flagTarget.Mode = FtpFilingSystem.EMode.Passive;
            }
          else if (arg.StartsWith ("/u", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /username\n");
              HaveErrored = true;
              return;
              }
            flagTarget.Username = arg.AllTextAfter (":");
            }
          else if (arg.StartsWith ("/z", StringComparison.OrdinalIgnoreCase))
            {
            if (flagTarget == null)
              {
              Console.Error.WriteLine ("Specify /source or /destination before /zip\n");
              HaveErrored = true;
              return;
              }
            flagTarget.DoZip = true;
            // The password is reset first, so a later /z without a colon on the same side clears a
            // password given by an earlier /z:.
            flagTarget.ZipPassword = null;
            if (arg.Contains (':'))
              flagTarget.ZipPassword = arg.AllTextAfter (":");
            }
          else if ((arg.StartsWith ("-") || arg.StartsWith ("#") || arg.StartsWith ("+") || arg.StartsWith ("^"))   ||   arg.StartsWith ("!"))
            {
            // The first character chooses the lists: - ignores on the source, # ignores on both
            // sides, + copies only matches, ^ moves, and ! always deletes.
            char argType = arg [0];
            string pattern = arg.Substring (1);
            bool isFolder = false;
            // A trailing backslash marks a folder pattern and is removed before the pattern is
            // converted.
            if (pattern.EndsWith ("\\"))
              {
              pattern = pattern.Substring (0, pattern.Length-1);
              isFolder = true;
              }
            bool isRegex = pattern.StartsWith ("R:", StringComparison.OrdinalIgnoreCase);

            // After an R: prefix, the rest is used as a regex as given. Otherwise the text is
            // escaped so that only * becomes a wildcard, then anchored to the whole string; for
            // example, -*.tmp becomes ^.*\.tmp$.
            if (isRegex)
              pattern = pattern.Substring (2);
            else
              {
              pattern = Regex.Escape (pattern);
              pattern = pattern.Replace ("\\*", ".*");
              pattern = "^" + pattern + "$";
              }
            try
              {
              // A trial match makes Regex parse the pattern now, so a malformed R: expression is
              // reported here instead of failing during copying.
              Regex.IsMatch ("test", pattern);
              }
            catch (Exception)
              {
              Console.Error.WriteLine ("Ignore incorrectly formatted: '" + arg + "'");
              HaveErrored = true;
              return;
              }

            // + and ^ have no folder form, so they stop parsing with an error.
            if (isFolder)
              {
              switch (argType)
                {
                case '-': _ignoreSourceFolders.Add (pattern); break;
                case '#': _ignoreSourceFolders.Add (pattern);
                          _ignoreTargetFolders.Add (pattern); break;
                case '+':
                  Console.Error.WriteLine ("+ not supported for folders: '" + arg + "'");
                  HaveErrored = true;
                  return;
                case '^':
                  Console.Error.WriteLine ("^ not supported for folders: '" + arg + "'");
                  HaveErrored = true;
                  return;
                case '!': _alwaysDeleteFolders.Add (pattern); break;
                }
              }
            else
              {
              switch (argType)
                {
                case '-': _ignoreSourceFiles.Add (pattern); break;
                case '#': _ignoreSourceFiles.Add (pattern);
                          _ignoreTargetFiles.Add (pattern); break;
                case '+': _copySourceFiles.Add (pattern); break;
                case '^': _moveFiles.Add (pattern);
                          _ignoreTargetFiles.Add (pattern); break;
                case '!': _alwaysDeleteFiles.Add (pattern); break;
                }
              }

            }
          else if (Source.Root == null  &&  !arg.StartsWith ("/")   &&  !arg.StartsWith ("-"))
            {
            // The first argument that is neither a switch nor a pattern becomes the source root,
            // and the second becomes the destination. A third one falls through to the error
            // below.
            Source.Root = arg;
            }
          else if (Target.Root == null  &&  !arg.StartsWith ("/")   &&  !arg.StartsWith ("-"))
            {
            Target.Root = arg;
            }
          else
            {
            Console.Error.WriteLine ("Unrecognised argument: '" + arg + "'");
            HaveErrored = true;
            return;
            }
          }

        // Reached only when every argument parsed, because each error returns early; the source is
        // reported before the destination.
        if (Source.Root == null)
          {
          Console.Error.WriteLine ("Please specify the source.");
          HaveErrored = true;
          }
        else if (Target.Root == null)
          {
          Console.Error.WriteLine ("Please specify the destination.");
          HaveErrored = true;
          }
        } // end else
      }
    }
  }
