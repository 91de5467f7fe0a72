/*
 * Carries login input; both fields are required, and Email must pass the email-address format
 * check.
 */
using System.ComponentModel.DataAnnotations;

namespace Example.Application.Account
{
    public class LogInModel
    {
        [EmailAddress]
        [Required]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }
}
