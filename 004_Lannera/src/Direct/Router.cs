/*
 * Receives remoting calls from a direct client, either as one form post or as a JSON array of
 * calls in the request body, and runs each call in-process as an action of another MVC controller.
 * Each call becomes a RoutingContext, passes the RequestExecuting hook, and is executed by
 * PrepareRequestContext and InvokeAction against a wrapped HttpContext. That context's request
 * carries the call's arguments as form values, and its response writes into a memory stream. After
 * the RequestExecuted hook, the captured body is wrapped in an OutgoingResponse and serialized
 * back. Failures of a single call become a JsError in that call's response through
 * OnRequestException. Failures of the routing as a whole go through OnRoutingException.
 */
namespace Lannera.Direct {
	#region Using Directives
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Json;
	using System.Security.Permissions;
	using System.Security.Principal;
	using System.Text;
	using System.Web;
	using System.Web.Caching;
	using System.Web.Mvc;
	using System.Web.Mvc.Async;
	using System.Web.Profile;
	using System.Web.Routing;
	using Lannera.Direct.Exceptions;
	using System.Web.Mvc.Sencha;
	using System.Web.Mvc.Sencha.Serialization;
	using DirectController = System.Web.Mvc.Sencha.Direct.DirectController;
	using NonDirectActionAttribute = System.Web.Mvc.Sencha.Direct.DirectMethodIgnoreAttribute;
	#endregion

	/// <summary>
	/// Acts both as an MVC controller, through Route, and as a plain IHttpHandler, through
	/// ProcessRequest; both entry points end in Route.
	/// </summary>
	public abstract class Router : DirectController, IHttpHandler {
		/// <summary>
		/// Keys under which PrepareRequestContext stores this router and its controller context in
		/// the inner route's DataTokens, so the invoked controller can reach them.
		/// </summary>
		public static string TokenRoutedBy = "RoutedBy";
		public static string TokenParentControllerContext = "ParentControllerContext";

		/// <summary>
		/// Kept from the direct API so Route is not exposed as a remotely callable method. The
		/// presence of the form's action key decides between the form path and the JSON-body path.
		/// </summary>
		[NonDirectAction]
		public ActionResult Route() {
			try {
				var extAction = HttpContext.Request["extAction"];

				if (!String.IsNullOrEmpty(extAction)) {
					return RouteFormRequest();
				}

				var result = (JsonResult)RouteJsonRequest();

				return result;
			}
			catch (System.Threading.ThreadAbortException) {
				// Thread aborts, such as those raised by Response.End or a redirect, and
				// out-of-memory are passed up unchanged rather than turned into an error result.
				throw;
			}
			catch (OutOfMemoryException) {
				throw;
			}
			catch(Exception e) {
				// Any other failure, including a body that cannot be deserialized, becomes an
				// ErrorActionResult through OnRoutingException and ConvertToErrorActionResult.
				return RaiseRoutingException(e);
			}
		}

		/// <summary>
		/// Handles a single call posted as a form. The call's fields come from reserved form keys
		/// and its arguments from all remaining form fields.
		/// </summary>
		private ActionResult RouteFormRequest() {
			var incomingRequest = IncomingRequest.Capture(HttpContext);

			// just this case must be handled. In other cases the direct client will callback the handlers we set with the error 
			if(incomingRequest.Type != "rpc") {
				return this.RaiseRequestException(new UnsupportedRequestTypeException());
			}
			else {
				var isCompressionEnabled = false;
				object result = null;
				JsError error = null;

				try {
					var routingContext = new RoutingContext(incomingRequest);
					// RequestExecuting may set RequestResult itself. In that case the target
					// action is not invoked at all.
					this.RequestExecuting(routingContext);

					if(routingContext.RequestResult == null) {
						result = routingContext.RequestResult = this.InvokeAction(routingContext);
					}

					// The result is read back after RequestExecuted, so a value that hook puts
					// into RequestResult is the one sent to the client.
					this.RequestExecuted(routingContext);
					result = routingContext.RequestResult;

					// Compression of the whole response is turned on when the call's result asks
					// for it.
					isCompressionEnabled |= DirectJsonResult.IsCompressionEnabled(result);
				}
				catch (System.Threading.ThreadAbortException) {
					throw;
				}
				catch (OutOfMemoryException) {
					throw;
				}
				catch(Exception e) {
					// Only the JsError payload is kept. The call still gets a normal response
					// carrying the same tid, with a null result.
					error = RaiseRequestException(e).Data;
					result = null;
				}

				// The response echoes the request's type, tid, action and method, so the client
				// can match it to its pending call.
				var outgoingResponse = new OutgoingResponse(incomingRequest, result, error);
				var jsonResult = this.TypedJson(outgoingResponse, isCompressionEnabled);

				return jsonResult;
			}
		}

		/// <summary>
		/// Handles a batch of calls sent as a JSON array. Each call is run in order and gets one
		/// response in the returned array.
		/// </summary>
		private ActionResult RouteJsonRequest() {
			// A body that is not a JSON array of calls throws RequestsDeserializationFailed, which
			// Route turns into a routing error.
			var requests = this.DeserializeRequests(this.Request.InputStream);
			var responses = new List<OutgoingResponse>(requests.Length);

			var isCompressionEnabled = false;

			foreach (var incomingRequest in requests) {
				object result = null;
				JsError error = null;

				// just this case must be handled. In other cases the direct client will callback the handlers we set with the error 
				if(incomingRequest.Type != "rpc") {
					return this.RaiseRequestException(new UnsupportedRequestTypeException());
				}
				else if(incomingRequest.Arguments == null) {
					return this.RaiseRequestException(new InvalidRequestParameters());
				}

				try {
					var routingContext = new RoutingContext(incomingRequest);
					this.RequestExecuting(routingContext);

					if (routingContext.RequestResult == null) {
						result = routingContext.RequestResult = this.InvokeAction(routingContext);
					}

					this.RequestExecuted(routingContext);
					result = routingContext.RequestResult;

					// Once any call in the batch asks for compression, the flag stays set for the
					// entire serialized array.
					isCompressionEnabled = isCompressionEnabled || DirectJsonResult.IsCompressionEnabled(result);
				}
				catch (System.Threading.ThreadAbortException) {
					throw;
				}
				catch (OutOfMemoryException) {
					throw;
				}
				catch (Exception e) {
					error = RaiseRequestException(e).Data;
					result = null;
				}

				// A response is added for every call that got this far, whether it succeeded or
				// failed, so the array stays parallel to the request array.
				responses.Add(new OutgoingResponse(incomingRequest, result, error));
			}

			// For example, two calls with tids 3 and 4 produce a two-element array in the same
			// order.
			var jsonResult = this.TypedJson(responses, isCompressionEnabled);

			return jsonResult;
		}

