/*
 * Defines the callbacks a copy run reports through: detailed per-file messages typed by
 * EProgressType, running counts of files, folders and errors, and reasons a file was judged out of
 * date.
 */
using System;

namespace Evlavia.CopyEngine
{
    // ****** Does the copy bit – calls back with updates

    public enum EProgressType
    {
        Error,
        WarningCompensating,
        FileCopyStarted,
        FileCopyCompleted,
        ScanningFolder,
        DeletingFile,
        DeletingFolder,
        MovedFile,
        UnexpectedDestinationFile,
        UnexpectedDestinationFolder,
        VerboseDetail
    }

    public interface IProgressExplained
    {
        void DestinationFileMissing(string pathName);
        void IsNewerThan(string pathName, DateTime sourceDateStamp, DateTime targetDateStamp);
        void HasDifferentSize(string pathName, long sourceSize, long targetSize);
    }

    /// <summary>
    /// let the caller determine what progress types shown; too slow to generate otherwise
    /// </summary>
    public interface IProgressDetail
    {
        /// <summary>
        /// Checked before a message is built, so progress types nobody listens for cost nothing to
        /// generate.
        /// </summary>
        bool IsListeningFor(EProgressType progressType);
        void CopyProgressing(IProgressMessage progress);
    }

    public interface IProgressSummary
    {
        /// <summary>
        /// Counts considered so far set against totals, plus errors seen.
        /// </summary>
        void ProgressUpdate(int filesConsidered, int totalFilesToConsider, int foldersConsidered, int totalFoldersToConsider, int errorCount);
    }

    public interface IProgressMessage
    {
        EProgressType ProgressType { get;  }
        string PathName { get;  }
        string ErrorText { get;  }
    }
}
