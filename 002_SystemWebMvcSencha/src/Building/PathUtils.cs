using System.IO;
using System.Collections.Generic;

namespace System.Web.Mvc.Sencha.Building
{
	static class PathUtils
	{
		public static PathKind GetPathKind(string path)
		{
			if (File.Exists(path))
				return PathKind.FilePath;
			if (path.IndexOf("*") != -1)
				return PathKind.DirectoryWithMask;
			if (Directory.Exists(path))
				return PathKind.DirectoryPath;
			return PathKind.Unknown;
		}


		public static Predicate<string> CreateFilter(string[] paths)
		{
			//Create predicate that filters out (returns TRUE) files we need to exclude from merging
			if (paths == null)		//No filtering at all
				return DefaultFilter;

			string[] exclusions = new string[paths.Length];
			string[] exclusionMasks = new string[paths.Length];

			for (int i = 0; i < paths.Length; i++)
			{
				var path = paths[i];
				if (path.IndexOf("*") != -1)
				{	//Folder and file mask
					string fileMask = null;
					SplitPathFromMask(ref path, ref fileMask);
					exclusions[i] = path;			//Restore path
					exclusionMasks[i] = fileMask;	//Restore mask
				}
				else
				{	//Only folder specified
					exclusions[i] = path;
					exclusionMasks[i] = null;
				}
			}

			return new Predicate<string>(delegate(string filePath)
			{
				for (int i = 0; i < exclusions.Length; i++)
				{
					string excl = exclusions[i];
					string mask = exclusionMasks[i];

					if (filePath.StartsWith(excl, StringComparison.OrdinalIgnoreCase))
					{	//We are in the specified folder: check fileMask
						if (string.IsNullOrEmpty(mask))	//If no wildcard, the whole folder is excluded.
							return true;

						string fileName = Path.GetFileName(filePath);
						if ((mask == "*") || (mask == "*.*"))
							return true;
						if (mask.StartsWith("*"))
							return fileName.EndsWith(mask.Substring(1));
						if (mask.EndsWith("*"))
							return fileName.StartsWith(mask.Substring(0, mask.Length - 1));
						throw new Exception(Loc.GetString("Exception_WrongFilenameMask", mask));
					}
				}
				return false;
			});
		}


		//Static method, which DOES NOT LOAD FILE
		//Return only file names
		public static IEnumerable<string> EnumerateFilesAt(string path, IComparer<string> comparer)
		{
			if (File.Exists(path))
			{
				yield return path;
			}
			else
			{
				if (path.IndexOf("*") != -1)
				{	//Contains search mask
					string mask = "*.*";
					PathUtils.SplitPathFromMask(ref path, ref mask);

					//Get files
					var files = Directory.GetFiles(path, mask);
					Array.Sort(files, comparer);

					//Recurse folders
					var dirs = Directory.GetDirectories(path);
					Array.Sort(dirs, comparer);

					//Step 1: Initial sources (first-level)
					foreach (var file in files)
						yield return file;

					//Step 2: Recurse folders
					foreach (var sdir in dirs)
					{
						foreach (var f in PathUtils.EnumerateFilesAt(Path.Combine(sdir, mask), comparer))
							yield return f;
					}
				}
				else if (Directory.Exists(path))
				{	//Only folder, no masks
					var files = Directory.GetFiles(path);
					Array.Sort(files, comparer);

					var dirs = Directory.GetDirectories(path);
					Array.Sort(dirs, comparer);

					//Step 1: Initial sources (first-level)
					foreach (var file in files)
						yield return file;

					//Step 2: Recurse folders
					foreach (var dir in dirs)
					{
						foreach (var f in PathUtils.EnumerateFilesAt(dir, comparer))
							yield return f;
					}
				}
			}
		}


		//Remove file mask fromt he target folder (to build search like:
		//  'path\%mask%' from 'path\*.*')
		//Process 'path' and 'mask' arguments (and modify them
		public static void SplitPathFromMask(ref string path, ref string mask)
		{
			if (path.IndexOf("*") != -1)
			{	//Separate target dir and file mask
				int lastPathSep = path.LastIndexOfAny(DirectorySeparatorChars);

				mask = path.Substring(lastPathSep + 1);
				path = path.Substring(0, lastPathSep + 1);
			}
		}


		/*******************************************************************************/
		//Predicates
		public static Predicate<string> DefaultFilter = delegate(string s) {return false; };
		public static char[] DirectorySeparatorChars = new char[] {	Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar };
	}
}
