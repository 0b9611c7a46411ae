/*
 * Routes client remoting calls: each incoming request, either a JSON batch in the body or a single
 * form post marked by an extAction value, becomes an ordinary MVC action call run in-process
 * against a substituted HTTP context. InvokeAction builds route data and a fake request whose Form
 * and Params carry the call's parameters, runs the target controller through the registered
 * controller factory, and captures its output in a memory stream. RequestResult then puts that
 * captured text into the DirectResponse, verbatim when it was JSON and as a string literal
 * otherwise. Failures go through the OnRoutingException and OnRequestException hooks, which
 * subclasses override to shape the result.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Web.Mvc;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Json;
using System.Web.Routing;

namespace System.Web.Mvc.Sencha.Direct
{
    public abstract class DirectRouterBase : DirectController
    {
        /// <summary>
        /// Entry point for every call. A non-empty extAction value found anywhere the Request
        /// indexer looks (query string, form, cookies or server variables) selects the form path;
        /// otherwise the body is read as a JSON batch.
        /// </summary>
        [DirectMethodIgnore]
        public ActionResult Route()
        {
            try
            {
                string fuVal = HttpContext.Request["extAction"];
                if (!string.IsNullOrEmpty(fuVal))
                {
                    return RouteFormRequest();
                }
                return RouteJsonRequest();
            }
            catch (ThreadAbortException)
            {
                // Thread aborts and out-of-memory errors are rethrown here, so they are never
                // converted into a routing error result like the other exceptions below.
                throw;
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Any other failure ends here, including deserialization failures and, on the form
                // path, any exception from the invoked action; the response is whatever result
                // OnRoutingException leaves on the ExceptionContext.
                return RaiseRoutingException(exc);
            }
        }

        /// <summary>
        /// Route requests by methods as form via POST data
        /// </summary>
        /// <returns>Redirect response</returns>
        private ActionResult RouteFormRequest()
        {
            string areaName = RouteData.Values["area"] as string;

            // A form post carries a single call, captured from the request fields rather than from
            // a JSON body.
            DirectRequest request = DirectRequest.Capture(HttpContext);
            if (request.Type != "rpc")
            {
                return RaiseRoutingException(new UnsupportedRequestTypeException());
            }

            // This call is not wrapped in its own try block, so an exception propagates to Route
            // and becomes a routing error rather than an error response for the call.
            IJsonSerializable formData = InvokeAction(request.Action, request.Method, areaName, request.ParameterNames, request.Data);
            DirectResponse response = new DirectResponse(request, formData);
            StringBuilder sb = new StringBuilder(5 * 1024);

            XmlObjectSerializer ser = CreateSerializer(typeof(DirectResponse));
            ser.WriteObject(sb, response);

            // The escaping works on the serialized text. Each '<' becomes its JSON unicode escape,
            // so no markup such as a closing textarea tag can appear inside the textarea and end
            // it early, while the JSON still decodes to the same characters.
            sb.Replace("&quot;", "\\&quot;");
            sb.Replace("<", "\\u003c");
            // The payload is returned as the text of a textarea in a minimal HTML page with
            // content type text/html, so the client reads the JSON as that element's text.
            sb.Insert(0, "<html><body><textarea>");
            sb.Append("</textarea></body></html>");

            return Content(sb.ToString(), "text/html");
        }

        private ActionResult RouteJsonRequest()
        {
            string areaName = RouteData.Values["area"] as string;

            // The whole body must deserialize as an array of requests; a failure throws
            // RequestsDeserializationException up to Route.
            DirectRequest[] requests = DeserializeRequests(Request.InputStream);
            List<DirectResponse> responses = new List<DirectResponse>(requests.Length);
            
            // Requests are handled in order and the responses keep that order. The first non-rpc
            // or badly shaped request returns the routing error for the whole batch, and any
            // responses already built are dropped.
            foreach (DirectRequest request in requests)
            {
                object data = null;

                if (request.Type != "rpc")
                {
                    return RaiseRoutingException(new UnsupportedRequestTypeException());
                }

                // Shape rules: ParameterNames must be present, Data must be null when there are no
                // names, and when both exist their lengths must match. Example: names [id, name]
                // with data ["5"] fails the length test.
                if (request.ParameterNames == null ||
                    (request.ParameterNames.Length == 0 && request.Data != null) ||
                    (request.Data != null && request.ParameterNames != null && request.ParameterNames.Length != request.Data.Length))
                {
                    return RaiseRoutingException(new InvalidRequestParametersException());
                }

                try
                {
                    // The request's Action is passed as the MVC controller name and its Method as
                    // the MVC action name, matching InvokeAction's parameter order.
                    data = InvokeAction(request.Action, request.Method, areaName, request.ParameterNames, request.Data);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    // A failing call does not stop the batch. The exception goes through
                    // OnRequestException, and only the Data of the resulting JsonResult, by
                    // default a JsError, is placed in this call's response.
                    data = RaiseRequestException(exc).Data;
                }
                responses.Add(new DirectResponse(request, data));
            }

            // This is the overridden Json, so the list is written with a serializer that
            // CreateSerializer builds for its runtime type.
            return Json(responses);
        }

        private DirectRequest[] DeserializeRequests(Stream inputStream)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            try
            {
                // CreateSerializer caches the data contract per pair of target type and controller
                // type, so repeated batches reuse it.
                XmlObjectSerializer serializer = CreateSerializer(typeof(DirectRequest[]));
                return (DirectRequest[])serializer.ReadObject(inputStream);
            }
            catch (InvalidCastException exc)
            {
                // Both a wrong root type and malformed JSON are reported as one deserialization
                // exception type, which Route turns into a routing error.
                throw new RequestsDeserializationException(exc);
            }
            catch (SerializationException exc)
            {
                throw new RequestsDeserializationException(exc);
            }
        }

        /// <summary>
        /// Executes one call synchronously. It builds route values and a fake request that carries
        /// the parameters, resolves a route, creates the controller through the current factory,
        /// runs it against the fake context, and returns the captured output wrapped in
        /// RequestResult.
        /// </summary>
        private IJsonSerializable InvokeAction(string controllerName, string actionName, string areaName, string[] paramNames, string[] paramValues)
        {
            if (string.IsNullOrEmpty(actionName))
            {
                throw new ArgumentNullOrEmptyException("actionName");
            }

            if (string.IsNullOrEmpty(controllerName))
            {
                throw new ArgumentNullOrEmptyException("controllerName");
            }

            // Takes only the scheme and server part of the current URL. The fake request needs an
            // absolute URL because its RawUrl setter parses the value with new Uri, which rejects
            // a relative string.
            string normalUrl = Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

            //--------------------------------------------------------------------------------------------
            // Initialize Route Data
            //--------------------------------------------------------------------------------------------
            RouteValueDictionary routeValues = new RouteValueDictionary(RouteData.Values);

            // Starting from a copy of the router's own route values keeps values such as area
            // available for route matching, while action and controller are replaced with the
            // target's.
            routeValues["action"] = actionName;
            
            if (!string.IsNullOrEmpty(controllerName))
            {
                routeValues["controller"] = controllerName;
            }

            // Names and values are paired by index, which is why RouteJsonRequest checks that both
            // arrays have the same length. NameValueCollection.Add keeps a repeated name as
            // several values.
            NameValueCollection formVars = new NameValueCollection(paramNames.Length);
            for (int i = 0; i < paramNames.Length; i++)
            {
                formVars.Add(paramNames[i], paramValues[i]);
            }

            // The invoked action sees an empty QueryString, while Params below still holds the
            // router's original parameters.
            NameValueCollection queryVars = new NameValueCollection();

            // update the Request.Params to our computed param values object
            NameValueCollection paramObject = new NameValueCollection(Request.Params);
            // Call parameters are appended after the original Params, so a name present in both
            // holds both values, comma-joined when it is read as a single string.
            paramObject.Add(formVars);

            UrlHelper urlHelper = new UrlHelper(ControllerContext.RequestContext);

            //--------------------------------------------------------------------------------------------
            // IIS7 Pipeline Emulation
            //--------------------------------------------------------------------------------------------

            HttpContext curCtx = System.Web.HttpContext.Current;

            // All output of the invoked action lands in this buffer; 100 KB is only its starting
            // capacity.
            MemoryStream outputStream = new MemoryStream(100 * 1024);

            FakeHttpResponse httpResponse = new FakeHttpResponse(curCtx.Response, outputStream);
            // Assigning RawUrlOverride also derives Url, Path, PhysicalPath and the app-relative
            // path, so those overrides only have values once it is set. For an action path of
            // /Orders/List the app-relative path becomes ~/Orders/List.
            FakeHttpRequest httpRequest = new FakeHttpRequest(curCtx.Request)
                {
                    RawUrlOverride = normalUrl + urlHelper.Action(actionName, controllerName),
                    FormOverride = formVars,
                    QueryStringOverride = queryVars,
                    ParamsOverride = paramObject
                };
            // Only Request and Response are replaced; every other member still reaches the real
            // HttpContext.
            var httpContext = new FakeHttpContext(curCtx, httpRequest, httpResponse);

            //--------------------------------------------------------------------------------------------
            // Execute routed request with modified context
            //--------------------------------------------------------------------------------------------

            VirtualPathData vpd = RouteTable.Routes.GetVirtualPath(ControllerContext.RequestContext, routeValues);
            // GetVirtualPath matches on the full route values, including area. The matched route
            // and its DataTokens are reused below, and a failed match is reported as 404.
            if (vpd == null)
            {
                throw new HttpException(404, "Not route matched");
            }

            // A fresh RouteData is filled from the same values, so the target controller sees its
            // own controller and action names, not the router's.
            RouteData routeData = new RouteData();
            foreach (KeyValuePair<string, object> val in routeValues)
            {
                routeData.Values.Add(val.Key, val.Value);
            }

            foreach (KeyValuePair<string, object> val in vpd.DataTokens)
            {
                routeData.DataTokens.Add(val.Key, val.Value);
            }

            // area is removed only after route resolution has used it; the matched route's
            // DataTokens copied above remain.
            routeData.Values.Remove("area");
            routeData.Route = vpd.Route;
            // The router's own ControllerContext is stored under ParentControllerContext in the
            // DataTokens, which gives the invoked controller access to the outer request.
            routeData.DataTokens["ParentControllerContext"] = ControllerContext;

            RequestContext requestContext = new RequestContext(httpContext, routeData);
            // Creation goes through the controller factory registered for the application and
            // receives the fake context.
            IController controller = ControllerBuilder.Current.GetControllerFactory().CreateController(requestContext, controllerName);

            if (controller == null)
            {
                throw new HttpException(404, "Controller not found");
            }

            // ControllerBase subclasses get a ControllerContext built on the fake context before
            // execution; other IController implementations receive only the RequestContext through
            // Execute.
            if (controller is ControllerBase)
            {
                ControllerContext context = new ControllerContext(httpContext, routeData, controller as ControllerBase);
                ((ControllerBase)controller).ControllerContext = context;
            }

            // Runs the action synchronously; its result writes into the fake response and
            // therefore into outputStream.
            controller.Execute(requestContext);

            // Any status other than 200 left by the action, for example a 404 from HttpNotFound,
            // becomes an HttpException, which the JSON path turns into an error response for this
            // call.
            if (httpContext.Response.StatusCode != 200)
            {
                throw new HttpException(httpContext.Response.StatusCode, httpContext.Response.StatusDescription);
            }

            // Only an exact application/json content type counts as JSON. A value with a charset
            // suffix is treated as text and emitted as a string literal.
            bool isJson = httpContext.Response.ContentType == "application/json";
            return new RequestResult(outputStream, httpContext.Response.ContentEncoding, isJson);
        }

        /// <summary>
        /// Lets a subclass choose the response for a failure that affects the whole request; the
        /// method returns whatever Result the hook leaves on the fresh ExceptionContext.
        /// </summary>
        private ActionResult RaiseRoutingException(Exception exception)
        {
            ExceptionContext context = new ExceptionContext(ControllerContext, exception);
            OnRoutingException(context);
            return context.Result;
        }

        /// <summary>
        /// Used for a single failed call in a batch; the caller keeps only the Data of the returned
        /// JsonResult as that call's response data.
        /// </summary>
        private JsonResult RaiseRequestException(Exception exception)
        {
            ExceptionContext context = new ExceptionContext(ControllerContext, exception);
            OnRequestException(context);

            // When the hook left no JsonResult, a JsError is built. An HttpException supplies its
            // message, a fixed name and a help URL ending in its status code; any other exception
            // keeps the generic localized defaults from the parameterless constructor.
            if (!(context.Result is JsonResult))
            {
                JsError error = new JsError();
                if (exception is HttpException)
                {
                    error.Message = ((HttpException)exception).Message;
                    error.Name = "Http exception";
                    error.HelpUrl = "http://en.wikipedia.org/wiki/HTTP_" + ((HttpException)exception).GetHttpCode();
                }

                return Json(error);
            }

            return context.Result as JsonResult;
        }

        /// <summary>
        /// Override to set context.Result for whole-request failures: unsupported request types,
        /// malformed parameters, bodies that cannot be deserialized and, on the form path, errors
        /// from the call itself.
        /// </summary>
        protected virtual void OnRoutingException(ExceptionContext context)
        {
        }

        /// <summary>
        /// Override to set context.Result to a JsonResult for one failed call; its Data becomes
        /// that call's response data.
        /// </summary>
        protected virtual void OnRequestException(ExceptionContext context)
        {
        }

        /// <summary>
        /// Wrapper class used to serialize db's entities 
        /// with predefined JSON serializer.
        /// </summary>
        private class RequestResult : IJsonSerializable
        {
            /// <summary>
            /// Holds the captured output stream, the encoding used to decode it, and whether its
            /// text is already JSON.
            /// </summary>
            private readonly Encoding m_encoding;
            private readonly MemoryStream m_stream;
            private readonly bool m_isJson;

            public RequestResult(MemoryStream stream, Encoding encoding, bool isJson)
            {
                m_stream = stream;
                m_encoding = encoding;
                m_isJson = isJson;
            }

            /// <summary>
            /// Only writing is supported; a RequestResult is never read back from JSON.
            /// </summary>
            public void ReadJson(IJsonReader reader, ISerializationContext context)
            {
                throw new NotSupportedException();
            }

            public void WriteJson(IJsonWriter writer, ISerializationContext context)
            {
                // The action's writes leave the stream positioned at its end, so it is rewound
                // before reading.
                m_stream.Position = 0;
                string streamContent = new StreamReader(m_stream, m_encoding).ReadToEnd();
                if (m_isJson)
                {
                    // JSON output is written verbatim, so it nests as a value: captured text
                    // {"a":1} appears as an object, not as a quoted string.
                    writer.Write(streamContent);
                }
                else
                {
                    // Non-JSON output such as HTML or plain text is written as a single string
                    // literal.
                    writer.Write(JsonToken.StringLiteral, streamContent);
                }
            }
        }


        /// <summary>
        /// Wraps the real HttpContext but returns the substituted request and response, so the
        /// invoked controller reads its parameters from, and writes its output to, the in-memory
        /// objects.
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

            public override HttpResponseBase Response
            {
                get { return response; }
            }

            public override HttpRequestBase Request
            {
                get { return request; }
            }
        }

        /// <summary>
        /// Request seen by the invoked action. Form, Params and QueryString come from the override
        /// fields, the URL-derived members come from RawUrlOverride, and the body is always empty;
        /// the remaining members pass through to the real request.
        /// </summary>
        private sealed class FakeHttpRequest : HttpRequestWrapper
        {
            /// <summary>
            /// These public fields are assigned by InvokeAction's initializer; until they are set,
            /// the matching overrides return null.
            /// </summary>
            public NameValueCollection ParamsOverride;
            public NameValueCollection FormOverride;
            public NameValueCollection QueryStringOverride;

            public override Uri Url
            {
                get { return UrlOverride; }
            }

            private string rawUrl = string.Empty;
            public Uri UrlOverride { get; set; }

            public override string RawUrl
            {
                get { return RawUrlOverride; }
            }

            /// <summary>
            /// The setter derives all path members from one absolute URL. For scheme and host plus
            /// /Orders/List, Path is /Orders/List and AppRelativeCurrentExecutionFilePath is
            /// ~/Orders/List.
            /// </summary>
            public string RawUrlOverride
            {
                get { return rawUrl; }
                set
                {
                    rawUrl = value;
                    UrlOverride = new Uri(rawUrl);
                    PathOverride = UrlOverride.LocalPath;
                    PhysicalPathOverride = Path;
                    PhysicalApplicationPathOverride = Path;
                    AppRelativeCurrentExecutionFilePathOverride = "~" + Path;
                }
            }

            public override string PhysicalPath
            {
                get { return PhysicalPathOverride; }
            }

            public string PhysicalPathOverride { get; set; }

            public override string PhysicalApplicationPath
            {
                get { return PhysicalApplicationPathOverride; }
            }

            public string PhysicalApplicationPathOverride { get; set; }

            public override string Path
            {
                get { return PathOverride; }
            }

            public string PathOverride { get; set; }

            public override string FilePath
            {
                get { return FilePathOverride; }
            }

            public string FilePathOverride { get; set; }

            public override string AppRelativeCurrentExecutionFilePath
            {
                get { return AppRelativeCurrentExecutionFilePathOverride; }
            }

            public string AppRelativeCurrentExecutionFilePathOverride { get; set; }

            /// <summary>
            /// The constructor only copies the real RawUrl into the backing field. Url, Path and
            /// the other derived members stay null until RawUrlOverride is assigned.
            /// </summary>
            public FakeHttpRequest(HttpRequest request) : base(request)
            {
                rawUrl = request.RawUrl;
            }

            public override NameValueCollection Params
            {
                get { return ParamsOverride; }
            }

            public override NameValueCollection Form
            {
                get { return FormOverride; }
            }
            public override NameValueCollection QueryString
            {
                get { return QueryStringOverride; }
            }

            /// <summary>
            /// A single shared, read-only, zero-length stream serves every instance.
            /// </summary>
            private static MemoryStream EmptyStream = new MemoryStream(new byte[0], false);

            /// <summary>
            /// The invoked action receives its parameters through Form and Params rather than the
            /// body; for a batch, the real body holds the JSON array the router has already read.
            /// </summary>
            public override byte[] BinaryRead(int count)
            {
                // Always empty on purpose.
                return EmptyStream.GetBuffer();
            }

            public override System.IO.Stream InputStream
            {
                get
                {
                    // Always empty on purpose.
                    return EmptyStream;
                }
            }

            /// <summary>
            /// Writes only a header block (method, path, query string and headers) to the file; no
            /// body is written.
            /// </summary>
            public override void SaveAs(string filename, bool includeHeaders)
            {
                FileStream f = new FileStream(filename, FileMode.Create);
                try
                {
                    if (includeHeaders)
                    {
                        TextWriter w = new StreamWriter(f);
                        w.Write(HttpMethod + " " + Path);
                        //			These two lines reconstitute the query string as it was originally given, parameter order and all.
                        string queryString = Url.Query;
                        if (!string.IsNullOrEmpty(queryString))
                        {
                            w.Write(queryString);
                        }
                        w.Write(Headers.ToString());
                        w.Write("\r\n");
                        w.Flush();
                    }
                    f.Flush();
                }
                finally
                {
                    f.Close();
                }
            }

        }

        /// <summary>
        /// Response that keeps all written content in a MemoryStream instead of sending it. Writes
        /// go to that stream, AddHeader, AppendHeader and redirects throw NotSupportedException,
        /// cache dependency calls are ignored, and content type, encoding and charset fall back to
        /// the real response until they are set.
        /// </summary>
        private sealed class FakeHttpResponse : HttpResponseWrapper
        {
            public FakeHttpResponse(HttpResponse response, MemoryStream outputStream)
                : base(response)
            {
                // Setting Status this way gives StatusCode 200 and StatusDescription OK, the
                // baseline InvokeAction compares against after the action runs.
                Status = "200 OK";
                SubStatusCode = 0;
                cache = new FakeHttpCachePolicy();
                // A null stream gets a buffer of its own; InvokeAction always passes its own
                // stream so it can read the output back.
                output = outputStream ?? new MemoryStream(100 * 1024);
            }

            private string contentType;
            private Encoding contentEncoding;
            private string charset;
            private NameValueCollection headers;
            private HttpCachePolicyBase cache;
            private Encoding headerEncoding;
            private MemoryStream output;
            private TextWriter writer;

            #region Buffer, ContentType, Encodings, Filter, SupressXXX paramters

            public override bool Buffer { get; set; }

            public override bool BufferOutput { get; set; }

            /// <summary>
            /// An unset value falls back to the real response, so an action that never sets a
            /// content type reports the outer response's type.
            /// </summary>
            public override string ContentType
            {
                get { return contentType ?? (base.ContentType); }
                set { contentType = value; }
            }

            public override Encoding ContentEncoding
            {
                get { return contentEncoding ?? (base.ContentEncoding); }
                set { contentEncoding = value; }
            }

            public override string Charset
            {
                get { return charset ?? (base.Charset); }
                set { charset = value; }
            }

            /// <summary>
            /// No output filter can be installed; the getter always reports none.
            /// </summary>
            public override Stream Filter
            {
                get { return null; }
                set { throw new NotSupportedException(); }
            }

            public override bool SuppressContent { get; set; }

            public override bool TrySkipIisCustomErrors { get; set; }


            #endregion

            #region Append, Add, Write processing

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

            #endregion

            #region Data Writing/Readig methods like: Write, WriteFile, OutpuStream/Output

            /// <summary>
            /// Each write flushes the writer, so the bytes are already in the output stream when
            /// RequestResult reads it.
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
                WriteFile(filename, false);
            }

            public override void WriteFile(string filename, bool readIntoMemory)
            {
                if (filename == null)
                {
                    throw new ArgumentNullException("filename");
                }

                using (FileStream f = new FileStream
                    (filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Capacity grows up front by the file length. Pending text is flushed before
                    // the copy so the file bytes follow it, and the file is then copied in 10 KB
                    // chunks.
                    output.Capacity += (int)f.Length;
                    byte[] buffer = new byte[10240];
                    int count = 0;

                    if (writer != null)
                    {
                        writer.Flush();
                    }
                    while ((count = f.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, count);
                    }

                    f.Close();
                }

            }

            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            public override void WriteFile(IntPtr fileHandle, long offset, long size)
            {
                throw new NotSupportedException();
            }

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

                // A zero size writes nothing and never opens the file.
                if (size == 0)
                {
                    return;
                }

                using (FileStream f = new FileStream
                    (filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    output.Capacity += (int)size;
                    f.Seek(offset, SeekOrigin.Begin);
                    byte[] buffer = new byte[10240];
                    int count = 0;

                    if (writer != null)
                    {
                        writer.Flush();
                    }
                    while ((count = f.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Copies exactly size bytes from offset. With size 15000, the first read
                        // of 10240 leaves 4760; a second full read drives size to -5480, so count
                        // is cut back to 4760 and the loop stops after exactly 15000 bytes.
                        size -= count;
                        if (size < 0L)
                        {
                            count += (int)size;
                        }

                        output.Write(buffer, 0, count);
                        if (size <= 0)
                        {
                            break;
                        }
                    }
                    f.Close();
                }
            }

            #endregion

            #region Private stuff

            public override Encoding HeaderEncoding
            {
                get { return headerEncoding ?? (base.HeaderEncoding); }
                set { headerEncoding = value; }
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

            public override NameValueCollection Headers
            {
                get
                {
                    if (headers == null)
                    {
                        // Headers are copied from the real response on first access, so changes to
                        // this collection do not reach the real response.
                        headers = new NameValueCollection(base.Headers);
                    }
                    return headers;
                }
            }

            #endregion

            #region Status codes and Cache Policy

            public override string Status
            {
                get
                {
                    return StatusCode + " " + StatusDescription;
                }
                set
                {
                    int statusCode = 200;
                    string statusDescription = "OK";

                    try
                    {
                        // The value is split at the first space: "404 Not Found" gives 404 and
                        // "Not Found". A value with no space or a non-numeric code throws
                        // HttpException.
                        int delimiter = value.IndexOf(' ');
                        statusCode = int.Parse(value.Substring(0, delimiter),
                                               System.Globalization.CultureInfo.InvariantCulture);
                        statusDescription = value.Substring(delimiter + 1);
                    }
                    catch
                    {
                        throw new HttpException();
                    }

                    StatusCode = statusCode;
                    StatusDescription = statusDescription;
                }
            }

            public override int StatusCode { get; set; }

            public override string StatusDescription { get; set; }

            public override int SubStatusCode { get; set; }

            /// <summary>
            /// Returns the policy object created in the constructor instead of the real response's
            /// cache policy.
            /// </summary>
            public override HttpCachePolicyBase Cache
            {
                get
                {
                    return cache;
                }
            }

            public override string CacheControl { get; set; }

            #endregion

            #region Dependencies

            /// <summary>
            /// Cache and file dependencies are accepted and ignored.
            /// </summary>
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

            #region Output processing

            public override Stream OutputStream
            {
                get
                {
                    return output;
                }
            }

            /// <summary>
            /// The writer is created on first use with the ContentEncoding in effect at that
            /// moment; changing ContentEncoding afterwards does not change how text is encoded.
            /// </summary>
            public override TextWriter Output
            {
                get
                {
                    if (writer == null)
                    {
                        writer = new StreamWriter(output, ContentEncoding);
                    }
                    return writer;
                }
            }

            #endregion

            #region Control methods: clearing, stream closing & redirect control.

            public override void Close()
            {
                End();
            }

            /// <summary>
            /// Discards everything written to the stream so far by setting its length to zero.
            /// </summary>
            public override void Clear()
            {
                output.SetLength(0);
            }

            public override void ClearHeaders()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// End only flushes the writer; nothing is sent and the request is not aborted.
            /// </summary>
            public override void End()
            {
                Flush();
            }

            public override void Flush()
            {
                if (writer != null)
                {
                    writer.Flush();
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

            #endregion

            public override void DisableKernelCache()
            {
            }
        }

        /// <summary>
        /// A cache policy with no overrides of its own, kept separate from the real response's
        /// policy.
        /// </summary>
        private sealed class FakeHttpCachePolicy : HttpCachePolicyBase
        {
            public FakeHttpCachePolicy()
            {
            }
        }
    }
}
