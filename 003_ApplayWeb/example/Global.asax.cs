/*
 * Configures the example at startup: runs Setup.OnPreStart, routes each one-segment URL to a
 * HomeController action (Greet when empty), and resolves Wrapper to one instance per request, kept
 * in HttpContext.Items, so every controller and service in a request shares it.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Applay;
using Applay.Web;

namespace Example.Web
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            Setup.OnPreStart();
            RouteTable.Routes.MapRoute("Default", "{action}", new { controller = "Home", action = "Greet" });
            // Any other type resolves to null and to no services, so MVC falls back to its own
            // activation.
            DependencyResolver.SetResolver(type => type == typeof(Wrapper) ? RequestWrapper() : null, type => new object[0]);
        }

        /// <summary>
        /// One Wrapper per request, since the validation scope lives on it.
        /// </summary>
        private static Wrapper RequestWrapper()
        {
            var items = HttpContext.Current.Items;
            var wrapper = items[typeof(Wrapper)] as Wrapper;
            if (wrapper == null)
            {
                wrapper = new Wrapper();
                // The lambda reads the user at each call, not now, so it sees the request's
                // current principal.
                wrapper.EnableAuthorization(() => HttpContext.Current.User);
                items[typeof(Wrapper)] = wrapper;
            }
            return wrapper;
        }
    }
}
