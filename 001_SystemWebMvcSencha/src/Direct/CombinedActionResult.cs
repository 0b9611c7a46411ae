/*
 * Defers the choice between JSON, HTML and XML results until execution. A selector picks one of
 * three factory delegates, and the chosen factory builds the result that actually runs. When no
 * factory is set, an empty result runs instead.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.Mvc;

namespace System.Web.Mvc.Sencha.Direct
{
    public class CombinedActionResult : ActionResult
    {
        public Func<ActionResult>                                    Json;
        public Func<ActionResult>                                    Html;
        public Func<ActionResult>                                    Xml;

        public Func<CombinedActionResult, ControllerContext, 
            Func<ActionResult>>                                      Selector;

        private static readonly EmptyResult Empty = new EmptyResult();

        /// <summary>
        /// Ignores the context and takes the first non-null factory in the order Json, Html, Xml;
        /// with only Html and Xml set, Html wins.
        /// </summary>
        private static readonly 
        Func<CombinedActionResult, ControllerContext, 
             Func<ActionResult>>                                     DefaultSelector =
    (                                                                           res, 
            context                                                             ) =>
                              res.Json ?? res.Html ?? res.Xml;

        public override void ExecuteResult(ControllerContext context)
        {
            Eval(context).ExecuteResult(context);
        }

        public ActionResult Eval(ControllerContext context)
        {
            if ((Json == null) && (Html == null) && (Xml == null))
                return Empty;

            // The default is stored into Selector, so later calls on the same instance keep using
            // it.
            if (Selector == null)
                Selector = DefaultSelector;

            var evaluator = Selector(this, context);
            return evaluator();
        }
    }
}
