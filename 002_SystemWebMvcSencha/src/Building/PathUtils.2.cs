/*
 * Turns lists of file, directory and masked paths into exclusion filters and into ordered file
 * listings for script bundling. A masked path is split at its last separator into a directory
 * prefix and a file-name mask, and both CreateFilter and EnumerateFilesAt rely on
 * SplitPathFromMask for that split. Listings are sorted per folder by the given comparer, files
 * before subfolders, so output order is stable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// ReSharper disable once CheckNamespace
namespace System.Web.Mvc.Sencha.Building
{
    /// <summary>
    /// Содержит функции для работы с путями к файлам на сервере.
    /// </summary>
    internal static class PathUtils
    {
        /// <summary>
        /// Excludes nothing: it answers false for every path.
        /// </summary>
        public static Predicate<string> DefaultFilter = s => false;
        public static char[] DirectorySeparatorChars = new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar };

        public static PathKind GetPathKind(string path)
        {
            // An existing file wins over a '*' in the name, and a mask is recognized without
            // checking that its directory exists.
            if (File.Exists(path))
                return PathKind.FilePath;
            if (path.IndexOf("*") != -1)
                return PathKind.DirectoryWithMask;
            if (Directory.Exists(path)) 
                return PathKind.DirectoryPath;
            return PathKind.Unknown;
        }
        /// <summary>
        /// Создать фильтр путей к файлам.
        /// Фильтр учитывает следующие правила.
        /// 1. в <paramref name="paths"/> можно указать имя файла или директории без маски,
        /// в этом случае все файлы в этой директории или поддиректориях будут отфильтрованы;
        /// 2. так же можно указать директорию с маской типа <<directory>>/*.foo
        /// в этом случае в эту директорию будут попадать все файлы кроме файлов подходящих по маске "*.foo"
        /// </summary>
        public static Predicate<string> CreateFilter(string[] paths)
        {
            // A null list means no exclusions.
            if (paths == null) 
                return DefaultFilter;

            string[] exclusions = new string[paths.Length];
            string[] exclusionMasks = new string[paths.Length];
            

            // convert every file or directory to directory or directory path with mask filter 
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                // Example: C:\src\*.min.js splits into the prefix C:\src\ and the mask *.min.js; a
                // path without '*' is kept whole with a null mask.
                if (path.IndexOf('*') != -1)
                {
                    // file exclusion with mask
                    string mask = null;
                    SplitPathFromMask(ref path, ref mask);
                    exclusions[i] = (string) path.Clone();
                    exclusionMasks[i] = (string) mask.Clone();
                }
                else
                {
                    exclusions[i] = (string)path.Clone();
                    exclusionMasks[i] = null;
                }
            }

            return (s) =>
            {
                for (int i = 0; i < exclusions.Length; i++)
                {
                    string exclusion = exclusions[i];
                    string exclusionMask = exclusionMasks[i];

                    // The prefix test ignores case, and the first entry whose prefix matches
                    // decides the answer, so later entries are not consulted.
                    if (s.StartsWith(exclusion, StringComparison.OrdinalIgnoreCase))
                    {
                        if (String.IsNullOrEmpty(exclusionMask)) return true;

                        // For a masked entry only the file name is tested, in whatever subfolder
                        // below the prefix it sits.
                        string match = Path.GetFileName(s);
                        if (exclusionMask == "*" || exclusionMask == "*.*")
                            return true;

                        // mask starts with an asterisk: match the file name ending
                        if (exclusionMask.StartsWith("*"))
                            return match.EndsWith(exclusionMask.Substring(1));

                        // mask ends with an asterisk: match the file name beginning
                        if (exclusionMask.EndsWith("*"))
                            return match.StartsWith(exclusionMask.Substring(0, exclusionMask.Length - 1));

                        // Only masks with '*' at one end are supported; for example, a*b reaches
                        // this point and throws.
                        throw new Exception(Loc.GetString("Exception_WrongFilenameMask", exclusionMask));
                    }
                }
                // No entry matched, so the path is kept.
                return false;
            };
        }

        /// <summary>
        /// Получает прямое содержимое папки и ее подпапок,
        /// в указанной последовательности.
        /// </summary>
        /// <param name="path">папка, в которой осуществляется поиск.</param>
        /// <param name="comparer">компаратор, сравнивающий пути к файлам по имени.</param>
        /// <returns>все файлы из <paramref name="path"/>, упорядоченные по <paramref name="comparer"/>. Сначала идут файлы из текущей папки, потом - из подпапок.</returns>
        public static IEnumerable<string> EnumerateFilesAt(string path, IComparer<string> comparer)
        {
            // A path naming an existing file yields just that file.
            if (File.Exists(path))
            {
                yield return path;
                yield break;
            }

            if (path.IndexOf("*") != -1)
            {
                // path with mask
                string mask = "*.*";
                PathUtils.SplitPathFromMask(ref path, ref mask);

                // Files in this folder are matched by the mask; subfolders are listed without it.
                string[] files = Directory.GetFiles(path, mask);
                Array.Sort(files, comparer);
                string[] dirs = Directory.GetDirectories(path);
                Array.Sort(dirs, comparer);

                foreach (string filePath in files)
                    yield return filePath;

                // The mask is reattached to each subfolder so the same pattern applies at every
                // depth.
                foreach (string dirPath in dirs)
                    foreach (string fpath in PathUtils.EnumerateFilesAt(Path.Combine(dirPath, mask), comparer))
                        yield return fpath;
            }
            else
            {
                // A missing folder yields nothing instead of throwing.
                if (!Directory.Exists(path)) yield break;

                string[] files = Directory.GetFiles(path);
                Array.Sort(files, comparer);
                string[] dirs = Directory.GetDirectories(path);
                Array.Sort(dirs, comparer);

                foreach (string filePath in files)
                    yield return filePath;

                foreach (string dirPath in dirs)
                    foreach (string fpath in PathUtils.EnumerateFilesAt(dirPath, comparer))
                        yield return fpath;
            }
        }
        public static void SplitPathFromMask(ref string path, ref string mask)
        {
            // Without a '*' both arguments are left unchanged, so the caller's default mask
            // stands.
            if (path.IndexOf("*") != -1)
            {
                // Example: lib\*.js gives the mask *.js and the path lib\ with its trailing
                // separator kept; with no separator, the whole text becomes the mask and the path
                // becomes empty.
                int maskpos = path.LastIndexOfAny(DirectorySeparatorChars);
                mask = path.Substring(maskpos + 1);
                path = path.Substring(0, maskpos + 1);
            }
        }

    }
}
