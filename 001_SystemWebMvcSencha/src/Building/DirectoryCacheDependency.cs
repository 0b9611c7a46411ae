using System;
using System.Web;
using System.IO;
using System.Web.Caching;

namespace System.Web.Mvc.Sencha.Building
{
	/// <summary>
	/// Cache dependencies to a directory.
	/// </summary>
	internal class DirectoryCacheDependency : CacheDependency
	{
		/// <summary>
		/// Creates a new instance of DirectoryCacheDependency.
		/// Does not include subdirectories.
		/// </summary>
		/// <param name="directoryPath">Directory path with optional serach mask in the end, which supports * as "any" symbol and ? as "one" symbol.
		///	For instance:
		///		c:\sourceDir
		///		c:\sourceDir\*.cs
		///		c:\sourceDir\File[0-9].cs
		/// </param>
		public DirectoryCacheDependency(string directoryPath) : this(directoryPath, false, null)
		{
		}

		/// <summary>
		/// Creates a new instance of DirectoryCacheDependency
		/// </summary>
		/// <param name="directoryPath">Directory path with optional serach mask in the end, which supports * as "any" symbol and ? as "one" symbol.
		/// For instance:
		///		c:\sourceDir
		///		c:\sourceDir\*.cs
		///		c:\sourceDir\File[0-9].cs
		/// </param>
		/// <param name="includeSubdirectories">Indicates if subdirectories should be watched.</param>
		public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories) : this(directoryPath, includeSubdirectories, null)
		{
		}

		public DirectoryCacheDependency(string directoryPath, bool includeSubdirectories, Predicate<string> fileFilter)
		{
			if (directoryPath == null)
			{
				throw new ArgumentNullException("directoryPath");
			}

			// PathUtils verify the input
			string searchMask = "*.*";
			PathUtils.SplitPathFromMask(ref directoryPath, ref searchMask);
			this.m_includeSubdirectories = includeSubdirectories;
			this.m_fileFilter = fileFilter;

			InitSystemWatcher(directoryPath, searchMask);
			FinishInit();

			InitUniqueID(directoryPath + searchMask);
		}

		protected override void DependencyDispose()
		{
			if (m_DirWatcher != null)
			{
				m_DirWatcher.Dispose();
			}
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
			m_DirWatcher.Created += (object sender, FileSystemEventArgs e) =>
			{
				if (m_fileFilter != null && m_fileFilter(e.FullPath))
				{
					return;
				}
				if ((e.ChangeType & WatcherChangeTypes.Created) != 0)
				{
					
					NotifyDependencyChanged(sender, e);
				}
			};
			m_DirWatcher.IncludeSubdirectories = m_includeSubdirectories;
			m_DirWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
			m_DirWatcher.EnableRaisingEvents = true;
		}

		private string m_uniqueId;

		private Predicate<string> m_fileFilter;
		private bool m_includeSubdirectories;
		private FileSystemWatcher m_DirWatcher;
	}
}
