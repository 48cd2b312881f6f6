/*
 * Tests the LongPaths helpers against a real temporary folder from Run.NewFolder. They cover how
 * paths get the long-path prefix, listing a folder's entries, reading entry details through
 * FileInfo, deleting, querying attributes and changing the current directory. Failing native calls
 * are expected to raise Win32Exception.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Evlavia.WindowsApi;
using Xunit;

namespace DradaRio.Tests
{
    public class LongPathsTests
    {
        [Fact]
        public void LongNameForms()
        {
            // A UNC path loses its two leading backslashes and gains the \\?\UNC\ prefix. A path
            // that already carries \\?\ comes back unchanged, and a relative path is made absolute
            // before it is prefixed.
            Assert.Equal(@"\\?\UNC\server\share\a.txt", LongPaths.LongName(@"\\server\share\a.txt"));
            Assert.Equal(@"\\?\C:\y.txt", LongPaths.LongName(@"\\?\C:\y.txt"));
            Assert.Equal(@"\\?\" + Path.GetFullPath("rel.txt"), LongPaths.LongName("rel.txt"));
            // A forward-slash path only gains the prefix, and its slashes are kept as they are.
            Assert.Equal(@"\\?\/tmp/x", LongPaths.LongName("/tmp/x"));
        }

        [Fact]
        public void EnumeratesDeletesAndChangesFolder()
        {
            string root = Run.NewFolder();
            Run.Write(root, "sub/a.txt", "abc");
            Directory.CreateDirectory(Path.Combine(root, "sub/inner"));

            // Exactly two names are expected, so "." and ".." are not among the enumerated
            // entries.
            var found = new LongPaths.FileDescriptorEnumerator(Path.Combine(root, "sub")).ToList();
            Assert.Equal(new[] { "a.txt", "inner" }, found.Select(f => f.cFileName).OrderBy(n => n));

            var info = new LongPaths.FileInfo(new DirectoryInfo(Path.Combine(root, "sub")));
            // Assigning _fileInfo directly points one FileInfo at each entry in turn. IsDirectory,
            // FullName and LastModified come from that entry, joined to the folder given to the
            // constructor.
            info._fileInfo = found.Single(f => f.cFileName == "inner");
            Assert.True(info.IsDirectory);
            Assert.Equal(Path.Combine(root, "sub") + @"\inner", info.FullName);
            info._fileInfo = found.Single(f => f.cFileName == "a.txt");
            Assert.False(info.IsDirectory);
            Assert.Equal(File.GetLastWriteTime(Path.Combine(root, "sub/a.txt")), info.LastModified);

            Assert.True(LongPaths.File.GetAttributes(Path.Combine(root, "sub/inner")).HasFlag(FileAttributes.Directory));
            // Deleting a folder that still has contents throws, so the file and the inner folder
            // are removed first.
            Assert.Throws<Win32Exception>(() => LongPaths.Directory.Delete(Path.Combine(root, "sub")));
            LongPaths.File.Delete(Path.Combine(root, "sub/a.txt"));
            LongPaths.Directory.Delete(Path.Combine(root, "sub/inner"));
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "sub")));
            Assert.Throws<Win32Exception>(() => LongPaths.File.GetAttributes(Path.Combine(root, "missing")));
            Assert.Throws<Win32Exception>(() => new LongPaths.FileDescriptorEnumerator(Path.Combine(root, "missing")).ToList());

            string before = LongPaths.Directory.GetCurrentDirectory();
            try
            {
                Assert.True(LongPaths.Directory.SetCurrentDirectory(root));
                Assert.Equal(root, LongPaths.Directory.GetCurrentDirectory());
            }
            finally
            {
                // The current directory is process-wide, so it is restored in finally even when an
                // assertion fails.
                Directory.SetCurrentDirectory(before);
            }
        }
    }
}
