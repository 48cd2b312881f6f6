/*
 * Describes a file or folder found by enumeration, with its name, folder path, size, modified time
 * and attributes, so callers can compare files without opening streams.
 */
using System;

namespace Evlavia.CopyEngine.FilingSystem
{
    // used to find elusive attributes without everything opening a stream
    // only thing opens streams - filecopy engine...
    [Flags]
    public enum FileAttributes
    {
        /// <summary>
        /// The values match the Win32 attribute bits.
        /// </summary>
        ReadOnly = 0x1,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
    }

    /// <summary>
    /// a description of a file and/or folder
    /// </summary>
    public interface IFileDescriptor
    {
        FileAttributes FileAttributes { get;  }

        string Name { get; }
        string Path { get; }

        long Size { get; }

        DateTime LastModified { get; }
    }
}
