/*
 * Tests the example's persistence and account code against one database file in a fresh temporary
 * folder, and runs the console example as a separate process. The static constructor points the
 * AppDomain's DataDirectory at a new random folder before any test runs, so each run starts with
 * no database. Tests in the class share that file and its rows, so each uses its own email
 * address. Store writes a user through its own context; Call wraps a new AccountService, runs one
 * call inside a validation scope on a RecordingState and compares the recorded errors in order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Applay;
using Example.Application.Account;
using Example.Persistence;
using Example.Persistence.Account;
using Xunit;

namespace Applay.Tests
{
    /// <summary>
    /// Runs on one database file in a temporary folder, through the settings in App.config.
    /// </summary>
    public class ExampleTests
    {
        static ExampleTests()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", folder);
        }

        /// <summary>
        /// Uses and disposes its own Entities, so later reads in a new context come from the
        /// database, not from tracked objects.
        /// </summary>
        private static User Store(string email)
        {
            var user = new User { Email = email, HashedPassword = "hash" };
            using (var entities = new Entities())
            {
                entities.Of<User>().Add(user);
                entities.SaveChanges();
            }
            return user;
        }

        [Fact]
        public void EntitiesWriteReadAndRemoveRows()
        {
            var user = Store("store@mail.example");

            using (var entities = new Entities())
            {
                // Single throws if the row is missing or stored twice.
                var found = entities.Of<User>().Single(u => u.Id == user.Id);
                Assert.Equal("store@mail.example", found.Email);

                entities.Of<User>().Remove(found);
                // SaveChanges returns the number of entries written; one means only the user row
                // was deleted.
                Assert.Equal(1, entities.SaveChanges());
            }
            using (var entities = new Entities())
            {
                Assert.False(entities.Of<User>().Any(u => u.Email == "store@mail.example"));
            }
        }

        [Fact]
        public void InitializerKeepsTheDatabaseUntilTheModelChanges()
        {
            Store("kept@mail.example");
            using (var entities = new Entities())
            {
                // Initialize(true) runs the initializer again although this context already did;
                // with the stored model unchanged, the row stored above must survive.
                entities.Database.Initialize(true);
                Assert.True(entities.Of<User>().Any(u => u.Email == "kept@mail.example"));

                // __MigrationHistory holds the model stored when the database was created, as
                // gzipped XML; Single expects exactly one row.
                var model = entities.Database.SqlQuery<byte[]>("SELECT Model FROM __MigrationHistory").Single();
                string xml;
                using (var reader = new StreamReader(new GZipStream(new MemoryStream(model), CompressionMode.Decompress)))
                {
                    xml = reader.ReadToEnd();
                }
                var changed = new MemoryStream();
                using (var gzip = new GZipStream(changed, CompressionMode.Compress))
                {
                    // Renaming each quoted FirstName in the stored copy makes it differ from the
                    // current model, which is what the test expects the initializer to treat as a
                    // change.
                    var bytes = Encoding.UTF8.GetBytes(xml.Replace("\"FirstName\"", "\"GivenName\""));
                    gzip.Write(bytes, 0, bytes.Length);
                }
                // @p0 binds the first argument that follows the SQL.
                entities.Database.ExecuteSqlCommand("UPDATE __MigrationHistory SET Model = @p0", changed.ToArray());
            }
            using (var entities = new Entities())
            {
                entities.Database.Initialize(true);
                // An empty table shows the database was dropped and recreated, losing the kept
                // row.
                Assert.False(entities.Of<User>().Any());
            }
        }

        /// <summary>
        /// The errors must match the recorded list exactly and in order, so passing none asserts
        /// that the call recorded no error; the check runs after the scope is disposed.
        /// </summary>
        private static bool Call(Func<AccountService, bool> call, params string[] errors)
        {
            var wrapper = new Wrapper();
            var state = new RecordingState();
            bool result;
            using (wrapper.BeginValidation(state))
            {
                result = call(wrapper.Wrap(new AccountService(new Entities())));
            }
            Assert.Equal(errors, state.Errors);
            return result;
        }

        [Fact]
        public void RegisterStoresValidAccountsWithAHashedPassword()
        {
            var model = new RegisterModel { Email = "new@mail.example", Password = "secret", PasswordConfirmation = "secret" };
            Assert.True(Call(s => s.Register(model)));
            using (var entities = new Entities())
            {
                var hashed = entities.Of<User>().Single(u => u.Email == "new@mail.example").HashedPassword;
                // Only shows that something other than the plain password was stored, not which
                // hash was used.
                Assert.False(string.IsNullOrEmpty(hashed) || hashed.Contains("secret"));
            }

            // A key-less error, such as the password comparison below, shows as a leading colon in
            // RecordingState's format.
            Assert.False(Call(s => s.Register(model), "Email:A user with the same email address already exists."));
            Assert.False(Call(s => s.Register(new RegisterModel { Email = "no-email", PasswordConfirmation = "other" }),
                              "Email:The Email field is not a valid e-mail address.",
                              "Password:The Password field is required.",
                              ":'PasswordConfirmation' and 'Password' do not match."));
        }

        [Fact]
        public void LogInNeedsAStoredEmailAndItsPassword()
        {
            Assert.True(Call(s => s.Register(new RegisterModel { Email = "Log@mail.example", Password = "secret", PasswordConfirmation = "secret" })));

            Assert.True(Call(s => s.LogIn(new LogInModel { Email = "Log@mail.example", Password = "secret" })));
            // The failed login is recorded with no key, so it prints as ":Login failed.".
            Assert.False(Call(s => s.LogIn(new LogInModel { Email = "Log@mail.example", Password = "wrong" }), ":Login failed."));
            Assert.False(Call(s => s.LogIn(new LogInModel { Password = "secret" }), "Email:The Email field is required."));
        }

        [Fact]
        public void ConsolePrintsTheDemoErrors()
        {
            // Finds the console's build folder by swapping the test project's path part in this
            // base directory, e.g. ".../tests/Applay.Tests/bin/Debug/" gives
            // ".../002_ExampleConsole/bin/Debug/", so both must build with the same layout.
            var folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Applay.Tests"), "002_ExampleConsole");
            var start = new ProcessStartInfo("mono", "Example.Console.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var console = Process.Start(start))
            {
                // Closing standard input gives the process end of input at once, so no console
                // read waits.
                console.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full pipe from stalling the child;
                // the wait then allows one minute.
                var output = console.StandardOutput.ReadToEnd();
                Assert.True(console.WaitForExit(60000));
                Assert.Equal("Error: 'PasswordConfirmation' and 'Password' do not match.\nError: Login failed.\n", output);
            }
        }
    }
}
