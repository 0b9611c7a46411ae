/*
 * A cache dependency that counts as changed as soon as a file matching a mask is created in a
 * folder, and optionally in its subfolders; edits to existing files are not reported. The
 * constructor splits the mask off the path, stores the options and starts a FileSystemWatcher
 * whose Created handler calls NotifyDependencyChanged. It calls FinishInit only after that. The
 * folder plus mask string is the unique ID, and disposing the dependency disposes the watcher.
 */
using System;
using System.IO;
using System.Web.Caching;

namespace System.Web.Mvc.Sencha.Building
{
    /// <summary>
    /// Позволяет следить за папкой.
    /// </summary>
    /// <remarks>
    /// Приложение не будет мониторить создание новых файлов, пока пакет не будет пересобран.
    /// Проверяет только выполнение Created, модификации не отлавливает.
    /// </remarks>
    internal class DirectoryCacheDependency : CacheDependency
    {
        public DirectoryCacheDependency(string directoryPath)
            : this(directoryPath, false, null)
        {
        }

        public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories)
            : this(directoryPath, includeSubdirectories, null)
        {
        }

        public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories, Predicate<string> fileFilter)
            : base()
        {
            if (directoryPath == null)
                throw new ArgumentNullException("directoryPath");

            // "*.*" is kept when the path carries no mask of its own.
            string mask = "*.*";
            PathUtils.SplitPathFromMask(ref directoryPath, ref mask);

            // Both fields are set before InitSystemWatcher, which reads m_includeSubdirectories
            // and wires a handler that reads m_fileFilter.
            this.m_includeSubdirectories = includeSubdirectories;
            this.m_fileFilter = fileFilter;
            InitSystemWatcher(directoryPath, mask);

            // FinishInit comes after the watcher is already raising events, as CacheDependency
            // expects of derived constructors.
            FinishInit();
            InitUniqueID(directoryPath + mask);
        }

        protected override void DependencyDispose()
        {
            if (m_DirWatcher != null)
                m_DirWatcher.Dispose();
        }

        public override string GetUniqueID()
        {
            return m_uniqueId;
        }

        private void InitUniqueID(string path)
        {
            m_uniqueId = path;

        }

        private void InitSystemWatcher(string directoryPath, string mask)
        {
            m_DirWatcher = new FileSystemWatcher(directoryPath, mask);
            m_DirWatcher.Created += (sender, e) =>
            {
                // The filter excludes paths: a created file for which it returns true never
                // invalidates the dependency.
                if (m_fileFilter != null && m_fileFilter(e.FullPath))
                    return;

                if (((e.ChangeType & IO.WatcherChangeTypes.Created) != 0))
                    NotifyDependencyChanged(sender, e);
            };
            m_DirWatcher.IncludeSubdirectories = this.m_includeSubdirectories;
            m_DirWatcher.NotifyFilter = IO.NotifyFilters.FileName | IO.NotifyFilters.LastWrite | IO.NotifyFilters.LastAccess;
            m_DirWatcher.EnableRaisingEvents = true;
        }

        

        private FileSystemWatcher m_DirWatcher;
        private string m_uniqueId;

        private Predicate<String> m_fileFilter;
        private bool m_includeSubdirectories;
    }
}
