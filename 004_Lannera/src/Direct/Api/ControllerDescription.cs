/*
 * Describes one MVC controller for the direct API. The constructor reads controller-level
 * attributes into flags and defaults, then builds an ActionDescription for each canonical action,
 * registers each in DescriptionCache and keeps one per action name. GetRouterUrl finds a route
 * reaching this controller, takes its area, then resolves the URL of the Router controller's Route
 * action in that area, caching the first non-null result. SerializeTo writes the controller name
 * mapped to its non-ignored actions.
 */
namespace Lannera.Direct.Api
{	
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using System.Web.Mvc;
	using System.Web.Mvc.Async;
	using System.Web.Routing;
	using System.Web.UI;
	using Lannera.Serialization;

	public class ControllerDescription
	{
		private ControllerDescriptor m_descriptor;
		/// <summary>
		/// Router URL computed by GetRouterUrl; null until a lookup succeeds, so failed lookups are
		/// retried on later calls.
		/// </summary>
		private string m_routerUrl;
		/// <summary>
		/// Action descriptions keyed by action name; the first action seen under a name is the one
		/// kept.
		/// </summary>
		private Dictionary<string, ActionDescription> m_actionByName;

		public ControllerDescriptor Descriptor
		{
			get
			{
				return m_descriptor;
			}
		}

		public string Name
		{
			get;
			set;
		}

		public string Namespace
		{
			get;
			set;
		}

		public CacheParameters Caching
		{
			get;
			private set;
		}

		public int TimeoutInMilliseconds
		{
			get;
			private set;
		}

		public bool IsAsync
		{
			get;
			private set;
		}

		public bool IsDirectController
		{
			get;
			private set;
		}

		public bool IsDirectRouter
		{
			get;
			private set;
		}

		public bool IsDirectOnly
		{
			get;
			private set;
		}

		public bool IsJsonP
		{
			get;
			private set;
		}

		public bool IsNonDirect
		{
			get;
			private set;
		}

		public bool IsParallel
		{
			get;
			private set;
		}

		public bool IsChildActionOnly
		{
			get;
			private set;
		}

		public bool IsInputValidated
		{
			get;
			private set;
		}

		public ICollection<string> AcceptVerbs
		{
			get;
			private set;
		}

		public ICollection<ActionDescription> Actions
		{
			get
			{
				return this.m_actionByName.Values;
			}
		}

		public ICollection<string> ActionsNames
		{
			get
			{
				return this.m_actionByName.Keys;
			}
		}

		public ControllerDescription(ControllerDescriptor controllerDescription)
		{
			if (controllerDescription == null)
				throw new ArgumentNullException("controllerDescription");

			this.m_descriptor = controllerDescription;
			this.Name = controllerDescription.ControllerName;
			this.Namespace = controllerDescription.ControllerType.Namespace;
			this.IsDirectController = typeof(DirectController).IsAssignableFrom(controllerDescription.ControllerType);
			// DirectController subclasses count as async whether or not they implement
			// IAsyncController; IsDirectRouter further needs the type to derive from Router.
			this.IsAsync = this.IsDirectController || typeof(IAsyncController).IsAssignableFrom(controllerDescription.ControllerType);
			this.IsDirectRouter = this.IsDirectController && typeof(Router).IsAssignableFrom(controllerDescription.ControllerType);
			this.IsDirectOnly = DirectOnlyAttribute.IsDefined(controllerDescription);
			this.IsJsonP = AllowJsonPAttribute.IsDefined(controllerDescription);
			this.IsParallel = AllowParallelAttribute.IsDefined(controllerDescription.ControllerType);
			this.IsChildActionOnly = controllerDescription.IsDefined<ChildActionOnlyAttribute>(true);
			// Read as plain bool, so a controller without ValidateInputAttribute gets false, and
			// actions without their own attribute inherit that false.
			this.IsInputValidated = controllerDescription.GetAttributeValue<ValidateInputAttribute, bool>(true, (a) => a.EnableValidation);
			this.IsNonDirect = controllerDescription.IsDefined<NonDirectActionAttribute>(true);

			if (controllerDescription.IsDefined(typeof(OutputCacheAttribute), true))
			{
				this.Caching = new CacheParameters((OutputCacheAttribute)controllerDescription.GetCustomAttributes(typeof(OutputCacheAttribute), true)[0]);
			}

			this.TimeoutInMilliseconds =
				controllerDescription.GetAttributeValue<AsyncTimeoutAttribute, int?>(true, (a) => a.Duration)
				?? controllerDescription.GetAttributeValue<NoAsyncTimeoutAttribute, int?>(true, (a) => a.Duration)
				?? 0;

			// Precedence here is AcceptVerbs first, then POST, GET, PUT, DELETE; with none of them
			// AcceptVerbs stays null.
			if (controllerDescription.IsDefined(typeof(AcceptVerbsAttribute), true))
			{
				this.AcceptVerbs = ((AcceptVerbsAttribute)controllerDescription.GetCustomAttributes(typeof(AcceptVerbsAttribute), true)[0]).Verbs;
			}
			else if (controllerDescription.IsDefined(typeof(HttpPostAttribute), true))
			{
				this.AcceptVerbs = new[] { "POST" };
			}
			else if (controllerDescription.IsDefined(typeof(HttpGetAttribute), true))
			{
				this.AcceptVerbs = new[] { "GET" };
			}
			else if (controllerDescription.IsDefined(typeof(HttpPutAttribute), true))
			{
				this.AcceptVerbs = new[] { "PUT" };
			}
			else if (controllerDescription.IsDefined(typeof(HttpDeleteAttribute), true))
			{
				this.AcceptVerbs = new[] { "DELETE" };
			}

			// chop 'Controller' from Name
			if (this.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase) && this.Name.Length > 10)
			{
				// The length test keeps a name that is just "Controller" intact;
				// "OrdersController" becomes "Orders", and the suffix test ignores case.
				this.Name = this.Name.Substring(0, this.Name.Length - 10);
			}

