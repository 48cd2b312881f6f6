/*
 * Declares what a copy run needs from any store, local disk or remote: enumerating and describing
 * files, checking and creating folders, opening, renaming and deleting files, and setting write
 * times. The Set methods configure credentials, retries, encryption and shadow copy before use,
 * each returning a bool.
 */
using Evlavia.WindowsApi;
using System;
using System.Collections.Generic;

namespace Evlavia.CopyEngine.FilingSystem
{


    /// <summary>
    /// Chooses FTP transport security for stores that use it.
    /// </summary>
    public enum EEncryptionMode
    {
        /// <summary>
        ///     No encryption.
        /// </summary>
        None,

        /// <summary>
        ///     Equivalent to FTPS with implicit/TLS mode.
        /// </summary>
        Implicit,

        /// <summary>
        ///     Equivalent to FTPES with explicit/AUTH mode.
        /// </summary>
        Explicit
    }

    public interface IFilingSystem :IDisposable
    {
        // with an enumerator
        IEnumerable<IFileDescriptor> EnumerateFiles(string inFolder);
        // get information for an individual file without enumerating
        IFileDescriptor GetFileInfo(string inFolder, string fileName);


        bool DoesDirectoryExist(string folder);
        bool EnsureDirectoryExists(string folder);


        // clearer than using FileInfo or Stream
        IFile Open(string inFolder, string fileName);



        
        void Rename(string inFolder, string oldFileName, string newFileName, bool hintDoesTargetExist);
        
        /// <summary>
        /// Failures come back as a Win32Error code rather than an exception, so the caller decides
        /// which to tolerate.
        /// </summary>
        Win32Error DeleteFile(string inFolder, string fileName);
        Win32Error DeleteFolder(string folder);
        Win32Error DeleteFolder(string folder, string folderName);

        string PathName(string folder);
        string PathName(string folder, string fileName);

        bool IsCaseSensitive();

        // for files
        void SetFileWriteTime(string inFolder,  string fileName, DateTime writeTime);

        bool IsNewerThan(DateTime source, DateTime target);
        bool SetTryContiguous();

        // override windows 'always' readonly
        bool SetMayOverwriteReadonly(bool mayOverwriteReadonly);
        // new connections
        bool SetUsername(string username);

        bool SetPassword(string password);

        int NumberOfRetries { get;  }
        bool SetRetries(int? numberOfRetries); // (null not to set, 0: doesnt recover at all, next error aborts)

        /// <summary>
        /// Sets where recovery attempts are reported.
        /// </summary>
        void SetReportRecovering(IReportRecovering reportRecoveringTo);


        // encryption
        bool SetEncryptionMode(EEncryptionMode? encryptionMode);

        // allow self-signed
        bool SetIgnoreCertificate(bool doIgnoreCertificate);

        bool SetShadowCopy(bool doUseShadowCopy);
    }

    /// <summary>
    /// Told about each recovery attempt, with what is being compensated for and the path involved.
    /// </summary>
    public interface IReportRecovering
    {
        // "Compensating for outage"
        void CompensatingFor(string what,string pathName);
    }
}
