/*
 * Caches, for one folder on one filing system, the file list and whether the folder exists, so
 * copy code can look up, list and delete entries without repeating directory queries. Each
 * instance links to its parent folder's instance. Existence checks walk up that chain, and finding
 * files marks the folder and its ancestors as existing. The file list loads once, on the first
 * lookup or listing, and deletes keep it in step once it is loaded. A per-instance lock guards the
 * cached dictionary and the existence flag.
 */
using Evlavia.Extensions;
using Evlavia.WindowsApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Evlavia.CopyEngine.FilingSystem;

namespace Evlavia.CopyEngine
{
    internal class FilesDescriptor
    {
        private object _lock = new object();
        private IFilingSystem _filingSystem;
        private string _folderPathName;
        private FilesDescriptor _parent;

        /// <summary>
        /// Null until first loaded; keys compare by the filing system's case rule.
        /// </summary>
        private Dictionary<string, IFileDescriptor> _files = null;
        /// <summary>
        /// Null means unknown; it becomes true or false once checked, created or learned from
        /// enumeration.
        /// </summary>
        private bool? _doesFolderExist = null;

        public FilesDescriptor(IFilingSystem filingSystem, string folderPathName, FilesDescriptor parent)
        {
            _filingSystem = filingSystem;
            _parent = parent;
            _folderPathName = folderPathName;
        }

        private void EnsureAllFilesLoaded()
        {
            if (_files == null)
            {
                lock (_lock)
                {
                    if (_files == null)
                    {
                        // Keys use ordinal case-insensitive comparison when the filing system is
                        // not case sensitive, so "A.txt" and "a.txt" are one entry.
                        var files = _filingSystem.IsCaseSensitive() ? new Dictionary<string, IFileDescriptor>() : new Dictionary<string, IFileDescriptor>(StringComparer.OrdinalIgnoreCase);
                        // Enumeration is skipped when this folder or an ancestor is already known
                        // to be missing; the cache then loads empty.
                        if (MightFolderExist())
                        {
                            try
                            {
                                foreach (var fd in _filingSystem.EnumerateFiles(_folderPathName))
                                {
                                    // A name repeated under the chosen comparer makes Add throw,
                                    // so _files stays null and the next call tries again.
                                    files.Add(fd.Name, fd);
                                }
                            }
                            catch (Win32Exception e)
                            {
                                var error = (Win32Error)e.NativeErrorCode;
                                switch (error)
                                {
                                    // A missing path is not an error here: the folder is marked
                                    // absent and an empty list is cached. Any other Win32 error
                                    // propagates and leaves nothing cached.
                                    case Win32Error.ERROR_PATH_NOT_FOUND:
                                        _doesFolderExist = false;
                                        break;
                                    default:
                                        throw;
                                }
                            }
                        }
                        // Assigned only after the dictionary is fully built, so threads reading it
                        // outside the lock never see a half-filled one.
                        _files = files;
                        if (_files.Count > 0)
                        {
                            // Having files proves the folder exists, and FolderExists passes that
                            // up to the ancestors.
                            FolderExists();
                        }
                    }
                }
            }
        }

        public IFileDescriptor Get(String fileName)
        {
            EnsureAllFilesLoaded();
            IFileDescriptor fd = null;
            // Returns null when the name is absent; the lookup follows the dictionary's case rule.
            _files.TryGetValue(fileName, out fd);
            return fd;
        }

        public Dictionary<String, IFileDescriptor> GetContents()
        {
            EnsureAllFilesLoaded();
            // Returns a copy filled under the lock, so callers can iterate it while deletes change
            // the cache.
            var list = _filingSystem.IsCaseSensitive() ? new Dictionary<String, IFileDescriptor>() : new Dictionary<String, IFileDescriptor>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                foreach (var entry in _files)
                {
                    list.Add(entry.Key, entry.Value);
                }
            }
            return list;
        }

