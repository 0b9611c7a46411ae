namespace System.Web.Mvc.Sencha.Direct
{
    /// <summary>
    /// Writes the remoting API definition of a <see cref="T:DirectController"/> as JSON.
    /// </summary>
    public class ApiActionResult : ActionResult
    {
        public ApiActionResult(RemotingApi api)
        {
            if (api == null) throw new ArgumentNullException("api");
            Api = api;
        }

        public RemotingApi Api { get; private set; }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            HttpResponseBase response = context.HttpContext.Response;
            response.ContentType = "application/json";
            response.Write(Serialization.Json.SerializeToString(Api));
        }
    }
}
