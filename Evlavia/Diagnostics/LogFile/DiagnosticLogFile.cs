/*
 * Implements the error, warning and information notifier interfaces by appending one timestamped
 * line per message to a log file. Each message opens a CLogFile, writes "time type: text" and
 * disposes it, so the shared handle closes at once or after secondsToKeepOpen. When a path is
 * given, the name template is a DateTime format, so the file name is worked out again for every
 * message. Register builds one instance and registers it for all three message kinds.
 */
using System;
using System.Collections.Generic;

namespace Evlavia.Diagnostics.LogFile
{
    public class DiagnosticLogFile : ErrorNotifier, WarningNotifier, InformationNotifier
    {
        string _fileName;
        string _path;
        bool _suppressInformationPrefix;
        object _lock = new object();
        int _secondsToKeepOpen;

        public DiagnosticLogFile(string fileName)
        {
            _path = null;
            _fileName = fileName;
            _suppressInformationPrefix = false;
            _secondsToKeepOpen = 0;
        }

        /// <summary>
        /// The fields not set here keep their defaults: no prefix suppression and no keep-open
        /// delay.
        /// </summary>
        public DiagnosticLogFile(string filePath, string nameTemplate)
        {
            _path = filePath;
            _fileName = nameTemplate;
        }

        public DiagnosticLogFile(string filePath, string nameTemplate, bool suppressInformationPrefix = false, int secondsToKeepOpen = 0)
        {
            _path = filePath;
            _fileName = nameTemplate;
            _suppressInformationPrefix = suppressInformationPrefix;
            _secondsToKeepOpen = secondsToKeepOpen;
        }


        private string GetLogFileName()
        {
            // With no path the name is used as given. With a path the template goes through
            // DateTime.ToString, so yyyyMMdd'.log' starts a new file each day. Literal text must
            // be quoted to survive formatting.
            if (_path == null)
                return _fileName;
            else
                return System.IO.Path.Combine(_path, DateTime.Now.ToString(_fileName));
        }

        public void NotifyError(Exception e, string message, List<string> context)
        {
            WriteToLogFile("Error", BriansDiagnostics.FullExceptionText(e, message, context));
        }

        public void NotifyWarning(Exception e, string message, List<string> context)
        {
            WriteToLogFile("Warning", BriansDiagnostics.FullExceptionText(e, message, context));
        }

        public void NotifyInformation(string message)
        {
            // A null type drops the "Information: " part, so the line holds only the timestamp and
            // the message.
            WriteToLogFile(_suppressInformationPrefix ? null : "Information", message);
        }

        private void WriteToLogFile( string type, string message )
        {
            // The instance lock keeps the several Log calls of one message together and in order.
            lock (_lock)
            {
                using (CLogFile logFile = new CLogFile(GetLogFileName(), _secondsToKeepOpen))
                {
                    // The timestamp uses the current culture's default date and time format.
                    logFile.Log(DateTime.Now.ToString());
                    logFile.Log(" ");

                    if ( type != null )
                    {
                        logFile.Log(type);
                        logFile.Log(": ");
                    }
                    logFile.LogLine(message);
                }
            }
        }

        public static void Register(string fileName)
        {
            // A null path makes the name literal, with no date formatting.
            Register(null, fileName, false);
        }

        public static void Register(string filePath, string nameTemplate, bool suppressInformationPrefix = false, int secondsToKeepOpen = 0)
        {
            DiagnosticLogFile instance = new DiagnosticLogFile(filePath, nameTemplate, suppressInformationPrefix, secondsToKeepOpen);
            BriansDiagnostics.RegisterErrorNotifier(instance);
            BriansDiagnostics.RegisterWarningNotifier(instance);
            BriansDiagnostics.RegisterInformationNotifier(instance);
        }

    }
}
