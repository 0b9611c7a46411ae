/*
 * Serves a request by compiling the page at the requested virtual path and returning it as the
 * handler, but only when its type derives from ScriptLinkerBase; otherwise it returns null. Each
 * call builds a new instance, and ReleaseHandler does nothing.
 */
using System.Web;
using System.Web.Compilation;
using System.Web.UI;

namespace System.Web.Mvc.Sencha.Building
{
    public class ScriptLinkerFactory : IHttpHandlerFactory
    {
        #region IHttpHandlerFactory Members

        public virtual IHttpHandler GetHandler(HttpContext context, string requestType, string virtualPath, string path)
        {
            return GetHandlerHelper(context, requestType, virtualPath, path);
        }

        private IHttpHandler GetHandlerHelper(HttpContext context, string requestType, string virtualPath, string physicalPath)
        {
            return BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase)) as ScriptLinkerBase;
        }

        public virtual void ReleaseHandler(IHttpHandler handler)
        {
        }

        #endregion
    }



}