        public Win32Error DeleteFile(String fileName)
        {
            // When the list is loaded and lacks the name, success is returned without touching
            // disk. When the list is not loaded, the delete always goes to the filing system and
            // the list is not loaded.
            if (_files != null)
            {
                lock (_lock)
                {
                    if (!_files.ContainsKey(fileName))
                    {
                        return Win32Error.ERROR_SUCCESS;
                    }
                }
            }
            var err = _filingSystem.DeleteFile(_folderPathName, fileName);
            // Only a successful delete drops the name from the cache; a failure leaves it listed.
            if (err == Win32Error.ERROR_SUCCESS)
            {
                if (_files != null)
                {
                    lock (_lock)
                    {
                        _files.Remove(fileName);
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Deletes this folder unless the loaded cache still lists entries. If the list was never
        /// loaded, the delete is attempted anyway, and the existence flag is not updated.
        /// </summary>
        public void DeleteFolder()
        {
            if (_files != null)
            {
                lock (_lock)
                {
                    if (_files.Count > 0)
                    {
                        return;
                    }
                }
            }
            _filingSystem.DeleteFolder(_folderPathName);
        }

        public Win32Error DeleteFolder(String folderName)
        {
            if (_files != null)
            {
                lock (_lock)
                {
                    // Same short cut as DeleteFile: the name is looked up in the cached file list.
                    if (!_files.ContainsKey(folderName))
                    {
                        return Win32Error.ERROR_SUCCESS;
                    }
                }
            }
            var err = _filingSystem.DeleteFolder(_folderPathName, folderName);
            if (err == Win32Error.ERROR_SUCCESS)
            {
                if (_files != null)
                {
                    lock (_lock)
                    {
                        _files.Remove(folderName);
                    }
                }
            }
            return err;
        }

        public bool DoesFolderExist()
        {
            if (!_doesFolderExist.HasValue)
            {
                lock (_lock)
                {
                    if (!_doesFolderExist.HasValue)
                    {
                        // A missing parent means this folder is missing too, so no disk query is
                        // made; the parent check recurses up toward the root.
                        if(_parent != null && !_parent.DoesFolderExist())
                        {
                            _doesFolderExist = false;
                        }
                        else
                        {
                            _doesFolderExist = _filingSystem.DoesDirectoryExist(_folderPathName);
                        }
                    }
                }
            }
            return _doesFolderExist.Value;
        }

        public bool MightFolderExist()
        {
            // Unlike DoesFolderExist, this never queries disk. A known answer is returned
            // directly; otherwise the nearest ancestor with a known answer decides, and true is
            // returned when none knows.
            if(this._doesFolderExist.HasValue)
            {
                return this._doesFolderExist.Value;
            }

            lock (_lock)
            {
                if (!_doesFolderExist.HasValue)
                {
                    if(_parent != null)
                    {
                        return _parent.MightFolderExist();
                    }
                }
            }
            return true;
        }

        public bool EnsureFolderExists()
        {
            if (DoesFolderExist())
            {
                return true;
            }
            // Parents are created first, recursively, and a failure anywhere up the chain returns
            // false.
            if (_parent != null && !_parent.DoesFolderExist())
            {
                if (!_parent.EnsureFolderExists()) return false;
            }
            lock (_folderPathName.OrIfNull(""))
            {
                // Rechecked inside the lock because another caller may have created the folder in
                // the meantime.
                if (this._doesFolderExist.HasValue && this._doesFolderExist.Value)
                {
                    return true;
                }
                if (_filingSystem.EnsureDirectoryExists(_folderPathName))
                {
                    this._doesFolderExist = true;
                    return true;
                }
            }
            // A failed create is not cached, so a later call tries again.
            return false;
        }

        /// <summary>
        /// Marks this folder as existing and walks up, stopping at the first ancestor already known
        /// to exist.
        /// </summary>
        private void FolderExists()
        {
            this._doesFolderExist = true;
            if(_parent != null)
            {
                if(!_parent._doesFolderExist.HasValue)
                {
                    _parent.FolderExists();
                }
                else if(!_parent._doesFolderExist.Value)
                {
                    _parent.FolderExists();
                }
            }
        }
    }
}
