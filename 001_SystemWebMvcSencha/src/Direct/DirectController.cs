/*
 * Base controller for action classes that a browser-side Direct client calls. It builds and caches
 * a JSON description of a controller's callable public methods, wraps results in record lists or
 * form replies, and sends every JSON result through the library's own serializer instead of the
 * stock one. Api reflects over the concrete controller type once and keeps the result in a static
 * map. DirectActionInvoker binds arguments that a router leaves in the route data tokens under
 * "directParams", and falls back to normal MVC binding otherwise. CreateSerializer likewise caches
 * one data contract per controller type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Web.Routing;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Reflection;
using System.Web.Mvc.Sencha.Serialization;
using System.Web.Mvc.Sencha.Serialization.Contracts;
using System.Collections.ObjectModel;



namespace System.Web.Mvc.Sencha.Direct
{
	public abstract class DirectController : Controller
	{
        #region Types governance
        /// <summary>
        /// Keyed by concrete controller type and shared by all requests; every read and write here
        /// happens under a lock on the dictionary itself. The capacity of 10 is only an initial
        /// size.
        /// </summary>
        private static readonly Dictionary<Type, RemotingApi> s_GeneratedApis = new Dictionary<Type, RemotingApi>(10);
        /// <summary>
        /// Array types of the wire objects; they are added to each controller's data contract
        /// before the controller's own known types.
        /// </summary>
        protected static readonly ReadOnlyCollection<Type> DefaultKnownTypes = 
            new ReadOnlyCollection<Type>(new Type[] 
            { 
                    typeof(DirectRequest[]),
                    typeof(DirectResponse[]),
                    typeof(RemotingAction[]),
                    typeof(RemotingApi[])
            }
        );
        #endregion Types governance
        #region Json produce
        /// <summary>
        /// Every Json(...) helper overload on Controller ends here, so all JSON results of a
        /// derived controller, the API description included, go through JsonResultOverride.
        /// </summary>
        protected override JsonResult Json(Object data, String contentType, System.Text.Encoding contentEncoding,
            JsonRequestBehavior behavior)
        {
            return new JsonResultOverride
            {
                Data = data,
                ContentEncoding = contentEncoding,
                ContentType = contentType,
                JsonRequestBehavior = behavior
            };
        }

        protected JsonResult Records()
        {
            // A record result with no items, typed as Object.
            return new RecordsActionResult<Object>(null);
        }

		protected JsonResult Records<T>(IEnumerable<T> items)
        {
            // A null sequence is replaced by an empty one, so the result always has a list to
            // write.
            if (items == null)
				items = Enumerable.Empty<T>();
			return new RecordsActionResult<T>(items);
        }

		protected JsonResult Records<T>(IEnumerable<T> items, Int32 total)
        {
			if (items == null)
				items = Enumerable.Empty<T>();
			// Total lets a paging client know the full count when items hold only one page.
			return new RecordsActionResult<T> (items) { Total = total };
		}

		protected JsonResult Records<T>(IEnumerable<T> items, Int32 page, Int32 pageSize)
        {
	        if (items == null)
		        items = Enumerable.Empty<T>();
	        // Page and page size are passed through as given, without a range check here.
	        return new RecordsActionResult<T> (items) { Page = page, PageSize = pageSize };
        }

        protected JsonResult Records<T>(IEnumerable<T> items, Int32 page, Int32 pageSize, Int32 total)
        {
	        if (items == null)
		        items = Enumerable.Empty<T>();
	        return new RecordsActionResult<T> (items) { Page = page, PageSize = pageSize, Total = total };
        }

        protected JsonResult Form(Boolean success)
        {
	        // Sends a success flag only, with no data or errors.
	        return new FormActionResult() { Success = success };
        }

        protected JsonResult Form(Object data)
        {
            return new FormActionResult(data);
        }

        protected JsonResult Form(Exception error)
        {
            if (error == null)
            {
                throw new ArgumentNullException("error");
            }
	        // Only the message goes into the reply; the type and stack trace are dropped, unlike
	        // with JsError(Exception).
	        return new FormActionResult(error.Message);
        }

		protected JsonResult Form(String errorMessage)
        {
            // Null is rejected, but an empty message is accepted.
            if (errorMessage == null)
            {
                throw new ArgumentNullException("errorMessage");
            }
			return new FormActionResult (errorMessage);
        }

		protected JsonResult Form(IEnumerable<JsError> errors)
        {
	        if (errors == null)
				errors = Enumerable.Empty<JsError>();
			return new FormActionResult (errors);
        }

		/// <summary>
		/// A valid state gives a plain success reply. Otherwise each model error under each key
		/// becomes one JsError named after that key.
		/// </summary>
		protected JsonResult Form(ModelStateDictionary state)
		{
			if (state == null)
				throw new ArgumentNullException("state");

			if (state.IsValid)
				return Form(true);

			// 100 is only an initial capacity; more errors still fit.
			List<JsError> errors = new List<JsError> (100);
			foreach (String key in state.Keys)
			{
				foreach (var se in state[key].Errors)
				{
					// An error that carries an exception keeps its type, message and stack trace
					// from JsError(Exception), and its Name is then overwritten with the field
					// key. A plain error keeps only its message, with Number left at -1 from the
					// default constructor.
					if (se.Exception != null) 
						errors.Add(new JsError(se.Exception) { Name = key });
					else
						errors.Add(new JsError() { Name = key, Message = se.ErrorMessage });
				}
			}
			return new FormActionResult(errors) ;
		}
        #endregion Json produce

        #region Api Generation

        /// <summary>
        /// This attribute keeps Api out of its own description.
        /// </summary>
        [DirectMethodIgnoreAttribute]
        public ActionResult Api()
        {
            RemotingApi result = null;
            bool cached;
            // Only the lookup runs under the lock and the build below runs outside it. Two
            // simultaneous first requests can therefore each build a description, and the later
            // write replaces the earlier one.
            lock (s_GeneratedApis) cached = s_GeneratedApis.TryGetValue(this.GetType(), out result);
            if (!cached)
            {
                UrlHelper helper = new UrlHelper(ControllerContext.RequestContext);
                String name = this.GetType().Name;
                String ns = this.GetType().Namespace;
                // The client sends all calls to the Route action of DirectRouter, not to this
                // controller.
                String url = helper.Action("Route", "DirectRouter");

                // Example: OrdersController becomes Orders, while a class named Orders stays
                // Orders.
                if (name.EndsWith("Controller"))
                {
                    name = name.Substring(0, name.Length - "Controller".Length);
                }

                // Process DirectContract attribute
                DirectContractAttribute dd = this.GetType().GetCustomAttributes(typeof(DirectContractAttribute), false).FirstOrDefault() as DirectContractAttribute;
                // The attribute's name or namespace replaces the default only when it is
                // non-empty.
                if (dd != null)
                {
                    if (!String.IsNullOrEmpty(dd.Name))
                    {
                        name = dd.Name;
                    }
                    if (!String.IsNullOrEmpty(dd.Namespace))
                    {
                        ns = dd.Namespace;
                    }
                }

                // Generate Api
                result = new RemotingApi();
                // Holds one entry, keyed by the action class name, with all of its methods.
                Dictionary<String, RemotingAction[]> actions = new Dictionary<string, RemotingAction[]>();

                result.Url = url;
                result.Type = "remoting";
                result.Namespace = ns;

                // Process methods
                List<RemotingAction> actionList = new List<RemotingAction>();
                // Only public instance methods, inherited ones included; the filters below drop
                // the rest.
                foreach (MethodInfo method in this.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (method.IsDefined(typeof(DirectMethodIgnoreAttribute), true) ||
                        method.IsDefined(typeof(NonActionAttribute), true))
                        continue;
                    if (!VerifyActionMethodIsCallable(method))
                        continue;
                    if (method.IsSpecialName) // Properties, indexers and events
                        continue;
                    if (method.IsGenericMethod) // generic methods can not be exposed as a reote methods
                        continue;
                    // Drops methods declared on object, ControllerBase or Controller (ToString,
                    // for example) and keeps those declared on DirectController or a subclass.
                    if (!typeof(DirectController).IsAssignableFrom(method.DeclaringType))
                        continue;
                    String actionName = method.Name;
                    // When several ActionNameAttribute instances are found, the last one returned
                    // wins.
                    if (method.IsDefined(typeof(ActionNameAttribute), true))
                    {
                        var an = method.GetCustomAttributes(typeof(ActionNameAttribute), true).Last() as ActionNameAttribute;
                        actionName = an.Name;
                    }

                    var pars = method.GetParameters();
                    RemotingAction action = new RemotingAction();
                    action.Name = actionName;
                    action.ParameterCount = pars.Length;
                    // Names and assembly-qualified type names follow parameter order, the same
                    // order used when a positional data array is bound.
                    action.ParameterNames = Array.ConvertAll(pars, pd => pd.Name);
                    action.ParameterTypes = Array.ConvertAll(pars, pd => pd.ParameterType.AssemblyQualifiedName);
                    // Example: a method taking (String name, HttpPostedFileBase file) is a form
                    // handler even without DirectFormMethodAttribute.
                    action.IsFormAction = pars.Any(pd => pd.ParameterType == typeof(HttpPostedFileBase)) || method.IsDefined(typeof(DirectFormMethodAttribute), true);

                    actionList.Add(action);
                }

                actions.Add(name, actionList.ToArray());
                result.Actions = actions;
                // Stored only after the whole description is built, so readers never see a
                // half-filled entry.
                lock (s_GeneratedApis) s_GeneratedApis[this.GetType()] = result;
            }
            // Cached and new descriptions alike are written as JSON through JsonResultOverride.
            return Json(result);
        }
        #endregion Api Generation
        #region KnownTypes

        /// <summary>
        /// Override this to add types to the serializer's data contract. It is read only when the
        /// contract for this controller type is first built.
        /// </summary>
        protected virtual Type[] GetKnownTypes()
        {
            return Type.EmptyTypes;
        }

        protected virtual System.Runtime.Serialization.XmlObjectSerializer CreateSerializer()
        {
            // The contract is cached per controller type, so what GetKnownTypes returns after the
            // first call has no effect.
            DataContract dc = DataContract.RetrieveFromCache(this.GetType());
            if (dc == null)
            {
                var knownTypes = GetKnownTypes();
                var knownTypesList = DefaultKnownTypes;
                var dci = new DataContractInterpreter();
                var descriptor = new ReflectionMetadataDescriptor();

                // The contract is rooted at the DirectRequest array type, and then the default and
                // the controller-specific known types are added.
                dc = new DataContract(DefaultKnownTypes[0], dci, descriptor);
                dc.AddKnownTypes(knownTypesList);
                dc.AddKnownTypes(knownTypes);
                DataContract.Cache(this.GetType(), dc);
            }

            return new JsonSerializer(dc);
        }
        #endregion KnownTypes

        /// <summary>
        /// Rejects instance methods whose reflected type is not a controller, methods with open
        /// generic parameters, and methods with out or by-ref parameters, because none of these can
        /// be bound from request values.
        /// </summary>
        private static Boolean VerifyActionMethodIsCallable(MethodInfo methodInfo)
        {
            if (!methodInfo.IsStatic && !typeof(ControllerBase).IsAssignableFrom(methodInfo.ReflectedType))
            {
                return false;
            }
            if (methodInfo.ContainsGenericParameters)
            {
                return false;
            }
            foreach (ParameterInfo parameter in methodInfo.GetParameters())
            {
                if (parameter.IsOut || parameter.ParameterType.IsByRef)
                {
                    return false;
                }
            }
            return true;
        }

        #region Specific Actions

        /// <summary>
        /// Binds action arguments from values that a router placed in the route data tokens as
        /// "directParams". When that token is absent, normal MVC model binding runs.
        /// </summary>
        protected class DirectActionInvoker : ControllerActionInvoker
        {
            protected override IDictionary<string, object> GetParameterValues(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
            {
                Object paramValues;
                if (controllerContext.RouteData.DataTokens.TryGetValue("directParams", out paramValues))
                {
                    Dictionary<String, Object> actionParams = new Dictionary<String, Object>();
                    ParameterDescriptor[] desctiptors = actionDescriptor.GetParameters();

                    // Positional form: the i-th string goes to the i-th parameter. Example: values
                    // {"5","abc"} for (Int32 id, String name, Boolean flag) give id deserialized
                    // from "5", name "abc" as is, and flag null because no value exists for it.
                    if (paramValues is String[])
                    {
                        String[] paramValuesStrings = paramValues as String[];
                        for (var i = 0; i < desctiptors.Length; i++)
                        {
                            if (i < paramValuesStrings.Length)
                            {
                                var pValue = paramValuesStrings[i];
                                Object outValue = pValue;
                                // String parameters and null values are taken as they are; every
                                // other type is parsed from its JSON text.
                                if (outValue != null && desctiptors[i].ParameterType != typeof(String))
                                {
                                    outValue = Serialization.Json.DeserializeFromString(desctiptors[i].ParameterType, pValue);
                                }
                                actionParams.Add(desctiptors[i].ParameterName, outValue);
                            }
                            else
                            {
                                actionParams.Add(desctiptors[i].ParameterName, null);
                            }
                        }
                        return actionParams;
                    }
                    else if (paramValues is IDictionary<String, String>)
                    {
                        // Getting parameters from the route values they are stored as a single dictionary
                        IDictionary<String, String> paramValuesString = paramValues as IDictionary<String, String>;
                        // Named form: parameters are matched by name, and a parameter whose name
                        // is missing from the dictionary is left out of the result rather than set
                        // to null.
                        for (var i = 0; i < desctiptors.Length; i++)
                        {
                            String paramName = desctiptors[i].ParameterName;
                            String pValue;
                            paramValuesString.TryGetValue(paramName, out pValue);
                            Object outValue = pValue;
                            if (outValue != null && desctiptors[i].ParameterType != typeof(String))
                            {
                                outValue = Serialization.Json.DeserializeFromString(desctiptors[i].ParameterType, pValue);
                            }
                            if (paramValuesString.ContainsKey(paramName))
                            {
                                actionParams[paramName] = outValue;
                            }
                        }
                        return actionParams;
                    }
                }
                return base.GetParameterValues(controllerContext, actionDescriptor);
            }

            public ActionDescriptor[] GetActions(ControllerContext controllerContext)
            {
                // Returns the canonical action descriptors of the controller in context, taken
                // from the inherited descriptor lookup.
                return GetControllerDescriptor(controllerContext).GetCanonicalActions();
            }
        }

        /// <summary>
        /// Wire shape of the API description; the DataMember names are the JSON keys the client
        /// reads.
        /// </summary>
        [DataContract]
        public class RemotingApi
        {
            [DataMember(Name = "url")]
            public String Url { get; set; }

            [DataMember(Name = "type")]
            public String Type { get; set; }

            [DataMember(Name = "namespace")]
            public String Namespace { get; set; }

            [DataMember(Name = "actions")]
            public Dictionary<String, RemotingAction[]> Actions { get; set; }
        }

        /// <summary>
        /// Describes one callable method; "len" carries the parameter count.
        /// </summary>
        [DataContract]
        public class RemotingAction
        {
            [DataMember(Name = "name")]
            public String Name { get; set; }

            [DataMember(Name = "len")]
            public Int32 ParameterCount { get; set; }

            [DataMember(Name = "formHandler")]
            public Boolean IsFormAction { get; set; }

            [DataMember(Name = "paramNames")]
            public String[] ParameterNames { get; set; }

            [DataMember(Name = "paramTypes")]
            public String[] ParameterTypes { get; set; }

        }

        /// <summary>
        /// Works like the stock JsonResult but serializes Data with the library's Json serializer
        /// straight into the response stream.
        /// </summary>
        protected class JsonResultOverride : JsonResult
        {
            public override void ExecuteResult(ControllerContext context)
            {
                if (context == null)
                {
                    throw new ArgumentNullException("context");
                }
                // GET is refused unless the result explicitly allows it.
                if (JsonRequestBehavior == JsonRequestBehavior.DenyGet && String.Equals(context.HttpContext.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("A GET request is not allowed for this JSON result; set JsonRequestBehavior to AllowGet to allow it.");
                }

                HttpResponseBase response = context.HttpContext.Response;

                if (!String.IsNullOrEmpty(ContentType))
                {
                    response.ContentType = ContentType;
                }
                else
                {
                    // Default used when no content type was given.
                    response.ContentType = "application/json";
                }
                if (ContentEncoding != null)
                {
                    response.ContentEncoding = ContentEncoding;
                }
                if (Data != null)
                {
                    Serialization.Json.Serialize(Data, response.OutputStream);
                }
                else
                {
                    // A null Data still yields a valid JSON body, the literal null.
                    response.Output.Write("null");
                }
            }
        }
        #endregion Specific Actions
    }
    
}