		/// <summary>
		/// Deserializes the body with the serializer from CreateSerializer. Cast and serialization
		/// errors are both rewrapped in RequestsDeserializationFailed so callers see a single
		/// failure type.
		/// </summary>
		private IncomingRequest[] DeserializeRequests(Stream inputStream) {
			if(inputStream == null) {
				throw new ArgumentNullException("inputStream");
			}

			try {
				var serializer = CreateSerializer(typeof(IncomingRequest[]));
				var incomingRequests = (IncomingRequest[])serializer.ReadObject(inputStream);

				return incomingRequests;
			}
			catch (InvalidCastException e) {
				throw new RequestsDeserializationFailed(e);
			}
			catch(SerializationException e) {
				throw new RequestsDeserializationFailed(e);
			}
		}

		/// <summary>
		/// Runs the target controller synchronously against the wrapped context from
		/// PrepareRequestContext. It returns the action's captured output as a DirectRequestResult.
		/// </summary>
		private IJsonSerializable InvokeAction(RoutingContext context) {
			if(context == null) {
				throw new ArgumentNullException("context");
			}

			var requestContext = this.PrepareRequestContext(context);
			var httpContext = requestContext.HttpContext;

			// The target is created through the application's configured controller factory, so
			// dependency-injecting factories still apply. The call's action name is used as the
			// controller name here.
			var controllerFactory = ControllerBuilder.Current.GetControllerFactory();
			var controller = controllerFactory.CreateController(requestContext, context.Controller);

			// A missing controller, or one that is itself a Router, is reported as 404. This also
			// keeps a call from being routed back into a router.
			if(controller == null || controller is Router) {
				throw new HttpException(404, Loc.GetString("Error_ControllerIsNotFound", context.Controller));
			}
			else {
				var controllerBase = controller as Controller;

				if(controllerBase != null) {
					controllerBase.ControllerContext = new ControllerContext(requestContext, controller as ControllerBase);

					// Only the stock invoker is replaced. A controller that installs its own
					// invoker keeps it and does not get the JSON model binder.
					if (controllerBase.ActionInvoker is ControllerActionInvoker) {
						controllerBase.ActionInvoker = new RouterActionInvoker();
					}

					// MVC 3 takes the form's keys from the current request, not from the fake one, so the call's arguments are handed on first
					controllerBase.ValueProvider = new ValueProviderCollection {
						new NameValueCollectionValueProvider(httpContext.Request.Form, CultureInfo.CurrentCulture), ValueProviderFactories.Factories.GetValueProvider(controllerBase.ControllerContext) };
				}

				// Whatever the action writes goes into the wrapped response's memory stream, not
				// to the client.
				controller.Execute(requestContext);

				// Any status other than 200 becomes an HttpException carrying that code and
				// description. For example, an action that sets 403 fails this call with a 403
				// error.
				if(httpContext.Response.StatusCode != (int)HttpStatusCode.OK) {
					throw new HttpException(httpContext.Response.StatusCode, httpContext.Response.StatusDescription);
				}

				// The comparison is exact. With "text/html", for example, the body is later
				// written as a JSON string literal rather than as raw JSON.
				var applicationJsonResult = httpContext.Response.ContentType == "application/json";
				// The response is always the FakeHttpResponse built in PrepareRequestContext,
				// whose output is the MemoryStream created there.
				var memoryStream = (httpContext.Response as FakeHttpResponse).OutputStream as MemoryStream;

				return new DirectRequestResult(memoryStream, httpContext.Response.ContentEncoding, applicationJsonResult);
			}
		}

		/// <summary>
		/// Asynchronous counterpart of InvokeAction. Instead of returning the result, it stores the
		/// DirectRequestResult in context.RequestResult inside the completion callback.
		/// </summary>
		private IAsyncResult InvokeActionAsync(RoutingContext context) {
			if(context == null) {
				throw new ArgumentNullException("context");
			}

			var requestContext = this.PrepareRequestContext(context);
			var httpContext = requestContext.HttpContext;
			var factory = ControllerBuilder.Current.GetControllerFactory();
			var controller = factory.CreateController(requestContext, context.Controller);

			if (controller == null || controller is Router) {
				throw new HttpException(404, Loc.GetString("Error_ControllerIsNotFound"));
			}

			if(controller is ControllerBase) {
				var controllerContext = new ControllerContext(requestContext, (controller as ControllerBase));
				(controller as ControllerBase).ControllerContext = controllerContext;
			}

			var asyncController = controller as IAsyncController;

			if(asyncController != null) {
				// Async controllers are started with BeginExecute. The status check and result
				// capture run after EndExecute inside the callback.
				return asyncController.BeginExecute(requestContext, r => {
					asyncController.EndExecute(r);

					if (httpContext.Response.StatusCode != (int)HttpStatusCode.OK) {
						throw new HttpException(httpContext.Response.StatusCode, httpContext.Response.StatusDescription);
					}

					var applicationJsonResult = httpContext.Response.ContentType == "application/json";
					var memoryStream = (httpContext.Response as FakeHttpResponse).OutputStream as MemoryStream;

					context.RequestResult = new DirectRequestResult(memoryStream, httpContext.Response.ContentEncoding, applicationJsonResult);
				}, null);
			}

			// Other controllers run their synchronous Execute on a delegate's BeginInvoke,
			// followed by the same status and output checks.
			var asyncExecuteAction = new Action<RequestContext>(controller.Execute);

			return asyncExecuteAction.BeginInvoke(requestContext, r => {
				asyncExecuteAction.EndInvoke(r);

				if(httpContext.Response.StatusCode != (int)HttpStatusCode.OK) {
					throw new HttpException(httpContext.Response.StatusCode, httpContext.Response.StatusDescription);
				}

				var applicationJsonResult = httpContext.Response.ContentType == "application/json";
				var memoryStream = (httpContext.Response as FakeHttpResponse).OutputStream as MemoryStream;

				context.RequestResult = new DirectRequestResult(memoryStream, httpContext.Response.ContentEncoding, applicationJsonResult);
			}, null);
		}

