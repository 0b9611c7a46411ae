/*
 * Path helpers that classify a path, split a trailing wildcard mask from its folder, build
 * exclusion predicates, and list files in a sorted order. Masks always come from the last path
 * segment, and both the filter and the enumerator use SplitPathFromMask to get it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Web.ScriptBuilder
{
	internal static class PathUtils
	{
		public static PathKind GetPathKind(string path)
		{
			// The checks run in order, so an existing file wins first and then any asterisk wins
			// over the directory check, making "C:\js\*.js" a mask path.
			if (File.Exists(path))
				return PathKind.FilePath;

			if (path.IndexOf("*") != -1)
				return PathKind.DirectoryWithMask;

			if (Directory.Exists(path))
				return PathKind.DirectoryPath;

			return PathKind.Unknown;
		}
		
		/// <summary>
		/// This filter is used when no exclusions are given, and it excludes nothing.
		/// </summary>
		public static Predicate<string> DefaultFilter = s => false;
		public static char[] DirectorySeparatorChars = new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar };

		public static Predicate<string> CreateFilter(string[] paths)
		{
			if (paths == null)
			{
				return DefaultFilter;
			}

			var exclusions = new string[paths.Length];
			var exclusionMasks = new string[paths.Length];

			for (int i = 0; i < paths.Length; i++)
			{
				var path = paths[i];
				if (path.IndexOf("*") != -1)
				{
					string mask = null;
					SplitPathFromMask(ref path, ref mask);
					exclusions[i] = path;
					exclusionMasks[i] = mask;
				}
				else
				{
					exclusions[i] = path;
					exclusionMasks[i] = null;
				}
			}

			// Returns true for excluded paths: any exclusion whose folder prefix and mask match
			// excludes, comparing the folder case-insensitively and including subfolders. For
			// example, "C:\lib\*.min.js" excludes "C:\lib\sub\a.min.js" because the name ends with
			// ".min.js", and for "C:\lib\b.js" the later entries are tried. A
			// mask other than "*", "*.*", or one with a single leading or trailing asterisk
			// throws.
			return filePath =>
			{
				for (int i = 0; i < exclusions.Length; i++)
				{
					var exclusion = exclusions[i];
					var exclusionMask = exclusionMasks[i];

					if (filePath.StartsWith(exclusion, StringComparison.OrdinalIgnoreCase))
					{
						if (String.IsNullOrEmpty(exclusionMask))
						{
							return true;
						}

						var fileName = Path.GetFileName(filePath);

						if (exclusionMask == "*" || exclusionMask == "*.*")
						{
							return true;
						}
						else if (exclusionMask.StartsWith("*"))
						{
							if (fileName.EndsWith(exclusionMask.Substring(1))) return true;
						}
						else if(exclusionMask.EndsWith("*"))
						{
							if (fileName.StartsWith(exclusionMask.Substring(0, exclusionMask.Length-1))) return true;
						}
						else
							throw new Exception(Loc.GetString("Exception_WrongFilenameMask", exclusionMask));
					}
				}
				return false;
			};
		}

		public static IEnumerable<string> EnumerateFilesAt(string path, IComparer<string> comparer)
		{
			if (File.Exists(path))
			{
				yield return path;
			}
			else if (path.IndexOf("*") != -1)
			{
				string mask = "*.*";

				SplitPathFromMask(ref path, ref mask);

				if (Directory.Exists(path))
				{
					// Each folder's files come first, sorted by the comparer, and then each
					// subfolder is walked recursively with the same mask, which gives a repeatable
					// depth-first order. A missing path yields nothing.
					var files = Directory.GetFiles(path, mask);
					Array.Sort(files, comparer);

					var directories = Directory.GetDirectories(path);
					Array.Sort(directories, comparer);

					foreach (var file in files)
					{
						yield return file;
					}

					foreach (var directory in directories)
					{
						foreach (var file in EnumerateFilesAt(Path.Combine(directory, mask), comparer))
						{
							yield return file;
						}
					}
				}
			}
			else if (Directory.Exists(path))
			{
				var files = Directory.GetFiles(path);
				Array.Sort(files, comparer);

				var directories = Directory.GetDirectories(path);
				Array.Sort(directories, comparer);

				foreach (var file in files)
				{
					yield return file;
				}

				foreach (var directory in directories)
				{
					foreach (var file in EnumerateFilesAt(directory, comparer))
					{
						yield return file;
					}
				}
			}
		}

		public static void SplitPathFromMask(ref string path, ref string mask)
		{
			if (path.IndexOf("*") != -1)
			{
				var indexOfLastSeparator = path.LastIndexOfAny(DirectorySeparatorChars);
				mask = path.Substring(indexOfLastSeparator + 1);
				path = path.Substring(0, indexOfLastSeparator + 1);
			}
		}
	}
}
