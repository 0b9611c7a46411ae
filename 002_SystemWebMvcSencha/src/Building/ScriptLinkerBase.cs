using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.IO;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Threading;

namespace System.Web.Mvc.Sencha.Building
{
    /// <summary>
    /// Represents an object that can merge several scripts (only javascripts are supported right now) 
    /// into a single script and optionally compress the merged text.
    /// </summary>
    ///<remarks><para>
    /// Inherit from this object if you want to create your own script merging handler. To do that,
    /// implement the <see cref="M:CollectScripts"/> method and fill the data by calling
    /// <see cref="P:AddCode(string)"/>, <see cref="P:AddFile(string, Encoding)"/>, <see cref="P:AddFiles(string[], string[], IComparer&lt;string&gt;, Encoding)"/>,
    /// <see cref="P:AddStream(Stream, Encoding)"/>  methods in any order you need.</para>
    /// </remarks>
    public abstract class ScriptLinkerBase : IHttpHandler
    {
        private HttpContext m_context;

        /// <summary>
        /// Gets or sets the default value of <see cref="P:CacheVaryByParam"/> property.
        /// </summary>
        public static string DefaultCacheVaryByParameter { get; set; }

        /// <summary>
        /// Initializes a new instance of the object with default parameters.
        /// </summary>
        /// <remarks>
        /// Unlike most of <see cref="T:IHttpHandler"/> implementations this object CAN process more than one request at a time, but only
        /// if you develop your own merging method <see cref="M:CollectScripts"/> that is fully 
        /// thread-safe. Default implementation works with current <see cref="P:Context"/>, but you can
        /// override that and gather data from any sources.
        /// </remarks>
        public ScriptLinkerBase()
        {
            ContentType = "application/x-javascript";
            CacheLocation = OutputCacheLocation.Server;
            SkipCompressionErrors = false; 
            CachingEnabled = true;
            CacheVaryByParam = DefaultCacheVaryByParameter;
        }

        /// <summary>
        /// This object is always reusable.
        /// </summary>
        public bool IsReusable { get { return true; } }

        /// <summary>
        /// Processes the stated request: <see cref="M:CollectScripts"/> provides the script, 
        /// it is merged, optionally compressed and sent to response.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            CollectScriptsSync(context);
            HttpResponse resp = context.Response;

            resp.ContentType = ContentType;
            SetCacheHeaders(resp);
            WriteCodeToOutput(resp);
        }

