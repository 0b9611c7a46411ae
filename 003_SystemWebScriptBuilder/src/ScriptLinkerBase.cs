using System;
using System.Web;
using System.Web.Hosting;
using System.Linq;
using System.Web.Caching;
using System.Web.Compilation;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using System.Threading;
using System.Web.UI;
using System.Resources;

namespace System.Web.ScriptBuilder
{

	/// <summary>
	/// Base class for handlers that serve javascript files.
	/// </summary>
	public abstract class ScriptLinkerBase : IHttpHandler
	{
		#region Constructor / public properties.

		/// <summary>
		/// Instantiates an instance of the ScriptLinkerBase class.
		/// </summary>
		public ScriptLinkerBase()
		{
			ContentType = "application/x-javascript";
			CacheLocation = OutputCacheLocation.Server;
			SkipCompressionErrors = false;
			CachingEnabled = true;
			CompressionEnabled = true;
			CacheVaryByParam = DefaultCacheVaryByParameter;
		}

		/// <summary>
		/// Specifies the default value of the CacheVaryByParameter property. Makes it possible to set this value globally in web.config.
		/// </summary>
		public static string DefaultCacheVaryByParameter { get; set; }

		#endregion

		#region HttpHandler implementation.

		/// <summary>
		/// Gets the HttpContext of the current request. The Context is valid only during CollectScripts call.
		/// </summary>
		public HttpContext Context { get { return m_context; } }

		/// <summary>
		/// Gets a value indicating whether another request can use the IHttpHandler instance. 
		/// </summary>
		public bool IsReusable { get { return true; } }


		/// <summary>
		/// Processes the request. Triggers the CollectScripts and then writes the resulting script to the response stream.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			CollectScriptsSync(context);

			HttpRequest req = context.Request;
			HttpResponse resp = context.Response;
			resp.ContentType = ContentType;

			SetCacheHeaders(resp);

			if (string.Equals(req.HttpMethod, "HEAD"))
			{
				resp.AddHeader("Content-Length", MeasureCodeForOutput(resp).ToString());
				return;
			}

			if (string.Equals(req.HttpMethod, "OPTIONS"))
			{
				resp.AddHeader("Public", "GET, HEAD, OPTIONS");
				resp.AddHeader("Allow", "GET, HEAD, OPTIONS");
				resp.AddHeader("Content-Length", MeasureCodeForOutput(resp).ToString());
				return;
			}

			if (string.Equals(req.HttpMethod, "GET"))
			{
				ApplyCompression(resp, req);
				WriteCodeToOutput(resp);
				return;
			}

			resp.StatusCode = 405;
			resp.StatusDescription = "Method Not Allowed";
			resp.AddHeader("Allow", "GET, HEAD, OPTIONS");
		}

