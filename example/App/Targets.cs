using System.Web.Mvc;
using Lannera.Direct;

namespace Example.Controllers
{
    public class Address
    {
        public string City { get; set; }
        public int Zip { get; set; }
    }

    /// <summary>
    /// Actions that the Lannera router at /Router/Route calls.
    /// </summary>
    public class TargetsController : Controller
    {
        public ActionResult Describe(string name, int age, bool admin, Address home)
        {
            return new DirectJsonResult { Data = new { name, age, admin, home } };
        }

        public string Greet(string name)
        {
            return "hello " + name;
        }

        [DirectOnly]
        public ActionResult Secret()
        {
            return new DirectJsonResult { Data = "routed" };
        }

        [CompressJson]
        public ActionResult Packed()
        {
            return new DirectJsonResult { Data = new string('x', 100) };
        }
    }
}