		/// <summary>
		/// Builds the RequestContext the inner controller sees: route values for the call, a
		/// request whose form holds the call's arguments, and a response writing to a new memory
		/// stream.
		/// </summary>
		private RequestContext PrepareRequestContext(RoutingContext context) {
			if(context == null) {
				throw new ArgumentNullException("context");
			}

			var baseUrl = this.Request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
			// Starts from this router's route values, so extra values such as area survive, and
			// then overrides action. Controller is overridden only when one was given.
			var routeValues = new RouteValueDictionary(this.RouteData.Values);
			routeValues["action"] = context.Action;

			if(!String.IsNullOrEmpty(context.Controller)) {
				routeValues["controller"] = context.Controller;
			}
			
			// The inner request gets an empty query string, so arguments can reach the action only
			// as form values.
			var queryString = new NameValueCollection();
			var form = new NameValueCollection(context.Parameters.Count);

			// m_arguments is non-null here: Capture always fills it, and the JSON path rejects
			// calls without data before reaching this point.
			foreach(var argument in context.EnumerateArguments()) {
				form.Add(argument.Key, argument.Value);
			}

			var httpContext = this.HttpContext;
			// Initial capacity of 1024 * 100 = 102400 bytes; the stream grows past it when needed.
			var memoryStream = new MemoryStream(1024 * 100);
			// Params and Form share the same collection, so both show only the call's arguments.
			// Everything not overridden falls through to the real context.
			HttpContextBase fakeContext = new FakeHttpContext(
				httpContext,
				new FakeHttpRequest(httpContext.Request) {
					RawUrlOverride = baseUrl + Url.Action(context.Action, context.Controller),
					FormOverride = form,
					QueryStringOverride = queryString,
					ParamsOverride = form,
				},
				new FakeHttpResponse(httpContext.Response, memoryStream)
			);

			// The route is resolved against the real request context. If no registered route can
			// produce a path for these values, the call fails with 404.
			var virtualPathData = RouteTable.Routes.GetVirtualPath(this.ControllerContext.RequestContext, routeValues);

			if(virtualPathData == null) {
				throw new HttpException(404, Loc.GetString("Error_NoRouteMatched"));
			}

			// A fresh RouteData is filled with copies, so changes made by the inner controller do
			// not touch this router's route data.
			var routeData = new RouteData();

			//Copy route data
			foreach (var routeValue in routeValues) {
				routeData.Values.Add(routeValue.Key, routeValue.Value);
			}

			//Copy virtual path tokens
			foreach (var routeValue in virtualPathData.DataTokens) {
				routeData.DataTokens.Add(routeValue.Key, routeValue.Value);
			}
			
			// Area is moved out of the route values and taken from this router's own data tokens.
			// The inner call therefore resolves in the router's area.
			routeData.Values.Remove("area");
			routeData.Route = virtualPathData.Route;
			routeData.DataTokens["area"] = this.RouteData.DataTokens["area"];
			// The parent context and the router itself are stored under the static token names
			// declared at the top of the class.
			routeData.DataTokens[TokenParentControllerContext] = this.ControllerContext;
			routeData.DataTokens[TokenRoutedBy] = this;

			var requestContext = new RequestContext(fakeContext, routeData);

			return requestContext;
		}
		
		
		/// <summary>
		/// Holds an action's captured body so the serializer can embed it in the response. It can
		/// only be written, never read.
		/// </summary>
		private class DirectRequestResult : IJsonSerializable {
			private Encoding m_encoding;
			private MemoryStream m_stream;
			private bool m_isJson;
			
			public DirectRequestResult(MemoryStream stream, Encoding encoding, bool isJson) {
				m_stream = stream;
				m_encoding = encoding;
				m_isJson = isJson;
			}

			public void ReadJson(IJsonReader reader, ISerializationContext context) {
				throw new NotSupportedException();
			}

			/// <summary>
			/// The stream was just written by the action, so it is rewound before reading. The
			/// whole body is decoded with the response's content encoding.
			/// </summary>
			public void WriteJson(IJsonWriter writer, ISerializationContext context) {
				m_stream.Position = 0;

				var body = new StreamReader(m_stream, m_encoding).ReadToEnd();

				// A JSON body is written as-is, becoming the result object. Any other body becomes
				// a JSON string.
				if(m_isJson) {
					writer.Write(body);
				}
				else {
					writer.Write(JsonToken.StringLiteral, body);
				}
			}
		}

		/// <summary>
		/// Wraps the real HttpContextBase. It only replaces Request and Response; every other
		/// member delegates to the wrapped context, so session, user, items and cache are shared
		/// with the outer request.
		/// </summary>
		private sealed class FakeHttpContext : HttpContextBase {
			public override HttpResponseBase Response {
				get {
					// A null response or request passed to the constructor falls back to the real
					// one.
					return this.response ?? this.context.Response;
				}
			}

			public override HttpRequestBase Request {
				get {
					return this.request ?? this.context.Request;
				}
			}

			public override Exception[] AllErrors {
				get {
					return this.context.AllErrors;
				}
			}

			public override HttpApplicationStateBase Application {
				get {
					return this.context.Application;
				}
			}

			public override HttpApplication ApplicationInstance {
				get {
					return this.context.ApplicationInstance;
				}
				set {
					this.context.ApplicationInstance = value;
				}
			}

			public override Cache Cache {
				get {
					return this.context.Cache;
				}
			}

			public override IHttpHandler CurrentHandler {
				get {
					return this.context.CurrentHandler;
				}
			}

			public override RequestNotification CurrentNotification {
				get {
					return this.context.CurrentNotification;
				}
			}

			public override Exception Error {
				get {
					return this.context.Error;
				}
			}

			public override IHttpHandler Handler {
				get {
					return this.context.Handler;
				}
				set {
					this.context.Handler = value;
				}
			}

			public override bool IsCustomErrorEnabled {
				get {
					return this.context.IsCustomErrorEnabled;
				}
			}

			public override bool IsDebuggingEnabled {
				get {
					return this.context.IsDebuggingEnabled;
				}
			}

			public override bool IsPostNotification {
				get {
					return this.context.IsPostNotification;
				}
			}

			public override System.Collections.IDictionary Items {
				get {
					return this.context.Items;
				}
			}

			public override IHttpHandler PreviousHandler {
				get {
					return this.context.PreviousHandler;
				}
			}

			public override ProfileBase Profile {
				get {
					return this.context.Profile;
				}
			}

			public override HttpServerUtilityBase Server {
				get {
					return this.context.Server;
				}
			}

			public override HttpSessionStateBase Session {
				get {
					return this.context.Session;
				}
			}

			public override bool SkipAuthorization {
				get {
					return this.context.SkipAuthorization;
				}
				set {
					this.context.SkipAuthorization = value;
				}
			}

			public override DateTime Timestamp {
				get {
					return this.context.Timestamp;
				}
			}

			public override TraceContext Trace {
				get {
					return this.context.Trace;
				}
			}

			public override System.Security.Principal.IPrincipal User {
				get {
					return this.context.User;
				}
				set {
					this.context.User = value;
				}
			}

			private HttpContextBase context;
			private HttpRequestBase request;
			private HttpResponseBase response;

