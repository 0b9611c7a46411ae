/*
 * Serves requests by having BuildManager compile or reuse the linker declaration at the requested
 * virtual path. It returns an instance of the resulting ScriptLinkerBase-derived type as the
 * handler.
 */
using System.Web.Compilation;
using System.Web.UI;

namespace System.Web.ScriptBuilder {
   public class ScriptLinkerFactory : IHttpHandlerFactory {
      public virtual IHttpHandler GetHandler(HttpContext context, string requestType, string virtualPath, string path) {
         return this.GetHandlerHelper(context, requestType, virtualPath, path);
      }
      private IHttpHandler GetHandlerHelper(HttpContext context, string requestType, string virtualPath, string physicalPath) {
         return BuildManager.CreateInstanceFromVirtualPath(virtualPath, typeof(ScriptLinkerBase)) as ScriptLinkerBase;
      }

      /// <summary>
      /// Handlers need no cleanup here.
      /// </summary>
      public virtual void ReleaseHandler(IHttpHandler handler) {
      }
   }
}
