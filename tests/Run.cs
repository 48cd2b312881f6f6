/*
 * Test helpers make a fresh temporary folder per test and write files into it with a fixed
 * modification time. They launch the program through dotnet with all three standard streams
 * redirected, then return its exit code, raw and rendered output, and standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DradaRio.Tests
{
    /// <summary>
    /// Runs the built program in a folder of the test's own, and renders its output as a terminal
    /// shows it (the progress line is rewritten with backspaces and carriage returns).
    /// </summary>
    public class Run
    {
        public int ExitCode;
        public string Output;
        /// <summary>
        /// Raw keeps the backspaces and carriage returns that Output has already applied.
        /// </summary>
        public string Raw;
        public string Error;

        public static string NewFolder()
        {
            // The GUID in "N" form is 32 hex digits without hyphens, which keeps tests apart;
            // nothing here deletes the folder.
            string folder = Path.Combine(Path.GetTempPath(), "dradario-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string relative, string text, DateTime? modified = null)
        {
            string path = Path.Combine(folder, relative);
            // Parent folders are created, so nested names such as "sub/a.txt" work.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Unless a time is passed, every written file gets the same fixed timestamp, so
            // comparisons of modification times are repeatable.
            File.SetLastWriteTime(path, modified ?? new DateTime(2021, 3, 4, 5, 6, 7));
            return path;
        }

        public static string Read(string folder, string relative)
        {
            return File.ReadAllText(Path.Combine(folder, relative));
        }

        public static bool Exists(string folder, string relative)
        {
            return File.Exists(Path.Combine(folder, relative));
        }

        public static string MakeFifo(string folder, string relative)
        {
            string path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Relies on an mkfifo executable being found, and waits so the pipe exists before the
            // path is returned.
            Process.Start("mkfifo", "\"" + path + "\"").WaitForExit();
            return path;
        }

        public static Process Start(string workingFolder, string arguments, Action<ProcessStartInfo> setUp = null)
        {
            // The program DLL is expected beside the test assembly. Only its path is quoted; the
            // arguments are appended as given, so callers quote their own.
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "DradaRio.dll") + "\" " + arguments)
            {
                WorkingDirectory = workingFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // setUp may change the start info, for example the environment, before launch.
            setUp?.Invoke(info);
            return Process.Start(info);
        }

        public static Run Program(string workingFolder, string arguments, Action<ProcessStartInfo> setUp = null)
        {
            using (var process = Start(workingFolder, arguments, setUp))
            {
                // Standard error is drained asynchronously while standard output is read. Reading
                // them one after the other could stall if the child fills the error pipe.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Run { ExitCode = process.ExitCode, Output = Render(output), Raw = output, Error = error.Result };
            }
        }

        /// <summary>
        /// Replays the output on a single-line virtual screen with a cursor column, overwriting
        /// characters in place.
        /// </summary>
        public static string Render(string raw)
        {
            var screen = new StringBuilder();
            var line = new StringBuilder();
            int column = 0;
            foreach (char c in raw)
            {
                switch (c)
                {
                    // A backspace moves the cursor left without erasing, stopping at column 0. For
                    // example, "50%\b\b\b75%" renders as "75%".
                    case '\b': column = Math.Max(0, column - 1); break;
                    // A carriage return only moves the cursor, so "abc\rx" renders as "xbc".
                    case '\r': column = 0; break;
                    // At a newline the line is committed with trailing spaces trimmed, because
                    // those spaces only blanked out older text.
                    case '\n': screen.Append(line.ToString().TrimEnd()).Append('\n'); line.Clear(); column = 0; break;
                    default:
                        if (column < line.Length) line[column] = c; else line.Append(c);
                        column++;
                        break;
                }
            }
            // The last line is kept even without a closing newline, and no newline is added after
            // it.
            return screen.Append(line.ToString().TrimEnd()).ToString();
        }
    }
}
