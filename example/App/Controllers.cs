using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.Mvc.Sencha.Direct;
using System.Web.Mvc.Sencha.Models;

namespace Example.Controllers
{
    /// <summary>
    /// The router that batched calls and form posts go to (its name is DirectController.DirectRouterName).
    /// </summary>
    public class DirectRouterController : DirectRouterBase
    {
        // A request that cannot be routed answers with its error.
        protected override void OnRoutingException(ExceptionContext context)
        {
            context.Result = Json(new JsError(context.Exception));
        }

        // A failing call answers with its error, without the server's stack trace.
        protected override void OnRequestException(ExceptionContext context)
        {
            context.Result = Json(new JsError(context.Exception) { Description = null });
        }
    }

    public class SampleController : DirectController
    {
        protected override string JSONPCallbackParameterName
        {
            get { return "callback"; }
        }

        public ActionResult Add(int a, int b)
        {
            return Json(a + b, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        [DirectFormMethod]
        public ActionResult Save(string name, int age)
        {
            if (string.IsNullOrEmpty(name)) ModelState.AddModelError("name", "The name is required.");
            return ModelState.IsValid ? Form(new[] { name, age.ToString() }) : Form(ModelState);
        }

        public ActionResult Letters(int page, int pageSize)
        {
            var letters = new[] { "a", "b", "c", "d", "e" };
            return Records(letters.Skip(page * pageSize).Take(pageSize), page, pageSize, letters.Length);
        }

        public ActionResult Sum([Json] int[] values)
        {
            return Json(values.Sum());
        }

        public ActionResult Count([JsonInPost] string[] values)
        {
            return Json(values.Length);
        }

        public ActionResult Describe()
        {
            return new CombinedActionResult
            {
                Html = () => Content("<p>sample</p>", "text/html"),
                Xml = () => Content("<sample/>", "text/xml")
            };
        }

        public ActionResult Person()
        {
            var rules = new Validation("presence", "name");
            return Json(new Model("Person")
            {
                Fields = new[] { new Field("name", Field.TypeString), new Field("age", Field.TypeInt), new Field("born", Field.TypeDate, "Y-m-d") },
                Associations = new[] { new Association(Association.HasMany) { Name = "pets", AssociatedModel = "Pet", ForeignKey = "ownerId" } },
                Validations = new[] { rules.presence("name"), rules.length("name", 1, 20), rules.format("name", "[A-Z].*"),
                    rules.inclusion("age", new[] { "1", "2" }), rules.exclusion("name", new[] { "root" }) }
            }, JsonRequestBehavior.AllowGet);
        }

        [NonAction]
        public int Twice(int value)
        {
            return 2 * value;
        }

        public ActionResult First<T>(T[] items)
        {
            return Json(items[0]);
        }

        public ActionResult Parse(string text, out int value)
        {
            value = int.Parse(text);
            return Json(value);
        }
    }
}