			// fill in actions
			this.m_actionByName = new Dictionary<string, ActionDescription>();
			// Each ActionDescription reads this instance's flags, caching and timeout, so this
			// loop must stay after all properties above are set.
			foreach (ActionDescriptor actionDescriptor in controllerDescription.GetCanonicalActions())
			{
				ActionDescription action = new ActionDescription(this, actionDescriptor);
				// Every canonical action goes into the cache, including those later skipped as
				// duplicate names, so DescriptionCache finds them without building again.
				DescriptionCache.PutActionDescription(actionDescriptor, action);

				// overloads such as separate GET and POST handlers share one name and one entry
				if (!this.m_actionByName.ContainsKey(action.Name))
					this.m_actionByName.Add(action.Name, action);
			}
		}

		/// <summary>
		/// A cached URL is returned as soon as one exists, though both arguments are checked first;
		/// null comes back, uncached, when no route reaches this controller or no route reaches
		/// Router.Route in its area.
		/// </summary>
		public string GetRouterUrl(RequestContext requestContext, RouteCollection routes)
		{
			if (requestContext == null) throw new ArgumentNullException("requestContext");
			if (routes == null) throw new ArgumentNullException("routes");

			if (this.m_routerUrl != null) return this.m_routerUrl;

			string controllerName = this.Name;
			string actionName = "Action";
			string areaName = null; // default is site-root
			string namespaceName = this.Namespace;

			// if any, use the first action exported
			if (this.Actions.Count > 0)
			{
				actionName = this.Actions.First().Name;
			}

			// calculate url for controller
			VirtualPathData data = GetControllerRouteData(requestContext, routes, areaName, controllerName, actionName, namespaceName);
			if (data == null)
				return null;

			// calculate url for router
			controllerName = "Router";
			actionName = "Route";
			areaName = GetArea(data); // router should be in the same area where the controller was mapped

			VirtualPathData routerData = GetControllerRouteData(requestContext, routes, areaName, controllerName, actionName, null);
			if (routerData == null)
				return null;

			if (routerData != null)
			{
				this.m_routerUrl = routerData.VirtualPath;
			}
			else
			{
				this.m_routerUrl = null;
			}

			// An app-relative "~/Router/Route" becomes absolute against the application root, and
			// "Router/Route" becomes "/Router/Route".
			if (this.m_routerUrl != null && routerData.VirtualPath.StartsWith("~"))
			{
				this.m_routerUrl = VirtualPathUtility.ToAbsolute(routerData.VirtualPath);
			}
			else if (this.m_routerUrl != null && !this.m_routerUrl.StartsWith("/"))
			{
				this.m_routerUrl = "/" + this.m_routerUrl;
			}

			return this.m_routerUrl;
		}