        private void SetCacheHeaders(HttpResponse resp)
        {
            if (CachingEnabled)
            {
                char[] cacheSplitters = new char[] { ';' };
                HttpCachePolicy cchInstance = resp.Cache;
                OutputCacheLocation location = (OutputCacheLocation)(-1);
                int duration = 0;
                string cacheByContentEncoding = null;
                string cacheByHeader = null;
                string cacheByParams = null;
                bool storeInCache = false;

                HttpCacheability cchType;

                if (CacheDuration != null)
                {
                    duration = CacheDuration.Value;
                }

                if (CacheVaryByContentEncoding != null)
                {
                    cacheByContentEncoding = CacheVaryByContentEncoding;
                }

                if (CacheVaryByHeader != null)
                {
                    cacheByHeader = CacheVaryByHeader;
                }

                if (CacheVaryByParam != null)
                {
                    cacheByParams = CacheVaryByParam;
                }

                if (CacheNoStore != null)
                {
                    storeInCache = CacheNoStore.Value;
                }

                if (CacheLocation != null)
                {
                    location = CacheLocation.Value;
                }

                if (location == (OutputCacheLocation)(-1))
                {
                    location = OutputCacheLocation.Any;
                }

                if (storeInCache)
                {
                    resp.Cache.SetNoStore();
                }

                switch (location)
                {
                    case OutputCacheLocation.Any:
                        cchType = HttpCacheability.Public;
                        break;
                    case OutputCacheLocation.Client:
                        cchType = HttpCacheability.Private;
                        break;
                    case OutputCacheLocation.Downstream:
                        cchType = HttpCacheability.Public;
                        cchInstance.SetNoServerCaching();
                        break;
                    case OutputCacheLocation.Server:
                        cchType = HttpCacheability.Server;
                        break;
                    case OutputCacheLocation.None:
                        cchType = HttpCacheability.NoCache;
                        break;
                    case OutputCacheLocation.ServerAndClient:
                        cchType = HttpCacheability.ServerAndPrivate;
                        break;
                    default:
                        cchType = HttpCacheability.NoCache;
                        break;
                }

                cchInstance.SetCacheability(cchType);

                if (location != OutputCacheLocation.None)
                {
                    if (duration > 0)
                    {
                        cchInstance.SetExpires(HttpContext.Current.Timestamp.AddSeconds(duration));
                        cchInstance.SetMaxAge(new TimeSpan(0, 0, duration));
                        cchInstance.SetValidUntilExpires(true);
                    }
                    if (location != OutputCacheLocation.Client)
                    {
                        if (cacheByContentEncoding != null)
                        {
                            foreach (string encStr in cacheByContentEncoding.Split(cacheSplitters))
                            {
                                cchInstance.VaryByContentEncodings[encStr.Trim()] = true;
                            }
                        }

                        if (cacheByHeader != null)
                        {
                            foreach (string headerStr in cacheByHeader.Split(cacheSplitters))
                            {
                                cchInstance.VaryByHeaders[headerStr.Trim()] = true;
                            }
                        }

                        if (location != OutputCacheLocation.Downstream && !string.IsNullOrEmpty(cacheByParams))
                        {
                            foreach (string paramStr in cacheByParams.Split(cacheSplitters))
                            {
                                cchInstance.VaryByParams[paramStr.Trim()] = true;
                            }
                        }
                    }
                }
                if (m_cacheDependencies != null && m_cacheDependencies.Count > 0)
                {
                    resp.AddCacheDependency(m_cacheDependencies.ToArray());
                    resp.Cache.SetETagFromFileDependencies();
                    resp.Cache.SetLastModifiedFromFileDependencies();
                }
            }
        }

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

        private object m_syncLock = new object();

        private void CollectScriptsSync(HttpContext context)
        {
            lock (m_syncLock)
            {
                if (m_mergedCode != null && !IsModified())
                {
                    // HandlerHasNothingNew
                    return;
                }

                /**** CRITICAL SECTION *****/

                DisposeCacheDependencies();

                m_context = context;
                m_cacheDependencies = null; // no need to dispose anything
                m_mergedCode = null;
                m_chunks.Clear();

                CollectScripts();
                EvaluateDependencies();
                EnsureBufferSize();

                AddCacheDependency(new CacheDependency(m_pathOverride ?? Context.Request.PhysicalPath));
                m_context = null;
            }
        }

        /// <summary>
        /// Gets the context of currently running script collection.
        /// </summary>
        public HttpContext Context { get { return m_context; } }

        /// <summary>
        /// Merges a list of javascript files into a single string. 
        /// </summary>
        /// <param name="include">Paths of files to merge. These files are included to output file in strict order of enumeration.</param>
        /// <param name="exclude">Paths of files to exclude from merge process. Please note that this array ALWAYS overrides 'include' setting.</param>
        /// <param name="pathSortComparer">An object that decides the order of specific filenames in the directory. This parameter is ignored if <paramref name="include"/> contains
        /// no path masks.</param>
        /// <param name="encoding">Encoding of files. Default is UTF8. </param>
        /// <exception cref="System.ArgumentException">Any of the provided files does not exist.</exception>
        /// <exception cref="System.ArgumentNullException">'include' array is null or contains null strings.</exception>
        /// <remarks>
        /// Each path can be absolute, relative, application-relative or contain path mask. Application-relative path starts with '~'.
        /// </remarks>
        /// 
        public void AddFiles(string[] include, string[] exclude = null, IComparer<string> pathSortComparer = null, Encoding encoding = null)
        {
            if (include == null) { throw new ArgumentNullException("include"); }
            if (pathSortComparer == null) { pathSortComparer = StringComparer.CurrentCultureIgnoreCase; }

            var paths = new List<string>(100);
            var pathsToCreateCache = new List<string>(20);
            long totalSize = 10 * 1024; // at least a 10K buffer
            Predicate<string> excludeFilter = PathUtils.CreateFilter(ToAbsolute(exclude));

            for (int i = 0; i < include.Length; i++)
            {
                var includeElement = include[i];

                if (string.IsNullOrEmpty(includeElement)) { continue; }

                includeElement = ToAbsolute(includeElement);
                foreach (var item in PathUtils.EnumerateFilesAt(includeElement, pathSortComparer))
                {
                    if (!excludeFilter(item))
                    {
                        paths.Add(item);
                        totalSize += new FileInfo(item).Length;
                    }
                }

                PathKind pathKind = PathUtils.GetPathKind(includeElement);
                if (pathKind == PathKind.DirectoryPath || pathKind == PathKind.DirectoryWithMask)
                {
                    pathsToCreateCache.Add(includeElement);
                }
            }

            if (encoding != null && !encoding.IsSingleByte)
            {
                totalSize /= 2; // don't take /3 or /4 because actual data length lays somewhere in between.
                // this is important to create enough space to merge scripts
            }

            for (int i = 0; i < paths.Count; i++)
            {
                AddFileInternal(paths[i], encoding);
            }
            if (paths.Count > 0)
            {
                AddCacheDependency(new CacheDependency(paths.ToArray()));
            }
            for (int i = 0; i < pathsToCreateCache.Count; i++)
            {
                AddCacheDependency(new DirectoryCacheDependency(pathsToCreateCache[i], true, excludeFilter));
            }
        }

