/*
 * Appends text to files through one open handle shared by every CLogFile that names the same path,
 * with names compared ignoring case. A static dictionary maps each file name to a
 * reference-counted descriptor. A CLogFile fetches or creates its descriptor on its first write
 * and adds itself to the count; Close or Dispose removes it once, and a later write fetches it
 * again. When the count reaches zero the handle closes, either at once or after the lazy-close
 * delay on a background thread, which leaves it open if it was taken up again. Writes lock the
 * descriptor, so calls on one file are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Evlavia.Diagnostics.LogFile
{
    public class CLogFile : IDisposable
    {
        private string _logFileName;
        private int _lazyCloseSeconds;

        private class LogFileDescriptor : IDisposable
        {

            private string _logFileName;
            private StreamWriter _streamWriter;
            /// <summary>
            /// Number of CLogFile instances holding this descriptor; reaching zero starts the
            /// close.
            /// </summary>
            private volatile int _usageCount;
            private volatile int _secondsToLive;
            private Thread _closeThread = null;

            public StreamWriter StreamWriter
            {
                get { return _streamWriter; }
            }

            public int SecondsToLive
            {
                get { return _secondsToLive; }
            }

            public string LogFileName
            {
                get { return _logFileName; }
            }

            internal void IncrementUsageCount()
            {
                // Interrupting a pending close thread keeps a descriptor that is reused during its
                // grace period from being closed under its new user.
                if (_closeThread != null)
                {
                    _closeThread.Interrupt();
                    _closeThread = null;
                }
                ++_usageCount;
            }

            internal void DecrementUsageCount()
            {
                // Flushing before counting down puts buffered text in the file even while the
                // handle stays open for the grace period.
                _streamWriter.Flush();
                --_usageCount;
                if (_usageCount == 0)
                {
                    // With zero seconds the close runs on the caller's thread; otherwise a
                    // below-normal thread sleeps first and then closes.
                    if (_secondsToLive == 0)
                        CloseThread(this);
                    else
                    {
                        _closeThread = new Thread(() => { try { CloseThread(this); } catch (ThreadInterruptedException) { } });
                        _closeThread.Priority = ThreadPriority.BelowNormal;
                        _closeThread.Start();
                    }
                }
            }

            internal bool InUse
            {
                get
                {
                    return _usageCount > 0;
                }
            }

            public LogFileDescriptor(string logFileName, int secondsToLive)
            {
                _logFileName = logFileName;
                // AppendText creates a missing file and writes at its end; the count starts at one
                // for the CLogFile that created the descriptor.
                _streamWriter = File.AppendText(logFileName);
                IncrementUsageCount();
                _secondsToLive = secondsToLive;
            }

            public void Dispose()
            {
                if (_streamWriter != null)
                {
                    _streamWriter.Close();
                    _streamWriter = null;
                }
            }
        }

        private static void CloseThread(LogFileDescriptor descriptor)
        {
            if (descriptor.SecondsToLive > 0)
                Thread.Sleep(descriptor.SecondsToLive * 1000);

            // Holding the dictionary lock keeps any CLogFile from looking up this descriptor
            // between the in-use check and its removal.
            lock (_logFiles)
            {
                lock (descriptor)
                {
                    // A descriptor taken up again during the sleep stays open and stays
                    // registered.
                    if (descriptor.InUse)
                        return;
                }

                _logFiles.Remove(descriptor.LogFileName);
                descriptor.Dispose();
            }
        }

        LogFileDescriptor _logFile = null;

        public CLogFile( string fileName, int lazyCloseSeconds = 0 )
        {
            _logFileName = fileName;
            _lazyCloseSeconds = lazyCloseSeconds;
        }

        /// <summary>
        /// Keyed ignoring case, so "App.log" and "app.log" share one descriptor.
        /// </summary>
        static Dictionary<string, LogFileDescriptor> _logFiles =new Dictionary<string, LogFileDescriptor>(StringComparer.OrdinalIgnoreCase);

        private LogFileDescriptor GetLogFileDescriptor()
        {
            // Each instance caches its descriptor, so the lookup and the count increment happen at
            // most once per CLogFile.
            if (_logFile == null)
            {
                lock (_logFiles)
                {
                    if (_logFiles.TryGetValue(_logFileName, out _logFile))
                        _logFile.IncrementUsageCount();
                    else
                    {
                        _logFile = new LogFileDescriptor(_logFileName, _lazyCloseSeconds);
                        _logFiles.Add(_logFileName, _logFile);
                    }
                }
            }
            return _logFile;
        }

        public void Log(string message)
        {
            LogFileDescriptor descriptor = GetLogFileDescriptor();
            lock (descriptor)
            {
                descriptor.StreamWriter.Write(message);
            }
        }

        public void LogLine(string message)
        {
            LogFileDescriptor descriptor = GetLogFileDescriptor();
            lock (descriptor)
            {
                descriptor.StreamWriter.WriteLine(message);
            }
        }

        public void Close()
        {
            // An instance that never wrote, or is already closed, holds no descriptor, so closing it
            // does nothing. The dictionary lock is the one the count is raised under, so raising
            // and lowering it never interleave.
            lock (_logFiles)
            {
                if (_logFile != null)
                {
                    lock (_logFile)
                    {
                        _logFile.DecrementUsageCount();
                    }
                    _logFile = null;
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

    }
}
