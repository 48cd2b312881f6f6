/*
 * Runs the copy program against a local FTP server to test uploads, downloads, deletion and
 * patterns, time zones, data connection modes, FTPS, retries and zip transfers. FtpServer creates
 * a self-signed certificate with openssl, starts a Python server on a fresh home folder and waits
 * for it to announce itself. xUnit hands that one fixture to every test in FtpTests, so the tests
 * share the server and keep apart by using separate remote folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evlavia.CopyEngine.FilingSystem.FTP;
using FluentFTP;
using Xunit;

namespace DradaRio.Tests
{
    /// <summary>
    /// Starts Debian's pyftpdlib on 127.0.0.1 (ports 21 and 990) with a self-signed certificate,
    /// and ends it by its process id when the tests end. TLS runs on this machine's default
    /// OpenSSL settings.
    /// </summary>
    public class FtpServer : IDisposable
    {
        /// <summary>
        /// The server's root. Tests write files here directly and read uploads back from it.
        /// </summary>
        public readonly string Home = Run.NewFolder();
        readonly Process _server;

        public FtpServer()
        {
            string folder = Run.NewFolder();
            Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout {folder}/key.pem -out {folder}/cert.pem").WaitForExit();
            // The script is given the home folder, the login u and p, and the certificate and key
            // paths, in that order.
            var info = new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(AppContext.BaseDirectory, "ftp_server.py")}\" {Home} u p {folder}/cert.pem {folder}/key.pem")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _server = Process.Start(info);
            // Reading standard error asynchronously drains that pipe, so the server cannot block
            // on writing to it.
            _server.ErrorDataReceived += (sender, e) => { };
            _server.BeginErrorReadLine();
            // Blocks until the server prints "ready", so no test connects before it is listening.
            Assert.Equal("ready", _server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Killing the process ends the server that the constructor started.
            _server.Kill();
            _server.WaitForExit();
        }
    }

    public class FtpTests : IClassFixture<FtpServer>
    {
        /// <summary>
        /// Login options for the side named by /source or /destination, which precedes them on each
        /// command line.
        /// </summary>
        const string Login = "/username:u /password:p";
        /// <summary>
        /// The modified time that the tests expect on copied files.
        /// </summary>
        static readonly DateTime Modified = new DateTime(2021, 3, 4, 5, 6, 7);
        readonly FtpServer _ftp;

        public FtpTests(FtpServer ftp)
        {
            _ftp = ftp;
        }

        string Served(string relative)
        {
            return Path.Combine(_ftp.Home, relative);
        }

        [Fact]
        public void UploadsWithSubDeleteAndPatternsSettingModifiedTimes()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "alpha");
            Run.Write(f, "src/sub/b.txt", "bravo");
            Run.Write(f, "src/skip.tmp", "skip");
            Run.Write(_ftp.Home, "up/extra.txt", "redundant");
            // /sub copies subfolders, /delete removes destination files absent from the source,
            // and -*.tmp excludes matching files.
            var run = Run.Program(f, $"src ftp://127.0.0.1/up /sub /delete -*.tmp /destination {Login}");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("alpha", File.ReadAllText(Served("up/a.txt")));
            Assert.Equal("bravo", File.ReadAllText(Served("up/sub/b.txt")));
            Assert.Equal(Modified, File.GetLastWriteTime(Served("up/sub/b.txt")));
            Assert.False(File.Exists(Served("up/extra.txt")));
            Assert.False(File.Exists(Served("up/skip.tmp")));
        }

        [Fact]
        public void DownloadsKeepingBytesAndTimes()
        {
            string f = Run.NewFolder();
            Run.Write(_ftp.Home, "down/sub/c.txt", "charlie");
            var run = Run.Program(f, $"ftp://127.0.0.1/down dst /sub /source {Login}");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("charlie", Run.Read(f, "dst/sub/c.txt"));
            Assert.Equal(Modified, File.GetLastWriteTime(Path.Combine(f, "dst/sub/c.txt")));
        }

        [Fact]
        public void TimesAreTheSameInstantsUnderAnotherTimeZone()
        {
            string f = Run.NewFolder();
            var instant = new DateTime(2019, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Run.Write(f, "src/t.txt", "tokyo"), instant);
            // Runs the program with TZ=Asia/Tokyo. Times must still be the same UTC instant on the
            // server.
            Action<ProcessStartInfo> tokyo = info => info.Environment["TZ"] = "Asia/Tokyo";
            Assert.Equal(0, Run.Program(f, $"src ftp://127.0.0.1/tz /destination {Login}", tokyo).ExitCode);
            Assert.Equal(instant, File.GetLastWriteTimeUtc(Served("tz/t.txt")));
            foreach (string arguments in new[] { $"src ftp://127.0.0.1/tz /destination {Login}", $"ftp://127.0.0.1/tz src /source {Login}" })
                Assert.DoesNotContain("Copying", Run.Program(f, arguments + " /ifdifferent /o:f", tokyo).Output);
        }

        [Fact]
        public void EachDataConnectionModeCopies()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/m.txt", "mode");
            foreach (string mode in new[] { "passive", "active", "auto" })
            {
                // Each mode gets its own remote folder, so one mode's result cannot satisfy
                // another's assertion.
                Assert.Equal(0, Run.Program(f, $"src ftp://127.0.0.1/{mode} /destination {Login} /{mode}").ExitCode);
                Assert.Equal("mode", File.ReadAllText(Served(mode + "/m.txt")));
            }
        }

        [Fact]
        public void FtpsExplicitAndImplicitWithIgnoreCertificateOnly()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/s.txt", "secure");
            foreach (string mode in new[] { "explicit", "implicit" })
            {
                // The certificate is self-signed, so both FTPS modes need /ignorecertificate.
                Assert.Equal(0, Run.Program(f, $"src ftp://127.0.0.1/{mode} /destination {Login} /{mode} /ignorecertificate").ExitCode);
                Assert.Equal("secure", File.ReadAllText(Served(mode + "/s.txt")));
            }
            // Without /ignorecertificate, the run must fail, mention the certificate and create
            // nothing remotely.
            var refused = Run.Program(f, $"src ftp://127.0.0.1/refused /destination {Login} /explicit");
            Assert.NotEqual(0, refused.ExitCode);
            Assert.Contains("certificate", refused.Error);
            Assert.False(Directory.Exists(Served("refused")));
        }

        [Fact]
        public void AListingCanBeEnumeratedTwice()
        {
            var listing = new EnumerateFiles(new[] { new FtpListItem { Name = "a.txt" } });
            // Assert.Single enumerates the listing once and Select enumerates it again.
            Assert.Single(listing);
            Assert.Equal(new[] { "a.txt" }, listing.Select(file => file.Name));
        }

        [Fact]
        public void AWrongPasswordIsReportedOnTheDestination()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "alpha");
            var run = Run.Program(f, "src ftp://127.0.0.1/up /o:f /destination /username:u /password:wrong");
            Assert.NotEqual(0, run.ExitCode);
            // The error is expected to name the remote folder.
            Assert.Contains("Error: Authentication failed. on /up\n", run.Output);
        }

        [Fact]
        public void RetriesAreShownThenTheError()
        {
            string f = Run.NewFolder();
            Run.Write(_ftp.Home, "unreadable/locked.txt", "no");
            var run = Run.Program(f, $"ftp://127.0.0.1/unreadable dst /o:f /source {Login} /retries:2");
            Assert.NotEqual(0, run.ExitCode);
            // /retries:2 should give exactly two "Recovering: " lines before the final error.
            Assert.Equal(2, run.Output.Split('\n').Count(line => line.StartsWith("Recovering: ")));
            // The remote path in the message uses a backslash before the file name.
            Assert.Contains("Error: Not enough privileges. on /unreadable\\locked.txt", run.Output);
        }

        [Fact]
        public void ZipUploadReadsBack()
        {
            string f = Run.NewFolder();
            // 500 copies of a 16-character phrase give 8000 characters, which is repetitive enough
            // to compress.
            Run.Write(f, "src/z.txt", string.Concat(Enumerable.Repeat("zipped over ftp ", 500)));
            Assert.Equal(0, Run.Program(f, $"src ftp://127.0.0.1/zips /destination {Login} /zip:pw").ExitCode);
            Assert.True(File.Exists(Served("zips/z.txt.zip")));
            // Downloading with the same password must restore the original text under back/z.txt.
            Assert.Equal(0, Run.Program(f, $"ftp://127.0.0.1/zips back /source {Login} /zip:pw").ExitCode);
            Assert.Equal(Run.Read(f, "src/z.txt"), Run.Read(f, "back/z.txt"));
        }
    }
}
