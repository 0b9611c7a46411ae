/*
 * Extension methods that register a route at Router/{action}, or at {area}/Router/{action} inside
 * an area. The route's handler builds a new router instance for each request. It creates the
 * router with its parameterless constructor and gives it a controller context and a URL helper for
 * that request before returning it as the HTTP handler. The non-generic overloads use an empty
 * subclass of Lannera.Direct.Router. Each registration also stores the route in DefaultRoute, so
 * the one registered last is kept.
 */
using System;
using System.Web.Routing;

namespace System.Web.Mvc {
    public static class RouterHelpers {
        class RouterImpl : Lannera.Direct.Router {
        }

        class RouteHandler<RouterT> : IRouteHandler where RouterT : Lannera.Direct.Router, new() {
            #region IRouteHandler Members

            public IHttpHandler GetHttpHandler(RequestContext requestContext) {
                // A fresh instance per request, not shared between requests.
                RouterT handler = new RouterT();
                handler.ControllerContext = new ControllerContext(requestContext, handler);
                handler.Url = new UrlHelper(requestContext);
                return handler;
            }

            #endregion
        }

        const string DefaultUrl = "Router/{action}";
        /// <summary>
        /// Defaults let the bare Router/ URL reach the Index action of the Router controller.
        /// </summary>
        static readonly RouteValueDictionary DefaultRouteDefaults = new RouteValueDictionary { { "controller", "Router" }, { "action", "Index" } };

        internal static Route DefaultRoute;

        public static void RegisterDirectRouter(this RouteCollection routes) {
            RegisterDirectRouter<RouterImpl>(routes);
        }

        public static void RegisterDirectRouter<RouterT>(this RouteCollection routes) where RouterT : Lannera.Direct.Router, new() {
            // A null collection raises NullReferenceException, as an extension call on a null
            // instance would.
            if (routes == null)
                throw new NullReferenceException();
            Route route = new Route(DefaultUrl, DefaultRouteDefaults, null, null, new RouteHandler<RouterT>());
            routes.Add(route);
            DefaultRoute = route;
        }

        public static void RegisterDirectRouter(this AreaRegistrationContext context) {
            RegisterDirectRouter<RouterImpl>(context);
        }

        public static void RegisterDirectRouter<RouterT>(this AreaRegistrationContext context) where RouterT : Lannera.Direct.Router, new() {
            if (context == null)
                throw new NullReferenceException();
            var area = new RouteValueDictionary {
                { "area", context.AreaName }
            };

            // The area name prefixes the URL, so area Admin gives Admin/Router/{action}, and the
            // area data token ties the route to that area.
            Route route = new Route(context.AreaName + "/" + DefaultUrl, DefaultRouteDefaults, null, area, new RouteHandler<RouterT>());
            context.Routes.Add(route);
            DefaultRoute = route;

        }
    }
}