        /// <summary>
        /// Merges javascript files in specified directory.
        /// </summary>
        /// <param name="directoryPath">Path to directory to gather files from.</param>
        /// <param name="encoding">Encoding of files. Default is UTF8.</param>
        /// <exception cref="System.ArgumentException">Specified directory does not exist.</exception>
        /// <exception cref="System.ArgumentNullException">'directoryPath' is null or empty.</exception>
        /// <remarks>
        /// Specified directory path can be absolute, relative (to/from server's root) or 
        /// application-relative (starts with '~')
        /// </remarks>
        /// 
        public void AddDirectory(string directoryPath, Encoding encoding = null)
        {
            if (directoryPath == null) { throw new ArgumentNullException("directoryPath"); }
            string mask = "*.*";
            PathUtils.SplitPathFromMask(ref directoryPath, ref mask);
            directoryPath = ToAbsolute(directoryPath);

            var paths = new List<string>(100);
            long totalSize = 10 * 1024; // at least a 10K buffer

            // Collect paths
            foreach (var item in Directory.GetFiles(directoryPath, mask))
            {
                paths.Add(item);
                totalSize += new FileInfo(item).Length;
            }

            if (mask != null)
            {
                if (directoryPath[directoryPath.Length - 1] == Path.DirectorySeparatorChar)
                {
                    directoryPath += mask;
                }
                else
                {
                    directoryPath += Path.DirectorySeparatorChar + mask;
                }
            }


            // Process paths
            for (int i = 0; i < paths.Count; i++)
            {
                AddFileInternal(paths[i], encoding);                
            }
            if (paths.Count > 0)
            {
                AddCacheDependency(new CacheDependency(paths.ToArray()));
            }
            AddCacheDependency(new DirectoryCacheDependency(directoryPath, false));
        }

        /// <summary>
        /// Merges a single javascript file into output.
        /// </summary>
        /// <param name="path">An absolute or application-relative path to a javascript file.</param>
        /// <param name="encoding">Encoding of file. Default is UTF8.</param>
        /// <exception cref="System.ArgumentNullException">Path specified is null or empty.</exception>
        /// <exception cref="System.IO.FileNotFoundException">File with path specified does not exist.</exception>
        public void AddFile(string path, Encoding encoding = null)
        {
            if (String.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }

            path = ToAbsolute(path);
            if (!File.Exists(path)) { throw new FileNotFoundException(Loc.GetString("Exception_ScriptFileNotFound"), path); }
            AddFileInternal(path, encoding);
            AddCacheDependency(new CacheDependency(path));
        }

