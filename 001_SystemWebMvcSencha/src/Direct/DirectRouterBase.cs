/*
 * Runs Direct calls from a client against ordinary MVC controller actions, all inside the current
 * HTTP request. Route chooses between a single form-submit call and a JSON batch, and both paths
 * reach InvokeAction. InvokeAction builds new route data and a FakeHttpContext. Its
 * FakeHttpRequest exposes the call's parameters as form values, and its FakeHttpResponse writes
 * into a MemoryStream. The target controller is created through the current controller factory and
 * executed. The captured bytes are wrapped in a RequestResult, which later writes them into a
 * DirectResponse either as raw JSON or as a string literal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Routing;

namespace System.Web.Mvc.Sencha.Direct
{
	/// <summary>
	/// Base Direct controller. Provides routing of the requests from client to desired controller/action.
	/// </summary>
	public abstract class DirectRouterBase : DirectController
	{
		/// <summary>
		/// Event for unhandled exceptions during request routing.
		/// </summary>
		public static event UnhandledExceptionEventHandler RoutingException;

		/// <summary>
		/// Routes Direct requests.
		/// </summary>
		[DirectMethodIgnore]
		public ActionResult Route()
		{
			// Thread aborts and out-of-memory errors are rethrown so they are not masked. Any
			// other exception reaching this handler becomes HttpInternalErrorResult, which only
			// sets status 500 and writes no body.
			try
			{
				// Detect request source; form submits are not sent as JSON
				string extAction = HttpContext.Request["extAction"];
				// A missing or empty extAction value selects the JSON batch path.
				if (!string.IsNullOrEmpty(extAction))
				{
					// Form submit action
					return RouteFormRequest();
				}
				else
				{
					// Json action
					return RouteJsonRequest();
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (OutOfMemoryException)
			{
				throw;
			}
			catch
			{
				// Errors of individual direct actions are reported in their responses.
				// Reaching this point indicates a critical error.
				return new HttpInternalErrorResult();
			}
		}

		/// <summary>
		/// Handles exactly one call, captured by DirectRequest.Capture from the HTTP context; only
		/// type "rpc" is accepted. Exceptions from InvokeAction are not caught here, so they reach
		/// Route and end as a 500.
		/// </summary>
		private ActionResult RouteFormRequest()
		{
			var area = RouteData.Values["area"] as string;
			var fakeRequest = DirectRequest.Capture(HttpContext);
			if (fakeRequest.Type != "rpc") throw new RoutingException(Loc.GetString("Exception_DirectOnlyRpcSupported"));
			var resultValue = InvokeAction(fakeRequest.Action, fakeRequest.Method, area, fakeRequest.ParameterNames, fakeRequest.Data);
			var fakeResponse = new DirectResponse(fakeRequest, resultValue);
			var response = Json.SerializeToString(fakeResponse);
			// HtmlEncode escapes characters such as < and & in the serialized JSON, so the text
			// stays inside the textarea of the returned text/html page.
			response = string.Format("<html><body><textarea>{0}</textarea></body></html>", HttpUtility.HtmlEncode(response));
			return this.Content(response, "text/html");
		}


		/// <summary>
		/// Process each individual batched request
		/// </summary>
		private ActionResult RouteJsonRequest()
		{
			var cc = this.ControllerContext; //keep safe copy of the controller context, since the inner call will override it
			var area = RouteData.Values["area"] as string;
			// The body must be a JSON array of requests. A body that fails to deserialize becomes
			// a RoutingException, which Route turns into a 500.
			var fakeRequests = DeserializeRequests(this.Request.InputStream);
			var responses = new List<DirectResponse>(fakeRequests.Length);
			foreach (var fakeRequest in fakeRequests)
			{
				object resultValue = null;
				// A non-rpc entry throws out of the loop, so the whole batch fails, including
				// responses already collected.
				if (fakeRequest.Type != "rpc")
				{
					throw new RoutingException(Loc.GetString("Exception_DirectOnlyRpcSupported"));
				}
				// The names array must be non-null. Zero names with non-null data is rejected, and
				// when data is present its length must equal the number of names. Example: names
				// ["a","b"] with data ["1"] fails; names [] with null data passes.
				if (fakeRequest.ParameterNames == null
					|| (fakeRequest.ParameterNames.Length == 0 && fakeRequest.Data != null)
					||	(fakeRequest.Data != null && fakeRequest.ParameterNames != null && fakeRequest.ParameterNames.Length != fakeRequest.Data.Length))
				{
					throw new RoutingException(Loc.GetString("Exception_RequestParametersCoundDoesNotMatchParameterNamesCount"));
				}
				// Failures are caught per entry, so the remaining calls in the batch still run.
				// The failing entry gets JsError.ExecutionError(-1) as its result.
				try
				{
					resultValue = InvokeAction(fakeRequest.Action, fakeRequest.Method, area, fakeRequest.ParameterNames, fakeRequest.Data);
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (OutOfMemoryException)
				{
					throw;
				}
				catch (Exception)
				{
					int errIndex = -1;
					resultValue = JsError.ExecutionError(errIndex);
				}
				// Responses are appended in the same order as the incoming requests.
				responses.Add(new DirectResponse(fakeRequest, resultValue));
			}
			// Restores the context captured before the loop, so the Json result below is built
			// against this controller's own request.
			ControllerContext = cc;
			return this.Json(responses);
		}

		/// <summary>
		/// Only SerializationException is wrapped into a RoutingException with a localized message;
		/// any other exception propagates unchanged.
		/// </summary>
		private DirectRequest[] DeserializeRequests(Stream inputStream)
		{
			if (inputStream == null) throw new ArgumentNullException("inputStream");

			string errMessage;
			try
			{
				return (DirectRequest[])Json.Deserialize(typeof(DirectRequest[]), inputStream);
			}
			catch (SerializationException e)
			{
				errMessage = Loc.GetString("Exception_DirectRequestDeserializationException");
				throw new RoutingException(errMessage, e);
			}
		}

		/// <summary>
		/// Builds a RequestContext over the current HTTP context. Its route data takes the current
		/// route and handler, and its values hold only the given controller and action names.
		/// </summary>
		private RequestContext CreateRequestContext(string controllerName, string actionName)
		{
			var sourceContext = ControllerContext.HttpContext;
			var sourceRouteData = ControllerContext.RouteData;
			RouteData targetRouteData = null;
			RequestContext targetContext = null;
			targetRouteData = new RouteData(sourceRouteData.Route, sourceRouteData.RouteHandler);
			targetRouteData.Values["controller"] = controllerName;
			targetRouteData.Values["action"] = actionName;

			targetContext = new RequestContext(sourceContext, targetRouteData);

			return targetContext;

		}

		/// <summary>
		/// Returns the target action's captured output, or throws. The steps are: check the names,
		/// derive route values, pack the parameters, build the fake context, confirm a route can
		/// generate the URL, then build route data and create and execute the controller. A
		/// response status other than 200 becomes an HttpException.
		/// </summary>
		private IJsonSerializable InvokeAction(string controllerName, string actionName, string areaName, string[] paramNames, string[] paramValues)
		{
			if (string.IsNullOrEmpty(actionName))
				throw new ArgumentNullOrEmptyException("actionName");
			if (string.IsNullOrEmpty(controllerName))
				throw new ArgumentNullOrEmptyException("controllerName");

			string rawUrl = Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

			RouteValueDictionary routeValues = new RouteValueDictionary(this.RouteData.Values);
			routeValues["action"] = actionName;
			if (!string.IsNullOrEmpty(controllerName))
			{
				routeValues["controller"] = controllerName;
			}


			// Pairs paramNames[i] with paramValues[i], so model binding sees them as posted form
			// fields. Example: names ["id","name"] and values ["5","x"] give form id=5 and name=x.
			var form = new NameValueCollection(paramNames.Length);
			for (int i = 0; i < paramNames.Length; i++) form.Add(paramNames[i], paramValues[i]);
			// The query string is empty, so the outer request's query values are not visible
			// through QueryString.
			var queryString = new NameValueCollection();
			// Starts from the outer request's Params and appends the call's form values.
			// NameValueCollection.Add appends rather than replaces, so a name present in both
			// holds both values.
			var @params = new NameValueCollection(Request.Params);
			@params.Add(form);

			var ucHelper = new UrlHelper(this.ControllerContext.RequestContext);


			HttpContext current = System.Web.HttpContext.Current;


			// Initial capacity is 100 KB; the stream grows past that if the action writes more.
			MemoryStream outputStream = new MemoryStream(1024 * 100);
			// Setting RawUrlOverride also derives Url, Path and the physical and app-relative
			// paths in its setter. Form, QueryString and Params are assigned afterwards by the
			// same initializer.
			FakeHttpContext fakeContext = new FakeHttpContext(current,
				new FakeHttpRequest(current.Request) { RawUrlOverride = rawUrl + ucHelper.Action(actionName, controllerName), FormOverride = form, QueryStringOverride = queryString, ParamsOverride = @params },
				new FakeHttpResponse(current.Response, outputStream));

			var routeManager = System.Web.Routing.RouteTable.Routes;
			// A null result means no registered route can generate a URL for these values. That
			// case is reported as a DirectException.
			VirtualPathData virtualPathData = routeManager.GetVirtualPath(this.ControllerContext.RequestContext, routeValues);

			if (virtualPathData == null)
				throw new DirectException(Loc.GetString("Exception_NoRouteMatched"));

			// The new route data copies every route value and the data tokens of the route that
			// generated the path. "area" is then removed from the values.
			var rt = new RouteData();
			foreach (var v in routeValues)
			{
				rt.Values.Add(v.Key, v.Value);
			}
			foreach (var v in virtualPathData.DataTokens)
			{
				rt.DataTokens.Add(v.Key, v.Value);
			}
			rt.Values.Remove("area");
			rt.Route = virtualPathData.Route;
			// Exposes the router's own controller context to the target controller through the
			// route data tokens.
			rt.DataTokens["ParentControllerContext"] = this.ControllerContext;

			var requestContext = new System.Web.Routing.RequestContext(fakeContext, rt);
			var controllerFactory = ControllerBuilder.Current.GetControllerFactory();
			var controller = controllerFactory.CreateController(requestContext, controllerName);
			var battery = controller as ControllerBase;
			// No controller from the factory yields 404. A ControllerBase gets its
			// ControllerContext set to the fake context before Execute runs.
			if (controller == null)
				throw new HttpException(404, "Not found");
			if (battery != null)
			{
				var batteryContext = new ControllerContext(fakeContext, rt, battery);
				battery.ControllerContext = batteryContext;
			}
			controller.Execute(requestContext);
			// Flush pushes text buffered in the response's StreamWriter into outputStream, so
			// RequestResult sees every byte the action wrote.
			fakeContext.Response.Flush();
			// For example, an action that sets 404 produces HttpException(404, ...). In the JSON
			// path that exception is caught per call.
			if (fakeContext.Response.StatusCode != 200)
			{
				throw new HttpException(fakeContext.Response.StatusCode, fakeContext.Response.StatusDescription);
			}

			// Only this exact content type marks the output as JSON. Anything else, such as HTML
			// from a view, is written as a string literal.
			bool isJson = fakeContext.Response.ContentType == "application/json";

			Serialization.IJsonSerializable result = new RequestResult(outputStream, fakeContext.Response.ContentEncoding, isJson);
			return result;
		}



		/// <summary>
		/// Write-only carrier for a call's captured output. ReadJson always throws
		/// NotSupportedException.
		/// </summary>
		private sealed class RequestResult : IJsonSerializable
		{

			private Encoding m_encoding;
			private MemoryStream m_stream;
			private bool m_isJson;


			public RequestResult(MemoryStream stream, Encoding encoding, bool isJson)
			{
				m_stream = stream;
				m_encoding = encoding;
				m_isJson = isJson;
			}


			public void ReadJson(IJsonReader reader, Serialization.ISerializationContext context)
			{
				throw new NotSupportedException();
			}

			public void WriteJson(IJsonWriter writer, Serialization.ISerializationContext context)
			{
				// Rewinds first, because execution left the stream positioned at its end. The
				// bytes are then decoded with the response's content encoding.
				m_stream.Position = 0;
				StreamReader sr = new StreamReader(m_stream, m_encoding);
				string line = sr.ReadToEnd();
				// JSON output is inserted verbatim as a value; other text is emitted as one quoted
				// string.
				if (m_isJson)
				{
					writer.Write(line);
				}
				else
				{
					writer.Write(JsonToken.StringLiteral, line);
				}
			}
		}

		private sealed class HttpInternalErrorResult : ActionResult
		{
			public override void ExecuteResult(ControllerContext context)
			{
				if (context == null)
				{
					throw new ArgumentNullException("context");
				}
				context.HttpContext.Response.StatusCode = 500;
			}
		}

		/// <summary>
		/// Replaces Request and Response with the fake objects. Every other member is delegated to
		/// the real HttpContext by HttpContextWrapper.
		/// </summary>
		private sealed class FakeHttpContext : HttpContextWrapper
		{

			private HttpContext context;
			private HttpRequestBase request;
			private HttpResponseBase response;


			public FakeHttpContext(HttpContext context, HttpRequestBase request, HttpResponseBase response)
				: base(context)
			{
				this.context = context;
				this.request = request;
				this.response = response;
			}

			public override HttpResponseBase Response { get { return response; } }

			public override HttpRequestBase Request { get { return request; } }

		}
		/// <summary>
		/// Request whose URL, paths and collections come from settable overrides. The input stream
		/// is a shared empty stream, and BinaryRead returns an empty array whatever count is asked
		/// for.
		/// </summary>
		private sealed class FakeHttpRequest : HttpRequestWrapper
		{

			/// <summary>
			/// Static, zero-length and non-writable, so one instance serves every fake request.
			/// </summary>
			static System.IO.MemoryStream EmptyStream = new System.IO.MemoryStream(new byte[0], false);

			public FakeHttpRequest(HttpRequest request)
				: base(request)
			{
				// Only the backing field is copied here. Url, Path and the other derived values
				// stay null until RawUrlOverride is assigned.
				rawUrl = request.RawUrl;
			}

			public override Uri Url { get { return UrlOverride; } }

			public Uri UrlOverride { get; set; }

			private string rawUrl = string.Empty;

			public override string RawUrl { get { return RawUrlOverride; } }

			public string RawUrlOverride
			{
				get { return rawUrl; }
				set
				{
					rawUrl = value;
					this.UrlOverride = new Uri(this.rawUrl);
					this.PathOverride = this.Url.LocalPath;
					this.PhysicalPathOverride = this.Path;
					this.PhysicalApplicationPathOverride = this.Path;
					this.AppRelativeCurrentExecutionFilePathOverride = "~" + this.Path;
				}
			}

			public override string PhysicalPath { get { return PhysicalPathOverride; } }

			public string PhysicalPathOverride { get; set; }

			public override string PhysicalApplicationPath { get { return PhysicalApplicationPathOverride; } }

			public string PhysicalApplicationPathOverride { get; set; }

			public override string Path { get { return PathOverride; } }

			public string PathOverride { get; set; }

			public override string FilePath { get { return FilePathOverride; } }

			public string FilePathOverride { get; set; }

			public override string AppRelativeCurrentExecutionFilePath { get { return AppRelativeCurrentExecutionFilePathOverride; } }

			public string AppRelativeCurrentExecutionFilePathOverride { get; set; }

			public override NameValueCollection Params { get { return ParamsOverride; } }

			public NameValueCollection ParamsOverride;
			public NameValueCollection FormOverride;
			public NameValueCollection QueryStringOverride;
			/// <summary>
			/// Nothing in this class assigns ServerVariablesOverride, so ServerVariables returns
			/// null unless a caller sets it.
			/// </summary>
			public NameValueCollection ServerVariablesOverride;

			public override NameValueCollection Form { get { return FormOverride; } }

			public override NameValueCollection QueryString { get { return QueryStringOverride; } }

			public override NameValueCollection ServerVariables { get { return ServerVariablesOverride; } }

			public override byte[] BinaryRead(int count)
			{
				return EmptyStream.GetBuffer();
			}

			public override Stream InputStream { get { return EmptyStream; } }

			/// <summary>
			/// Creates or overwrites the file. With includeHeaders it writes the method, path,
			/// query and header text; otherwise the file is left empty.
			/// </summary>
			public override void SaveAs(string filename, bool includeHeaders)
			{
				using (System.IO.FileStream ws = new System.IO.FileStream(filename, System.IO.FileMode.Create))
				{
					if (includeHeaders)
					{
						var sw = new System.IO.StreamWriter(ws);
						sw.Write(HttpMethod + " " + this.Path);


						string qs = this.Url.Query;
						if (!string.IsNullOrEmpty(qs))
						{
							sw.Write("?" + qs);
						}
						sw.Write(Headers.ToString());
						sw.Write("\r\n");
						sw.Flush();
					}
					ws.Flush();
				}
			}

		}
		/// <summary>
		/// Declares no overrides, so every member keeps the HttpCachePolicyBase default behaviour.
		/// </summary>
		private sealed class FakeHttpCachePolicy : HttpCachePolicyBase
		{

		}

		/// <summary>
		/// Response that captures output in memory and keeps status, headers and cache settings
		/// locally. Redirects, header additions, file transmission and filters throw
		/// NotSupportedException, and cache dependency calls do nothing.
		/// </summary>
		private sealed class FakeHttpResponse : HttpResponseWrapper
		{
			public FakeHttpResponse(HttpResponse response, MemoryStream outputStream)
				: base(response)
			{
				// The Status setter parses "200 OK" into StatusCode 200 and StatusDescription
				// "OK".
				Status = "200 OK"; SubStatusCode = 0;
				cache = new FakeHttpCachePolicy();
				output = outputStream == null ? new System.IO.MemoryStream(1024 * 100) : outputStream;
			}

			#region Buffer
			public override bool Buffer
			{
				get;
				set;
			}
			public override bool BufferOutput
			{
				get;
				set;
			}
			#endregion

			#region ContentType
			private string contentType;
			public override string ContentType
			{
				get
				{
					// ContentType, ContentEncoding and Charset fall back to the real response
					// until a value is assigned.
					return contentType == null ? base.ContentType : contentType;
				}
				set
				{
					contentType = value;
				}
			}
			#endregion

			#region ContentEncoding
			private Encoding contentEncoding;
			public override Encoding ContentEncoding
			{
				get
				{
					return contentEncoding == null ? base.ContentEncoding : contentEncoding;
				}
				set
				{
					contentEncoding = value;
				}
			}
			#endregion

			#region Charset
			private string charset;
			public override string Charset
			{
				get
				{
					return charset == null ? base.Charset : charset;
				}
				set
				{
					charset = value;
				}
			}
			#endregion

			public override Stream Filter
			{
				get
				{
					return null;
				}
				set
				{
					throw new NotSupportedException();
				}
			}

			public override bool SuppressContent
			{
				get;
				set;
			}

			public override bool TrySkipIisCustomErrors
			{
				get;
				set;
			}

			public override void AppendHeader(string name, string value)
			{
				throw new NotSupportedException();
			}

			public override void AddHeader(string name, string value)
			{
				throw new NotSupportedException();
			}

			public override void WriteSubstitution(HttpResponseSubstitutionCallback callback)
			{
				throw new NotSupportedException();
			}
			public override void TransmitFile(string filename)
			{
				throw new NotSupportedException();
			}

			public override void TransmitFile(string filename, long offset, long length)
			{
				throw new NotSupportedException();
			}
			#region Write

			/// <summary>
			/// Each Write overload flushes the writer so the text reaches the memory stream
			/// immediately.
			/// </summary>
			public override void Write(char ch)
			{
				Output.Write(ch);
				Output.Flush();
			}

			public override void Write(object obj)
			{
				Output.Write(obj);
				Output.Flush();
			}

			public override void Write(string s)
			{
				Output.Write(s);
				Output.Flush();
			}

			public override void Write(char[] buffer, int index, int count)
			{
				Output.Write(buffer, index, count);
				Output.Flush();
			}

			public override void WriteFile(string filename)
			{
				if (filename == null)
				{
					throw new ArgumentNullException("filename");
				}
				this.WriteFile(filename, false);
			}

			/// <summary>
			/// Flushes pending writer text first so earlier text stays ahead of the file bytes. It
			/// then copies in 10 KB chunks; readIntoMemory has no effect.
			/// </summary>
			public override void WriteFile(string filename, bool readIntoMemory)
			{
				if (filename == null)
				{
					throw new ArgumentNullException("filename");
				}
				byte[] buffer = new byte[10240];
				using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{
					output.Capacity += (int)fs.Length;
					int count = 0;
					if (writer != null)
					{
						writer.Flush();
					}
					while ((count = fs.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, count);
					}
					fs.Close();
				}
			}
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode=true)]
			public override void WriteFile(IntPtr fileHandle, long offset, long size)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Copies at most size bytes starting at offset, and trims the last chunk. Example:
			/// size 25000 reads 10240 (14760 left), then 10240 (4520 left), then a third read makes
			/// size -5720, so count becomes 4520 and the loop stops.
			/// </summary>
			public override void WriteFile(string filename, long offset, long size)
			{
				if (filename == null)
				{
					throw new ArgumentNullException("filename");
				}
				if (size < 0L)
				{
					throw new ArgumentOutOfRangeException("size");
				}
				if (size == 0L)
				{
					return;
				}
				byte[] buffer = new byte[10240];
				using (var fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{
					output.Capacity += (int)size;
					fs.Seek(offset, System.IO.SeekOrigin.Begin);
					int count = 0;
					if (writer != null)
					{
						writer.Flush();
					}
					while ((count = fs.Read(buffer, 0, buffer.Length)) > 0)
					{
						size -= count;
						if (size < 0L)
						{
							count += (int)size;
						}
						output.Write(buffer, 0, count);
						if (size <= 0L)
						{
							break;
						}
					}
					fs.Close();
				}
			}
			#endregion

			#region Headers
			private System.Collections.Specialized.NameValueCollection headers;
			private Encoding headerEncoding;
			public override Encoding HeaderEncoding
			{
				get
				{
					return headerEncoding == null ? base.HeaderEncoding : headerEncoding;
				}
				set
				{
					headerEncoding = value;
				}
			}
			public override string RedirectLocation
			{
				get
				{
					return null;
				}
				set
				{
					throw new NotSupportedException();
				}
			}
			/// <summary>
			/// Copied lazily from the real response on first access. Later changes stay in this
			/// copy.
			/// </summary>
			public override NameValueCollection Headers
			{
				get
				{
					if (headers == null)
					{
						headers = new NameValueCollection(base.Headers);
					}
					return headers;
				}
			}
			#endregion

			#region Status
			public override string Status
			{
				get
				{
					// Joins code and description, for example "404 Not Found".
					return StatusCode + " " + StatusDescription;
				}
				set
				{
					var statusCode = 200;
					string statusDescription = "OK";
					try
					{
						// A value with no space makes IndexOf return -1, so Substring throws. That
						// failure, like a null or non-numeric code, is rethrown as HttpException.
						int pos = value.IndexOf(' ');
						statusCode = int.Parse(value.Substring(0, pos), System.Globalization.CultureInfo.InvariantCulture);
						statusDescription = value.Substring(pos + 1);
					}
					catch
					{
						throw new HttpException();
					}
					this.StatusCode = statusCode;
					this.StatusDescription = statusDescription;
				}
			}
			public override int StatusCode
			{
				get;
				set;
			}
			public override string StatusDescription
			{
				get;
				set;
			}
			public override int SubStatusCode
			{
				get;
				set;
			}
			#endregion

			#region Cache
			private HttpCachePolicyBase cache;
			public override HttpCachePolicyBase Cache
			{
				get
				{
					return cache;
				}
			}
			public override string CacheControl
			{
				get;
				set;
			}



			public override void AddCacheDependency(params System.Web.Caching.CacheDependency[] dependencies)
			{
			}

			public override void AddCacheItemDependencies(System.Collections.ArrayList cacheKeys)
			{
			}

			public override void AddCacheItemDependencies(string[] cacheKeys)
			{
			}

			public override void AddCacheItemDependency(string cacheKey)
			{
			}

			public override void AddFileDependencies(System.Collections.ArrayList filenames)
			{
			}

			public override void AddFileDependencies(string[] filenames)
			{
			}

			public override void AddFileDependency(string filename)
			{
			}
			#endregion

			#region Output
			private MemoryStream output;
			private System.IO.TextWriter writer;

			public override Stream OutputStream
			{
				get { return output; }
			}

			/// <summary>
			/// The StreamWriter is created on first access using the ContentEncoding current at
			/// that moment. Changing ContentEncoding afterwards does not affect it.
			/// </summary>
			public override System.IO.TextWriter Output
			{
				get
				{
					if (writer == null)
					{
						writer = new System.IO.StreamWriter(output, this.ContentEncoding);
					}
					return writer;
				}
			}
			#endregion

			/// <summary>
			/// Close and End only flush the writer; nothing ends or closes the real response.
			/// </summary>
			public override void Close()
			{
				this.End();
			}

			public override void Clear()
			{
				// Truncates the captured bytes to length zero.
				this.output.SetLength(0);
			}

			public override void ClearHeaders()
			{
				throw new NotSupportedException();
			}

			public override void End()
			{
				this.Flush();
			}

			public override void Flush()
			{
				if (this.writer != null)
				{
					this.writer.Flush();
				}
			}

			public override void Redirect(string url)
			{
				throw new NotSupportedException();
			}

			public override void Redirect(string url, bool endResponse)
			{
				throw new NotSupportedException();
			}



			public override void DisableKernelCache()
			{
			}
		}
	}
}
