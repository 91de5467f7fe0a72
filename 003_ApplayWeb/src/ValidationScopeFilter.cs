/*
 * Opens a validation scope over the controller's ModelState before each action and disposes it
 * afterwards, carrying it between the two callbacks in the per-request HttpContext.Items.
 */
using System.Web.Mvc;

namespace Applay.Web
{
    public class ValidationScopeFilter : IActionFilter
    {
        /// <summary>
        /// A private object instance as key cannot collide with other Items entries.
        /// </summary>
        private static readonly object ValidationScopeKey = new object();

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.Controller is Controller)
            {
                var wrapper = DependencyResolver.Current.GetService<Wrapper>();
                filterContext.HttpContext.Items[ValidationScopeKey] = wrapper.BeginValidation(
                    new ModelValidationState(
                        ((Controller)filterContext.Controller).ModelState));
            }
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
            // The as-cast yields null when no scope was opened, so nothing is disposed then.
            var validationScope = filterContext.HttpContext.Items[ValidationScopeKey] as ValidationScope;
            if (validationScope != null)
            {
                validationScope.Dispose();
                filterContext.HttpContext.Items.Remove(ValidationScopeKey);
            }
        }
    }
}