        /// <summary>
        /// Merges collected scripts from other linker script.
        /// </summary>
        /// <param name="virtualPath">A path to script linker in virtual file system.</param>
        /// <exception cref="System.ArgumentException">Handler with virtualPath specified is not found or not compatible.</exception>
        public void AddLinker(string virtualPath)
        {
            var handler = (ScriptLinkerBase)BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase));
            if (handler == null)
            {
                throw new ArgumentException(Loc.GetString("Exception_HandlerIsNotFoundOrHasWrongType", virtualPath), "virtualPath");
            }

            var chunks = handler.GetChunks(Context, ToAbsolute(virtualPath));
            var deps = handler.GetCacheDependencies();

            AddCacheDependencies(deps);
            m_chunks.AddRange(chunks);
        }

        /// <summary>
        /// Merges javascript from a specific stream into output.
        /// </summary>
        /// <param name="stream">A source stream to read text from.</param>
        /// <param name="encoding">Stream's encoding. Default is UTF8.</param>
        public void AddStream(Stream stream, Encoding encoding = null)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            if (encoding == null) { encoding = Encoding.UTF8; }

            stream.Position = 0;
            var rdr = new StreamReader(stream, encoding);
            AddCode(rdr.ReadToEnd());
        }

        /// <summary>
        /// Merges javascript from specified string into output.
        /// </summary>
        /// <param name="code">Code to add.</param>
        public void AddCode(string code)
        {
            if (code == null) { throw new ArgumentNullException("code"); }
            m_chunks.Add(new ScriptChunk(code));
        }


        /// <summary>
        /// Adds a cache dependency to check before next run of <see cref="M:CollectScripts"/>.
        /// </summary>
        /// <param name="dependency">A cache dependency object to add.</param>
        /// <exception cref="ArgumentNullException">Parameter 'dependency' is null.</exception>
        /// <remarks>
        /// Dependencies added with this method are inserted only for next scripts collection run.
        /// So if you want to include new files, add all their dependencies every time <see cref="M:CollectScripts"/> is called.
        /// </remarks>
        public void AddCacheDependency(CacheDependency dependency)
        {
            if (dependency == null) { throw new ArgumentNullException("dependency"); }
            if (m_cacheDependencies == null){
                m_cacheDependencies = new List<CacheDependency>();
            }
            m_cacheDependencies.Add(dependency);
        }

        /// <summary>
        /// For each cache dependency in list calls <see cref="AddCacheDependency(CacheDependency)"/>.
        /// </summary>
        /// <param name="dependencies">A list of dependencies to add.</param>
        /// <exception cref="ArgumentNullException">One element (one dependency) of the list is null.</exception>
        public void AddCacheDependencies(params CacheDependency[] dependencies)
        {
            if (dependencies == null) { return; }
            for (int i = 0; i < dependencies.Length; i++)
            {
                AddCacheDependency(dependencies[i]);
            }
        }

        /// <summary>
        /// Merges scripts together with files, directories and streams. 
        /// This is the main method of a class.
        /// </summary>
        /// <remarks>
        /// <para>While your own implementations of this object must override
        /// this method. Typical algorithm should contain up to three parts:
        /// 1. Indication of scripts, such as calls to <see cref="M:AddFile(string, Encoding)"/>
        /// 2. Optionally, calls to <see cref="M:AddCode(string)"/>.
        /// 3. Optionally, call to <see cref="M:AddCacheDependency(CacheDependency)"/>.
        /// </para>
        /// </remarks>
        public abstract void CollectScripts();

        /// <summary>
        /// Gets cache dependencies of this object. 
        /// </summary>
        /// <remarks>
        /// Default implementation returns the list of dependencies specified with 
        /// <see cref="M:AddCacheDependency(CacheDependency)"/> method.
        /// </remarks>
        protected virtual CacheDependency[] GetCacheDependencies()
        {
            if (m_cacheDependencies == null)
            {
                return new CacheDependency[0];
            }
            else
            {
                return m_cacheDependencies.ToArray();
            }
        }

        /// <summary>
        /// Allows to post-process the result before writing it to output.
        /// </summary>
        /// <remarks>
        /// You can override this method if you want to process a response code in a different way than
        /// <see cref="P:Compressor"/> property.
        /// </remarks>
        protected virtual string OnPostProcessing(string code)
        {
            try
            {
                if (Compressor == null) { return code; }
                var errors = new StringBuilder(10 * 1024);
                Action<string> onError = (msg) =>
                {
                    errors.Append("/*<error>").Append(msg).AppendLine("</error>*/");
                };
                code = Compressor.Compress(code, CompressorSettings, onError);

                if (errors.Length > 0)
                {
                    code = errors.ToString() + code;
                }

            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                if (!SkipCompressionErrors) { throw; }
            }
            return code;
        }

        /// <summary>
        /// Gets the size of string builder buffer. This is the size of final output if no string manipulations (uppercase and excessive merges) occur.
        /// </summary>
        /// <remarks>
        /// Buffer's size usually grows automatically, but you can set it in advance (e.g. in constructor) to a desired value to
        /// prevent buffer rellocations whose number affects performance.
        /// </remarks>
        public int StringBufferSize
        {
            get { return m_bufferSize; }
            set
            {
                if (value <= 0) { throw new ArgumentOutOfRangeException("value"); }
                m_bufferSize = value;
            }
        }

        /// <summary>
        /// The type of response data. Default value: "application/x-javascript"
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// [default: true] Indicates if output caching is enabled.
        /// </summary>
        public bool CachingEnabled { get; set; }

        /// <summary>
        /// Indicates the duration of output caching in seconds.
        /// </summary>
        public int? CacheDuration { get; set; }

        /// <summary>
        /// Indicates output caching location. Used if <see cref="CachingEnabled"/> is true.
        /// </summary>
        public OutputCacheLocation? CacheLocation { get; set; }

        /// <summary>
        /// Indicates whether it prohibited to store code in cache.
        /// </summary>
        public bool? CacheNoStore { get; set; }

        /// <summary>
        /// Gets or sets a value of 'vary-by-content-encoding' output cache paramter.
        /// </summary>
        public string CacheVaryByContentEncoding { get; set; }

        /// <summary>
        /// Gets or sets a value of 'vary-by-header' output cache paramter.
        /// </summary>
        public string CacheVaryByHeader { get; set; }

        /// <summary>
        /// Gets or sets a value of 'vary-by-param' output cache paramter.
        /// </summary>
        public string CacheVaryByParam { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to ignore unexpected errors that occurred while script compression instead of throwing them.
        /// </summary>
        /// <remarks>
        /// This setting is used only if you use <see cref="P:Compressor"/> property.
        /// </remarks>
        public bool SkipCompressionErrors { get; set; }

        /// <summary>
        /// Gets or sets the program that is used to minify/compress each script chunk.
        /// </summary>
        public ScriptCompressor Compressor { get; set; }

        /// <summary>
        /// Gets or sets the settings applied to <see cref="Compressor"/>.
        /// </summary>
        public Dictionary<string, string> CompressorSettings { get; set; }

        private int m_bufferSize = 30 * 1024;  // 30 K
        private List<ScriptChunk> m_chunks = new List<ScriptChunk>(100);

        private void AddFileInternal(string path, Encoding encoding)
        {
            if (encoding == null) { encoding = Encoding.UTF8; }
            foreach (var item in m_chunks)
            {
                if (item.SourcePath == path) { return; }
            }

            using (var stream = File.OpenRead(path))
            {
                stream.Position = 0;
                var rdr = new StreamReader(stream, encoding);
                string wholeFile = rdr.ReadToEnd();

                m_chunks.Add(new ScriptChunk(wholeFile, path));
            }
        }

        private bool IsModified()
        {
            if (m_cacheDependencies == null) { return false; }
            foreach (var item in m_cacheDependencies)
            {
                if (item.HasChanged) { return true; }
            }
            return false;
        }

        private string ToAbsolute(string path)
        {
            if (path.StartsWith("~"))
            {
                if (path.Contains('*'))
                {
                    string mask = string.Empty;
                    PathUtils.SplitPathFromMask(ref path, ref mask);
                    path = HostingEnvironment.MapPath(path);
                    path = path + mask;
                }
                else
                {
                    path = HostingEnvironment.MapPath(path);
                }
            }
            else if (!Path.IsPathRooted(path))
            {
                string dir = Path.GetDirectoryName(m_pathOverride ?? Context.Request.PhysicalPath);
                path = Path.Combine(dir, path);
            }
            return path;
        }

        private string[] ToAbsolute(string[] paths)
        {
            if (paths == null || paths.Length == 0) { return new string[0]; }

            for (int i = 0; i < paths.Length; i++)
            {
                if (!string.IsNullOrEmpty(paths[i]))
                {
                    paths[i] = ToAbsolute(paths[i]);
                }
            }

            return paths;
        }

        List<CacheDependency> m_cacheDependencies;

        private void DisposeCacheDependencies()
        {
            if (m_cacheDependencies == null) { return; }
            for (int i = 0; i < m_cacheDependencies.Count; i++)
            {
                m_cacheDependencies[i].Dispose();
            }
        }



        private List<ScriptChunk> GetChunks(HttpContext context, string pathOverride)
        {
            m_pathOverride = pathOverride;
            CollectScriptsSync(context);
            m_pathOverride = null;
            return m_chunks;
        }

        private StringBuilder m_mergedCode;

        private void WriteAllToBuffer()
        {
            if (m_mergedCode == null)
            {
                m_mergedCode = new StringBuilder(StringBufferSize);
                foreach (var item in m_chunks)
                {
                    item.WriteTo(m_mergedCode);
                }
            }
        }

        private string m_pathOverride;

        // Determines the actual order of chunks
        private void EvaluateDependencies()
        {
            var dirToChunks = new Dictionary<string, ScriptChunk>(m_chunks.Count);
            var dependenciesIndex = new Dictionary<ScriptChunk, ScriptChunk[]>();

            for (int i = 0; i < m_chunks.Count; i++)
            {
                m_chunks[i].Order = i;
                if (!String.IsNullOrEmpty(m_chunks[i].SourcePath))
                {
                    dirToChunks[m_chunks[i].SourcePath] = m_chunks[i];
                }
            }

            for (int i = 0; i < m_chunks.Count; i++)
            {
                var chunk = m_chunks[i];
                List<string> unresolvedDependencies = null;
                var resolvedDepedencies = new ScriptChunk[chunk.Dependencies.Length];
                dependenciesIndex[chunk] = resolvedDepedencies;

                for (int n = 0; n < chunk.Dependencies.Length; n++)
                {
                    string path = chunk.Dependencies[n];
                    ScriptChunk dependencyChunk = null;
                    if (!dirToChunks.TryGetValue(path, out dependencyChunk))
                    {
                        if (unresolvedDependencies == null)
                        {
                            unresolvedDependencies = new List<string>(chunk.Dependencies.Length);
                        }
                        unresolvedDependencies.Add(path);
                        continue;
                    }
                    resolvedDepedencies[n] = dependencyChunk;
                }

                if (unresolvedDependencies != null)
                {
                    chunk.UnresolvedDependencies = unresolvedDependencies.ToArray();
                }
            }

            ushort changeCounter;
            do
            {
                changeCounter = 0;
                for (int i = 0; i < m_chunks.Count; i++)
                {
                    var chunk = m_chunks[i];
                    var deps = dependenciesIndex[chunk];

                    if (chunk.DependencyDepth == -1)
                    {
                        short depth = 0;
                        bool allDefined = true;
                        for (int n = 0; n < deps.Length; n++)
                        {
                            var depChunk = deps[n];
                            if (depChunk != null)
                            {
                                if (depChunk.DependencyDepth == -1)
                                {
                                    // still undefined, should skip
                                    allDefined = false;
                                    break;
                                }
                                else
                                {
                                    depth = Math.Max(depth, (short)(depChunk.DependencyDepth + 1));
                                }
                            }
                        }
                        if (allDefined)
                        {
                            chunk.DependencyDepth = depth;
                            changeCounter++;
                        }
                    }
                }
            } while (changeCounter > 0);

            m_chunks.Sort((x, y) =>
            {
                if (x.DependencyDepth == y.DependencyDepth)
                {
                    return x.Order.CompareTo(y.Order);
                }
                else
                {
                    return x.DependencyDepth.CompareTo(y.DependencyDepth);
                }
            });
        }

        private void EnsureBufferSize()
        {
            int estimatedSize = 0;
            foreach (var item in m_chunks)
            {
                estimatedSize += item.GetSize();
            }
            StringBufferSize = Math.Max(this.StringBufferSize, estimatedSize);
        }
    }
}
