/*
 * Creates the script linker for a request by compiling the requested virtual path through
 * BuildManager and returning it as ScriptLinkerBase, or null when the instance is of another type;
 * released handlers need no cleanup.
 */
using System.Web.UI;
using System.Web;
using System.Web.Compilation;


namespace System.Web.Mvc.Sencha.Building
{
    public class ScriptLinkerFactory : IHttpHandlerFactory
    {
        public virtual IHttpHandler GetHandler(HttpContext context, string requestType, string virtualPath, string path)
        {
            return GetHandlerHelper(context, requestType, virtualPath, path);
        }

        IHttpHandler GetHandlerHelper(HttpContext context, string requestType, string virtualPath, string physicalPath)
        {
            return BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase)) as ScriptLinkerBase;
        }

        public virtual void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
