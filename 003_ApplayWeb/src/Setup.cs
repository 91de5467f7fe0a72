/*
 * Registers both filters globally, so they run for every MVC action.
 */
using System.Web.Mvc;

namespace Applay.Web
{
    public static class Setup
    {
        public static void OnPreStart()
        {
            GlobalFilters.Filters.Add(new UnauthorizedExceptionFilter());
            GlobalFilters.Filters.Add(new ValidationScopeFilter());
        }
    }
}
