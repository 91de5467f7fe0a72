/*
 * Carries registration input: Email and Password are required and Email must look like an address,
 * while the name fields have no validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Example.Application.Account
{
    public class RegisterModel
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        [EmailAddress]
        [Required]
        public string Email { get; set; }

        [DataType(DataType.Password)]
        [Required]
        public string Password { get; set; }

        /// <summary>
        /// Compare fails unless this equals Password, so leaving it empty fails once a Password is
        /// given.
        /// </summary>
        [DataType(DataType.Password)]
        [Compare(nameof(Password))]
        public string PasswordConfirmation { get; set; }
    }
}