			/// <summary>
			/// Only the wrapped context is required; request and response may be null.
			/// </summary>
			public FakeHttpContext(HttpContextBase context, HttpRequestBase request, HttpResponseBase response) {
				if(context == null) {
					throw new ArgumentNullException("context");
				}

				this.context = context;
				this.request = request;
				this.response = response;
			}

			public override void AddError(Exception errorInfo) {
				this.context.AddError(errorInfo);
			}

			public override void ClearError() {
				this.context.ClearError();
			}

			public override object GetGlobalResourceObject(string classKey, string resourceKey) {
				return this.context.GetGlobalResourceObject(classKey, resourceKey);
			}

			public override object GetGlobalResourceObject(string classKey, string resourceKey, System.Globalization.CultureInfo culture) {
				return this.context.GetGlobalResourceObject(classKey, resourceKey, culture);
			}

			public override object GetLocalResourceObject(string virtualPath, string resourceKey) {
				return this.context.GetLocalResourceObject(virtualPath, resourceKey);
			}

			public override object GetLocalResourceObject(string virtualPath, string resourceKey, System.Globalization.CultureInfo culture) {
				return this.context.GetLocalResourceObject(virtualPath, resourceKey, culture);
			}

			public override object GetSection(string sectionName) {
				return this.context.GetSection(sectionName);
			}

			/// <summary>
			/// GetService goes to the wrapped context through its IServiceProvider implementation.
			/// </summary>
			public override object GetService(Type serviceType) {
				return (this.context as IServiceProvider).GetService(serviceType);
			}

			/// <summary>
			/// Path rewriting is not supported inside a routed call; all four overloads throw.
			/// </summary>
			public override void RewritePath(string path) {
				throw new NotSupportedException();
			}

			public override void RewritePath(string path, bool rebaseClientPath) {
				throw new NotSupportedException();
			}

			public override void RewritePath(string filePath, string pathInfo, string queryString) {
				throw new NotSupportedException();
			}

			public override void RewritePath(string filePath, string pathInfo, string queryString, bool setClientFilePath) {
				throw new NotSupportedException();
			}
		}
		


		/// <summary>
		/// One call as sent by the direct client, either deserialized from a JSON array or captured
		/// from a form post. The constants are the reserved form field names used for a form post.
		/// </summary>
		[DataContract]
		public class IncomingRequest {
			public const string RequestFormTransactionId = "extTID";
			public const string RequestFormAction = "extAction";
			public const string RequestFormMethod = "extMethod";
			public const string RequestFormUpload = "extUpload";
			public const string RequestFormType = "extType";

			/// <summary>
			/// The protocol's "action" names an MVC controller, and its "method" names an MVC
			/// action.
			/// </summary>
			[DataMember(Name = "action")]
			public string Controller {
				get;
				set;
			}

			[DataMember(Name = "method")]
			public string Action {
				get;
				set;
			}

			[DataMember(Name = "data")]
			public IDictionary<string, string> Arguments {
				get;
				set;
			}

			[DataMember(Name = "type")]
			public string Type {
				get;
				set;
			}

			[IgnoreDataMember]
			public bool IsForm {
				get;
				set;
			}

			[IgnoreDataMember]
			public bool IsUpload {
				get;
				set;
			}

			[DataMember(Name = "tid")]
			public int TransactionId {
				get;
				set;
			}

			/// <summary>
			/// Builds a call from the current form post. The reserved fields are read through the
			/// request indexer, and every other form field becomes an argument.
			/// </summary>
			public static IncomingRequest Capture(HttpContextBase httpContextBase) {
				// Missing name fields become empty strings. A missing upload flag converts to
				// false and a missing tid to 0; a non-boolean or non-numeric value makes Convert
				// throw.
				var result = new IncomingRequest {
					Controller = httpContextBase.Request[RequestFormAction] ?? String.Empty,
					Action = httpContextBase.Request[RequestFormMethod] ?? String.Empty,
					Type = httpContextBase.Request[RequestFormType] ?? String.Empty,
					IsUpload = Convert.ToBoolean(httpContextBase.Request[RequestFormUpload]),
					IsForm = true,
					TransactionId = Convert.ToInt32(httpContextBase.Request[RequestFormTransactionId])
				};

				var arguments = new Dictionary<string, string>();

				// NameValueCollection keys are distinct, so Add never meets a duplicate. A field
				// posted twice arrives as one comma-joined value.
				foreach (string key in httpContextBase.Request.Form.Keys) {
					if (key != RequestFormTransactionId && key != RequestFormAction && key != RequestFormMethod && key != RequestFormType && key != RequestFormUpload) {
						arguments.Add(key, httpContextBase.Request.Form[key]);
					}
				}

				result.Arguments = arguments;

				return result;
			}
		}

		/// <summary>
		/// One call's reply. Order puts tid first, then type, method, action, error and result in
		/// the JSON output.
		/// </summary>
		[DataContract]
		public class OutgoingResponse {
			/// <summary>
			/// Maps names back to the protocol: the request's Controller becomes "action" and its
			/// Action becomes "method".
			/// </summary>
			public OutgoingResponse(IncomingRequest request, object result, JsError error) {
				this.Type = request.Type;
				this.TransactionId = request.TransactionId;
				this.Action = request.Controller;
				this.Method = request.Action;
				this.Result = result;
				this.Error = error;
				this.IsUpload = request.IsUpload;
			}

			[DataMember(Order = 2, Name = "type")]
			public string Type {
				get;
				set;
			}

			[DataMember(Order = 1, Name = "tid")]
			public int TransactionId {
				get;
				set;
			}

			[DataMember(Order = 4, Name = "action")]
			public string Action {
				get;
				set;
			}

			[DataMember(Order = 3, Name = "method")]
			public string Method {
				get;
				set;
			}
			
			[DataMember(Order = 5, Name = "error")]
			public JsError Error {
				get;
				set;
			}

			[DataMember(Order = 6, Name = "result")]
			public object Result {
				get;
				set;
			}

			[IgnoreDataMember]
			public bool IsUpload {
				get;
				private set;
			}
		}

		/// <summary>
		/// Read-only view of one call handed to the RequestExecuting and RequestExecuted hooks.
		/// RequestResult is the one writable value.
		/// </summary>
		public class RoutingContext {
			private IDictionary<string, string> m_arguments;
			
