/*
 * A stored account record: the email and hashed password are required, while the names may be left
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Example.Persistence.Account
{
    public class User : Entity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        [Required]
        public string Email { get; set; }
        [Required]
        public string HashedPassword { get; set; }
    }
}