		/// <summary>
		/// Scores each MvcRouteHandler Route that can build a path for the controller and action
		/// and returns the path of the lowest score; on a tie the earlier route wins, as only a
		/// strictly lower weight replaces the best.
		/// </summary>
		private static VirtualPathData GetControllerRouteData(RequestContext requestContext, RouteCollection routes,
			string areaName, string controllerName, string actionName, string controllerNamespace)
		{
			if (requestContext == null) throw new ArgumentNullException("requestContext");
			if (routes == null) throw new ArgumentNullException("routes");
			if (String.IsNullOrEmpty(controllerName)) throw new ArgumentNullException("controllerName");
			if (String.IsNullOrEmpty(actionName)) throw new ArgumentNullException("actionName");

			VirtualPathData bestData = null;
			int bestDataWeight = int.MaxValue;

			foreach (var routeItem in routes)
			{
				var route = routeItem as Route;

				if (route == null) continue;
				if ((route.RouteHandler is MvcRouteHandler) == false) continue;

				// A fresh RouteData per route, sharing the HttpContext, keeps values from the
				// previous candidate out of path generation.
				requestContext = new RequestContext(requestContext.HttpContext, new RouteData(route, route.RouteHandler));
				requestContext.RouteData.Values["controller"] = controllerName;
				requestContext.RouteData.Values["action"] = actionName;

				string routeAreaName = GetArea(route);
				var requestedNamespaces = route.DataTokens["Namespaces"] as IEnumerable<string>;

				bool hasAreaName = String.IsNullOrEmpty(areaName) == false;
				bool hasNamespaceFallback = (route.DataTokens["UseNamespaceFallback"] is bool) ? (bool)route.DataTokens["UseNamespaceFallback"] : false;
				bool hasControllerInRouteNamespaces = IsInNamespace(requestedNamespaces, controllerNamespace);
				bool hasPath = route.GetVirtualPath(requestContext, requestContext.RouteData.Values) != null;

				// Acceptable when the route's namespaces include the controller's, when an area is
				// asked for with namespace fallback on, when no area is asked for and the route
				// names no namespaces, or when no controller namespace is given.
				bool dataOk = hasControllerInRouteNamespaces
					|| (hasAreaName && hasNamespaceFallback) // may exist in namespaces specified in actions, and UseNamespaceFallback = true
					|| (!hasAreaName && requestedNamespaces == null)
					|| controllerNamespace == null;

				// With no area requested every route passes; otherwise the route's area token must
				// match, ignoring case.
				bool areaOk = String.IsNullOrEmpty(areaName) || String.Equals(areaName, routeAreaName, StringComparison.OrdinalIgnoreCase);

				// True for a dedicated route: its defaults fix this controller name and its URL
				// has no {controller} segment.
				bool defaultsSet = route.Defaults.ContainsKey("controller")
					&& String.Equals(route.Defaults["controller"] as string, controllerName, StringComparison.OrdinalIgnoreCase)
					&& route.Url.IndexOf("{controller}") == -1;

				if (hasPath && dataOk && areaOk)
				{
					// Lower is better: a namespace match on a dedicated route in the requested
					// area scores 1, while a generic route that only passed the checks scores 6.
					int weight =
						hasControllerInRouteNamespaces && defaultsSet && hasAreaName ? 1
						  : hasControllerInRouteNamespaces && defaultsSet ? 2
						  : hasControllerInRouteNamespaces && hasAreaName ? 3
						  : defaultsSet ? 4
						  : hasControllerInRouteNamespaces ? 5
						  : 6;
					
					if (weight < bestDataWeight)
					{
						bestDataWeight = weight;
						bestData = route.GetVirtualPath(requestContext, requestContext.RouteData.Values);
					}
				}
			}

			if (bestData == null) return null;
			return bestData;
		}

		private static bool IsInNamespace(IEnumerable<string> namespaces, string targetNamespace)
		{
			// Null on either side, or no namespaces after removing duplicates, never matches.
			if (namespaces == null || targetNamespace == null)
			{
				return false;
			}

			var set = new HashSet<string>(namespaces);
			if (set.Count == 0)
			{
				return false;
			}

			foreach (string requestedNamespace in set)
			{
				if (IsNamespaceMatch(requestedNamespace, targetNamespace)) return true;
			}

			return false;
		}

		/// <summary>
		/// An empty pattern matches anything; a pattern ending in ".*" matches that namespace and
		/// its children, so "App.Web.*" matches "App.Web" and "App.Web.Admin" but not "App.WebApi";
		/// any other pattern needs an exact ordinal match.
		/// </summary>
		private static bool IsNamespaceMatch(string requestedNamespace, string targetNamespace)
		{
			if (requestedNamespace == null)
				return false;
			if (requestedNamespace.Length == 0)
				return true;

			if (requestedNamespace.EndsWith(".*", StringComparison.Ordinal) == false)
			{
				return string.Equals(requestedNamespace, targetNamespace, StringComparison.Ordinal);
			}

			requestedNamespace = requestedNamespace.Substring(0, requestedNamespace.Length - ".*".Length);
			return
				targetNamespace.StartsWith(requestedNamespace, StringComparison.Ordinal)
				&& (requestedNamespace.Length == targetNamespace.Length || targetNamespace[requestedNamespace.Length] == '.');
		}

		private static string GetArea(Route route)
		{
			return (string)route.DataTokens["area"];
		}

		private static string GetArea(VirtualPathData routeData)
		{
			return (string)routeData.DataTokens["area"];
		}

		/// <summary>
		/// Writes {"Name":[...]} with one entry per action whose IsIgnored is false, e.g.
		/// {"Orders":[{"name":"Save",...}]}.
		/// </summary>
		public void SerializeTo(IJsonWriter writer)
		{
			((IJsonWriter)writer)
				.WriteObjectBegin()
					.WriteMember(this.Name)
					.WriteArrayBegin();
				foreach (ActionDescription action in this.Actions)
				{
					if (action.IsIgnored) continue;
					action.SerializeTo(writer);
				}
			((IJsonWriter)writer)
					.WriteArrayEnd()
				.WriteObjectEnd();
		}

		public override string ToString()
		{
			return this.Name;
		}
	}
}