			internal RoutingContext(IncomingRequest request) {
				if(request == null) {
					throw new ArgumentNullException("request");
				}

				// The raw dictionary is kept as well, so EnumerateArguments can return key–value
				// pairs.
				this.m_arguments = request.Arguments;

				this.Controller = request.Controller;
				this.Action = request.Action;
				// Values and keys come from the same dictionary, so Arguments and Parameters share
				// the same order and count. A call without data gets empty arrays.
				this.Arguments = request.Arguments != null ? request.Arguments.Values : RoutingContext.EmptyArguments;
				this.Parameters = request.Arguments != null ? request.Arguments.Keys : RoutingContext.EmptyParameters;
				this.Type = request.Type;
				this.IsForm = request.IsForm;
				this.IsUpload = request.IsUpload;
				this.TransactionId = request.TransactionId;
			}

			public string Controller {
				get;
				private set;
			}

			public string Action {
				get;
				private set;
			}

			public ICollection<string> Arguments {
				get;
				private set;
			}

			public ICollection<string> Parameters {
				get;
				private set;
			}

			public string Type {
				get;
				private set;
			}

			public bool IsForm {
				get;
				private set;
			}

			public bool IsUpload {
				get;
				private set;
			}

			public int TransactionId {
				get;
				private set;
			}

			/// <summary>
			/// Null means the action still has to run. A RequestExecuting hook that sets it skips
			/// the invocation, and RequestExecuted can replace it.
			/// </summary>
			public object RequestResult {
				get;
				set;
			}

			private static string[] EmptyParameters = new string[0];
			private static string[] EmptyArguments = new string[0];
			
			/// <summary>
			/// Returns the dictionary itself, which is null when the request carried no data.
			/// </summary>
			internal IEnumerable<KeyValuePair<string, string>> EnumerateArguments() {
				return this.m_arguments;
			}
			
			/// <summary>
			/// Gives, for example, "Orders/List(page=2, size=10), type=rpc, tid=7" for two
			/// arguments. The comma is added after every argument but the last.
			/// </summary>
			public override string ToString() {
				var sb = new StringBuilder();

				sb.Append(this.Controller)
					.Append("/")
					.Append(this.Action)
					.Append("(");

				var i = 0;

				foreach(var p in this.EnumerateArguments()) {
					sb.Append(p.Key)
						.Append("=")
						.Append(p.Value);

					if(i < this.Parameters.Count - 1) {
						sb.Append(", ");
					}

					i++;
				}

				sb.Append(")")
					.Append(", type=")
					.Append(Type)
					.Append(", tid=")
					.Append(TransactionId);

				return sb.ToString();
			}
		}
		
		
		/// <summary>
		/// Request seen by the inner controller. Form, Params and QueryString come from the public
		/// override fields, while URL and path members are derived from RawUrlOverride.
		/// </summary>
		private sealed class FakeHttpRequest : HttpRequestBase {
			public NameValueCollection FormOverride;
			public NameValueCollection ParamsOverride;
			public NameValueCollection QueryStringOverride;
			private HttpRequestBase httpRequest;
			private string httpMethod;
			private string rawUrl = string.Empty;

			/// <summary>
			/// The raw URL is copied into the field without the setter, so Url, Path and the other
			/// derived values stay null until RawUrlOverride is assigned.
			/// </summary>
			public FakeHttpRequest(HttpRequestBase request) {
				if (request == null) {
					throw new ArgumentNullException("request");
				}

				this.httpRequest = request;
				this.rawUrl = request.RawUrl;
			}

			public override string[] AcceptTypes {
				get {
					return this.httpRequest.AcceptTypes;
				}
			}

			public override string AnonymousID {
				get {
					return this.httpRequest.AnonymousID;
				}
			}

			public override string ApplicationPath {
				get {
					return this.httpRequest.ApplicationPath;
				}
			}

			public override string AppRelativeCurrentExecutionFilePath {
				get {
					return this.AppRelativeCurrentExecutionFilePathOverride;
				}
			}
			public string AppRelativeCurrentExecutionFilePathOverride {
				get;
				set;
			}


			public override HttpBrowserCapabilitiesBase Browser {
				get {
					return this.httpRequest.Browser;
				}
			}

			public override HttpClientCertificate ClientCertificate {
				get {
					return this.httpRequest.ClientCertificate;
				}
			}

			public override Encoding ContentEncoding {
				get {
					return this.httpRequest.ContentEncoding;
				}
				set {
					this.httpRequest.ContentEncoding = value;
				}
			}

			public override int ContentLength {
				get {
					return this.httpRequest.ContentLength;
				}
			}

			public override string ContentType {
				get {
					return this.httpRequest.ContentType;
				}
				set {
					this.httpRequest.ContentType = value;
				}
			}

			public override HttpCookieCollection Cookies {
				get {
					return this.httpRequest.Cookies;
				}
			}

			public override string CurrentExecutionFilePath {
				get {
					return this.httpRequest.CurrentExecutionFilePath;
				}
			}

			public override string FilePath {
				get {
					return this.FilePathOverride;
				}
			}
			public string FilePathOverride {
				get;
				set;
			}

			public override HttpFileCollectionBase Files {
				get {
					return this.httpRequest.Files;
				}
			}

			public override Stream Filter {
				get {
					return this.httpRequest.Filter;
				}
				set {
					this.httpRequest.Filter = value;
				}
			}

			/// <summary>
			/// Returns the override field as-is; it is null if never assigned.
			/// </summary>
			public override NameValueCollection Form {
				get {
					return this.FormOverride;
				}
			}

			public override NameValueCollection Headers {
				get {
					return this.httpRequest.Headers;
				}
			}

			/// <summary>
			/// An empty or unset override leaves the real request's method in place.
			/// </summary>
			public override string HttpMethod {
				get {
					if (!string.IsNullOrEmpty(this.httpMethod)) {
						return this.httpMethod;
					}
					return this.httpRequest.HttpMethod;
				}
			}

			public string HttpMethodOverride {
				set {
					this.httpMethod = value;
				}
			}

			/// <summary>
			/// The inner request has no body: InputStream is an empty read-only stream, and
			/// BinaryRead returns no bytes whatever count is asked.
			/// </summary>
			public override Stream InputStream {
				get {
					return FakeHttpRequest.EmptyStream;
				}
			}

			public override bool IsAuthenticated {
				get {
					return this.httpRequest.IsAuthenticated;
				}
			}

			public override bool IsLocal {
				get {
					return this.httpRequest.IsLocal;
				}
			}

			public override bool IsSecureConnection {
				get {
					return this.httpRequest.IsSecureConnection;
				}
			}

			/// <summary>
			/// The indexer reads from the real request, not from the overridden form and query
			/// string.
			/// </summary>
			public override string this[string key] {
				get {
					return this.httpRequest[key];
				}
			}

			public override WindowsIdentity LogonUserIdentity {
				get {
					return this.httpRequest.LogonUserIdentity;
				}
			}