		private void ApplyCompression(HttpResponse resp, HttpRequest req)
		{
			if (!CompressionEnabled)
				return;

			string acceptEncoding = req.Headers["Accept-Encoding"];
			string rangeHeader = req.Headers["Range"];
			Stream prevFilter = resp.Filter;

			if (string.IsNullOrEmpty(acceptEncoding) || !string.IsNullOrEmpty(rangeHeader))
				return;

			if (acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) != -1 || acceptEncoding == "*")
			{
				resp.Filter = new GZipStream(prevFilter, CompressionMode.Compress);
				resp.AppendHeader("Content-Encoding", "gzip");
			}
			else if (acceptEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) != -1)
			{
				resp.Filter = new DeflateStream(prevFilter, CompressionMode.Compress);
				resp.AppendHeader("Content-Encoding", "deflate");
			}
		}


		private void SetCacheHeaders(HttpResponse resp)
		{
			if (!CachingEnabled)
				return;

			char[] semicolon = new[] { ';' };
			HttpCachePolicy cachePolicy = resp.Cache;

			OutputCacheLocation cacheLocation = (OutputCacheLocation)(-1);
			int cacheDuration = 0;
			string cacheVaryByContentEnc = null;
			string cacheVaryByHeader = null;
			string cacheVaryByParam = null;

			bool cacheNoStore = CacheNoStore ?? false;
			if (CacheDuration != null)
				cacheDuration = CacheDuration.Value;
			if (CacheVaryByContentEncoding != null)
				cacheVaryByContentEnc = CacheVaryByContentEncoding;
			if (CacheVaryByHeader != null)
				cacheVaryByHeader = CacheVaryByHeader;
			if (CacheVaryByParam != null)
				cacheVaryByParam = CacheVaryByParam;


			if (CacheNoStore != null)
			{
				cacheNoStore = CacheNoStore.Value;
			}

			if (CacheLocation != null)
			{
				cacheLocation = CacheLocation.Value;
			}

			// if the location is still -1, then use 'Any'.
			if (cacheLocation == (OutputCacheLocation)(-1))
				cacheLocation = OutputCacheLocation.Any;


			// ReSharper disable ConditionIsAlwaysTrueOrFalse
			if (cacheNoStore)
				// Prevents Cache-Control depending on OutputCacheLocation type!
				resp.Cache.SetNoStore();
			// ReSharper restore ConditionIsAlwaysTrueOrFalse

			// Send Cache-Control headers : OutputCacheLocation option => directive.
			HttpCacheability cacheability;
			// ReSharper disable SwitchStatementMissingSomeCases
			switch (cacheLocation)
			{
				case OutputCacheLocation.Any:
					cacheability = HttpCacheability.Public;
					break;
				case OutputCacheLocation.Client:
					cacheability = HttpCacheability.Private;
					break;
				case OutputCacheLocation.Downstream:
					cacheability = HttpCacheability.Public;
					cachePolicy.SetNoServerCaching();
					break;
				case OutputCacheLocation.Server:
					cacheability = HttpCacheability.Server;
					break;
				case OutputCacheLocation.None:
					cacheability = HttpCacheability.NoCache;
					break;
				case OutputCacheLocation.ServerAndClient:
					cacheability = HttpCacheability.ServerAndPrivate;
					break;
				default:
					cacheability = HttpCacheability.NoCache;
					break;
			}
			// ReSharper restore SwitchStatementMissingSomeCases

			// Send Cache-Control headers.
			cachePolicy.SetCacheability(cacheability);

			if (cacheLocation != OutputCacheLocation.None)
			{
				// Based on OutputCacheLocation set OutputCache properties...
				if (cacheDuration > 0)
				{
					cachePolicy.SetExpires(HttpContext.Current.Timestamp.AddSeconds(cacheDuration));
					cachePolicy.SetMaxAge(new TimeSpan(0, 0, cacheDuration));
					cachePolicy.SetValidUntilExpires(true);
				}

				if (cacheLocation != OutputCacheLocation.Client)
				{
					if (cacheVaryByContentEnc != null)
						foreach (String vary in cacheVaryByContentEnc.Split(semicolon))
							cachePolicy.VaryByContentEncodings[vary.Trim()] = true;

					if (cacheVaryByHeader != null)
						foreach (String vary in cacheVaryByHeader.Split(semicolon))
							cachePolicy.VaryByHeaders[vary.Trim()] = true;

					if (cacheLocation != OutputCacheLocation.Downstream && !String.IsNullOrEmpty(cacheVaryByParam))
						foreach (String vary in cacheVaryByParam.Split(semicolon))
							cachePolicy.VaryByParams[vary.Trim()] = true;
				}
			}

			// Register the cache dependencies and derive ETag and Last-Modified values from them.
			if ((m_cacheDependencies != null) && (m_cacheDependencies.Count > 0))
			{
				resp.AddCacheDependency(m_cacheDependencies.ToArray());
				resp.Cache.SetETagFromFileDependencies();
				resp.Cache.SetLastModifiedFromFileDependencies();
			}
		}


		private void WriteCodeToOutput(HttpResponse resp)
		{
			string code;
			// The buffer and the chunks are shared by the requests of this reusable handler.
			lock (m_syncLock)
			{
				if (m_mergedCode == null)
					WriteAllToBuffer();

				code = m_mergedCode.ToString();
			}
			resp.Output.Write(code);
		}

		private int MeasureCodeForOutput(HttpResponse resp)
		{
			lock (m_syncLock)
			{
				if (m_mergedCode == null)
					WriteAllToBuffer();

				return m_mergedCode.Length; // Note: this calculation relies on the fact that only single-byte chars are used.
			}
		}

		#endregion

		#region AbstractMethods

		/// <summary>
		/// Called when the handler is invoked to give the derived class an opportunity to add scripts to the output.
		/// </summary>
		public abstract void CollectScripts();

		#endregion

		#region Locking / caching.

		private object m_syncLock = new object();
		private HttpContext m_context;
		private StringBuilder m_mergedCode;
		private List<CacheDependency> m_cacheDependencies;


		private void CollectScriptsSync(HttpContext context)
		{
			lock (m_syncLock)
			{
				if (m_mergedCode != null && !IsModified())
					return;

				DisposeCacheDependencies();
				m_context = context;
				m_cacheDependencies = null;
				m_mergedCode = null;
				m_chunks.Clear();

				CollectScripts();

				EvaluateCodeDependencies();
				EnsureBufferSize();

				AddCacheDependency(new CacheDependency(m_pathOverride ?? Context.Request.PhysicalPath));
				m_context = null;
			}
		}

		#endregion

		#region AddFile / AddDirectory / AddStream

		/// <summary>
		/// Adds all files that match given criteria.
		/// </summary>
		/// <param name="include">An array of paths to be includeded. Paths can be mapped (starting with ~) or absolute. Paths can contain masks. Directories are not matched by a mask.</param>
		/// <param name="exclude">An array of paths to be excluded. Paths can be ampped (starting with ~) or absolute. Paths can contain masks. Diretories are matched by mask too. If this parameter is null or zero-length array, the exclusion is ignored.</param>
		/// <param name="pathSortComparer">A comparer that will be used to sort the file names. The comparer will be passed fully qualified paths. If it is null, the files will not be sorted, and their order depends on the enumeration order of the OS.</param>
		/// <param name="encoding">The encoding to be used when opening the files. If this parameter is missing or null the encoding will be automatically guessed.</param>
		public void AddFiles(string[] include, [DefaultValue(null)]string[] exclude, [DefaultValue(null)]IComparer<string> pathSortComparer,
			[DefaultValue(null)]Encoding encoding)
		{
			if (include == null)
				throw new ArgumentNullException("include");
			if (pathSortComparer == null)
				pathSortComparer = StringComparer.CurrentCultureIgnoreCase;

			List<string> fileList = new List<string>(100);
			List<string> subDirList = new List<string>(20);
			long totalFileSize = 10240;
			Predicate<string> filterDelegate = PathUtils.CreateFilter(ToAbsolute(exclude));

			// Enuntare files
			for (int i = 0; i < include.Length; i++)
			{
				string path = include[i];
				if (!string.IsNullOrEmpty(path))
				{
					path = ToAbsolute(path);
					foreach (string file in PathUtils.EnumerateFilesAt(path, pathSortComparer))
					{
						if (!filterDelegate(file))
						{
							fileList.Add(file);
							totalFileSize += new FileInfo(file).Length;
						}
					}
					PathKind pk = PathUtils.GetPathKind(path);
					if (pk == PathKind.DirectoryPath || pk == PathKind.DirectoryWithMask)
						subDirList.Add(path);
				}
			}

			// Take care for Unicode
			if (encoding != null && !encoding.IsSingleByte)
				totalFileSize /= 2;

			int c;
			for (c = 0; c < fileList.Count; c++)
				AddFileInternal(fileList[c], encoding);
			if (fileList.Count > 0)
				AddCacheDependency(new CacheDependency(fileList.ToArray()));

			for (c = 0; c < subDirList.Count; c++)
				AddCacheDependency(new DirectoryCacheDependency(subDirList[c], true, filterDelegate));
		}

		/// <summary>
		/// Adds all files in the specified directory and all its subdirectories.
		/// </summary>
		/// <param name="directoryPath">The mapped or absulute path to the folder. If null or empty then the current directory of the aspx page being served is used. The directory path may end with a mask (for example *.js).</param>
		/// <param name="encoding">The encoding to be used when opening the files. If this parameter is missing or null the encoding will be automatically guessed.</param>
		public void AddDirectory(string directoryPath, [DefaultValue(null)]Encoding encoding)
		{
			if (directoryPath == null)
				throw new ArgumentNullException("directoryPath");

			// Split the mask and directory paths
			string searchMask = "*.*";
			PathUtils.SplitPathFromMask(ref directoryPath, ref searchMask);

			// Convert the directory path into absolute path.
			directoryPath = ToAbsolute(directoryPath);

			if (!Directory.Exists(directoryPath))
				return;

			List<string> files = new List<string>(100);
			long totalFileSize = 10240;   // Assume 10KB for UTF8 and 20KB for others.

			// Enumerate the matching files in the directory.
			foreach (string file in Directory.GetFiles(directoryPath, searchMask))
			{
				files.Add(file);
				totalFileSize += new FileInfo(file).Length;
			}

			// Add the "original" path including the mask because it is used in CacheDependency

			if (searchMask != null)
			{
				if (directoryPath[directoryPath.Length - 1] == Path.DirectorySeparatorChar)
					directoryPath = directoryPath + searchMask;
				else
					directoryPath = directoryPath + Path.DirectorySeparatorChar + searchMask;
			}

			// Take care for Unicode
			if (encoding != null && !encoding.IsSingleByte)
				totalFileSize /= 2;

			// Add each file one at a time
			for (int c = 0; c < files.Count; c++)
				AddFileInternal(files[c], encoding);
			if (files.Count > 0)
				AddCacheDependency(new CacheDependency(files.ToArray()));

			// Add a dependency for the entire path too. This detects file deletions from the directory
			AddCacheDependency(new DirectoryCacheDependency(directoryPath, false));
		}


		/// <summary>
		/// Adds a single file.
		/// </summary>
		/// <param name="path">The mapped or absulute path to the file.</param>
		/// <param name="encoding">The encoding to be used when reading the file. If this parameter is missing or null the encoding will be automatically guessed.</param>
		public void AddFile(string path, [DefaultValue(null)]Encoding encoding)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentNullException("path");

			// Convert to absolute path
			path = ToAbsolute(path);

			if (!File.Exists(path))
				throw new FileNotFoundException(Loc.GetString("Exception_ScriptFileNotFound"), path);

			// Add the file
			AddFileInternal(path, encoding);
			AddCacheDependency(new CacheDependency(path));
		}


		/// <summary>
		/// Includes scripts from another linker.
		/// </summary>
		public void AddLinker(string virtualPath)
		{
			ScriptLinkerBase linker = (ScriptLinkerBase)BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase));

			if (linker == null)
				throw new ArgumentException(Loc.GetString("Exception_HandlerIsNotFoundOrHasWrongType", virtualPath), "virtualPath");

			List<ScriptChunk> chunks = linker.GetChunks(Context, ToAbsolute(virtualPath));
			AddCacheDependencies(linker.GetCacheDependencies());

			m_chunks.AddRange(chunks);
		}


		/// <summary>
		/// Writes a stream of text to the script.
		/// </summary>
		public void AddStream(Stream stream, [DefaultValue(null)]Encoding encoding)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (encoding == null)
				encoding = Encoding.UTF8; // UTF8 is default but this is not enought for certain browsers.

			stream.Position = 0;

			StreamReader reader = new StreamReader(stream, encoding);
			AddCode(reader.ReadToEnd());
		}

		/// <summary>
		/// Adds a piece of script code.
		/// </summary>
		public void AddCode(string code)
		{
			if (code == null)
				throw new ArgumentNullException("code");

			m_chunks.Add(new ScriptChunk(code));
		}

		/// <summary>
		/// Adds a cache dependency that invalidates the collected scripts.
		/// </summary>
		public void AddCacheDependency(CacheDependency dependency)
		{
			if (dependency == null)
				throw new ArgumentNullException("dependency");

			if (m_cacheDependencies == null)
				m_cacheDependencies = new List<CacheDependency>();

			m_cacheDependencies.Add(dependency);
		}

		/// <summary>
		/// Adds several cache dependencies that invalidate the collected scripts.
		/// </summary>
		public void AddCacheDependencies(params CacheDependency[] dependencies)
		{
			if (dependencies == null)
				return;

			for (int c = 0; c < dependencies.Length; c++)
				AddCacheDependency(dependencies[c]);
		}

		#endregion

		#region Public API.

		private Int32 m_bufferSize = 30 * 1024; // approx. 30KB buffer - should be enough for most packages.
		private List<ScriptChunk> m_chunks = new List<ScriptChunk>(100);

		/// <summary>
		/// CachingEnabled = true sends cache headers and dependencies with the output,
		/// CachingEnabled = false sends no cache headers.
		/// Default is value is true.
		/// </summary>
		public bool CachingEnabled { get; set; }


		/// <summary>
		/// CompressionEnabled = true enables gzip/deflate compression of the output based on Accept-Encoding,
		/// CompressionEnabled = false disables compression regardless of Accept-Encoding.
		/// Default is value is true.
		/// </summary>
		public bool CompressionEnabled { get; set; }


		/// <summary>
		/// Specifies how long to cache the output, in seconds.
		/// If not set, no expiration is sent.
		/// </summary>
		public Nullable<Int32> CacheDuration { get; set; }


		/// <summary>
		/// Specifies the location for storing output cache items 
		/// Default value is OutputCacheLocation.Server
		/// </summary>
		public Nullable<OutputCacheLocation> CacheLocation { get; set; }


		/// <summary>
		/// Specifies whether to send a Cache-Control: no-store header to the browser. 
		/// Default value is false.
		/// </summary>
		public Nullable<Boolean> CacheNoStore { get; set; }


		/// <summary>
		/// Specifies selected content encodings to vary the output cache. 
		/// </summary>
		public string CacheVaryByContentEncoding { get; set; }


		/// <summary>
		/// Specifies selected request headers to vary the output cache. 
		/// </summary>
		public string CacheVaryByHeader { get; set; }


		/// <summary>
		/// Specifies the list of query string parameters used for varying the output cache.
		/// </summary>
		public string CacheVaryByParam { get; set; }


		/// <summary>
		/// Gets or sets the size of the in-memory buffer used to service requests. For best performance the
		/// buffer should be bigger than maximum result size.
		/// </summary>
		public int StringBufferSize
		{
			get { return m_bufferSize; }
			set
			{
				if (value <= 0)
					throw new ArgumentOutOfRangeException("value");

				m_bufferSize = value;
			}
		}


		/// <summary>
		/// Gets or sets the content-type of the response. Default is "application/x-javascript".
		/// </summary>
		public string ContentType { get; set; }


		/// <summary>
		/// Specifies error handling for the compressor.
		/// Default value is false;
		/// </summary>
		public bool SkipCompressionErrors { get; set; }


		/// <summary>
		/// Specifies the compressor that will post-process the file.
		/// </summary>
		public ScriptCompressor Compressor { get; set; }


		/// <summary>
		/// Specifies settings that will be passed to the compressor.
		/// </summary>
		public Dictionary<String, String> CompressorSettings { get; set; }

		#endregion

		#region Protected methods

		/// <summary>
		/// Returns the cache dependencies collected so far.
		/// </summary>
		protected virtual CacheDependency[] GetCacheDependencies()
		{
			if (m_cacheDependencies == null)
				return new CacheDependency[0];

			return m_cacheDependencies.ToArray();
		}

		/// <summary>
		/// Post-processes the merged code, by default by running it through the compressor.
		/// </summary>
		protected virtual string OnPostProcessing(string code)
		{
			try
			{
				if (Compressor == null)
					return code;
				if (string.IsNullOrEmpty(code))
					return code;

				Action<string> reportMessage = msg => { };
				code = Compressor.Compress(code, CompressorSettings, reportMessage);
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
				if (!SkipCompressionErrors)
					throw;
			}
			return code;
		}

		#endregion

		#region Private methods

		private void AddFileInternal(string path, Encoding encoding)
		{
			if (encoding == null)
				encoding = Encoding.UTF8;
			// The same full form as the references that ScriptChunk resolves.
			path = Path.GetFullPath(path);

			// Skip files that were already added.
			foreach (ScriptChunk chunk in m_chunks)
				if (chunk.SourcePath == path)
					return;

			using (FileStream stream = File.OpenRead(path))
			{
				stream.Position = 0;
				StreamReader reader = new StreamReader(stream, encoding);
				string code = reader.ReadToEnd();
				m_chunks.Add(new ScriptChunk(code, path));
			}
		}

		private bool IsModified()
		{
			if (m_cacheDependencies == null)
				return false;

			foreach (CacheDependency dependency in m_cacheDependencies)
				if (dependency.HasChanged)
					return true;

			return false;
		}

		private string ToAbsolute(string path)
		{
			// Take the mapped path uncoditionally
			if (path.StartsWith("~"))
			{
				if (path.Contains('*'))
				{
					string pattern = String.Empty;
					PathUtils.SplitPathFromMask(ref path, ref pattern);
					path = HostingEnvironment.MapPath(path);
					path += pattern;
				}
				else
					path = HostingEnvironment.MapPath(path);
			}
			else if (!Path.IsPathRooted(path))
			{
				// Assume relative path....

				string currentDirectory = Path.GetDirectoryName(m_pathOverride ?? Context.Request.PhysicalPath);
				path = Path.Combine(currentDirectory, path);
			}
			return path;
		}

		private string[] ToAbsolute(string[] paths)
		{
			if (paths == null || paths.Length == 0)
				return new string[0];

			for (int i = 0; i < paths.Length; i++)
			{
				if (!string.IsNullOrEmpty(paths[i]))
					paths[i] = ToAbsolute(paths[i]);
			}
			return paths;
		}


		private void DisposeCacheDependencies()
		{
			if (m_cacheDependencies == null)
				return;

			for (int c = 0; c < m_cacheDependencies.Count; c++)
				m_cacheDependencies[c].Dispose();
		}

		// This method is used by the bootstrapping handler to call in to this class.
		private List<ScriptChunk> GetChunks(HttpContext context, string pathOverride)
		{
			m_pathOverride = pathOverride;
			CollectScriptsSync(context);
			m_pathOverride = null;
			return m_chunks;
		}
		#endregion

		#region Output preparation methods

		private void WriteAllToBuffer()
		{
			if (m_mergedCode == null)
				m_mergedCode = new StringBuilder(StringBufferSize);
			else
				m_mergedCode.Length = 0;

			foreach (ScriptChunk chunk in m_chunks)
				chunk.WriteTo(m_mergedCode);

			string unprocessed = m_mergedCode.ToString();
			string processed = OnPostProcessing(unprocessed);
			m_mergedCode.Length = 0;
			m_mergedCode.Append(processed);
		}

		private string m_pathOverride;    // Used to override the physical path to the handler.

		#endregion

		#region Dependency evaluation

		private void EvaluateCodeDependencies()
		{
			Dictionary<string, ScriptChunk> realPathToChunk = new Dictionary<string, ScriptChunk>(m_chunks.Count);
			Dictionary<ScriptChunk, ScriptChunk[]> chunkToChunkDependencyMap = new Dictionary<ScriptChunk, ScriptChunk[]>();

			// Count the number of items first and fill in the realPathToChunk collection.
			int i;
			for (i = 0; i < m_chunks.Count; i++)
			{
				m_chunks[i].Order = i;
				if (!string.IsNullOrEmpty(m_chunks[i].SourcePath))
				{
					realPathToChunk[m_chunks[i].SourcePath] = m_chunks[i];
				}
			}

			// Set up proper dependencies, create list of unresolved dependencies and fill in the chunkToChunkDependencyMap
			for (i = 0; i < m_chunks.Count; i++)
			{
				ScriptChunk sc = m_chunks[i];
				List<string> unresolved = null;
				ScriptChunk[] chunkDependencies = new ScriptChunk[sc.Dependencies.Length];
				chunkToChunkDependencyMap[sc] = chunkDependencies;

				for (int j = 0; j < sc.Dependencies.Length; j++)
				{
					string path = sc.Dependencies[j];
					ScriptChunk dep = null;
					// Either resolve the item or add it to the list of unresolved dependencies
					if (!realPathToChunk.TryGetValue(path, out dep))
					{
						if (unresolved == null)
							unresolved = new List<string>(sc.Dependencies.Length);
						unresolved.Add(path);
					}
					else
					{
						chunkDependencies[j] = dep;
					}
				}

				if (unresolved != null)
					sc.UnresolvedDependencies = unresolved.ToArray();
			}

			UInt16 changes = 0;
			do
			{
				changes = 0;
				for (i = 0; i < m_chunks.Count; i++)
				{
					ScriptChunk sc = m_chunks[i];
					ScriptChunk[] chunkDependencies = chunkToChunkDependencyMap[sc];
					if (sc.DependencyDepth == -1)
					{
						// Not processed yet.
						short maxDep = 0;
						bool hasUnprocessedDependency = false;
						for (int j = 0; j < chunkDependencies.Length; j++)
						{
							ScriptChunk dep = chunkDependencies[j];
							if (dep != null && !object.ReferenceEquals(dep, sc))
							{
								if (dep.DependencyDepth == -1)
								{
									hasUnprocessedDependency = true;
									break;
								}

								maxDep = Math.Max(maxDep, (short)(dep.DependencyDepth + 1));
							}
						}
						if (!hasUnprocessedDependency)
						{
							sc.DependencyDepth = maxDep;
							changes++;
						}
					}
				}
			}
			while (changes > 0);

			// Sort by DependencyDepth first and then by Order
			m_chunks.Sort((x, y) => x.DependencyDepth != y.DependencyDepth ? x.DependencyDepth.CompareTo(y.DependencyDepth) : x.Order.CompareTo(y.Order));
		}

		private void EnsureBufferSize()
		{
			int size = 0;
			foreach (ScriptChunk sc in m_chunks)
				size += sc.GetSize();

			this.StringBufferSize = Math.Max(this.StringBufferSize, size);
		}

		#endregion

	}

}
