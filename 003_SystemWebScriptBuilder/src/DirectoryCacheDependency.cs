/*
 * An ASP.NET cache dependency that invalidates a cached entry when a file is created in a watched
 * folder. The constructor splits a path such as "C:\scripts\*.js" into the folder "C:\scripts\"
 * and the mask "*.js", starts a file system watcher on them, and uses the two joined back together
 * as the unique id. Created files for which the filter returns true are ignored, and any other
 * creation signals the change.
 */
using System;
using System.IO;
using System.Web.Caching;

namespace System.Web.ScriptBuilder
{
	internal class DirectoryCacheDependency : CacheDependency
	{
		public DirectoryCacheDependency(string directoryPath)
			: this(directoryPath, false, null)
		{
		}

		public DirectoryCacheDependency(
			string directoryPath,
			bool includeSubdirectories)
			: this(directoryPath, includeSubdirectories, null)
		{
		}

		public DirectoryCacheDependency(
			string directoryPath,
			bool includeSubdirectories,
			Predicate<string> fileFilter)
		{
			if (directoryPath == null)
			{
				throw new ArgumentNullException("directoryPath");
			}

			string mask = "*.*";
			PathUtils.SplitPathFromMask(ref directoryPath, ref mask);

			m_includeSubdirectories = includeSubdirectories;
			m_fileFilter = fileFilter;
			InitSystemWatcher(directoryPath, mask);
			// ASP.NET requires a derived dependency to call FinishInit once it is set up, and by
			// this point the watcher is already raising events.
			FinishInit();
			InitUniqueID(directoryPath + mask);
		}

		FileSystemWatcher m_DirWatcher;
		string m_uniqueId;
		Predicate<string> m_fileFilter;
		bool m_includeSubdirectories;

		protected override void DependencyDispose()
		{
			if (m_DirWatcher != null)
			{
				m_DirWatcher.Dispose();
			}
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
			m_DirWatcher = new FileSystemWatcher(directoryPath, mask);
			m_DirWatcher.Created += (sender, e) =>
				{
					// A true filter result marks the path as excluded, so such files never
					// invalidate the cached entry.
					if (m_fileFilter != null && m_fileFilter(e.FullPath))
						return;

					if ((e.ChangeType & WatcherChangeTypes.Created) != 0)
					{
						NotifyDependencyChanged(sender, e);
					}
				};
			m_DirWatcher.IncludeSubdirectories = m_includeSubdirectories;
			m_DirWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
			m_DirWatcher.EnableRaisingEvents = true;
		}
	}
}