			public override NameValueCollection Params {
				get {
					return this.ParamsOverride;
				}
			}

			public override string Path {
				get {
					return this.PathOverride;
				}
			}
			public string PathOverride {
				get;
				set;
			}

			public override string PathInfo {
				get {
					return this.httpRequest.PathInfo;
				}
			}

			public override string PhysicalApplicationPath {
				get {
					return this.PhysicalApplicationPathOverride;
				}
			}
			public string PhysicalApplicationPathOverride {
				get;
				set;
			}

			public override string PhysicalPath {
				get {
					return this.PhysicalPathOverride;
				}
			}
			public string PhysicalPathOverride {
				get;
				set;
			}

			public override NameValueCollection QueryString {
				get {
					return this.QueryStringOverride;
				}
			}

			public override string RawUrl {
				get {
					return this.RawUrlOverride;
				}
			}
			/// <summary>
			/// Setting the raw URL rebuilds every derived member. The value must be an absolute
			/// URI, or the Uri constructor throws.
			/// </summary>
			public string RawUrlOverride {
				get {
					return this.rawUrl;
				}
				set {
					this.rawUrl = value;
					this.UrlOverride = new Uri(this.rawUrl);
					this.PathOverride = this.Url.LocalPath;
					this.PhysicalPathOverride = this.Path;
					this.PhysicalApplicationPathOverride = this.Path;
					this.AppRelativeCurrentExecutionFilePathOverride = "~" + this.Path;
				}
			}

			public override string RequestType {
				get {
					return this.httpRequest.RequestType;
				}
				set {
					this.httpRequest.RequestType = value;
				}
			}

			public override NameValueCollection ServerVariables {
				get {
					return this.httpRequest.ServerVariables;
				}
			}

			public override int TotalBytes {
				get {
					return this.httpRequest.TotalBytes;
				}
			}

			public override Uri Url {
				get {
					return this.UrlOverride;
				}
			}
			public Uri UrlOverride {
				get;
				set;
			}

			public override Uri UrlReferrer {
				get {
					return this.httpRequest.UrlReferrer;
				}
			}

			public override string UserAgent {
				get {
					return this.httpRequest.UserAgent;
				}
			}

			public override string UserHostAddress {
				get {
					return this.httpRequest.UserHostAddress;
				}
			}

			public override string UserHostName {
				get {
					return this.httpRequest.UserHostName;
				}
			}

			public override string[] UserLanguages {
				get {
					return this.httpRequest.UserLanguages;
				}
			}

			private static MemoryStream EmptyStream = new MemoryStream(new byte[0], false);

			public override byte[] BinaryRead(int count) {
				return FakeHttpRequest.EmptyStream.ToArray();
			}

			public override int[] MapImageCoordinates(string imageFieldName) {
				return this.httpRequest.MapImageCoordinates(imageFieldName);
			}

			public override string MapPath(string virtualPath) {
				return this.httpRequest.MapPath(virtualPath);
			}

			public override string MapPath(string virtualPath, string baseVirtualDir, bool allowCrossAppMapping) {
				return this.httpRequest.MapPath(virtualPath, baseVirtualDir, allowCrossAppMapping);
			}

			/// <summary>
			/// Writes the request line and headers only; no body is saved, since this request has
			/// none.
			/// </summary>
			public override void SaveAs(string filename, bool includeHeaders) {
				FileStream fileStream = new FileStream(filename, FileMode.Create);
				try {
					if (includeHeaders) {
						TextWriter writer = new StreamWriter(fileStream);
						writer.Write(this.HttpMethod + " " + this.Path);
						string query = this.Url.Query;
						if (!String.IsNullOrEmpty(query)) {
							writer.Write(query);
						}
						writer.Write(this.Headers.ToString());
						writer.Write("\r\n");
						writer.Flush();
					}

					fileStream.Flush();
				}
				finally {
					fileStream.Close();
				}
			}

			public override void ValidateInput() {
				this.httpRequest.ValidateInput();
			}

			/// <summary>
			/// Chooses a method from the allowed ones: POST is preferred, then GET, then the first
			/// entry. Requests of any other type are left unchanged.
			/// </summary>
			internal static void SetHttpMethod(HttpRequestBase httpRequestBase, ICollection<string> methods) {
				FakeHttpRequest fakeHttpRequest = httpRequestBase as FakeHttpRequest;

				if (fakeHttpRequest == null) {
					return;
				}
				else if (methods.Contains("POST")) {
					fakeHttpRequest.HttpMethodOverride = "POST";
				}
				else if(methods.Contains("GET")) {
					fakeHttpRequest.HttpMethodOverride = "GET";
				}
				else {
					fakeHttpRequest.HttpMethodOverride = methods.First();
				}
			}
		}



		/// <summary>
		/// Response seen by the inner controller. Its body goes to a MemoryStream, while cookies,
		/// expiry and logging pass through to the real response.
		/// </summary>
		private sealed class FakeHttpResponse : HttpResponseBase {
			private string contentType;
			private Encoding contentEncoding;
			private string charset;
			private NameValueCollection headers;
			private HttpCachePolicyBase cache;
			private Encoding headerEncoding;
			private MemoryStream output;
			private TextWriter writer;
			private HttpResponseBase httpResponse;

			public FakeHttpResponse(HttpResponseBase response, MemoryStream outputStream) {
				if (response == null) {
					throw new ArgumentNullException("response");
				}
				else {
					this.httpResponse = response;
					// Parsed by the Status setter into StatusCode 200 and description "OK", which
					// InvokeAction checks after the action runs.
					this.Status = "200 OK";
					this.SubStatusCode = 0;
					this.cache = new FakeHttpCachePolicy();
					this.output = outputStream ?? new MemoryStream(1024 * 100);
				}
			}

			/// <summary>
			/// Cache and file dependencies have no meaning for a captured body, so these methods do
			/// nothing.
			/// </summary>
			public override void AddCacheDependency(params CacheDependency[] dependencies) {
			}

			public override void AddCacheItemDependencies(System.Collections.ArrayList cacheKeys) {
			}

			public override void AddCacheItemDependencies(string[] cacheKeys) {
			}

			public override void AddCacheItemDependency(string cacheKey) {
			}

			public override void AddFileDependencies(System.Collections.ArrayList filenames) {
			}

			public override void AddFileDependencies(params string[] filenames) {
			}

			public override void AddFileDependency(string filename) {
			}

			/// <summary>
			/// Header writes, redirects, binary writes, filters and substitutions throw
			/// NotSupportedException inside a routed call.
			/// </summary>
			public override void AppendHeader(string name, string value) {
				throw new NotSupportedException();
			}

