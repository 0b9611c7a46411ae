using System.Web.Compilation;

namespace System.Web.Mvc.Sencha.Building
{
    /// <summary>
    /// Factory class for ScriptLinker
    /// </summary>
    public class ScriptLinkerFactory : IHttpHandlerFactory
    {
        /// <summary>
        /// Return new ScriptLinkerBase handler (compiled ScriptLinker)
        /// </summary>
        /// <param name="context">The current HTTP context.</param>
        /// <param name="requestType">The HTTP request method.</param>
        /// <param name="virtualPath">The virtual path of the requested resource.</param>
        /// <param name="path">The physical path of the requested resource.</param>
        /// <returns>The handler, or null if none could be created.</returns>
        public virtual IHttpHandler GetHandler(HttpContext context, string requestType, string virtualPath, string path)
        {
            return GetHandlerHelper(context, requestType, virtualPath, path);
        }

        private IHttpHandler GetHandlerHelper(HttpContext context, string requestType, string virtualPath, string physicalPath)
        {
            return BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase)) as ScriptLinkerBase;
        }

        /// <summary>
        /// Releases the handler.
        /// </summary>
        /// <param name="handler">The handler to release.</param>
        public virtual void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
