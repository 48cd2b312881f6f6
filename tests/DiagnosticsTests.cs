/*
 * Tests the diagnostics hub BriansDiagnostics and the notifiers that plug into it: an in-memory
 * recorder, console output and two kinds of log file. It also tests CLogFile, whose instances on
 * one path share a single file handle. The hub keeps its registrations in static state, so each
 * test registers the notifiers it needs and unregisters most of them before asserting. Handle
 * checks read /proc/self/fd, so those tests need a Linux process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evlavia.Diagnostics;
using Evlavia.Diagnostics.Console;
using Evlavia.Diagnostics.LogFile;
using Xunit;

namespace DradaRio.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, which keeps these tests from
    /// racing on the hub's static registrations.
    /// </summary>
    [Collection("Library")]
    public class DiagnosticsTests
    {
        /// <summary>
        /// Implements every notifier interface and the context provider, so one object can observe
        /// all three log levels. It records each call as a line that starts with a level letter.
        /// </summary>
        class Recorder : ErrorNotifier, WarningNotifier, InformationNotifier, IContextProvider
        {
            public List<string> Lines = new List<string>();
            /// <summary>
            /// Error lines carry the message, the exception's message and every context entry
            /// joined by "|", so the test can check which context providers were consulted.
            /// </summary>
            public void NotifyError(Exception e, string message, List<string> context) { Lines.Add("E " + message + " " + e?.Message + " " + string.Join("|", context ?? new List<string>())); }
            public void NotifyWarning(Exception e, string message, List<string> context) { Lines.Add("W " + message); }
            public void NotifyInformation(string message) { Lines.Add("I " + message); }
            /// <summary>
            /// Adds one entry to the context that the hub passes to error notifiers.
            /// </summary>
            public List<string> Context() { return new List<string> { "extra context" }; }
        }

        [Fact]
        public void HubReachesRegisteredNotifiersWithContext()
        {
            var recorder = new Recorder();
            // Registered before the recorder, so "TheApp" comes ahead of "extra context" in the
            // joined context asserted below.
            BasicContext.Register("TheApp");
            BriansDiagnostics.RegisterContext(recorder);
            BriansDiagnostics.RegisterErrorNotifier(recorder);
            BriansDiagnostics.RegisterWarningNotifier(recorder);
            BriansDiagnostics.RegisterInformationNotifier(recorder);
            BriansDiagnostics.LogError(new InvalidOperationException("boom"), "while testing");
            BriansDiagnostics.LogWarning("careful");
            BriansDiagnostics.LogInformation("fyi");
            // Unregistering the error and information notifiers and the context provider before
            // the "after" calls is what the DoesNotContain assertion checks.
            BriansDiagnostics.UnRegisterErrorNotifier(recorder);
            BriansDiagnostics.UnregisterInformationNotifier(recorder);
            BriansDiagnostics.UnregisterContent(recorder);
            BriansDiagnostics.LogError("after");
            BriansDiagnostics.LogInformation("after");
            // Traced: "E " + "while testing" + " " + "boom" + " " + "TheApp|extra context".
            Assert.Contains("E while testing boom TheApp|extra context", recorder.Lines);
            Assert.Contains("W careful", recorder.Lines);
            Assert.Contains("I fyi", recorder.Lines);
            Assert.DoesNotContain(recorder.Lines, line => line.Contains("after"));

            // The expected text starts with the outer message, includes the note, labels the inner
            // exception and ends with a "Context:" block listing each entry on its own line.
            string text = BriansDiagnostics.FullExceptionText(new Exception("outer", new Exception("inner")), "note", new List<string> { "ctx" });
            Assert.StartsWith("outer", text);
            Assert.Contains("note", text);
            Assert.Contains("Inner exception: inner", text);
            Assert.Contains("Context:" + Environment.NewLine + "ctx", text);
            // With no exception the text is just the message.
            Assert.Equal("only", BriansDiagnostics.FullExceptionText(null, "only"));
        }

        [Fact]
        public void ConsoleNotifierSplitsErrorsFromTheRest()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            // Saves the real writers so that the finally block can restore them. Without that,
            // later output in the test run would go into these StringWriters.
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // The test expects errors on standard error, and warnings and information on
                // standard output.
                DiagnosticsConsoleOutput.Register();
                BriansDiagnostics.LogError("console error");
                BriansDiagnostics.LogWarning("console warning");
                BriansDiagnostics.LogInformation("console information");
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            Assert.Contains("console error", error.ToString());
            Assert.DoesNotContain("console error", output.ToString());
            Assert.Contains("console warning", output.ToString());
            Assert.Contains("console information", output.ToString());
        }

        [Fact]
        public void LogFileNotifierWritesToANamedFileOrATemplateInAFolder()
        {
            string folder = Run.NewFolder();
            var fixedName = new DiagnosticLogFile(Path.Combine(folder, "fixed.log"));
            var templated = new DiagnosticLogFile(folder, "'day-'yyyyMMdd'.log'");
            BriansDiagnostics.RegisterErrorNotifier(fixedName);
            BriansDiagnostics.RegisterErrorNotifier(templated);
            BriansDiagnostics.LogError(new Exception("logged failure"));
            BriansDiagnostics.UnRegisterErrorNotifier(fixedName);
            BriansDiagnostics.UnRegisterErrorNotifier(templated);
            // The fixed-name file is expected to prefix the message with "Error: ".
            Assert.Contains("Error: logged failure", File.ReadAllText(Path.Combine(folder, "fixed.log")));
            Assert.Contains("logged failure", File.ReadAllText(Path.Combine(folder, DateTime.Now.ToString("'day-'yyyyMMdd'.log'"))));
        }

        /// <summary>
        /// Each entry in /proc/self/fd is a link to a file this process holds open. A read that
        /// throws IOException counts as not open, so one unreadable entry does not end the scan.
        /// </summary>
        static bool IsOpen(string path)
        {
            return Directory.GetFiles("/proc/self/fd").Any(fd => { try { return new FileInfo(fd).LinkTarget == path; } catch (IOException) { return false; } });
        }

        [Fact]
        public void LogFilesShareOneHandleAndCloseLazily()
        {
            string folder = Run.NewFolder();
            string path = Path.Combine(folder, "Shared.log");
            using (var first = new CLogFile(path))
            using (var second = new CLogFile(Path.Combine(folder, "shared.log")))
            {
                first.LogLine("one");
                second.LogLine("two");
            }
            Assert.Equal("one\ntwo\n", File.ReadAllText(path));
            Assert.False(File.Exists(Path.Combine(folder, "shared.log")));

            // With 1 as the second argument, the handle outlives Close for a while. The sleeps
            // below show it stays open while another instance is still open, and is gone 1.5
            // seconds after the last Close.
            var lazy = new CLogFile(path, 1);
            lazy.LogLine("three");
            lazy.Close();
            Thread.Sleep(300);
            var again = new CLogFile(path, 1);
            again.LogLine("four");
            Thread.Sleep(1200);
            // At this point "again" is still open, so the shared handle must be too.
            Assert.True(IsOpen(path));
            again.LogLine("five");
            again.Close();
            Assert.Equal("one\ntwo\nthree\nfour\nfive\n", File.ReadAllText(path));
            Thread.Sleep(1500);
            Assert.False(IsOpen(path));

            // Closing and then disposing one instance must not close the handle that another
            // instance on the same path is still writing through.
            var closedTwice = new CLogFile(path);
            var stillOpen = new CLogFile(path);
            closedTwice.LogLine("six");
            closedTwice.Close();
            closedTwice.Dispose();
            stillOpen.LogLine("seven");
            stillOpen.Close();
            Assert.EndsWith("five\nsix\nseven\n", File.ReadAllText(path));
        }

        [Fact]
        public void LogFilesOpenedAndClosedOnManyThreadsKeepTheirCount()
        {
            string path = Path.Combine(Run.NewFolder(), "busy.log");
            int failures = 0;
            // Four threads each open, write and dispose a log 5000 times, which stresses the
            // shared handle's open count.
            var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 5000; i++)
                {
                    try
                    {
                        using (var log = new CLogFile(path))
                            log.LogLine("x");
                    }
                    catch (Exception)
                    {
                        // Interlocked keeps the count right when several threads fail at once.
                        Interlocked.Increment(ref failures);
                    }
                }
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            Assert.Equal(0, failures);
            Assert.False(IsOpen(path));
            // 4 threads × 5000 lines = 20000 lines, so no write may be lost, and the handle must
            // end up closed.
            Assert.Equal(20000, File.ReadAllLines(path).Length);
        }
    }
}