			public override void AddHeader(string name, string value) {
				throw new NotSupportedException();
			}

			public override void AppendCookie(HttpCookie cookie) {
				this.httpResponse.AppendCookie(cookie);
			}

			public override void AppendToLog(string param) {
				this.httpResponse.AppendToLog(param);
			}

			public override string ApplyAppPathModifier(string virtualPath) {
				throw new NotSupportedException();
			}

			public override void BinaryWrite(byte[] buffer) {
				throw new NotSupportedException();
			}

			/// <summary>
			/// Clear empties only the captured body. ClearContent below goes to the real response
			/// instead.
			/// </summary>
			public override void Clear() {
				this.output.SetLength(0L);
			}

			public override void ClearContent() {
				this.httpResponse.ClearContent();
			}

			public override void ClearHeaders() {
				throw new NotSupportedException();
			}

			public override void Close() {
				this.End();
			}

			public override void DisableKernelCache() {
				throw new NotSupportedException();
			}

			public override void End() {
				this.Flush();
			}

			public override void Flush() {
				if (this.writer != null) {
					this.writer.Flush();
				}
			}

			public override void Pics(string value) {
				throw new NotSupportedException();
			}

			public override void Redirect(string url) {
				throw new NotSupportedException();
			}

			public override void Redirect(string url, bool endResponse) {
				throw new NotSupportedException();
			}

			public override void RemoveOutputCacheItem(string path) {
				HttpResponse.RemoveOutputCacheItem(path);
			}

			public override void SetCookie(HttpCookie cookie) {
				this.httpResponse.SetCookie(cookie);
			}

			public override void TransmitFile(string filename) {
				this.TransmitFile(filename, 0L, -1L);
			}

			/// <summary>
			/// Copies a file into the captured body. A negative length means "to the end of the
			/// file".
			/// </summary>
			public override void TransmitFile(string filename, long offset, long length) {
				if (filename == null) {
					throw new ArgumentNullException("filename");
				}

				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					if (offset > 0L) {
						fileStream.Seek(offset, SeekOrigin.Begin);
					}
					if (length < 0L) {
						length = fileStream.Length;
					}

					// Capacity is grown by the file's full length ahead of copying, so the stream
					// does not resize during the copy.
					this.output.Capacity += (int)fileStream.Length;

					byte[] buffer = new byte[10240];

					int count = 0;

					// Pending text from Output is flushed first, so it lands before the file's
					// bytes.
					if (this.writer != null) {
						this.writer.Flush();
					}

					// Reads in 10240-byte chunks. For example, a 25000-byte file is copied as
					// 10240, 10240 and 4520 bytes.
					while ((count = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0 && length > 0L) {
						this.output.Write(buffer, 0, count);
						length -= count;
					}

					fileStream.Close();
				}
			}
			public override void Write(char ch) {
				this.Output.Write(ch);
				this.Output.Flush();
			}

			public override void Write(object obj) {
				this.Output.Write(obj);
				this.Output.Flush();
			}

			public override void Write(string s) {
				this.Output.Write(s);
				this.Output.Flush();
			}

			public override void Write(char[] buffer, int index, int count) {
				this.Output.Write(buffer, index, count);
				this.Output.Flush();
			}

			public override void WriteFile(string filename) {
				if (filename == null) {
					throw new ArgumentNullException("filename");
				}
				this.WriteFile(filename, false);
			}

			public override void WriteFile(string filename, bool readIntoMemory) {
				if (filename == null) {
					throw new ArgumentNullException("filename");
				}
				this.TransmitFile(filename, 0L, -1L);
			}

			[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
			public override void WriteFile(IntPtr fileHandle, long offset, long size) {
				throw new NotSupportedException();
			}

			/// <summary>
			/// A size of 0 writes nothing, and a negative size throws. Otherwise exactly size bytes
			/// are copied, starting at offset.
			/// </summary>
			public override void WriteFile(string filename, long offset, long size) {
				if (filename == null) {
					throw new ArgumentNullException("filename");
				}
				if (size < 0L) {
					throw new ArgumentOutOfRangeException("size");
				}
				if (size == 0L) {
					return;
				}

				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
					this.output.Capacity += (int)size;
					fileStream.Seek(offset, SeekOrigin.Begin);

					byte[] buffer = new byte[10240];
					int count = 0;

					if (this.writer != null) {
						this.writer.Flush();
					}

					while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0) {
						// The last chunk is trimmed. With size 15000: the first read leaves 4760,
						// and the second read of 10240 leaves -5480, so count becomes 4760, it is
						// written, and the loop stops.
						size -= count;
						if (size < 0L) {
							count += (int)size;
						}

						this.output.Write(buffer, 0, count);

						if (size <= 0L) {
							break;
						}
					}

					fileStream.Close();
				}
			}
			public override void WriteSubstitution(HttpResponseSubstitutionCallback callback) {
				throw new NotSupportedException();
			}

			public override bool Buffer {
				get;
				set;
			}

			public override bool BufferOutput {
				get;
				set;
			}

			public override HttpCachePolicyBase Cache {
				get {
					return cache;
				}
			}

			public override string CacheControl {
				get;
				set;
			}

			/// <summary>
			/// Charset, ContentEncoding, ContentType and HeaderEncoding report the real response's
			/// values until the action sets its own. So a ContentType the action never set is the
			/// outer response's.
			/// </summary>
			public override string Charset {
				get {
					return this.charset ?? this.httpResponse.Charset;
				}
				set {
					this.charset = value;
				}
			}

			public override Encoding ContentEncoding {
				get {
					return this.contentEncoding ?? this.httpResponse.ContentEncoding;
				}
				set {
					this.contentEncoding = value;
				}
			}

			public override string ContentType {
				get {
					return this.contentType ?? this.httpResponse.ContentType;
				}
				set {
					this.contentType = value;
				}
			}

			public override HttpCookieCollection Cookies {
				get {
					return this.httpResponse.Cookies;
				}
			}

			public override int Expires {
				get {
					return this.httpResponse.Expires;
				}
				set {
					this.httpResponse.Expires = value;
				}
			}

			public override DateTime ExpiresAbsolute {
				get {
					return this.httpResponse.ExpiresAbsolute;
				}
				set {
					this.httpResponse.ExpiresAbsolute = value;
				}
			}

			public override System.IO.Stream Filter {
				get {
					return null;
				}
				set {
					throw new NotSupportedException();
				}
			}

			public override Encoding HeaderEncoding {
				get {
					return this.headerEncoding ?? this.httpResponse.HeaderEncoding;
				}
				set {
					this.headerEncoding = value;
				}
			}

