/*
 * Adds a directory test to file descriptors, which is true when the Directory flag is set in their
 * file attributes.
 */
using System.IO;
using Evlavia.WindowsApi;
using ICSharpCode.SharpZipLib.Zip;
using Evlavia.Threading;
using Evlavia.CopyEngine.FilingSystem.FTP;

namespace Evlavia.CopyEngine.FilingSystem
{
    public static class IFileDescriptorExtensions
    {
        public static bool IsDirectory(this IFileDescriptor descriptor)
        {
            return descriptor.FileAttributes.HasFlag(FileAttributes.Directory);
        }
    }
}
