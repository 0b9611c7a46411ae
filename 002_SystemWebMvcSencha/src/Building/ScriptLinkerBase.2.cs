/*
 * Base class for an HTTP handler that merges JavaScript sources into one response.
 * CollectScriptsSync rebuilds the chunk list only when nothing has been built yet or a cache
 * dependency has changed. It does this by calling the subclass's CollectScripts, which adds files,
 * folders, streams, code or other linkers through the Add methods, and then ordering the chunks by
 * their declared dependencies. WriteCodeToOutput joins the chunks into one buffer,
 * OnPostProcessing optionally compresses the text, and SetCacheHeaders applies HTTP caching from
 * the Cache properties. Because IsReusable is true, one instance serves many requests, so the
 * chunks, buffer and dependencies are shared state guarded by m_syncLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.ComponentModel;
using System.Threading;

namespace System.Web.Mvc.Sencha.Building
{
    public abstract class ScriptLinkerBase : IHttpHandler
    {
        public abstract void CollectScripts();

        public static string DefaultCacheVaryByParameter { get; set; }

        /// <summary>
        /// Set only while CollectScriptsSync runs CollectScripts and reset to null afterwards, so
        /// Context and relative path resolution are usable only during collection.
        /// </summary>
        private HttpContext m_context;

        public HttpContext Context
        {
            get
            {
                return m_context;
            }
        }

        /// <summary>
        /// Joined text of all chunks; null means it is built again on the next write, and it is
        /// null before the first collection, which forces one.
        /// </summary>
        private StringBuilder m_mergedCode;
        private List<CacheDependency> m_cacheDependencies;
        private List<ScriptChunk> m_chunks = new List<ScriptChunk>(100);
        /// <summary>
        /// Initial capacity for m_mergedCode; EnsureBufferSize raises it to the total chunk size.
        /// </summary>
        private int m_bufferSize = 30 * 1024;
        private object m_syncLock = new object();
        /// <summary>
        /// Physical path of this handler's own file when another linker includes it through
        /// AddLinker; null for a direct request, in which case the request's physical path is used.
        /// </summary>
        private string m_pathOverride;

        /// <summary>
        /// Defaults: JavaScript content type, compression errors swallowed, and no caching headers
        /// unless enabled.
        /// </summary>
        public ScriptLinkerBase()
        {
            ContentType = "application/x-javascript";
            SkipCompressionErrors = true;

            CachingEnabled = false;
        }

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for several requests, which is why
        /// collection and buffer building are locked.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// When false, SetCacheHeaders leaves the response cache policy untouched, including the
        /// file dependencies.
        /// </summary>
        public bool CachingEnabled { get; set; }

        public int? CacheDuration { get; set; }

        public OutputCacheLocation? CacheLocation { get; set; }

        public bool? CacheNoStore { get; set; }

        public string CacheVaryByContentEncoding { get; set; }

        public string CacheVaryByHeader { get; set; }

        public string CacheVaryByParam { get; set; }

        /// <summary>
        /// Must be positive; zero or below throws ArgumentOutOfRangeException.
        /// </summary>
        public int StringBufferSize
        {
            get
            {
                return m_bufferSize;
            }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");

                m_bufferSize = value;
            }
        }

        public string ContentType { get; set; }

        /// <summary>
        /// When true, an exception from Compressor makes OnPostProcessing return the uncompressed
        /// code instead of failing the request.
        /// </summary>
        public bool SkipCompressionErrors { get; set; }

        public ScriptCompressor Compressor { get; set; }

        public Dictionary<string, string> CompressorSettings { get; set; }

        /// <summary>
        /// Collection must come first: the headers use the dependency list it builds and the output
        /// uses its chunks.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            CollectScriptsSync(context);

            HttpResponse resp = context.Response;
            resp.ContentType = ContentType;
            SetCacheHeaders(resp);
            WriteCodeToOutput(resp);
        }

        

        /// <summary>
        /// Applies the Cache properties the way an output cache directive would. Unset values fall
        /// back to location Any, zero duration, no vary lists and no no-store.
        /// </summary>
        private void SetCacheHeaders(HttpResponse resp)
        {
            if (CachingEnabled)
            {
                char[] semiColon = new char[] { ';' };
                HttpCachePolicy cachePolicy = resp.Cache;

                // -1 marks "not set" so that an unset CacheLocation becomes
                // OutputCacheLocation.Any below.
                OutputCacheLocation location = (OutputCacheLocation)(-1);
                int duration = 0;
                string varyContentEncoding = null;
                string varyHeader = null;
                string varyParameters = null;
                bool noStore = false;

                if (CacheDuration != null)
                    duration = CacheDuration.Value;
                if (CacheVaryByContentEncoding != null)
                    varyContentEncoding = CacheVaryByContentEncoding;
                if (CacheVaryByHeader != null)
                    varyHeader = CacheVaryByHeader;
                if (CacheVaryByParam != null)
                    varyParameters = CacheVaryByParam;
                if (CacheNoStore != null)
                    noStore = CacheNoStore.Value;
                if (CacheLocation != null)
                    location = CacheLocation.Value;

                if (location == (OutputCacheLocation)(-1))
                    location = OutputCacheLocation.Any;


                if (noStore)
                    resp.Cache.SetNoStore();

                HttpCacheability cacheability;
                // Maps the output cache location to cacheability; Downstream allows public caching
                // but turns server caching off, and unknown values get NoCache.
                switch (location)
                {
                    case OutputCacheLocation.Any: cacheability = HttpCacheability.Public; break;
                    case OutputCacheLocation.Client: cacheability = HttpCacheability.Private; break;
                    case OutputCacheLocation.Downstream:
                        cacheability = HttpCacheability.Public;
                        cachePolicy.SetNoServerCaching();
                        break;
                    case OutputCacheLocation.Server: cacheability = HttpCacheability.Server; break;
                    case OutputCacheLocation.None: cacheability = HttpCacheability.NoCache; break;
                    case OutputCacheLocation.ServerAndClient: cacheability = HttpCacheability.ServerAndPrivate; break;
                    default:
                        cacheability = HttpCacheability.NoCache;
                        break;
                }

                cachePolicy.SetCacheability(cacheability);

                if (location != OutputCacheLocation.None)
                {
                    // A positive duration sets both Expires and max-age; for example, 600 gives
                    // Expires at request time plus ten minutes and max-age 600 seconds.
                    if (duration > 0)
                    {
                        cachePolicy.SetExpires(HttpContext.Current.Timestamp.AddSeconds(duration));
                        cachePolicy.SetMaxAge(new TimeSpan(0, 0, duration));
                        cachePolicy.SetValidUntilExpires(true);
                    }

                    // Vary lists are semicolon separated and trimmed, so "gzip; deflate" marks
                    // "gzip" and "deflate". They are skipped for Client, and parameter variation
                    // is also skipped for Downstream.
                    if (location != OutputCacheLocation.Client)
                    {
                        if (varyContentEncoding != null)
                        {
                            string[] enc = varyContentEncoding.Split(semiColon);
                            foreach (string v in enc)
                                cachePolicy.VaryByContentEncodings[v.Trim()] = true;
                        }
                        if (varyHeader != null)
                        {
                            string[] enc = varyHeader.Split(semiColon);
                            foreach (string v in enc)
                                cachePolicy.VaryByHeaders[v.Trim()] = true;
                        }

                        if (location != OutputCacheLocation.Downstream)
                        {
                            if (!String.IsNullOrEmpty(varyParameters))
                            {
                                string[] enc = varyParameters.Split(semiColon);
                                foreach (string v in enc)
                                    cachePolicy.VaryByParams[v.Trim()] = true;
                            }
                        }
                    }
                }

                // Ties the collected file and folder dependencies to the response so the server
                // cache entry expires with them, and derives ETag and Last-Modified from the file
                // dependencies.
                if (m_cacheDependencies != null && m_cacheDependencies.Count > 0)
                {
                    resp.AddCacheDependency(m_cacheDependencies.ToArray());
                    resp.Cache.SetETagFromFileDependencies();
                    resp.Cache.SetLastModifiedFromFileDependencies();
                }
            }
        }

        /// <summary>
        /// The merged text is built once under the lock and reused by later requests; compression
        /// runs outside the lock on each request's string.
        /// </summary>
        private void WriteCodeToOutput(HttpResponse resp)
        {
            string code;
            lock (m_syncLock)
            {
                WriteAllToBuffer();
                code = m_mergedCode.ToString();
            }
            code = OnPostProcessing(code);
            resp.Output.Write(code);
        }

        private void CollectScriptsSync(HttpContext context)
        {
            lock (m_syncLock)
            {
                // Reuses the collected chunks while a build exists and no dependency reports a
                // change.
                if (m_mergedCode != null && !IsModified())
                    return;

                // Old dependencies are disposed before the list is dropped, which stops
                // DirectoryCacheDependency watchers.
                DisposeCacheDependencies();
                m_context = context;
                m_cacheDependencies = null;
                // Clearing the buffer makes WriteAllToBuffer join the new chunks on the next
                // write.
                m_mergedCode = null;
                m_chunks.Clear();
                CollectScripts();
                // Sorting must follow CollectScripts, since only then are all chunks and their
                // declared dependencies known.
                EvaluateDependencies();
                EnsureBufferSize();
                // The handler's own file is a dependency too, so editing it triggers a fresh
                // collection.
                AddCacheDependency(new CacheDependency(m_pathOverride ?? this.Context.Request.PhysicalPath));
                m_context = null;
            }
        }


        /// <summary>
        /// Adds every file matched by the include patterns, in the comparer's order within each
        /// pattern (current culture, ignoring case, by default), leaving out paths that the exclude
        /// filter matches. Files already added are skipped by AddFileInternal. The exclude array's
        /// elements are replaced in place by absolute paths.
        /// </summary>
        public void AddFiles(string[] include, [DefaultValue(null)] string[] exclude, [DefaultValue(null)] IComparer<string> pathSortComparer, [DefaultValue(null)] Encoding encoding)
        {
            if (include == null)
                throw new ArgumentNullException("include");

            if (pathSortComparer == null)
                pathSortComparer = StringComparer.CurrentCultureIgnoreCase;

            List<string> paths = new List<string>(100);
            List<string> directoryWatchPaths = new List<string>(20);
            long size = 10 * 1024;
            // The filter returns true for an excluded path. It is also passed to the directory
            // watchers below, so newly created excluded files do not trigger a rebuild.
            var filter = PathUtils.CreateFilter(ToAbsolute(exclude));
            for (int i = 0; i < include.Length; i++)
            {
                string p = include[i];
                // Null or empty patterns are skipped rather than rejected.
                if (String.IsNullOrEmpty(p))
                    continue;

                p = ToAbsolute(p);
                foreach (string file in PathUtils.EnumerateFilesAt(p, pathSortComparer))
                {
                    if (filter(file))
                        continue;

                    paths.Add(file);
                    size += new FileInfo(file).Length;
                }

                // Patterns naming a folder, with or without a mask, are watched for new files in
                // subfolders too; a plain file pattern is covered only by the file dependency
                // below.
                PathKind pKind = PathUtils.GetPathKind(p);
                if (pKind == PathKind.DirectoryPath || pKind == PathKind.DirectoryWithMask)
                    directoryWatchPaths.Add(p);
            }

            if (encoding != null && !encoding.IsSingleByte)
                size = size / 2;

            for (int i = 0; i < paths.Count; i++)
            {
                AddFileInternal(paths[i], encoding);
            }

            // One CacheDependency covers all matched files, so an edit to any of them marks the
            // linker modified.
            if (paths.Count > 0)
                AddCacheDependency(new CacheDependency(paths.ToArray()));

            for (int i = 0; i < directoryWatchPaths.Count; i++)
                AddCacheDependency(new DirectoryCacheDependency(directoryWatchPaths[i], true, filter));
        }

        /// <summary>
        /// Adds the files of one folder, without subfolders, that match the mask in the path
        /// (default "*.*"). Directory.GetFiles throws when the folder is missing.
        /// </summary>
        public void AddDirectory(string directoryPath, [DefaultValue(null)] Encoding encoding)
        {
            if (directoryPath == null)
                throw new ArgumentNullException("directoryPath");

            string mask = "*.*";
            PathUtils.SplitPathFromMask(ref directoryPath, ref mask);

            directoryPath = ToAbsolute(directoryPath);
            List<string> paths = new List<string>(100);
            long size = 10 * 1024;

            foreach (string path in Directory.GetFiles(directoryPath, mask))
            {
                paths.Add(path);
                size += new FileInfo(path).Length;
            }

            // The mask is joined back onto the folder path so the DirectoryCacheDependency below
            // splits it off again and watches with the same mask.
            if (mask != null)
            {
                if (directoryPath[directoryPath.Length - 1] == Path.DirectorySeparatorChar)
                    directoryPath += mask;
                else
                    directoryPath += Path.DirectorySeparatorChar + mask;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                AddFileInternal(paths[i], encoding);
            }

            if (paths.Count > 0)
                AddCacheDependency(new CacheDependency(paths.ToArray()));

            AddCacheDependency(new DirectoryCacheDependency(directoryPath, false));
        }

        /// <summary>
        /// Resolves the path, throws FileNotFoundException when the file is missing, and adds the
        /// file with a dependency on it alone. A null or empty path throws ArgumentNullException.
        /// </summary>
        public void AddFile(string path, [DefaultValue(null)] Encoding encoding)
        {
            if (String.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            path = ToAbsolute(path);

            if (!File.Exists(path))
                throw new FileNotFoundException(Loc.GetString("Exception_ScriptFileNotFound"), path);

            AddFileInternal(path, encoding);
            AddCacheDependency(new CacheDependency(path));
        }

        /// <summary>
        /// Includes the chunks of another linker compiled from a virtual path. That handler
        /// collects with its own physical path as the override, so its relative paths resolve
        /// against its own folder. Its dependencies are added to this linker's, so a change in its
        /// sources also rebuilds this one.
        /// </summary>
        public void AddLinker(string virtualPath)
        {
            ScriptLinkerBase handler = (ScriptLinkerBase)BuildManager.CreateInstanceFromVirtualPath(
                        virtualPath, typeof(ScriptLinkerBase));

            if (handler == null)
                throw new ArgumentException(Loc.GetString("Exception_HandlerIsNotFoundOrHasWrongType", virtualPath), "virtualPath");

            List<ScriptChunk> chunks = handler.GetChunks(this.Context, ToAbsolute(virtualPath));
            CacheDependency[] deps = handler.GetCacheDependencies();

            AddCacheDependencies(deps);

            // The chunks are copied into this list, so EvaluateDependencies orders them together
            // with the rest.
            m_chunks.AddRange(chunks);
        }

        /// <summary>
        /// The stream is rewound to position 0 first, so it must support seeking; text is decoded
        /// as UTF-8 unless an encoding is given.
        /// </summary>
        public void AddStream(Stream stream, [DefaultValue(null)] Encoding encoding)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (encoding == null)
                encoding = Encoding.UTF8;

            stream.Position = 0;
            StreamReader reader = new StreamReader(stream, encoding);
            AddCode(reader.ReadToEnd());
        }

        public void AddCode(string code)
        {
            if (code == null)
                throw new ArgumentNullException("code");

            m_chunks.Add(new ScriptChunk(code));
        }

        public void AddCacheDependency(CacheDependency dependency)
        {
            if (dependency == null)
                throw new ArgumentNullException("dependency");

            // The list is created on first use; null means no dependency has been added since the
            // last collection.
            if (m_cacheDependencies == null)
                m_cacheDependencies = new List<CacheDependency>();

            m_cacheDependencies.Add(dependency);
        }

        /// <summary>
        /// A null array is ignored, but a null element throws through AddCacheDependency.
        /// </summary>
        public void AddCacheDependencies(params CacheDependency[] dependencies)
        {
            if (dependencies == null)
                return;

            for (int i = 0; i < dependencies.Length; i++)
            {
                AddCacheDependency(dependencies[i]);
            }
        }

        /// <summary>
        /// Used by AddLinker on the included handler; returns an empty array rather than null.
        /// </summary>
        protected virtual CacheDependency[] GetCacheDependencies()
        {
            if (m_cacheDependencies == null)
                return new CacheDependency[0];

            return m_cacheDependencies.ToArray();
        }

        protected virtual string OnPostProcessing(string code)
        {
            try
            {
                if (Compressor == null)
                    return code;

                StringBuilder errors = new StringBuilder(10 * 1024);
                Action<string> onError = (msg) =>
                {
                    errors.Append("/*<error>").Append(msg).AppendLine("</error>*/");
                };

                code = Compressor.Compress(code, CompressorSettings, onError);


                if (errors.Length > 0)
                    code = errors.ToString() + code;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                if (!SkipCompressionErrors)
                    throw;
            }

            return code;
        }

        private void AddFileInternal(string path, Encoding encoding)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            // A file already present under the same path string is not read again, so its chunk
            // keeps the position of its first addition.
            foreach (var chunk in m_chunks)
            {
                if (chunk.SourcePath == path)
                    return;
            }

            using (FileStream fs = File.OpenRead(path))
            {
                fs.Position = 0;
                StreamReader reader = new StreamReader(fs, encoding);
                string code = reader.ReadToEnd();
                m_chunks.Add(new ScriptChunk(code, path));
            }
        }

        /// <summary>
        /// Returns true as soon as any dependency reports HasChanged, including the handler file
        /// and the directory watchers; returns false when none are registered.
        /// </summary>
        private bool IsModified()
        {
            if (m_cacheDependencies == null)
                return false;

            foreach (var dep in m_cacheDependencies)
            {
                if (dep.HasChanged)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// "~" paths are mapped through HostingEnvironment.MapPath and rooted paths are kept. Other
        /// relative paths are combined with the folder of the handler file, or of the override set
        /// by AddLinker, so "lib\a.js" in a handler at C:\site\js\all.js becomes
        /// C:\site\js\lib\a.js.
        /// </summary>
        private string ToAbsolute(string path)
        {
            if (path.StartsWith("~"))
            {
                // A wildcard mask is split off before mapping and appended again afterwards.
                if (path.Contains('*'))
                {
                    string mask = String.Empty;
                    PathUtils.SplitPathFromMask(ref path, ref mask);
                    path = HostingEnvironment.MapPath(path);
                    path += mask;
                }
                else
                    path = HostingEnvironment.MapPath(path);
            }
            else if (!Path.IsPathRooted(path))
            {
                string requestedPath = Path.GetDirectoryName(m_pathOverride ?? this.Context.Request.PhysicalPath);
                path = Path.Combine(requestedPath, path);
            }

            return path;
        }

        /// <summary>
        /// Rewrites the array in place and returns it; null or empty input yields a new empty
        /// array, and empty entries stay as they are.
        /// </summary>
        private string[] ToAbsolute(string[] paths)
        {
            if (paths == null || paths.Length == 0)
                return new string[0];

            for (int i = 0; i < paths.Length; i++)
            {
                if (String.IsNullOrEmpty(paths[i]))
                    continue;

                paths[i] = ToAbsolute(paths[i]);
            }

            return paths;
        }

        private void DisposeCacheDependencies()
        {
            if (m_cacheDependencies == null)
                return;

            for (int i = 0; i < m_cacheDependencies.Count; i++)
                m_cacheDependencies[i].Dispose();
        }

        /// <summary>
        /// Called on a linker included through AddLinker. The override makes relative paths and
        /// this linker's own file dependency use its own file instead of the including request's
        /// path, and it is cleared again afterwards. The returned list is this instance's own chunk
        /// list.
        /// </summary>
        private List<ScriptChunk> GetChunks(HttpContext context, string pathOverride)
        {
            m_pathOverride = pathOverride;
            CollectScriptsSync(context);

            m_pathOverride = null;

            return m_chunks;
        }

        /// <summary>
        /// Builds the joined text only when no buffer exists; each chunk appends itself in the
        /// order left by EvaluateDependencies.
        /// </summary>
        private void WriteAllToBuffer()
        {
            if (m_mergedCode != null)
                return;

            m_mergedCode = new StringBuilder(StringBufferSize);

            foreach (ScriptChunk item in m_chunks)
            {
                item.WriteTo(m_mergedCode);
            }
        }

        /// <summary>
        /// Orders chunks so that each comes after the chunks it depends on. Order records the
        /// position of addition, and dependencies are looked up by exact source path. Names that
        /// match no chunk are stored in UnresolvedDependencies and otherwise ignored.
        /// </summary>
        private void EvaluateDependencies()
        {
            Dictionary<string, ScriptChunk> pathsToChunks = new Dictionary<string, ScriptChunk>(m_chunks.Count);
            Dictionary<ScriptChunk, ScriptChunk[]> dependenciesMap = new Dictionary<ScriptChunk, ScriptChunk[]>();

            for (int i = 0; i < m_chunks.Count; i++)
            {
                m_chunks[i].Order = i;
                if (String.IsNullOrEmpty(m_chunks[i].SourcePath))
                    continue;

                // When two chunks share a source path, the later one wins the lookup.
                pathsToChunks[m_chunks[i].SourcePath] = m_chunks[i];
            }


            for (int i = 0; i < m_chunks.Count; i++)
            {
                var chunk = m_chunks[i];
                List<string> unresolved = null;
                var dependencies = new ScriptChunk[chunk.Dependencies.Length];
                dependenciesMap[chunk] = dependencies;

                for (int j = 0; j < chunk.Dependencies.Length; j++)
                {
                    string dep = chunk.Dependencies[j];
                    ScriptChunk refChunk = null;
                    if (!pathsToChunks.TryGetValue(dep, out refChunk))
                    {
                        if (unresolved == null)
                            unresolved = new List<string>(chunk.Dependencies.Length);

                        unresolved.Add(dep);
                    }
                    else
                    {
                        dependencies[j] = refChunk;
                    }
                }

                if (unresolved != null)
                    chunk.UnresolvedDependencies = unresolved.ToArray();
            }

            // Repeats passes until one assigns no depth. A chunk still at -1 gets a depth once all
            // its resolved dependencies have one: zero with none, otherwise one more than the
            // deepest. For A with no dependencies, B on A and C on B, listed in that order, one
            // pass gives A=0, B=1, C=2. Chunks in a dependency cycle never leave -1.
            ushort proceeded = 0;
            do
            {
                proceeded = 0;
                for (int i = 0; i < m_chunks.Count; i++)
                {
                    ScriptChunk chunk = m_chunks[i];
                    var dependencies = dependenciesMap[chunk];
                    if (chunk.DependencyDepth != -1)
                        continue;

                    short maxDepth = 0;
                    bool resolved = true;
                    for (int j = 0; j < dependencies.Length; j++)
                    {
                        ScriptChunk dependency = dependencies[j];
                        if (dependency == null)
                            continue;

                        if (dependency.DependencyDepth == -1)
                        {
                            resolved = false;
                            break;
                        }

                        maxDepth = Math.Max(maxDepth, (short)(dependency.DependencyDepth + 1));
                    }

                    if (!resolved)
                        continue;

                    chunk.DependencyDepth = maxDepth;
                    proceeded++;
                }

            } while (proceeded > 0);

            // Shallower depths come first and ties keep the order of addition; chunks left at -1
            // therefore sort ahead of depth 0.
            m_chunks.Sort((x, y) =>
            {
                if (x.DependencyDepth == y.DependencyDepth)
                    return x.Order.CompareTo(y.Order);
                else
                    return x.DependencyDepth.CompareTo(y.DependencyDepth);
            });
        }

        /// <summary>
        /// Raises StringBufferSize to the total size reported by the chunks so m_mergedCode starts
        /// with room for all of them; it never lowers the size.
        /// </summary>
        private void EnsureBufferSize()
        {
            int size = 0;
            foreach (var chunk in m_chunks)
            {
                size += chunk.GetSize();
            }

            StringBufferSize = Math.Max(StringBufferSize, size);
        }
    }
}
