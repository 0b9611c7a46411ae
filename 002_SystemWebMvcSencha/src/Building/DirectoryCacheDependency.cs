/*
 * Invalidates an ASP.NET cache entry when files appear in a directory. The constructor starts a
 * FileSystemWatcher on the path and mask, then calls FinishInit. The watcher's Created handler
 * raises NotifyDependencyChanged. Only the Created event is handled, so edits, renames and
 * deletions of existing files do not invalidate. The watcher lives as long as the dependency and
 * is released in DependencyDispose.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Caching;

namespace System.Web.Mvc.Sencha.Building
{
    internal class DirectoryCacheDependency : CacheDependency
    {
        private FileSystemWatcher m_DirWatcher;
        private string m_uniqueId;
        /// <summary>
        /// When set, a created path for which this predicate returns true is ignored instead of
        /// invalidating the cache.
        /// </summary>
        private Predicate<string> m_fileFilter;
        private bool m_includeSubdirectories;
        
        public DirectoryCacheDependency(string directoryPath) : this(directoryPath, false, null)
        {
        }

        public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories) : this(directoryPath, includeSubdirectories, null)
        {
        }

        public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories, Predicate<string> fileFilter)
        {
            if( directoryPath == null )
                throw new ArgumentNullException("directoryPath");            

            string mask = "*.*";
            // Both arguments go by ref, so the watched directory and the mask handed to the
            // watcher may differ from the caller's text.
            PathUtils.SplitPathFromMask( ref directoryPath, ref mask );

            m_includeSubdirectories = includeSubdirectories;
            m_fileFilter = fileFilter;
            InitSystemWatcher(directoryPath, mask);

            FinishInit();
            
            // The ID is the directory text followed directly by the mask, so dependencies on the
            // same directory and mask report the same ID.
            InitUniqueID( directoryPath + mask );
        }

        protected override void  DependencyDispose()
        {
            if( m_DirWatcher != null )
                m_DirWatcher.Dispose();
        }

        public override String GetUniqueID()
        {
            return m_uniqueId;
        }

        private void InitUniqueID(string path)
        {
            m_uniqueId = path;
        }

        private void InitSystemWatcher(string directoryPath, string mask)
        {
            m_DirWatcher = new FileSystemWatcher( directoryPath, mask );
            m_DirWatcher.Created += (sender, e) =>
            {
                if (m_fileFilter != null && m_fileFilter.Invoke(e.FullPath))
                    return;

                if ((e.ChangeType & WatcherChangeTypes.Created) != 0)
                    NotifyDependencyChanged(sender, e);
            };

            m_DirWatcher.IncludeSubdirectories = m_includeSubdirectories;
            m_DirWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            m_DirWatcher.EnableRaisingEvents = true;
        }
    }
}
