/*
 * A service whose parameters carry validation attributes and whose Secret needs the Administrator
 * role; Greet returns null whenever the state it sees is invalid.
 */
using System.ComponentModel.DataAnnotations;
using Applay;

namespace Example.Web
{
    public class GreetingService : Service
    {
        public string Greet([Required][StringLength(20)] string name)
        {
            return ModelState.IsValid ? "Hello, " + name + "." : null;
        }

        [Authorize(Roles = "Administrator")]
        public string Secret()
        {
            return "The secret.";
        }
    }
}
