/*
 * Registers a "Hooks" area whose router subclass overrides four hooks so that each leaves a
 * visible effect in the answers RouterTests and ClientTests check.
 */
using System.Web.Mvc;
using Lannera.Direct;

namespace Hooks
{
    public class HooksAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get { return "Hooks"; }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            // The tests reach this router at /Hooks/Router/Route.
            context.RegisterDirectRouter<HooksRouter>();
        }
    }

    // Each hook leaves a mark in the answer.
    public class HooksRouter : Router
    {
        protected override void RequestExecuting(RoutingContext context)
        {
            // Setting the result before execution makes a "Skipped" call answer "skipped";
            // RequestExecuted then wraps it as ["executed","skipped"].
            if (context.Action == "Skipped") context.RequestResult = "skipped";
        }

        protected override void RequestExecuted(RoutingContext context)
        {
            // Wraps whatever result is present, so Greet with Bo answers ["executed","hello Bo"].
            context.RequestResult = new[] { "executed", context.RequestResult };
        }

        protected override void OnRoutingException(ExceptionContext context)
        {
            // A request that cannot be read is answered with an error named "Routing" whose
            // message is the exception type name.
            context.Result = new ErrorActionResult("Routing", context.Exception.GetType().Name);
        }

        protected override void OnRequestException(ExceptionContext context)
        {
            // A failing call's error becomes a JsError named "Request" with the exception type
            // name as message, "InvalidOperationException" for Sample.Fail.
            context.Result = new JsonResult { Data = new JsError("Request", context.Exception.GetType().Name) };
        }
    }
}
