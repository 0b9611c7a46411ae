/*
 * Serves a Direct RPC endpoint: the Route action accepts either a form post marked by an extAction
 * field or a JSON array of rpc requests, and dispatches each call to an ordinary MVC controller
 * action inside a private, in-memory copy of the HTTP pipeline. InvokeAction builds a context
 * whose request carries the call's parameters as form values and whose response writes into a
 * MemoryStream, runs the target controller, and wraps the captured body in a RequestResult that
 * later emits it as raw JSON or as a string literal. Errors from a single call become that call's
 * result through RaiseRequestException, while errors in routing itself go to
 * RaiseRoutingException; both let a subclass replace the outcome through a virtual hook.
 */
using System.Web.Mvc.Sencha.Serialization;
using System.Runtime.Serialization;
using System.Web.Routing;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web.Hosting;
using System.Threading;
using System.IO;
using System.Web.Caching;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Subclasses supply only the two exception hooks; dispatch, batching and the replacement
    /// request, response and context types are all private here.
    /// </summary>
    public abstract class DirectRouterBase : DirectController
    {
        [DirectMethodIgnore]
        public ActionResult Route()
        {
            try
            {
                // The HttpRequest indexer searches the query string, form, cookies and server
                // variables, so an extAction value from any of them selects the form path.
                String formAction = HttpContext.Request["extAction"];
                if (!String.IsNullOrEmpty(formAction))
                    return RouteFormRequest();

                System.Diagnostics.Debug.Write("[Direct <-]");
                System.Diagnostics.Debug.Write(String.Format("({0} b)", Request.InputStream.Length));
                System.Diagnostics.Debug.WriteLine(new StreamReader(Request.InputStream).ReadToEnd());
                // The Debug calls are compiled only in DEBUG builds; there the line above has read
                // the body to its end, and without this rewind DeserializeRequests would start at
                // the end and find no requests.
                Request.InputStream.Position = 0;

                // RouteJsonRequest returns a JsonResult on every path, so the cast holds; the
                // string built next is used only by the Debug output, and the JsonResult itself is
                // what the framework writes.
                JsonResult result = (JsonResult)RouteJsonRequest();
                string res = Serialization.Json.SerializeToString(result.Data);

                System.Diagnostics.Debug.Write("[Direct ->]");
                System.Diagnostics.Debug.Write(String.Format("({0} sym)", res.Length));
                System.Diagnostics.Debug.WriteLine(res);
                return result;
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
                // Anything else, including a RequestsDeserializationException from an unreadable
                // body, becomes whatever result OnRoutingException leaves on the context.
                return RaiseRoutingException(exc);
            }
        }

        private ActionResult RouteFormRequest()
        {
            String areaName = RouteData.Values["area"] as string;
            // A form post carries exactly one call, so a single DirectResponse is returned rather
            // than a list.
            DirectRequest request = DirectRequest.Capture(HttpContext);
            // A non-rpc type is answered with a bare error object that is not wrapped in a
            // DirectResponse.
            if (request.Type != "rpc") return RaiseRequestException(new UnsupportedRequestTypeException());

            object result = null;
            try
            {
                // request.Action names the controller and request.Method names the action,
                // matching InvokeAction's parameter order.
                result = InvokeAction(request.Action, request.Method, areaName, request.ParameterNames, request.Data);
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
                // The failure becomes this call's result, namely the Data of the error JSON, so
                // the response is still built from the request like a success would be.
                result = RaiseRequestException(exc).Data;
            }

            DirectResponse response = new DirectResponse(request, result);
            return Json(response);
        }

        private ActionResult RouteJsonRequest()
        {
            String areaName = RouteData.Values["area"] as string;
            // The body is a JSON array, so a batch of several calls arrives in one HTTP request
            // and is answered with a list of responses in the same order.
            DirectRequest[] requests = DeserializeRequests(Request.InputStream);

            List<DirectResponse> responses = new List<DirectResponse>(requests.Length);
            foreach (DirectRequest request in requests)
            {
                object result = null;
                // A single non-rpc entry abandons the whole batch: the reply is one error object,
                // and any results already computed for earlier entries are dropped.
                if (request.Type != "rpc") return RaiseRequestException(new UnsupportedRequestTypeException());

                // Because && binds tighter than ||, a request is rejected when ParameterNames is
                // null, when it is empty but Data is present, or when both are present with
                // different lengths. Names ["a","b"] with data ["1"] are rejected, while names []
                // with null data pass and give a call with no parameters.
                if (request.ParameterNames == null || request.ParameterNames.Length == 0 && request.Data != null ||
                    (request.Data != null && request.ParameterNames != null) && request.ParameterNames.Length != request.Data.Length)
                {
                    return RaiseRequestException(new InvalidRequestParametersException());
                }

                try
                {
                    result = InvokeAction(request.Action, request.Method, areaName, request.ParameterNames, request.Data);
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
                    result = RaiseRequestException(exc).Data;
                }

                // Each entry's result, whether a success or an error payload, is paired with its
                // own request, keeping request order.
                responses.Add(new DirectResponse(request, result));
            }

            return Json(responses);
        }

        private DirectRequest[] DeserializeRequests(Stream inputStream)
        {
            if (inputStream == null) throw new ArgumentNullException("inputStream");
            try
            {
                // CreateSerializer comes from the base controller; only cast and serialization
                // failures are wrapped, so other exceptions such as I/O errors reach Route's
                // general handler unchanged.
                XmlObjectSerializer serializer = CreateSerializer(typeof(DirectRequest[]));
                return (DirectRequest[])serializer.ReadObject(inputStream);
            }
            catch (InvalidCastException exc)
            {
                throw new RequestsDeserializationException(exc);
            }
            catch (SerializationException exc)
            {
                throw new RequestsDeserializationException(exc);
            }
        }

        /// <summary>
        /// Dispatches one call: controllerName and actionName select the target, and paramNames and
        /// paramValues are paired by index, so paramValues must hold at least as many entries as
        /// paramNames. The result is the target action's captured response body, not a deserialized
        /// object.
        /// </summary>
        private IJsonSerializable InvokeAction(string controllerName, string actionName, string areaName, string[] paramNames, string[] paramValues)
        {
            if (String.IsNullOrEmpty(actionName)) throw new ArgumentNullOrEmptyException("actionName");
            if (String.IsNullOrEmpty(controllerName)) throw new ArgumentNullOrEmptyException("controllerName");

            // Scheme, host and port with no path; the action URL appended below turns it into the
            // absolute raw URL that FakeHttpRequest requires.
            string url = Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

            // Starts from the router's own route values so any extra tokens survive, then replaces
            // action and controller with the call's target.
            RouteValueDictionary routeValues = new RouteValueDictionary(RouteData.Values);
            routeValues["action"] = actionName;
            if (!String.IsNullOrEmpty(controllerName))
                routeValues["controller"] = controllerName;

            // These pairs become the fake request's Form; their values stay strings as sent by the
            // client, and model binding does any conversion.
            NameValueCollection routeForm = new NameValueCollection(paramNames.Length);
            for (int i = 0; i < paramNames.Length; i++)
                routeForm.Add(paramNames[i], paramValues[i]);

            // An empty collection keeps the router's own query values out of the called action's
            // QueryString.
            NameValueCollection routeQs = new NameValueCollection();
            // Params starts as a copy of the real request's params and then receives the call's
            // pairs; NameValueCollection.Add appends, so a key present in both reads back as a
            // comma-joined value.
            NameValueCollection routeParams = new NameValueCollection(Request.Params);
            routeParams.Add(routeForm);

            UrlHelper url_helper = new UrlHelper(ControllerContext.RequestContext);

            HttpContext current = System.Web.HttpContext.Current;

            // Holds everything the target action writes; 100 KB is only the initial capacity, and
            // the stream grows as needed.
            MemoryStream outputStream = new MemoryStream(1024 * 100);
            // The new context shares everything except Request and Response with the live
            // HttpContext, so session, user and items are those of the router's request.
            HttpContextBase fake_context = new FakeHttpContext(
                current,
                new FakeHttpRequest(current.Request) { RawUrlOverride = url + url_helper.Action(actionName, controllerName), FormOverride = routeForm, QueryStringOverride = routeQs, ParamsOverride = routeParams },
                new FakeHttpResponse(current.Response, outputStream)
            );

            // Checks that some route can produce a URL for these values before anything runs; no
            // match aborts this call with a 404 that its caller turns into the call's error
            // result.
            VirtualPathData routeInfo = RouteTable.Routes.GetVirtualPath(ControllerContext.RequestContext, routeValues);
            if (routeInfo == null) throw new HttpException(404, "Not route matched");

            // RouteData is assembled by hand rather than by matching the fake URL: values come
            // from routeValues, and data tokens come from the route that produced the path.
            RouteData routeData = new RouteData();
            foreach (var j in routeValues) routeData.Values.Add(j.Key, j.Value);
            foreach (var j in routeInfo.DataTokens) routeData.DataTokens.Add(j.Key, j.Value);
            routeData.Values.Remove("area");
            routeData.Route = routeInfo.Route;
            // Lets the called controller reach the router's context through its data tokens.
            routeData.DataTokens["ParentControllerContext"] = ControllerContext; 

            RequestContext context = new RequestContext(fake_context, routeData);
            IController controller = ControllerBuilder.Current.GetControllerFactory().CreateController(context, controllerName);
            // Refusing another router keeps a call from dispatching back into a Direct endpoint; a
            // null from the factory is reported the same way.
            if (controller == null || controller is DirectRouterBase) throw new HttpException(404, "Controller not found");
            // Only ControllerBase instances get an explicit context and value providers; other
            // IController implementations see only the RequestContext passed to Execute.
            if (controller is ControllerBase) {
                var cc = new ControllerContext(fake_context, routeData, controller as ControllerBase);
                (controller as ControllerBase).ControllerContext = cc;
                // MVC 3 takes the form's keys from the current request, not from the fake one, so the call's parameters are handed on first
                (controller as ControllerBase).ValueProvider = new ValueProviderCollection {
                    new NameValueCollectionValueProvider(routeForm, System.Globalization.CultureInfo.CurrentCulture), ValueProviderFactories.Factories.GetValueProvider(cc) };
            }
            // Runs synchronously; everything the action writes lands in outputStream through
            // FakeHttpResponse.
            controller.Execute(context);

            // Any status other than 200, such as a 404 or 401 set by the action or a filter, fails
            // the call with that code and description.
            if (fake_context.Response.StatusCode != 200)
                throw new HttpException(fake_context.Response.StatusCode, fake_context.Response.StatusDescription);

            // This is an exact comparison: a JsonResult sets application/json, so its body is
            // spliced into the reply as JSON, while any other type, including text/html, is sent
            // as a quoted string.
            bool isJson = fake_context.Response.ContentType == "application/json";
            return new RequestResult(outputStream, fake_context.Response.ContentEncoding, isJson);

        }

        private ActionResult RaiseRoutingException(Exception exception)
        {
            // Whatever OnRoutingException leaves in context.Result is returned as Route's result.
            ExceptionContext context = new ExceptionContext(ControllerContext, exception);
            OnRoutingException(context);
            return context.Result;
        }

        private JsonResult RaiseRequestException(Exception exception)
        {
            // An override may supply its own JsonResult; any other Result, including none, falls
            // back to a JsError built from the exception.
            ExceptionContext context = new ExceptionContext(ControllerContext, exception);
            OnRequestException(context);
            if (!(context.Result is JsonResult))
            {
                JsError error = new JsError(exception);
                return Json(error);
            }
            return context.Result as JsonResult;
        }

        /// <summary>
        /// Hook for failures outside a single call, such as an unreadable request body; the base
        /// implementation does nothing.
        /// </summary>
        protected virtual void OnRoutingException(ExceptionContext context)
        {
        }

        /// <summary>
        /// Hook for the failure of one call; set context.Result to a JsonResult to replace the
        /// default JsError payload.
        /// </summary>
        protected virtual void OnRequestException(ExceptionContext context)
        {
        }

        /// <summary>
        /// Carries a captured response body into the outer JSON reply; it only writes, and reading
        /// throws NotSupportedException.
        /// </summary>
        private class RequestResult : IJsonSerializable
        {
            private System.Text.Encoding m_encoding;
            private MemoryStream m_stream;
            private bool m_isJson;

            public RequestResult(MemoryStream stream, System.Text.Encoding encoding, bool isJson)
            {
                m_stream = stream;
                m_encoding = encoding;
                m_isJson = isJson;
            }

            #region IJsonSerializable Members

            public void ReadJson(Serialization.IJsonReader reader, Serialization.ISerializationContext context)
            {
                throw new NotSupportedException();
            }

            public void WriteJson(Serialization.IJsonWriter writer, Serialization.ISerializationContext context)
            {
                // The action left the stream positioned after its last byte, so the body cannot be
                // read without this rewind; writing the same RequestResult twice reads the body
                // again.
                m_stream.Position = 0;
                // Decodes with the ContentEncoding read from the fake response after the action
                // ran.
                string result = new StreamReader(m_stream, m_encoding).ReadToEnd();

                // A JSON body is inserted unescaped, so it must itself be valid JSON; any other
                // body is written as an escaped string literal.
                if (m_isJson)
                    writer.Write(result);
                else
                    writer.Write(JsonToken.StringLiteral, result);
            }

            #endregion
        }

        /// <summary>
        /// Overrides only Request and Response; HttpContextWrapper passes every other member to the
        /// live context.
        /// </summary>
        private sealed class FakeHttpContext : HttpContextWrapper
        {
            private HttpContext context;
            private HttpRequestBase request;
            private HttpResponseBase response;

            public FakeHttpContext(HttpContext context, HttpRequestBase request, HttpResponseBase response) : base(context) {
                this.context = context;
                this.request = request;
                this.response = response;
            }

            public override HttpResponseBase Response {
                get {
                    return response;
                }
            }

            public override HttpRequestBase Request {
                get {
                    return request;
                }
            }
        }

        private sealed class FakeHttpRequest : HttpRequestWrapper
        {
            /// <summary>
            /// One shared, read-only, zero-length stream serves every fake request, so the called
            /// action never sees the router's own request body.
            /// </summary>
            static MemoryStream EmptyStream = new MemoryStream(new byte[]{ }, false);

            /// <summary>
            /// These public fields are assigned after construction; until they are set, Params,
            /// Form and QueryString return null.
            /// </summary>
            public NameValueCollection ParamsOverride;
            public NameValueCollection FormOverride;
            public NameValueCollection QueryStringOverride;

            private Uri urlOverride;
            private string physicalPathOverride;
            private string physicalApplicationPathOverride;
            private string pathOverride;
            private string filePathOverride;
            private string appRelativeCurrentExecutionFilePathOverride;
            private string rawUrl = String.Empty;

            /// <summary>
            /// Copies only the raw URL; Url, Path and the other derived values stay null until
            /// RawUrlOverride is assigned, which InvokeAction does.
            /// </summary>
            public FakeHttpRequest(HttpRequest request) : base(request) {
                this.rawUrl = request.RawUrl;
            }

            public override Uri Url {
                get {
                    return this.UrlOverride;
                }
            }

            public Uri UrlOverride {
                get { return this.urlOverride; }
                set { this.urlOverride = value; }
            }

            public override string RawUrl {
                get {
                    return this.RawUrlOverride;
                }
            }

            public string RawUrlOverride {
                get {
                    return this.rawUrl;
                }
                // Requires an absolute URL, since new Uri on a relative string throws
                // UriFormatException. Every path-like value is derived here: for a raw URL ending
                // in /Orders/List?x=1, Path is /Orders/List and
                // AppRelativeCurrentExecutionFilePath is ~/Orders/List, and both physical paths
                // are set to that same virtual path. FilePath is not derived and stays null.
                set {
                    this.rawUrl = value;
                    this.UrlOverride = new Uri(this.rawUrl);
                    this.PathOverride = this.Url.LocalPath;
                    this.PhysicalPathOverride = this.Path;
                    this.PhysicalApplicationPathOverride = this.Path;
                    this.AppRelativeCurrentExecutionFilePathOverride = "~" + this.Path;
                }
            }

            public override string PhysicalPath {
                get {
                    return this.PhysicalPathOverride;
                }
            }

            public string PhysicalPathOverride {
                get { return this.physicalPathOverride; }
                set { this.physicalPathOverride = value; }
            }

            public override string PhysicalApplicationPath {
                get {
                    return this.PhysicalApplicationPathOverride;
                }
            }

            public string PhysicalApplicationPathOverride {
                get { return this.physicalApplicationPathOverride; }
                set { this.physicalApplicationPathOverride = value; }
            }

            public override string Path {
                get {
                    return this.PathOverride;
                }
            }

            public string PathOverride {
                get { return this.pathOverride; }
                set { this.pathOverride = value; }
            }

            public override string FilePath {
                get {
                    return this.FilePathOverride;
                }
            }

            public string FilePathOverride {
                get { return this.filePathOverride; }
                set { this.filePathOverride = value; }
            }

            public override string AppRelativeCurrentExecutionFilePath {
                get {
                    return this.AppRelativeCurrentExecutionFilePathOverride;
                }
            }

            public string AppRelativeCurrentExecutionFilePathOverride {
                get { return this.appRelativeCurrentExecutionFilePathOverride; }
                set { this.appRelativeCurrentExecutionFilePathOverride = value; }
            }

            public override NameValueCollection Params {
                get {
                    return ParamsOverride;
                }
            }

            public override NameValueCollection Form {
                get {
                    return FormOverride;
                }
            }

            public override NameValueCollection QueryString {
                get {
                    return QueryStringOverride;
                }
            }

            /// <summary>
            /// Ignores count and always returns an empty array.
            /// </summary>
            public override byte[] BinaryRead(int count) {
                return EmptyStream.ToArray();
            }

            public override Stream InputStream {
                get {
                    return EmptyStream;
                }
            }

            /// <summary>
            /// Writes only the request line and headers, never a body, and only when includeHeaders
            /// is true; otherwise the file is created or truncated and left empty. Url.Query
            /// already starts with '?'.
            /// </summary>
            public override void SaveAs(string filename, bool includeHeaders) {
                FileStream fileStream = new FileStream(filename, FileMode.Create);
                try {
                    if (includeHeaders) {
                        TextWriter textWriter = new StreamWriter(fileStream);
                        textWriter.Write(this.HttpMethod + " " + this.Path);
                        string queryString = this.Url.Query;
                        if (!string.IsNullOrEmpty(queryString))
                            textWriter.Write(queryString);
                        textWriter.Write(this.Headers.ToString());
                        textWriter.Write("\r\n");
                        textWriter.Flush();
                    }
                    fileStream.Flush();
                } finally {
                    fileStream.Close();
                }
            }

        }

        /// <summary>
        /// Captures a called action's output in memory instead of sending it to the client; content
        /// type, encodings, status and headers are kept locally and fall back to the live response
        /// only for values never set here.
        /// </summary>
        private sealed class FakeHttpResponse : HttpResponseWrapper
        {
            private string contentType;
            private Encoding contentEncoding;
            private string charset;
            private NameValueCollection headers;
            private HttpCachePolicyBase cache;
            private Encoding headerEncoding;
            private MemoryStream output;
            private TextWriter writer;
            private bool buffer;
            private bool bufferOutput;
            private bool suppressContent;
            private bool skipIisCustomErrors;
            private int statusCode;
            private string statusDescription;
            private int subStatusCode;
            private string cacheControl;

            public FakeHttpResponse(HttpResponse response, MemoryStream outputStream) : base(response) {
                // The status is set through its parser, giving StatusCode 200 and
                // StatusDescription "OK"; without this both would start at 0 and null, and
                // InvokeAction would treat every call as failed.
                this.Status = "200 OK";
                this.SubStatusCode = 0;
                this.cache = new FakeHttpCachePolicy();
                // A null stream gets its own 100 KB buffer, though InvokeAction always passes one.
                this.output = outputStream ?? new MemoryStream(102400);
            }

            /// <summary>
            /// The buffering flags are only stored; output goes straight to the memory stream
            /// regardless.
            /// </summary>
            public override bool Buffer {
                get { return buffer; }
                set { buffer = value; }
            }

            public override bool BufferOutput {
                get { return bufferOutput; }
                set { this.bufferOutput = value; }
            }

            /// <summary>
            /// Setting a value here never touches the live response; reads fall back to the live
            /// response only while nothing has been set.
            /// </summary>
            public override string ContentType {
                get {
                    return contentType ?? base.ContentType;
                }
                set {
                    contentType = value;
                }
            }

            public override Encoding ContentEncoding {
                get {
                    return contentEncoding ?? base.ContentEncoding;
                }
                set {
                    contentEncoding = value;
                }
            }

            public override string Charset {
                get {
                    return charset ?? base.Charset;
                }
                set {
                    charset = value;
                }
            }

            /// <summary>
            /// Response filters cannot be installed: reading returns null and setting throws.
            /// </summary>
            public override Stream Filter {
                get {
                    return null;
                }
                set {
                    throw new NotSupportedException();
                }
            }

            public override bool SuppressContent {
                get { return suppressContent; }
                set { suppressContent = value; }
            }

            public override bool TrySkipIisCustomErrors {
                get { return skipIisCustomErrors; }
                set { skipIisCustomErrors = value; }
            }

            /// <summary>
            /// Header writes throw, even though Headers returns a writable local copy.
            /// </summary>
            public override void AppendHeader(string name, string value) {
                throw new NotSupportedException();
            }

            public override void AddHeader(string name, string value) {
                throw new NotSupportedException();
            }

            public override void WriteSubstitution(HttpResponseSubstitutionCallback callback) {
                throw new NotSupportedException();
            }

            public override void TransmitFile(string filename) {
                throw new NotSupportedException();
            }

            public override void TransmitFile(string filename, long offset, long length) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Each Write goes through Output, the lazily created text writer, so text is encoded
            /// with ContentEncoding as it stood when Output was first read.
            /// </summary>
            public override void Write(char ch) {
                Output.Write(ch);
                Output.Flush();
            }

            public override void Write(object obj) {
                Output.Write(obj);
                Output.Flush();
            }

            public override void Write(string s) {
                Output.Write(s);
                Output.Flush();
            }

            public override void Write(char[] buffer, int index, int count) {
                Output.Write(buffer, index, count);
                Output.Flush();
            }

            public override void WriteFile(string filename) {
                if (filename == null) {
                    throw new ArgumentNullException("filename");
                }
                this.WriteFile(filename, false);
            }

            /// <summary>
            /// readIntoMemory is not consulted, and the whole file is always copied into the
            /// buffer. The writer is flushed first so earlier text stays ahead of the file's bytes,
            /// and the copy runs in 10,240-byte chunks.
            /// </summary>
            public override void WriteFile(string filename, bool readIntoMemory) {
                if (filename == null) {
                    throw new ArgumentNullException("filename");
                }

                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    output.Capacity += (int)fs.Length;

                    int nBytesRead;
                    byte[] buf = new byte[0x2800];

                    // Flush the textwriter into the response buffer
                    if (writer != null)
                        writer.Flush();

                    // Read the bytes from the file into the buffer
                    while ((nBytesRead = fs.Read(buf, 0, buf.Length)) > 0) {
                        output.Write(buf, 0, nBytesRead);
                    }

                    fs.Close();
                }
            }

            [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode=true)]
            public override void WriteFile(IntPtr fileHandle, long offset, long size) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Copies size bytes starting at offset. With size 15000, the first read leaves size at
            /// 4760 and writes 10240 bytes; the second read drives size to -5480, so nBytesRead is
            /// cut to 4760, written, and the loop stops, for a total of 15000. If the file ends
            /// sooner, fewer bytes are written and no error is raised.
            /// </summary>
            public override void WriteFile(string filename, long offset, long size) {
                if (filename == null) throw new ArgumentNullException("filename");
                if (size < 0) throw new ArgumentOutOfRangeException("size");
                if (size == 0) return;

                using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    output.Capacity += (int)size;

                    int nBytesRead;
                    byte[] buf = new byte[0x2800];

                    if (offset != 0)
                        file.Seek(offset, SeekOrigin.Begin);

                    // Flush the textwriter into the response buffer
                    if (writer != null)
                        writer.Flush();

                    // Read the bytes from the file into the buffer
                    while ((nBytesRead = file.Read(buf, 0, buf.Length)) > 0) {
                        size -= nBytesRead;
                        if (size < 0) nBytesRead += (int)size;
                        output.Write(buf, 0, nBytesRead);
                        if (size <= 0) break;
                    }

                    file.Close();
                }
            }

            public override Encoding HeaderEncoding {
                get {
                    return headerEncoding ?? base.HeaderEncoding;
                }
                set {
                    headerEncoding = value;
                }
            }

            /// <summary>
            /// Always reads null, and setting it throws.
            /// </summary>
            public override string RedirectLocation {
                get {
                    return null;
                }
                set {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// The first access copies the live response's headers, and later changes affect only
            /// the copy.
            /// </summary>
            public override NameValueCollection Headers {
                get {
                    if (headers == null)
                        headers = new NameValueCollection(base.Headers);
                    return headers;
                }
            }

            public override string Status {
                get {
                    return StatusCode + " " + StatusDescription;
                }
                // Splits at the first space: "404 Not Found" gives 404 and "Not Found". A value
                // with no space, a non-numeric code or null surfaces as a bare HttpException, and
                // neither field changes.
                set {
                    int newCode = 200;
                    string newDesc = "OK";
                    try {
                        int sepIndex = value.IndexOf(' ');
                        newCode = int.Parse(value.Substring(0, sepIndex), System.Globalization.CultureInfo.InvariantCulture);
                        newDesc = value.Substring(sepIndex + 1);
                    } catch {
                        throw new HttpException();
                    }
                    StatusCode = newCode;
                    StatusDescription = newDesc;
                }
            }

            public override int StatusCode {
                get { return statusCode; }
                set { statusCode = value; }
            }

            public override string StatusDescription {
                get { return statusDescription; }
                set { statusDescription = value; }
            }

            public override int SubStatusCode {
                get { return subStatusCode; }
                set { subStatusCode = value; }
            }

            /// <summary>
            /// Returns the stub policy, whose members are described at FakeHttpCachePolicy.
            /// </summary>
            public override HttpCachePolicyBase Cache {
                get { return cache; }
            }

            public override string CacheControl {
                get { return cacheControl; }
                set { cacheControl = value; }
            }

            /// <summary>
            /// Cache and file dependencies are accepted and discarded.
            /// </summary>
            public override void AddCacheDependency(params CacheDependency[] dependencies) {
            }

            public override void AddCacheItemDependencies(ArrayList cacheKeys) {
            }

            public override void AddCacheItemDependencies(string[] cacheKeys) {
            }

            public override void AddCacheItemDependency(string cacheKey) {
            }

            public override void AddFileDependencies(ArrayList filenames) {
            }

            public override void AddFileDependencies(string[] filenames) {
            }

            public override void AddFileDependency(string filename) {
            }

            public override Stream OutputStream {
                get { return output; }
            }

            /// <summary>
            /// Created on first use with AutoFlush, so every write reaches the memory stream
            /// immediately; its encoding is fixed at that moment.
            /// </summary>
            public override TextWriter Output {
                get {
                    if (writer == null)
                        writer = new StreamWriter(output, ContentEncoding) { AutoFlush = true };
                    return writer;
                }
            }

            /// <summary>
            /// Close and End only flush the writer; unlike the live response, they neither end the
            /// request nor abort the thread, so code after them keeps running.
            /// </summary>
            public override void Close() {
                End();
            }

            /// <summary>
            /// Discards the captured bytes but keeps headers and status.
            /// </summary>
            public override void Clear() {
                output.SetLength(0L);
            }

            public override void ClearHeaders() {
                throw new NotSupportedException();
            }

            public override void End() {
                Flush();
            }

            public override void Flush() {
                if (writer != null)
                    writer.Flush();
            }

            /// <summary>
            /// Redirects throw NotSupportedException, which RouteJsonRequest or RouteFormRequest
            /// turns into the call's error result.
            /// </summary>
            public override void Redirect(string url) {
                throw new NotSupportedException();
            }

            public override void Redirect(string url, bool endResponse) {
                throw new NotSupportedException();
            }

            public override void DisableKernelCache() {
            }
        }

        /// <summary>
        /// Overrides nothing, so every member inherited from HttpCachePolicyBase throws
        /// NotImplementedException when an action touches Response.Cache.
        /// </summary>
        private sealed class FakeHttpCachePolicy : HttpCachePolicyBase
        {
            public FakeHttpCachePolicy()
            {
            }

        }
    }
}
