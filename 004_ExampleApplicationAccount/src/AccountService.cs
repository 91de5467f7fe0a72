/*
 * Logs users in and registers them against the User set of an injected entity store, recording
 * failures in ModelState. Both paths hash the password together with the email through
 * HashPassword. Register stores that hash and calls SaveChanges, while LogIn only compares against
 * it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Applay;
using Example.Persistence;
using Example.Persistence.Account;

namespace Example.Application.Account
{
    public class AccountService : Service
    {
        private readonly IEntities entities;

        public AccountService(IEntities entities)
        {
            this.entities = entities;
        }

        public bool LogIn(LogInModel model)
        {
            // Credentials are queried only when earlier validation passed; the result is
            // ModelState.IsValid after any error is added.
            if (ModelState.IsValid)
            {
                var hashedPassword = HashPassword(model.Email, model.Password);

                // The email is matched as given, while the hash is built from its lowercase form.
                var validCredentials = entities.Of<User>().Any(u => u.Email == model.Email && u.HashedPassword == hashedPassword);
                if (!validCredentials)
                {
                    ModelState.AddError("Login failed.");
                }
            }

            return ModelState.IsValid;
        }

        public bool Register(RegisterModel model)
        {
            // This runs before the validity check, so a duplicate email is reported alongside
            // other errors, keyed to the Email field.
            var emailInUse = entities.Of<User>().Any(u => u.Email == model.Email);
            if (emailInUse)
            {
                ModelState.AddError("A user with the same email address already exists.", "Email");
            }

            if (ModelState.IsValid)
            {
                entities.Of<User>()
                        .Add(new User
                        {
                            FirstName = model.FirstName,
                            LastName = model.LastName,
                            Email = model.Email,
                            HashedPassword = HashPassword(model.Email, model.Password)
                        });

                entities.SaveChanges();

                return true;
            }

            return false;
        }

        private static string HashPassword(string email, string password)
        {
            using (var hasher = new SHA512Cng())
            {
                var hashable = Encoding.Default.GetBytes(email.ToLower() + password);

                var hashedPassword = hasher.ComputeHash(hashable);

                // The 64-byte SHA-512 digest becomes an 88-character Base64 string.
                return Convert.ToBase64String(hashedPassword);
            }
        }
    }
}
