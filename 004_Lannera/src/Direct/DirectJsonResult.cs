/*
 * A JsonResult written by the library's serializer, as DirectController's own Json() result is, and
 * packed with gzip or deflate when EnableCompression is set and the client accepts it. Inside a
 * call that the Router makes, the router's own answer is packed instead.
 */
namespace Lannera.Direct {
    using System;
    using System.IO.Compression;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Sencha.Serialization;
    using System.Web.Routing;

    public class DirectJsonResult : JsonResult {
        public virtual Type DataType {
            get { return this.Data == null ? typeof(object) : this.Data.GetType(); }
        }

        public bool EnableCompression { get; set; }

        public static bool IsCompressionEnabled(object result) {
            var jsonResult = result as DirectJsonResult;
            return jsonResult != null && jsonResult.EnableCompression;
        }

        public override void ExecuteResult(ControllerContext context) {
            if (context == null) {
                throw new ArgumentNullException("context");
            }

            var response = context.HttpContext.Response;
            response.ContentType = String.IsNullOrEmpty(this.ContentType) ? "application/json" : this.ContentType;
            if (this.ContentEncoding != null) {
                response.ContentEncoding = this.ContentEncoding;
            }

            var acceptEncoding = context.HttpContext.Request.Headers["Accept-Encoding"] ?? String.Empty;
            if (this.EnableCompression && !context.RequestContext.IsDirectRouted()) {
                if (acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) != -1) {
                    response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
                    response.AppendHeader("Content-Encoding", "gzip");
                }
                else if (acceptEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) != -1) {
                    response.Filter = new DeflateStream(response.Filter, CompressionMode.Compress);
                    response.AppendHeader("Content-Encoding", "deflate");
                }
            }

            if (this.Data == null) {
                response.Write("null");
            }
            else {
                Json.SerializerFactory.CreateSerializer(this.DataType).WriteObject(response.Output, this.Data);
            }
        }
    }

    public static class RoutingExtensions {
        /// <summary>Tells whether the request is a call that a <see cref="Router"/> makes.</summary>
        public static bool IsDirectRouted(this RequestContext requestContext) {
            return requestContext.RouteData.DataTokens[Router.TokenRoutedBy] != null;
        }

        internal static DirectJsonResult TypedJson(this Router router, object data, bool enableCompression) {
            return new DirectJsonResult { Data = data, EnableCompression = enableCompression };
        }
    }
}
