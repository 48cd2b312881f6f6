using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DradaRio.Tests
{
    public class CopyTests
    {
        /// <summary>
        /// These are local times, used as last-write times. The /newer and /ifdifferent tests
        /// depend only on Old being earlier than New.
        /// </summary>
        static readonly DateTime Old = new DateTime(2020, 1, 1, 10, 0, 0);
        static readonly DateTime New = new DateTime(2024, 1, 1, 10, 0, 0);

        [Fact]
        public void CopiesFilesKeepingBytesAndTimesIntoACreatedDestination()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "alpha");
            Run.Write(f, "src/b.bin", "bravo bytes", New);
            // The names data and data.tmp look like a file and its temporary copy, yet both must
            // arrive as ordinary files.
            Run.Write(f, "src/data", "data");
            Run.Write(f, "src/data.tmp", "named like a temporary copy");
            // The destination's parents out/deep do not exist yet, so the run must create the
            // whole chain.
            var run = Run.Program(f, "src out/deep/dst");
            Assert.Equal(0, run.ExitCode);
            // One folder (the source root) and four files, each counted as done out of found.
            Assert.Equal("Folders 1/1  Files 4/4", run.Output.Trim());
            Assert.Equal("data", Run.Read(f, "out/deep/dst/data"));
            Assert.Equal("named like a temporary copy", Run.Read(f, "out/deep/dst/data.tmp"));
            Assert.Equal("alpha", Run.Read(f, "out/deep/dst/a.txt"));
            Assert.Equal("bravo bytes", Run.Read(f, "out/deep/dst/b.bin"));
            // Both sides are compared in local time, so the copy keeps the source's last-write
            // time.
            Assert.Equal(New, File.GetLastWriteTime(Path.Combine(f, "out/deep/dst/b.bin")));
            // Exactly four files, so no temporary copy is left next to them.
            Assert.Equal(4, Directory.GetFiles(Path.Combine(f, "out/deep/dst")).Length);
        }

        [Fact]
        public void SubfoldersOnlyWithSub()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/top.txt", "t");
            Run.Write(f, "src/sub/inner.txt", "i");
            Run.Write(f, "dst/oldsub/x.txt", "x");
            // Without /sub, src/sub is not copied, and /delete leaves the redundant dst/oldsub
            // alone.
            Run.Program(f, "src dst /delete");
            Assert.True(Run.Exists(f, "dst/top.txt"));
            Assert.False(Directory.Exists(Path.Combine(f, "dst/sub")));
            Assert.True(Run.Exists(f, "dst/oldsub/x.txt"));
            Run.Program(f, "src dst /sub");
            Assert.Equal("i", Run.Read(f, "dst/sub/inner.txt"));
        }

        [Fact]
        public void NewerCopiesOnlyMissingOrNewerSourceFiles()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/newer.txt", "source", New);
            Run.Write(f, "src/older.txt", "source", Old);
            Run.Write(f, "src/missing.txt", "source", Old);
            Run.Write(f, "dst/newer.txt", "target", Old);
            Run.Write(f, "dst/older.txt", "target", New);
            // newer.txt is New over Old and is copied, older.txt is Old under New and is kept, and
            // missing.txt is copied because it is absent.
            Assert.Equal(0, Run.Program(f, "src dst /newer").ExitCode);
            Assert.Equal("source", Run.Read(f, "dst/newer.txt"));
            Assert.Equal("target", Run.Read(f, "dst/older.txt"));
            Assert.Equal("source", Run.Read(f, "dst/missing.txt"));
        }

        [Fact]
        public void IfDifferentCopiesOnSizeOrTimeDifference()
        {
            string f = Run.NewFolder();
            // "source" and "target" are both 6 bytes. So same.txt matches on size and time and is
            // skipped, size.txt differs by size (6 against "longer target", 13), and time.txt
            // differs only by time.
            Run.Write(f, "src/same.txt", "source", Old);
            Run.Write(f, "src/size.txt", "source", Old);
            Run.Write(f, "src/time.txt", "source", Old);
            Run.Write(f, "dst/same.txt", "target", Old);
            Run.Write(f, "dst/size.txt", "longer target", Old);
            Run.Write(f, "dst/time.txt", "target", New);
            var run = Run.Program(f, "src dst /ifdifferent /o:v");
            Assert.Equal("target", Run.Read(f, "dst/same.txt"));
            Assert.Equal("source", Run.Read(f, "dst/size.txt"));
            Assert.Equal("source", Run.Read(f, "dst/time.txt"));
            Assert.Contains("size 6 different to 13", run.Output);
        }

        [Fact]
        public void DeleteRemovesRedundantEntriesOtherwiseTheyAreListed()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/keep.txt", "k");
            Run.Write(f, "dst/extra.txt", "e");
            Run.Write(f, "dst/gone/inner/x.txt", "x");
            // Without /delete, redundant entries are only reported at /o:v and stay in place.
            var listed = Run.Program(f, "src dst /sub /o:v");
            Assert.Contains("Redundant file", listed.Output);
            Assert.Contains("Redundant folder", listed.Output);
            Assert.True(Run.Exists(f, "dst/extra.txt"));
            // With /delete the extra file goes, and so does the nested gone/inner tree as a whole.
            var deleted = Run.Program(f, "src dst /sub /delete /o:f");
            Assert.Contains("Deleting", deleted.Output);
            Assert.False(Run.Exists(f, "dst/extra.txt"));
            Assert.False(Directory.Exists(Path.Combine(f, "dst/gone")));
            Assert.True(Run.Exists(f, "dst/keep.txt"));
        }

        [Fact]
        public void PatternsMatchByNameAndByPathIgnoringCase()
        {
            string f = Run.NewFolder();
            foreach (string name in new[] { "a.txt", "b.TMP", "keep.dat", "r123.txt", "skip/x.txt", "sub/y.txt", "sub/z.txt", "hold/h.txt" })
                Run.Write(f, "src/" + name, name);
            Run.Write(f, "dst/keep.dat", "target keep");
            Run.Write(f, "dst/keep.old", "redundant but kept");
            // -*.tmp excludes b.TMP despite the case, #keep* leaves both the differing keep.dat
            // and the redundant keep.old untouched, -skip\ excludes a folder, -R: excludes by
            // regular expression, -sub\z.txt excludes by relative path, and #hold\ means no
            // dst/hold is created.
            var run = Run.Program(f, @"src dst /sub /delete -*.tmp #keep* -skip\ -R:^r\d+\.txt$ -sub\z.txt #hold\");
            Assert.Equal(0, run.ExitCode);
            Assert.True(Run.Exists(f, "dst/a.txt"));
            Assert.False(Run.Exists(f, "dst/b.TMP"));
            Assert.Equal("target keep", Run.Read(f, "dst/keep.dat"));
            Assert.True(Run.Exists(f, "dst/keep.old"));
            Assert.False(Run.Exists(f, "dst/r123.txt"));
            Assert.False(Directory.Exists(Path.Combine(f, "dst/skip")));
            Assert.True(Run.Exists(f, "dst/sub/y.txt"));
            Assert.False(Run.Exists(f, "dst/sub/z.txt"));
            Assert.False(Directory.Exists(Path.Combine(f, "dst/hold")));

            string g = Run.NewFolder();
            Run.Write(g, "src/one.txt", "1");
            Run.Write(g, "src/two.dat", "2");
            // +*.TXT copies only matching names, again regardless of case.
            Run.Program(g, "src dst +*.TXT");
            Assert.True(Run.Exists(g, "dst/one.txt"));
            Assert.False(Run.Exists(g, "dst/two.dat"));
        }

        [Fact]
        public void MoveDeletesCopiedSourceFilesAndKeepsTheirCopies()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.mv", "moved");
            Run.Write(f, "src/b.txt", "stays");
            Run.Write(f, "dst/old.mv", "earlier move");
            // ^*.mv copies a.mv and then deletes its source. Even with /delete, the earlier moved
            // dst/old.mv survives although it has no source.
            var run = Run.Program(f, "src dst ^*.mv /delete /o:f");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Moved", run.Output);
            Assert.False(Run.Exists(f, "src/a.mv"));
            Assert.Equal("moved", Run.Read(f, "dst/a.mv"));
            Assert.True(Run.Exists(f, "src/b.txt"));
            Assert.True(Run.Exists(f, "dst/old.mv"));
        }

        [Fact]
        public void AlwaysDeleteWorksWithoutDelete()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "a");
            Run.Write(f, "dst/x.log", "x");
            Run.Write(f, "dst/x.txt", "x");
            Run.Write(f, "dst/cache/c.txt", "c");
            Run.Write(f, "dst/other/o.txt", "o");
            // !*.log and !cache\ remove matching destination entries without /delete, while the
            // unmatched redundant x.txt and other/ stay.
            Run.Program(f, @"src dst /sub !*.log !cache\");
            Assert.False(Run.Exists(f, "dst/x.log"));
            Assert.True(Run.Exists(f, "dst/x.txt"));
            Assert.False(Directory.Exists(Path.Combine(f, "dst/cache")));
            Assert.True(Run.Exists(f, "dst/other/o.txt"));
        }

        [Fact]
        public void OutputLevels()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "a");
            Run.Write(f, "dst/extra.txt", "e");
            // Each level writes into its own fresh destination, so only the /o:v run against dst
            // has a missing destination file and a redundant one to report.
            Assert.Equal("", Run.Program(f, "src n /o:n").Output.Trim());
            Assert.Equal("Folders 1/1  Files 1/1", Run.Program(f, "src s /o:s").Output.Trim());
            // /o:f names each copy but not the folder scans, which only /o:v adds.
            var files = Run.Program(f, "src files /o:f").Output;
            Assert.Contains("Copying", files);
            Assert.DoesNotContain("Scanning", files);
            var verbose = Run.Program(f, "src dst /o:v").Output;
            Assert.Contains("Scanning", verbose);
            Assert.Contains("Destination file missing", verbose);
            Assert.Contains("Redundant file", verbose);
        }

        [Fact]
        public void LogAndErrorFilesGetTheirLines()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "a");
            // A link to a target that does not exist cannot be read, so copying it fails.
            File.CreateSymbolicLink(Path.Combine(f, "src/bad.txt"), "nowhere");
            // /continue carries on past the failure, but the exit code stays nonzero. The log gets
            // every line, and the error file gets the failure with the file's name.
            var run = Run.Program(f, "src dst /o:f /continue /log:copy.log /error:errors.log");
            Assert.NotEqual(0, run.ExitCode);
            string log = Run.Read(f, "copy.log");
            Assert.Contains("Copying", log);
            Assert.Contains("Error:", log);
            string errors = Run.Read(f, "errors.log");
            Assert.Contains("Error: ", errors);
            Assert.Contains("bad.txt", errors);
        }

        [Fact]
        public void ThreadsGiveTheSameResult()
        {
            string f = Run.NewFolder();
            // Forty files spread over three folders, sized 0 to 3900 bytes in steps of 100; i = 0
            // gives an empty file.
            for (int i = 0; i < 40; i++)
                Run.Write(f, $"src/d{i % 3}/f{i}.txt", new string('x', i * 100));
            Assert.Equal(0, Run.Program(f, "src dst /sub /threads:4").ExitCode);
            for (int i = 0; i < 40; i++)
                Assert.Equal(new string('x', i * 100), Run.Read(f, $"dst/d{i % 3}/f{i}.txt"));
        }

        [Fact]
        public void ReadOnlyDestinationFilesNeedReadonly()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "new");
            File.SetAttributes(Run.Write(f, "dst/a.txt", "old"), FileAttributes.ReadOnly);
            File.SetAttributes(Run.Write(f, "dst/extra.txt", "old"), FileAttributes.ReadOnly);
            // Without /readonly, a read-only destination file is neither replaced nor deleted.
            var refused = Run.Program(f, "src dst /delete /continue");
            Assert.NotEqual(0, refused.ExitCode);
            Assert.Equal("old", Run.Read(f, "dst/a.txt"));
            Assert.True(Run.Exists(f, "dst/extra.txt"));
            // No copy with the DradaRio~ suffix is left beside the refused file.
            Assert.False(Run.Exists(f, "dst/a.txt.DradaRio~"));
            // /readonly lets the same run replace a.txt and delete extra.txt.
            Assert.Equal(0, Run.Program(f, "src dst /delete /readonly").ExitCode);
            Assert.Equal("new", Run.Read(f, "dst/a.txt"));
            Assert.False(Run.Exists(f, "dst/extra.txt"));
        }

        [Fact]
        public void AnUnreadableFileStopsTheRunUnlessContinue()
        {
            string f = Run.NewFolder();
            File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(f, "src")).FullName, "bad.txt"), "nowhere");
            Run.Write(f, "src/later/a.txt", "a");
            // Without /continue the first error stops the run, so the later subfolder is never
            // copied.
            var stopped = Run.Program(f, "src dst /sub /o:f");
            Assert.NotEqual(0, stopped.ExitCode);
            Assert.Contains("Error: ", stopped.Output);
            Assert.Contains("bad.txt", stopped.Output);
            Assert.False(Run.Exists(f, "dst/later/a.txt"));
            // With /continue the rest is copied, but the error still makes the exit code nonzero.
            var carried = Run.Program(f, "src dst /sub /continue");
            Assert.NotEqual(0, carried.ExitCode);
            Assert.True(Run.Exists(f, "dst/later/a.txt"));
        }

        [Fact]
        public void AFolderThatCannotBeListedIsAnErrorAndContinueGoesOn()
        {
            string f = Run.NewFolder();
            // Q.txt and q.txt can coexist on a case-sensitive host, but the listing of folder a
            // fails with a duplicate-key error on them.
            Run.Write(f, "src/a/Q.txt", "upper");
            Run.Write(f, "src/a/q.txt", "lower");
            Run.Write(f, "src/b/x.txt", "b");
            Run.Write(f, "src/c/y.txt", "c");
            var run = Run.Program(f, "src dst /sub /continue /o:f");
            Assert.NotEqual(0, run.ExitCode);
            // The error line names the failing folder, joined with a backslash, and b and c are
            // still copied after it.
            Assert.Contains("Error: An item with the same key has already been added. Key: q.txt on " + Path.Combine(f, "src") + "\\a\n", run.Output);
            Assert.Equal("b", Run.Read(f, "dst/b/x.txt"));
            Assert.Equal("c", Run.Read(f, "dst/c/y.txt"));
        }

        [Fact]
        public void ZipRoundTripWithPassword()
        {
            string f = Run.NewFolder();
            // 7000 bytes of repeated text to compress.
            Run.Write(f, "src/sub/a.txt", string.Concat(Enumerable.Repeat("zip me ", 1000)));
            // /destination /zip:pw stores each file as name.zip under the password, and /source
            // /zip:pw reads them back.
            Assert.Equal(0, Run.Program(f, "src zipped /sub /destination /zip:pw").ExitCode);
            Assert.True(Run.Exists(f, "zipped/sub/a.txt.zip"));
            Assert.False(Run.Exists(f, "zipped/sub/a.txt"));
            Assert.Equal(0, Run.Program(f, "zipped back /sub /source /zip:pw").ExitCode);
            Assert.Equal(Run.Read(f, "src/sub/a.txt"), Run.Read(f, "back/sub/a.txt"));
        }

        [Fact]
        public void ContiguousCopiesStayIdentical()
        {
            string f = Run.NewFolder();
            // 10003 bytes, so that the tail "end" shows any lost or reordered block.
            Run.Write(f, "src/big.txt", new string('b', 10000) + "end");
            Assert.Equal(0, Run.Program(f, "src dst /destination /contiguous").ExitCode);
            Assert.Equal(new string('b', 10000) + "end", Run.Read(f, "dst/big.txt"));
        }

        [Fact]
        public void ShadowNeedsADriveLetterRoot()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "a");
            string driveRoot = @"\\?\C:" + Path.Combine(f, "src").Replace('/', '\\');
            Assert.Equal(0, Run.Program(f, "\"" + driveRoot + "\" dst /source /shadow").ExitCode);
            Assert.Equal("a", Run.Read(f, "dst/a.txt"));
            // A relative source has no drive-letter root, so /shadow is refused before the
            // destination folder is made.
            var refused = Run.Program(f, "src other /source /shadow");
            Assert.NotEqual(0, refused.ExitCode);
            Assert.Contains("Cannot use /shadow on the source", refused.Error);
            Assert.False(Directory.Exists(Path.Combine(f, "other")));
        }

        [Fact]
        public void QuietHidesTheSpinner()
        {
            foreach (bool quiet in new[] { false, true })
            {
                string f = Run.NewFolder();
                // Copying the FIFO blocks until something writes to it, so the run stays inside
                // that file for the sleep.
                string fifo = Run.MakeFifo(f, "src/pipe");
                var process = Run.Start(f, "src dst" + (quiet ? " /quiet" : ""));
                Thread.Sleep(1500);
                File.WriteAllText(fifo, "fed");
                string raw = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("fed", Run.Read(f, "dst/pipe"));
                // The "1/1 -" progress text appears only without /quiet.
                Assert.Equal(!quiet, raw.Contains("1/1 -"));
            }
        }

        [Fact]
        public void EchoShowsEachArgument()
        {
            string f = Run.NewFolder();
            Run.Write(f, "src/a.txt", "a");
            // /echo prints each argument with an "Arg: " prefix.
            var run = Run.Program(f, "src dst /echo /sub");
            Assert.Contains("Arg: /sub", run.Output);
        }

        [Fact]
        public void CtrlCStopsBetweenFiles()
        {
            string f = Run.NewFolder();
            string fifo = Run.MakeFifo(f, "src/pipe");
            for (int i = 0; i < 5; i++)
                Run.Write(f, $"src/later/f{i}.txt", "x");
            var process = Run.Start(f, "src dst /sub /o:f");
            string line;
            // Reads lines until one names the pipe, at which point the program is blocked copying
            // the FIFO.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("pipe"))
            {
            }
            // Sends SIGINT, the signal Ctrl+C raises, while the copy is blocked.
            System.Diagnostics.Process.Start("kill", "-INT " + process.Id).WaitForExit();
            Thread.Sleep(500);
            // Feeding the FIFO lets the current copy finish, so the interrupt can take effect
            // between files.
            File.WriteAllText(fifo, "fed");
            process.StandardOutput.ReadToEnd();
            // The 20-second bound keeps a run that ignores the interrupt from hanging the test.
            Assert.True(process.WaitForExit(20000));
            Assert.NotEqual(0, process.ExitCode);
            // The run stopped before it reached the later subfolder.
            Assert.False(Directory.Exists(Path.Combine(f, "dst/later")));
        }
    }
}
