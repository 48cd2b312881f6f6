/*
 * Models one folder in a tree shared by a copy source and a target filing system, giving its path
 * and lazily built file caches for each side. The root has no name and depth 0, and each child
 * takes its parent's filing systems and a depth one greater. A child's source and target
 * FilesDescriptor are linked to its parent's, so existence checks on either side can climb the
 * tree.
 */
using Evlavia.CopyEngine.FilingSystem;
using System;

namespace Evlavia.CopyEngine
{
    internal class FolderDescriptor
    {
        private string _folder;
        /// <summary>
        /// Static, so one lock serializes cache creation across every folder.
        /// </summary>
        private static object _lock = new object();
        private FolderDescriptor _parent;
        private IFilingSystem _source;
        private IFilingSystem _target;
        private int _depth;

        private FilesDescriptor _sourceFiles = null;
        private FilesDescriptor _targetFiles = null;
        private string _pathName = null;

        public FolderDescriptor(IFilingSystem source, IFilingSystem target)
        {
            _folder = null;
            _parent = null;
            _source = source;
            _target = target;
            _depth = 0;
        }

        public FolderDescriptor(FolderDescriptor parent, String folder)
        {
            _parent = parent;
            _folder = folder;
            _source = parent._source;
            _target = parent._target;
            _depth = parent._depth + 1;
        }

        public String Name
        {
            get
            {
                return _folder;
            }
        }

        public int Depth
        {
            get
            {
                return _depth;
            }
        }

        public String PathName { get => GetPathName(); }

        /// <summary>
        /// Computed once and then cached. A child of the root, whose path is null, gets just its
        /// own name.
        /// </summary>
        private String GetPathName()
        {
            if(_pathName == null)
            {
                if (_parent == null)
                {
                    _pathName = _folder;
                }
                else
                {
                    _pathName = GetPathName(_parent.PathName, _folder);
                }
            }
            return _pathName;
        }

        /// <summary>
        /// Example: ("a", "b") gives a\b, while a null or empty root with "b" gives b.
        /// </summary>
        public static String GetPathName(String root, String name)
        {
            if (string.IsNullOrEmpty(root))
            {
                return name;
            }
            return root + "\\" + name;
        }

        public FilesDescriptor SourceFiles()
        {
            if (_sourceFiles == null)
            {
                lock (_lock)
                {
                    if (_sourceFiles == null)
                    {
                        // Building the parent's descriptor first creates the whole ancestor chain.
                        // The static lock is re-entered during that recursion, which a Monitor
                        // lock allows on the same thread.
                        _sourceFiles = new FilesDescriptor(_source, GetPathName(), _parent == null ? null : _parent.SourceFiles());
                    }
                }
            }
            return _sourceFiles;
        }

        public FilesDescriptor TargetFiles()
        {
            if (_targetFiles == null)
            {
                lock (_lock)
                {
                    if (_targetFiles == null)
                    {
                        // Mirrors SourceFiles, so the target chain has the same shape as the
                        // source chain.
                        _targetFiles = new FilesDescriptor(_target, GetPathName(), _parent == null ? null : _parent.TargetFiles());
                    }
                }
            }
            return _targetFiles;
        }
    }
}
