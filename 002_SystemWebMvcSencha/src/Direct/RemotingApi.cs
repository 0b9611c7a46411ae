using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Mvc;
using System.Web.SessionState;

namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Maps to a Remoting API which describes the available Direct functions
    /// </summary>
    [DataContract]
    public class RemotingApi
    {
        #region Private Static Data

        private static Dictionary<object, RemotingApi> s_GeneratedApis = new Dictionary<object, RemotingApi>(10);

        private static object s_SyncRoot = new object();

        #endregion

        #region Internal Static Methods

        /// <summary>
        /// Attempts to retrieve the Remoting API from the cache.
        /// </summary>
        /// <param name="cacheKey">Key for the item used for Remoting API retrieval.</param>
        /// <returns>The Remoting API if cached; otherwise, null.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="cacheKey"/> is null.</exception>
        internal static RemotingApi RetrieveFromCache(object cacheKey)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException("cacheKey");
            }

            RemotingApi api = null;

            lock (s_SyncRoot)
            {
                if (s_GeneratedApis.TryGetValue(cacheKey, out api))
                {
                    return api;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates a new <see cref="RemotingApi"/> instance based on the specified
        /// controller.
        /// </summary>
        /// <param name="directController">A Direct Provider.</param>
        /// <returns>The newly created <see cref="RemotingApi"/> instance.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="directController"/> is null.</exception>
        internal static RemotingApi GenerateApi(DirectController directController)
        {
            if (directController == null)
            {
                throw new ArgumentNullException("directController");
            }

            UrlHelper urlHelper = new UrlHelper(directController.ControllerContext.RequestContext);

            string providerName = directController.DirectProviderName;
            string providerNamespace = directController.DirectProviderNamespace;
            string routePath = urlHelper.Action("Route", directController.DirectRouterName);

            if (providerName.EndsWith("Controller"))
            {
                providerName = providerName.Substring(0, providerName.Length - "Controller".Length);
            }

            RemotingApi api = new RemotingApi();
            Dictionary<string, RemotingAction[]> actions = new Dictionary<string, RemotingAction[]>();

            api.Url = routePath;
            api.Type = "remoting";
            api.Namespace = providerNamespace;

            List<RemotingAction> remotingActions = new List<RemotingAction>();

            foreach (MethodInfo actionMethod in EnumerateControllerActions(directController.GetType()))
            {
                // Method name
                string actionName = actionMethod.Name;

                // Check if the method is targeted by an ActionNameAttribute
                if (Attribute.IsDefined(actionMethod, typeof(ActionNameAttribute), true))
                {
                    ActionNameAttribute actionNameAttribute = actionMethod.GetCustomAttributes(typeof(ActionNameAttribute), true).Last() as ActionNameAttribute;
                    actionName = actionNameAttribute.Name;
                }

                ParameterInfo[] methodParameters = actionMethod.GetParameters();
                RemotingAction remotingAction = new RemotingAction();
                remotingAction.Name = actionName;
                remotingAction.ParameterCount = methodParameters.Length;
                remotingAction.ParameterNames = Array.ConvertAll(methodParameters, pd => pd.Name);
                remotingAction.IsFormAction = methodParameters.Any(pd => pd.ParameterType == typeof(HttpPostedFileBase))
                                                || Attribute.IsDefined(actionMethod, typeof(DirectFormMethodAttribute));
                remotingActions.Add(remotingAction);
            }

            actions.Add(providerName, remotingActions.ToArray());
            api.Actions = actions;

            return api;
        }

        /// <summary>
        /// Inserts the Remoting API into the cache.
        /// </summary>
        /// <param name="cacheKey">Key for the cached item.</param>
        /// <param name="api">The Remoting API.</param>
        /// <exception cref="ArgumentNullException">
        ///     <para><paramref name="cacheKey"/> is null.</para>
        ///     <para>- or -</para>
        ///     <para><paramref name="api"/> is null.</para>
        /// </exception>
        internal static void Cache(object cacheKey, RemotingApi api)
        {
            if (cacheKey == null)
            {
                throw new ArgumentNullException("cacheKey");
            }
            if (api == null)
            {
                throw new ArgumentNullException("api");
            }

            lock (s_SyncRoot)
            {
                s_GeneratedApis[cacheKey] = api;
            }
        }

        /// <summary>
        /// Enumerates the public actions for the specified controller type.
        /// </summary>
        /// <param name="type">The controller type.</param>
        /// <returns>The callable action methods.</returns>
        private static IEnumerable<MethodInfo> EnumerateControllerActions(Type type)
        {
            foreach (MethodInfo methodInfo in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (methodInfo.IsSpecialName || methodInfo.IsGenericMethod)
                {
                    continue;
                }

                if (!typeof(DirectController).IsAssignableFrom(methodInfo.DeclaringType))
                {
                    continue;
                }

                if (Attribute.IsDefined(methodInfo, typeof(DirectMethodIgnoreAttribute)) || Attribute.IsDefined(methodInfo, typeof(NonActionAttribute)))
                {
                    continue;
                }

                if (VerifyActionMethodIsCallable(methodInfo))
                {
                    yield return methodInfo;
                }
            }
        }

        private static bool VerifyActionMethodIsCallable(MethodInfo methodInfo)
        {
            // The methodInfo must belong to an instance, or an instanced action
            if (!methodInfo.IsStatic && !typeof(ControllerBase).IsAssignableFrom(methodInfo.ReflectedType))
            {
                return false;
            }

            // We don't want to document generic methods
            if (methodInfo.ContainsGenericParameters)
            {
                return false;
            }

            // Reject the method if any of the parameters are out/ByRef
            foreach (ParameterInfo parameterInfo in methodInfo.GetParameters())
            {
                if (parameterInfo.IsOut || parameterInfo.ParameterType.IsByRef)
                {
                    return false;
                }
            }

            // We found an action to call.
            return true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The router URL.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// The provider type.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The provider namespace.
        /// </summary>
        [DataMember(Name = "namespace")]
        public string Namespace { get; set; }

        /// <summary>
        /// The available actions, keyed by provider name.
        /// </summary>
        [DataMember(Name = "actions")]
        public Dictionary<string, RemotingAction[]> Actions { get; set; }

        #endregion
    }
}
