/*
 * Turns the wrapped GreetingService into two text actions, replacing the greeting with the joined
 * validation messages when the controller's ModelState is invalid.
 */
using System.Linq;
using System.Web.Mvc;
using Applay;

namespace Example.Web
{
    public class HomeController : Controller
    {
        private readonly GreetingService service = DependencyResolver.Current.GetService<Wrapper>().Wrap(new GreetingService());

        public ActionResult Greet(string name)
        {
            var greeting = service.Greet(name);
            // The controller's own ModelState is checked, not the result: WebTests expect the
            // service's errors to appear here.
            if (!ModelState.IsValid)
            {
                return Content(string.Join(" ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage)));
            }
            return Content(greeting);
        }

        public ActionResult Secret()
        {
            return Content(service.Secret());
        }
    }
}
