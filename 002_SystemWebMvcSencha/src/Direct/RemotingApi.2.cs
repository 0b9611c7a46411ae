namespace System.Web.Mvc.Sencha.Direct {
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Linq;
    using System.Web.Mvc;

    /// <summary>
    /// Represents the API definition of a specified remoting of <see cref="T:DirectController"/>.
    /// </summary>
    [DataContract]
    public class RemotingApi {
        /// <summary>
        /// Holds the URL of the remoting server side router.
        /// </summary>
        private string m_Url;
        
        /// <summary>
        /// Gets a URL that is directed to the remoting server side router.
        /// </summary>
        [DataMember(Name="url")]
        public string Url {
            get { return m_Url; }
            set { m_Url = value; }
        }

        
        /// <summary>
        /// Holds the type of this client-server remoting definition.
        /// </summary>
        private string m_Type;
        
        /// <summary>
        /// Gets the type of this client-server remoting definition.
        /// </summary>
        [DataMember(Name="type")]
        public string Type {
            get { return m_Type; }
            set { m_Type = value; }
        }

        
        /// <summary>
        /// Holds the namespace of this client-server remoting definition.
        /// </summary>
        private string m_Namespace;
        
        /// <summary>
        /// Gets the namespace of this client-server remoting definition.
        /// </summary>
        [DataMember(Name="namespace")]
        public string Namespace {
            get { return m_Namespace; }
            set { m_Namespace = value; }
        }

        
        /// <summary>
        /// Holds the actions established by the remoting definition.
        /// </summary>
        private Dictionary<string, RemotingAction[]> m_Actions;
        
        /// <summary>
        /// Gets the actions established by the remoting definition.
        /// </summary>
        [DataMember(Name="actions")]
        public Dictionary<string, RemotingAction[]> Actions {
            get { return m_Actions; }
            set { m_Actions = value; }
        }


        /// <summary>
        /// Holds the generated APIs cache.
        /// </summary>
        private static Dictionary<object, RemotingApi> s_GeneratedApis = new Dictionary<object,RemotingApi>(10);

        /// <summary>
        /// Holds a synchronization root object.
        /// </summary>
        private static object s_SyncRoot = new Object();


        /// <summary>
        /// Using a cache key, retrieves the remoting API instance from the cache.
        /// </summary>
        /// <param name="cacheKey">The key that points to a remoting API instance.</param>
        /// <returns>A remoting API instance that is associated with the specified cahce key; otherwise, a null reference.</returns>
        internal static RemotingApi RetrieveFromCache(object cacheKey) {
            if(cacheKey == null)
                throw new ArgumentNullException("cacheKey");

            RemotingApi api = null;

            lock(s_SyncRoot) {
                if(s_GeneratedApis.TryGetValue(cacheKey, out api))
                    return api;

                return null;
            }
        }

        /// <summary>
        /// Generates a remoting API instance for the specified type.
        /// </summary>
        /// <param name="directController">The direct controller on which to generate the API.</param>
        /// <returns>A generated remoting API instance.</returns>
        internal static RemotingApi GenerateApi(DirectController directController) {
            if(directController == null)
                throw new ArgumentNullException("directController");

            if(directController.ControllerContext == null)
                throw new InvalidOperationException(Loc.GetString("Exception_FailedToGenerateApiNoContext", directController.GetType()));

            UrlHelper urlHelper = new UrlHelper(directController.ControllerContext.RequestContext);

            string providerName = directController.DirectProviderName;
            string providerNamespace = directController.DirectProviderNamespace;
            string routerUrl = urlHelper.Action("Route", directController.DirectRouterName);

            if(providerName.EndsWith("Controller"))
                providerName = providerName.Substring(0, providerName.Length - "Controller".Length);

            RemotingApi api = new RemotingApi() {
                Url = routerUrl,
                Type = "remoting",
                Namespace = providerNamespace,
            };

            // Collecting Actions/Methods
            Dictionary<string, RemotingAction[]> providerActions = new Dictionary<string, RemotingAction[]>();
            List<RemotingAction> remoteActions = new List<RemotingAction>();

            string actionName;
            ActionNameAttribute actionNameAttrib;
            ParameterInfo[] actionParams;
            RemotingAction remoteAction;

            foreach(MethodInfo actionMethodInfo in EnumerateControllerActions(directController.GetType())) {
                actionName = actionMethodInfo.Name;
                if(Attribute.IsDefined(actionMethodInfo, typeof(ActionNameAttribute), true)) {
                    actionNameAttrib = actionMethodInfo.GetCustomAttributes(typeof(ActionNameAttribute), true).Last() as ActionNameAttribute;
                    actionName = actionNameAttrib.Name;
                }

                actionParams = actionMethodInfo.GetParameters();
                remoteAction = new RemotingAction();
                remoteAction.Name = actionName;
                remoteAction.ParameterCount = actionParams.Length;
                remoteAction.ParameterNames = Array.ConvertAll<ParameterInfo, string>(actionParams, pd => pd.Name);
                remoteAction.IsFormAction =
                            actionParams.Any(pd => pd.ParameterType == typeof(HttpPostedFileBase)) ||
                            Attribute.IsDefined(actionMethodInfo, typeof(DirectFormMethodAttribute));

                remoteActions.Add(remoteAction);
            }

            providerActions.Add(providerName, remoteActions.ToArray());

            api.Actions = providerActions;

            return api;
        }

        /// <summary>
        /// Stores the specified API instance, and assocates it with the specified cache key.
        /// </summary>
        /// <param name="cacheKey">The key to be assocated with the specified API.</param>
        /// <param name="api">The API instance to store in the cache.</param>
        internal static void Cache(object cacheKey, RemotingApi api) {
            if(cacheKey == null)
                throw new ArgumentNullException("cacheKey");

            if(api == null)
                throw new ArgumentNullException("api");

            lock(s_SyncRoot) {
                s_GeneratedApis[cacheKey] = api;
            }
        }



        #region Static Helpers

        /// <summary>
        /// Enumerates the action methods of the specified type.
        /// </summary>
        /// <param name="type">The type which has defined the action methods.</param>
        /// <returns>An enumeration of the action methods of the specified type.</returns>
        private static IEnumerable<MethodInfo> EnumerateControllerActions(Type type) {
            foreach(MethodInfo actionMethodInfo in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                if(actionMethodInfo.IsSpecialName || actionMethodInfo.IsGenericMethod)
                    continue;

                if(!typeof(DirectController).IsAssignableFrom(actionMethodInfo.DeclaringType))
                    continue;

                if(Attribute.IsDefined(actionMethodInfo, typeof(DirectMethodIgnoreAttribute)) ||
                    Attribute.IsDefined(actionMethodInfo, typeof(NonActionAttribute)))
                    continue;

                if(!VerifyActionMethodIsCallable(actionMethodInfo))
                    continue;

                yield return actionMethodInfo;
            }
        }

        /// <summary>
        /// Verifies whether the controller action can be serviced.
        /// </summary>
        /// <param name="methodInfo">The actual method info that represents this controller action.</param>
        /// <returns>True if the action is servicable; otherwise, false.</returns>
        private static bool VerifyActionMethodIsCallable(MethodInfo methodInfo) {
            if(!methodInfo.IsStatic &&
                !typeof(ControllerBase).IsAssignableFrom(methodInfo.ReflectedType))
                return false;

            if(methodInfo.ContainsGenericParameters)
                return false;

            foreach(ParameterInfo parameterInfo in methodInfo.GetParameters()) {
                if(parameterInfo.IsOut || parameterInfo.ParameterType.IsByRef)
                    return false;
            }

            return true;
        }
        #endregion
    }
}
