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
            ScriptLinkerBase res = BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase)) as ScriptLinkerBase;
            if (res == null)
                return null;

            return res;
        }

        public virtual void ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
