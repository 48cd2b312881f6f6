/*
 * Tests DiskFilingSystem, a filing system rooted at a folder and addressed by backslash-separated
 * folder paths plus file names. The tests drive it through the interface for writing, reading,
 * listing, renaming, deleting and password-protected zipping, then check the real files with
 * System.IO. They show that paths with backslashes land in the right subfolders on this platform,
 * and that file times are kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Evlavia.CopyEngine.FilingSystem;
using Evlavia.CopyEngine.FilingSystem.Disk;
using Evlavia.WindowsApi;
using Xunit;

namespace DradaRio.Tests
{
    public class DiskFilingSystemTests
    {
        /// <summary>
        /// A local-kind time that is written into files and expected back from both
        /// File.GetLastWriteTime and listings.
        /// </summary>
        static readonly DateTime Modified = new DateTime(2022, 5, 6, 7, 8, 9, DateTimeKind.Local);

        static void Write(IFilingSystem disk, string folder, string name, string text)
        {
            // Passes the character count as the length. That equals the byte count only because
            // the tests use ASCII text.
            using (IFile file = disk.Open(folder, name))
                file.Write(new MemoryStream(Encoding.UTF8.GetBytes(text)), text.Length, Modified);
        }

        [Fact]
        public void WritesReadsListsAndRenamesThroughTheStandIn()
        {
            string root = Run.NewFolder();
            IFilingSystem disk = new DiskFilingSystem(root);
            Assert.True(disk.EnsureDirectoryExists(@"a\b\c"));
            Assert.True(disk.DoesDirectoryExist(@"a\b\c"));
            Write(disk, @"a\b", "x.txt", "hello");
            Write(disk, @"a\b", "y.txt", "other");
            using (IFile file = disk.Open(@"a\b", "x.txt"))
            using (var reader = new StreamReader(file.OpenReader()))
                Assert.Equal("hello", reader.ReadToEnd());
            // The backslash folder path is expected to map onto real nested folders, read back
            // here with forward slashes.
            Assert.Equal(Modified, File.GetLastWriteTime(Path.Combine(root, "a/b/x.txt")));
            using (IFile file = disk.Open(@"a\b", "shrunk.txt"))
                file.Write(new MemoryStream(Encoding.UTF8.GetBytes("less")), 10, Modified);
            Assert.Equal("less", File.ReadAllText(Path.Combine(root, "a/b/shrunk.txt")));

            var listed = disk.EnumerateFiles(@"a\b").OrderBy(d => d.Name).ToList();
            // In ordinal order the folder "c" sorts first and "x.txt" sorts third, which is why
            // the assertions below use indexes 0 and 2.
            Assert.Equal(new[] { "c", "shrunk.txt", "x.txt", "y.txt" }, listed.Select(d => d.Name));
            Assert.True(listed[0].IsDirectory());
            Assert.Equal(5, listed[2].Size);
            Assert.Equal(Modified, listed[2].LastModified);

            // The true argument lets the rename replace the existing y.txt, whose content becomes
            // "hello".
            disk.Rename(@"a\b", "x.txt", "y.txt", true);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "a/b/y.txt")));
            Assert.False(File.Exists(Path.Combine(root, "a/b/x.txt")));
        }

        [Fact]
        public void ReadOnlyFilesAndNonEmptyFoldersAreRefused()
        {
            string root = Run.NewFolder();
            var disk = new DiskFilingSystem(root);
            string path = Run.Write(root, "f/locked.txt", "keep");
            File.SetAttributes(path, System.IO.FileAttributes.ReadOnly);
            // Read-only files are refused until SetMayOverwriteReadonly(true), and a folder that
            // still holds a file is refused as well.
            Assert.Equal(Win32Error.AccessDenied, disk.DeleteFile("f", "locked.txt"));
            Assert.Equal(Win32Error.DirectoryNotEmpty, disk.DeleteFolder("f"));
            disk.SetMayOverwriteReadonly(true);
            Assert.Equal(Win32Error.Success, disk.DeleteFile("f", "locked.txt"));
            // Deleting a file that is already gone is expected to report Success.
            Assert.Equal(Win32Error.Success, disk.DeleteFile("f", "locked.txt"));
            Assert.Equal(Win32Error.Success, disk.DeleteFolder("f"));
            Assert.False(Directory.Exists(Path.Combine(root, "f")));
        }

        [Fact]
        public void ZipWithPasswordReadsBackTheBytes()
        {
            string root = Run.NewFolder();
            IFilingSystem disk = new DiskFilingSystem(root);
            // The cast wraps each value modulo 256, e.g. i = 40 gives 280, which becomes 24. That
            // gives non-trivial bytes to round-trip.
            byte[] bytes = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
            // A null folder means the root.
            using (IFile file = disk.Open(null, "data.bin.zip"))
                file.Zip(new MemoryStream(bytes), "data.bin", bytes.Length, Modified, "secret");
            using (IFile file = disk.Open(null, "data.bin.zip"))
            {
                var copy = new MemoryStream();
                file.OpenZip("secret").CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
            }
            using (IFile file = disk.Open(null, "data.bin.zip"))
                Assert.ThrowsAny<Exception>(() => file.OpenZip("wrong").CopyTo(Stream.Null));
        }
    }
}
