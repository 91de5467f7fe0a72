/*
 * Drives HomeController through MVC's action invoker without a web server, using a fake context
 * whose response only keeps its status and written text. Each test gets its own Wrapper and
 * FakeHttpContext; Run installs a resolver that returns that Wrapper, builds the controller,
 * invokes the action and checks that no validation scope is left open.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Applay.Web;
using Example.Web;
using Xunit;

namespace Applay.Tests
{
    public class FakeResponse : HttpResponseBase
    {
        /// <summary>
        /// ContentResult writes its text through Write, so a text action's body ends up here.
        /// </summary>
        public readonly StringWriter Body = new StringWriter();

        public override int StatusCode { get; set; }
        public override string StatusDescription { get; set; }

        public override void Write(string s)
        {
            Body.Write(s);
        }
    }

    public class FakeHttpContext : HttpContextBase
    {
        private readonly IDictionary items = new Hashtable();
        /// <summary>
        /// Starts at 200 so a test can see that a filter changed it.
        /// </summary>
        private readonly FakeResponse response = new FakeResponse { StatusCode = 200 };

        public override IDictionary Items
        {
            get { return items; }
        }

        public override HttpResponseBase Response
        {
            get { return response; }
        }
    }

    /// <summary>
    /// Runs the example's controller through MVC's ControllerActionInvoker with the global filters
    /// that Setup.OnPreStart registers, and a resolver that hands out the Wrapper.
    /// </summary>
    public class WebTests
    {
        static WebTests()
        {
            Setup.OnPreStart();
        }

        private readonly Wrapper wrapper = new Wrapper();
        private readonly FakeHttpContext http = new FakeHttpContext();

        private HomeController Run(string action, string name)
        {
            // Must come before new HomeController, whose field initializer asks
            // DependencyResolver.Current for the Wrapper.
            DependencyResolver.SetResolver(type => type == typeof(Wrapper) ? wrapper : null, type => new object[0]);
            var controller = new HomeController
            {
                ValidateRequest = false,
                ValueProvider = new NameValueCollectionValueProvider(new NameValueCollection { { "name", name } }, CultureInfo.InvariantCulture)
            };
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);

            // InvokeAction returns false when the controller has no action of that name.
            Assert.True(new ControllerActionInvoker().InvokeAction(controller.ControllerContext, action));
            Assert.Null(wrapper.ValidationScope);
            return controller;
        }

        [Fact]
        public void ServiceErrorsShowInTheControllersModelState()
        {
            var controller = Run("Greet", "a name longer than twenty letters");

            Assert.False(controller.ModelState.IsValid);
            // The service's parameter error is expected under the empty key, and the action writes
            // it as the whole body.
            Assert.Equal("The field Name must be a string with a maximum length of 20.", controller.ModelState[""].Errors[0].ErrorMessage);
            Assert.Equal("The field Name must be a string with a maximum length of 20.", ((FakeResponse) http.Response).Body.ToString());
        }

        [Fact]
        public void DeniedServiceCallAnswers401()
        {
            // A guest with no roles fails Secret's Administrator check; the test expects the
            // filters from Setup.OnPreStart to turn the denial into a 401.
            wrapper.EnableAuthorization(() => new GenericPrincipal(new GenericIdentity("guest"), new string[0]));
            Run("Secret", null);

            Assert.Equal(401, http.Response.StatusCode);
        }
    }
}
