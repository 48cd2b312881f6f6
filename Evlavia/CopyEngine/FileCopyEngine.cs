/*
 * The filecopy engine: walks the source and target folders from their roots, decides for each file
 * whether it needs copying, copies on a queue of worker threads through IFile under a temporary
 * name and renames it into place, deletes redundant entries, moves files, and calls the progress
 * interfaces one at a time. Each error is counted, logged and reported with its path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Evlavia.CopyEngine.FilingSystem;
using Evlavia.Diagnostics;
using Evlavia.Threading.ParallelWork;
using Evlavia.WindowsApi;

namespace Evlavia.CopyEngine
{
    /// <summary>
    /// The walking thread and the worker threads share the counters and the progress sinks. Every
    /// call into a sink is made under _progressLock, so a sink never sees two calls at once.
    /// </summary>
    public class FileCopyEngine : IReportRecovering
    {
        private const string ZipExtension = ".zip";

        /// <summary>
        /// A new instance is built for each Detail call, so a listener may keep the message.
        /// </summary>
        private class ProgressMessage : IProgressMessage
        {
            public EProgressType ProgressType { get; set; }
            public string PathName { get; set; }
            public string ErrorText { get; set; }
        }

        private ICopyEngineSettings _settings;
        private IFilingSystem _source;
        private IFilingSystem _target;
        private IProgressSummary _summary;
        private IProgressDetail _detail;
        private IProgressExplained _explained;
        private object _progressLock = new object();
        /// <summary>
        /// _totalFolders starts at 1 for the root, because DoFolder only adds subfolders to the
        /// total; a root with two subfolders gives a total of 3.
        /// </summary>
        private int _files, _totalFiles, _folders, _totalFolders = 1, _errors;
        /// <summary>
        /// Volatile because Error can set it on a worker thread while the walking thread and other
        /// workers read it through IsStopping.
        /// </summary>
        private volatile bool _stopped = false;

        public FileCopyEngine(ICopyEngineSettings settings, IFilingSystem source, IFilingSystem target, IProgressSummary summary, IProgressDetail detail, IProgressExplained explained)
        {
            _settings = settings;
            _source = source;
            _target = target;
            _summary = summary;
            _detail = detail;
            _explained = explained;
        }

        /// <summary>
        /// Runs the whole copy and returns the number of errors.
        /// </summary>
        public int Run()
        {
            // Both sides report their recoveries, such as retries or an FTPS fallback, back
            // through CompensatingFor as warnings.
            _source.SetReportRecovering(this);
            _target.SetReportRecovering(this);
            var queue = new CParallelWorkQueue(_settings.NumberOfThreads, _settings.NumberOfThreads);
            try
            {
                var root = new FolderDescriptor(_source, _target);
                // A missing source root is thrown rather than treated as an empty tree, so it is
                // counted and logged by the catch below like any other error.
                if (!root.SourceFiles().DoesFolderExist())
                {
                    throw new DirectoryNotFoundException("Source folder not found");
                }
                DoFolder(root, queue);
            }
            catch (Exception e)
            {
                // The root path is reported because the walk has no finer path here. The queue is
                // still waited on afterwards, so copies already queued finish before the final
                // summary.
                Error(e, _source.PathName(null));
            }
            queue.Wait();
            queue.Shutdown();
            // Sent after every worker has finished, so this summary carries the final counts.
            Summary();
            return _errors;
        }

        private bool IsStopping()
        {
            return _stopped || _settings.Cancelled;
        }

        /// <summary>
        /// Walks depth first. It lists both sides, keeps the source entries that are not ignored,
        /// decides or queues each file, handles target entries the source lacks, and then recurses.
        /// A folder's copies are queued before its subfolders are scanned, so copying overlaps with
        /// the rest of the walk.
        /// </summary>
        private void DoFolder(FolderDescriptor folder, CParallelWorkQueue queue)
        {
            if (IsStopping())
            {
                return;
            }
            string path = folder.PathName;
            Detail(EProgressType.ScanningFolder, _source.PathName(path));
            bool sourceCase = _source.IsCaseSensitive();
            bool targetCase = _target.IsCaseSensitive();
            var sources = List(folder.SourceFiles(), _source, path);
            // The target is listed only when the source listing worked. Either failure skips this
            // folder and its whole subtree; List has already counted the error.
            var targets = sources == null ? null : List(folder.TargetFiles(), _target, path);
            if (targets == null)
            {
                return;
            }
            // Uses the target's case rule because it is matched against target names: on a
            // case-insensitive target, source "A.txt" also covers target "a.txt".
            var expected = new HashSet<string>(targetCase ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            var files = new List<IFileDescriptor>();
            var subFolders = new List<string>();
            foreach (var entry in sources.Values)
            {
                string relative = FolderDescriptor.GetPathName(path, entry.Name);
                if (entry.IsDirectory())
                {
                    // Without /sub, source folders are neither walked nor expected; Redundant then
                    // leaves target folders alone too.
                    if (_settings.DoSubDirectories && !_settings.DoIgnoreFolder(relative, true, sourceCase))
                    {
                        subFolders.Add(entry.Name);
                        expected.Add(entry.Name);
                    }
                }
                else if (!_settings.DoIgnoreFile(relative, true, sourceCase))
                {
                    files.Add(entry);
                    // Stored under its target name, so with /zip on the destination, source
                    // "a.txt" keeps target "a.txt.zip" from counting as redundant.
                    expected.Add(TargetName(entry.Name));
                }
            }
            // The totals grow as folders are scanned, so the summary shows a total that rises
            // during the run.
            lock (_progressLock)
            {
                _folders++;
                _totalFolders += subFolders.Count;
                _totalFiles += files.Count;
            }
            Summary();
            foreach (var file in files)
            {
                if (IsStopping())
                {
                    // Stopping here also skips this folder's redundant pass and its subfolders.
                    return;
                }
                ConsiderFile(folder, file, targets, queue);
            }
            // targets was listed before any copy of this folder started, so temporary files being
            // written by workers are not in it and are not deleted here.
            foreach (var entry in targets.Values)
            {
                if (!IsStopping() && !expected.Contains(entry.Name))
                {
                    Redundant(folder, entry);
                }
            }
            foreach (var name in subFolders)
            {
                DoFolder(new FolderDescriptor(folder, name), queue);
            }
        }

        /// <summary>
        /// Lists a folder on one side; a listing that fails is that folder's error, and null.
        /// </summary>
        private Dictionary<string, IFileDescriptor> List(FilesDescriptor files, IFilingSystem side, string path)
        {
            try
            {
                return files.GetContents();
            }
            catch (Exception e)
            {
                Error(e, side.PathName(path));
                return null;
            }
        }

        /// <summary>
        /// A zipped source file loses its ".zip" and a zipped target file gains one.
        /// </summary>
        private string TargetName(string sourceName)
        {
            if (IsZippedSource(sourceName))
            {
                sourceName = sourceName.Substring(0, sourceName.Length - ZipExtension.Length);
            }
            return _settings.Target.DoZip ? sourceName + ZipExtension : sourceName;
        }

        private bool IsZippedSource(string sourceName)
        {
            // Only names ending in ".zip", in any case, are unzipped; other source files are
            // copied as they are even with /zip on the source.
            return _settings.Source.DoZip && sourceName.EndsWith(ZipExtension, StringComparison.OrdinalIgnoreCase);
        }

        private void ConsiderFile(FolderDescriptor folder, IFileDescriptor source, Dictionary<string, IFileDescriptor> targets, CParallelWorkQueue queue)
        {
            string path = folder.PathName;
            string targetName = TargetName(source.Name);
            targets.TryGetValue(targetName, out IFileDescriptor target);
            // Matched on the source-relative path with the source's case rule.
            bool moving = _settings.IsMovingSourceFile(FolderDescriptor.GetPathName(path, source.Name), _source.IsCaseSensitive());
            if (IsOutOfDate(_source.PathName(path, source.Name), _target.PathName(path, targetName), source, target))
            {
                // The copy is counted as done by Copy on the worker, not here. targetExists lets
                // the rename replace the existing file.
                queue.Add(() => Copy(folder, source, targetName, target != null, moving));
                return;
            }
            // A file that is already up to date is still deleted from the source when it matches a
            // move pattern, since the target already holds it.
            if (moving)
            {
                try
                {
                    Move(folder, source);
                }
                catch (Exception e)
                {
                    Error(e, _source.PathName(path, source.Name));
                }
            }
            FileDone();
        }

        /// <summary>
        /// By default every file is copied; /newer and /ifdifferent copy only what they find out of
        /// date, and a missing target is always out of date.
        /// </summary>
        private bool IsOutOfDate(string sourcePath, string targetPath, IFileDescriptor source, IFileDescriptor target)
        {
            if (target == null)
            {
                Explain(explained => explained.DestinationFileMissing(targetPath));
                return true;
            }
            if (_settings.NewerFiles && _target.IsNewerThan(source.LastModified, target.LastModified))
            {
                Explain(explained => explained.IsNewerThan(sourcePath, source.LastModified, target.LastModified));
                return true;
            }
            if (_settings.IfDifferent)
            {
                // Zipping changes the size, so only the modified time is compared then.
                if (!_settings.Source.DoZip && !_settings.Target.DoZip && source.Size != target.Size)
                {
                    Explain(explained => explained.HasDifferentSize(sourcePath, source.Size, target.Size));
                    return true;
                }
                if (Math.Abs((source.LastModified - target.LastModified).TotalSeconds) >= 1.0)
                {
                    Explain(explained => explained.IsNewerThan(sourcePath, source.LastModified, target.LastModified));
                    return true;
                }
            }
            // With neither switch this is true, so every existing target is copied over. With
            // /newer alone and a source that is not newer, it is false.
            return !_settings.NewerFiles && !_settings.IfDifferent;
        }

        /// <summary>
        /// Runs on a worker thread. The file is written under targetName plus TemporaryCopyPostfix
        /// and renamed only once complete, so a failed copy never leaves a partial file under the
        /// real name. A copy skipped because the run is stopping is not counted by FileDone.
        /// </summary>
        private void Copy(FolderDescriptor folder, IFileDescriptor source, string targetName, bool targetExists, bool moving)
        {
            if (IsStopping())
            {
                return;
            }
            string path = folder.PathName;
            string temporaryName = targetName + _settings.TemporaryCopyPostfix;
            string sourcePath = _source.PathName(path, source.Name);
            try
            {
                Detail(EProgressType.FileCopyStarted, sourcePath);
                // Target folders are created only here, when a file is copied into them, so a
                // source folder with no copied files never appears on the target.
                if (!folder.TargetFiles().EnsureFolderExists())
                {
                    throw new IOException("Cannot create folder " + _target.PathName(path));
                }
                // Both files are disposed at the end of this block, before the rename, so the
                // temporary file is closed when it is renamed.
                using (IFile input = _source.Open(path, source.Name))
                using (IFile output = _target.Open(path, temporaryName))
                {
                    bool unzip = IsZippedSource(source.Name);
                    Stream content = unzip ? input.OpenZip(_settings.Source.ZipPassword) : input.OpenReader();
                    // A null from OpenZip is reported as an unusable zip, and the catch below
                    // removes the temporary file.
                    if (content == null)
                    {
                        throw new InvalidDataException("Not a zip holding one file named as the zip");
                    }
                    // A zip written to a stream that cannot seek holds no size ahead of its
                    // data; then no size is hinted.
                    long size = unzip ? Math.Max(content.Length, 0) : source.Size;
                    if (_settings.Target.DoZip)
                    {
                        // When re-zipping an unzipped source, the entry drops ".zip", so
                        // "a.txt.zip" is stored holding an entry named "a.txt".
                        string name = unzip ? source.Name.Substring(0, source.Name.Length - ZipExtension.Length) : source.Name;
                        output.Zip(content, name, size, source.LastModified, _settings.Target.ZipPassword);
                    }
                    else
                    {
                        output.Write(content, size, source.LastModified);
                    }
                }
                _target.Rename(path, temporaryName, targetName, targetExists);
                Detail(EProgressType.FileCopyCompleted, sourcePath);
                // The source is deleted only after the rename succeeded, so a move never loses the
                // file when the copy fails.
                if (moving)
                {
                    Move(folder, source);
                }
            }
            catch (Exception e)
            {
                Error(e, sourcePath);
                try
                {
                    // Errors while removing the temporary file are ignored, so the copy's own
                    // error is the one reported.
                    _target.DeleteFile(path, temporaryName);
                }
                catch (Exception)
                {
                }
            }
            FileDone();
        }

        private void Move(FolderDescriptor folder, IFileDescriptor source)
        {
            string sourcePath = _source.PathName(folder.PathName, source.Name);
            Check(folder.SourceFiles().DeleteFile(source.Name), sourcePath);
            Detail(EProgressType.MovedFile, sourcePath);
        }

        /// <summary>
        /// Any result other than Success becomes a Win32Exception carrying the numeric code, which
        /// the callers' catch blocks count and report.
        /// </summary>
        private static void Check(Win32Error result, string pathName)
        {
            if (result != Win32Error.Success)
            {
                throw new Win32Exception((int)result, $"Error {(int)result} deleting '{pathName}'");
            }
        }

        /// <summary>
        /// A target entry with no source counterpart is deleted with /delete or an always-delete
        /// pattern, and otherwise only reported. Without /sub, folders are left alone.
        /// </summary>
        private void Redundant(FolderDescriptor folder, IFileDescriptor target)
        {
            string relative = FolderDescriptor.GetPathName(folder.PathName, target.Name);
            string targetPath = _target.PathName(folder.PathName, target.Name);
            bool caseSensitive = _target.IsCaseSensitive();
            try
            {
                if (target.IsDirectory())
                {
                    // Folders ignored on the target side are neither deleted nor reported.
                    if (!_settings.DoSubDirectories || _settings.DoIgnoreFolder(relative, false, caseSensitive))
                    {
                        return;
                    }
                    // /delete removes every redundant entry; an always-delete pattern removes only
                    // matching ones.
                    if (_settings.DoDeleteOldFiles || _settings.DoAlwaysDeleteFolder(relative, false, caseSensitive))
                    {
                        DeleteFolder(folder, target.Name);
                    }
                    else
                    {
                        Detail(EProgressType.UnexpectedDestinationFolder, targetPath);
                    }
                }
                else if (!_settings.DoIgnoreFile(relative, false, caseSensitive))
                {
                    if (_settings.DoDeleteOldFiles || _settings.DoAlwaysDeleteFile(relative, false, caseSensitive))
                    {
                        DeleteFile(folder, target.Name);
                    }
                    else
                    {
                        Detail(EProgressType.UnexpectedDestinationFile, targetPath);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from any depth of DeleteFolder stops that deletion and is reported
                // once, under this top entry's path.
                Error(e, targetPath);
            }
        }

        private void DeleteFile(FolderDescriptor folder, string name)
        {
            string targetPath = _target.PathName(folder.PathName, name);
            Detail(EProgressType.DeletingFile, targetPath);
            Check(folder.TargetFiles().DeleteFile(name), targetPath);
        }

        /// <summary>
        /// Deletes a target folder's entries, keeping those ignored on the target, then the folder
        /// itself if that left it empty.
        /// </summary>
        private void DeleteFolder(FolderDescriptor parent, string name)
        {
            var folder = new FolderDescriptor(parent, name);
            bool caseSensitive = _target.IsCaseSensitive();
            foreach (var entry in folder.TargetFiles().GetContents().Values)
            {
                string relative = FolderDescriptor.GetPathName(folder.PathName, entry.Name);
                if (entry.IsDirectory())
                {
                    if (!_settings.DoIgnoreFolder(relative, false, caseSensitive))
                    {
                        DeleteFolder(folder, entry.Name);
                    }
                }
                else if (!_settings.DoIgnoreFile(relative, false, caseSensitive))
                {
                    DeleteFile(folder, entry.Name);
                }
            }
            string targetPath = _target.PathName(folder.PathName);
            Detail(EProgressType.DeletingFolder, targetPath);
            var result = parent.TargetFiles().DeleteFolder(name);
            // DirectoryNotEmpty is expected when ignored entries were kept, so the folder stays
            // without an error; any other failure is thrown.
            if (result != Win32Error.DirectoryNotEmpty)
            {
                Check(result, targetPath);
            }
        }

        /// <summary>
        /// Can run on any thread, hence Interlocked. With stop-on-error, the flag makes the walk
        /// and any queued copies not yet started return early.
        /// </summary>
        private void Error(Exception e, string pathName)
        {
            Interlocked.Increment(ref _errors);
            if (_settings.DoStopOnError)
            {
                _stopped = true;
            }
            BriansDiagnostics.LogError(e, pathName);
            Detail(EProgressType.Error, pathName, e.Message);
            Summary();
        }

        /// <summary>
        /// The filing system's description of what it compensated for is sent as the message's
        /// error text.
        /// </summary>
        void IReportRecovering.CompensatingFor(string what, string pathName)
        {
            Detail(EProgressType.WarningCompensating, pathName, what);
        }

        private void FileDone()
        {
            Interlocked.Increment(ref _files);
            Summary();
        }

        /// <summary>
        /// Runs under the lock so the five counts are read together and the sink is never called by
        /// two threads at once.
        /// </summary>
        private void Summary()
        {
            if (_summary != null)
            {
                lock (_progressLock)
                {
                    _summary.ProgressUpdate(_files, _totalFiles, _folders, _totalFolders, _errors);
                }
            }
        }

        /// <summary>
        /// Errors are always reported; other messages are built only when listened for.
        /// </summary>
        private void Detail(EProgressType progressType, string pathName, string errorText = null)
        {
            if (_detail != null)
            {
                lock (_progressLock)
                {
                    // Errors bypass IsListeningFor, so a detail sink always receives them.
                    if (progressType == EProgressType.Error || _detail.IsListeningFor(progressType))
                    {
                        _detail.CopyProgressing(new ProgressMessage { ProgressType = progressType, PathName = pathName, ErrorText = errorText });
                    }
                }
            }
        }

        /// <summary>
        /// The explanation is a callback, so nothing is built when no sink is set; it runs under
        /// the same lock as the other sinks.
        /// </summary>
        private void Explain(Action<IProgressExplained> explain)
        {
            if (_explained != null)
            {
                lock (_progressLock)
                {
                    explain(_explained);
                }
            }
        }
    }
}
