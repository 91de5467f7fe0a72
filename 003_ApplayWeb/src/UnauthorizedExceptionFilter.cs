/*
 * Turns an UnauthorizedException thrown while handling a request into an HTTP 401 result carrying
 * its message; other exceptions are left unhandled.
 */
using System.Web.Mvc;

namespace Applay.Web
{
    public class UnauthorizedExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext filterContext)
        {
            if (filterContext.Exception is UnauthorizedException)
            {
                filterContext.Result = new HttpUnauthorizedResult(filterContext.Exception.Message);
                filterContext.ExceptionHandled = true;
            }
        }
    }
}
