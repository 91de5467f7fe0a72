/*
 * Adapts an MVC ModelStateDictionary to IValidationState, so errors reported through that
 * interface land in the controller's model state and validity is read straight from it.
 */
using System.Linq;
using System.Web.Mvc;

namespace Applay.Web
{
    public class ModelValidationState : IValidationState
    {
        private readonly ModelStateDictionary modelState;

        public ModelValidationState(ModelStateDictionary modelState)
        {
            this.modelState = modelState;
        }

        public void AddError(string message, params string[] keys)
        {
            // With no keys the error is stored under the empty key, the model-level slot; null
            // keys map there too.
            if (!keys.Any())
            {
                modelState.AddModelError(string.Empty, message);
            }
            else
            {
                foreach (var key in keys)
                    modelState.AddModelError(key ?? string.Empty, message);
            }
        }

        public bool IsValid
        {
            get
            {
                return modelState.IsValid;
            }
        }
    }
}