			/// <summary>
			/// Headers are copied from the real response on first access. Changes affect only this
			/// copy.
			/// </summary>
			public override NameValueCollection Headers {
				get {
					if (this.headers == null) {
						this.headers = new NameValueCollection(this.httpResponse.Headers);
					}
					return this.headers;
				}
			}

			public override bool IsClientConnected {
				get {
					return this.httpResponse.IsClientConnected;
				}
			}

			public override bool IsRequestBeingRedirected {
				get {
					return this.httpResponse.IsRequestBeingRedirected;
				}
			}

			public override Stream OutputStream {
				get {
					return output;
				}
			}

			/// <summary>
			/// Created on first use with the current ContentEncoding. AutoFlush means text reaches
			/// the memory stream at once, before InvokeAction reads it back.
			/// </summary>
			public override TextWriter Output {
				get {
					if (this.writer == null) {
						this.writer = new StreamWriter(this.output, this.ContentEncoding) {
							AutoFlush = true
						};
					}
					return this.writer;
				}
			}

			public override string RedirectLocation {
				get {
					return null;
				}
				set {
					throw new NotSupportedException();
				}
			}

			public override string Status {
				get {
					return this.StatusCode + " " + this.StatusDescription;
				}
				// Expects "code description". For example, "404 Not Found" gives 404 and "Not
				// Found"; a value with no space, a non-numeric code or null throws HttpException.
				set {
					int statusCode = (int)HttpStatusCode.OK;
					string statusDescription = HttpStatusCode.OK.ToString();
					try {
						int index = value.IndexOf(' ');
						statusCode = int.Parse(value.Substring(0, index), CultureInfo.InvariantCulture);
						statusDescription = value.Substring(index + 1);
					}
					catch {
						throw new HttpException();
					}
					this.StatusCode = statusCode;
					this.StatusDescription = statusDescription;
				}
			}

			public override int StatusCode {
				get;
				set;
			}

			public override string StatusDescription {
				get;
				set;
			}

			public override int SubStatusCode {
				get;
				set;
			}

			public override bool SuppressContent {
				get;
				set;
			}

			public override bool TrySkipIisCustomErrors {
				get;
				set;
			}
		}

		/// <summary>
		/// Gives the inner action its own cache policy object, separate from the real response's.
		/// </summary>
		private sealed class FakeHttpCachePolicy : HttpCachePolicyBase {
			public FakeHttpCachePolicy() {
			}
		}

		/// <summary>
		/// Uses a fresh binder dictionary with JsonModelBinder as default, so action parameters are
		/// bound by it rather than by the application's global binders.
		/// </summary>
		private sealed class RouterActionInvoker : ControllerActionInvoker {
			public RouterActionInvoker() {
				this.Binders = new ModelBinderDictionary();
				this.Binders.DefaultBinder = JsonModelBinder.Default;
			}
		}


		bool IHttpHandler.IsReusable {
			get {
				// the router keeps the request's controller context
				return false;
			}
		}

		/// <summary>
		/// Used when the router is reached as a plain handler, outside MVC routing. The router then
		/// has no controller context yet and builds one from RouterHelpers.DefaultRoute.
		/// </summary>
		void IHttpHandler.ProcessRequest(HttpContext context) {
			if (this.ControllerContext == null) {
				var actualPath = RouterHelpers.DefaultRoute.Url;
				// The request path is rewritten to the default route's URL before the context is
				// built from it.
				context.RewritePath(actualPath);

				var httpContext = new HttpContextWrapper(context);
				var routeData = new RouteData(RouterHelpers.DefaultRoute, RouterHelpers.DefaultRoute.RouteHandler);
				var requestContext = new RequestContext(httpContext, routeData);

				this.ControllerContext = new ControllerContext(requestContext, this);
				this.Url = new UrlHelper(requestContext);
			}

			// A null result from Route is replaced by EmptyResult, so ExecuteResult always has
			// something to run.
			var result = (this.Route() ?? new System.Web.Mvc.EmptyResult());

			result.ExecuteResult(this.ControllerContext);
		}


		/// <summary>
		/// Hook for failures of the whole routing step. Setting context.Result here replaces the
		/// default error result.
		/// </summary>
		protected virtual void OnRoutingException(ExceptionContext context) {}

		/// <summary>
		/// A RemoteInvocationException is answered with the error it carries. Other exceptions
		/// leave Result unset, and ConvertToErrorActionResult builds a generic error.
		/// </summary>
		protected virtual void OnRequestException(ExceptionContext context) {
			if(context.Exception is RemoteInvocationException) {
				var error = (context.Exception as RemoteInvocationException).OriginalError;
				context.Result = new ErrorActionResult(error);
			}
		}

		/// <summary>
		/// Runs after the action, or after a short-circuit by RequestExecuting. It may replace
		/// context.RequestResult.
		/// </summary>
		protected virtual void RequestExecuted(RoutingContext context) {}

		protected virtual void RequestExecuting(RoutingContext context) {}


		/// <summary>
		/// Both Raise methods wrap the exception in an ExceptionContext on this router's controller
		/// context, let the matching hook set a result, and normalize that result to an
		/// ErrorActionResult.
		/// </summary>
		private ErrorActionResult RaiseRoutingException(Exception exception) {
			var context = new ExceptionContext(this.ControllerContext, exception);

			this.OnRoutingException(context);

			context.Result = this.ConvertToErrorActionResult(context.Result, exception);

			return context.Result as ErrorActionResult;
		}

		private ErrorActionResult RaiseRequestException(Exception exception) {
			var context = new ExceptionContext(this.ControllerContext, exception);

			this.OnRequestException(context);

			context.Result = this.ConvertToErrorActionResult(context.Result, exception);

			return context.Result as ErrorActionResult;
		}

		private ErrorActionResult ConvertToErrorActionResult(ActionResult actionResult, Exception exception) {
			// A JsonResult whose data is a JsError is rewrapped. An ErrorActionResult is returned
			// unchanged, and anything else, including null, is replaced.
			if((actionResult is JsonResult) && ((actionResult as JsonResult).Data is JsError)) {
				return new ErrorActionResult((JsError)(actionResult as JsonResult).Data);
			}
			else if(!(actionResult is ErrorActionResult)) {
				var error = new JsError();

				// Only HttpException adds details: message, name, and a help link ending with the
				// status code, such as 404. Other exceptions give an empty JsError.
				if(exception is HttpException) {
					error.Message = (exception as HttpException).Message;
					error.Name = "Http exception";
					error.HelpUrl = "http://en.wikipedia.org/wiki/HTTP_" + (exception as HttpException).GetHttpCode();
				}

				return new ErrorActionResult(error);
			}
			else {
				return (ErrorActionResult)actionResult;
			}
		}
	}
}
