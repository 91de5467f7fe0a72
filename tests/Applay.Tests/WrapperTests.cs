/*
 * Tests the wrapped proxies of Service subclasses: validating arguments and model properties into
 * a validation scope, how long that scope lives, and authorization from attributes on the class
 * and its methods. RecordingState turns each error into its keys, a colon and the message, so
 * tests compare exact ordered lists. PeopleService requires an authenticated user at class level,
 * plus user or role lists on two methods; DenyAll refuses every call. xUnit creates the class anew
 * for each test, so each test gets a fresh Wrapper and wrapped service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Principal;
using Applay;
using Xunit;

namespace Applay.Tests
{
    public class RecordingState : IValidationState
    {
        public readonly List<string> Errors = new List<string>();

        public void AddError(string message, params string[] keys)
        {
            // AddError("The Name field is required.", "Name") records "Name:The Name field is
            // required."; with no keys it records ":" followed by the message.
            Errors.Add(string.Join(",", keys) + ":" + message);
        }

        public bool IsValid
        {
            get { return Errors.Count == 0; }
        }
    }

    public class Person
    {
        [Required]
        public string Name { get; set; }

        [Range(0, 150)]
        public int Age { get; set; }
    }

    public class PeopleServiceBase : Service
    {
        public void Inherited()
        {
        }
    }

    [Authorize]
    public class PeopleService : PeopleServiceBase
    {
        /// <summary>
        /// The bool range only admits false, so passing true records an error; the name "throw"
        /// makes the call fail so tests can check cleanup.
        /// </summary>
        public bool Save([Required] string userName, [Display(Name = "Admin flag")][Range(typeof(bool), "false", "false")] bool isAdmin)
        {
            if (userName == "throw")
            {
                throw new InvalidOperationException();
            }
            return ModelState.IsValid;
        }

        public bool Add(Person person)
        {
            return ModelState.IsValid;
        }

        [Authorize(Users = "alice, bob")]
        public void ForAliceOrBob()
        {
        }

        [Authorize(Roles = "Admin")]
        public void ForAdmins()
        {
        }
    }

    public class DenyAll : IAuthorizationFilter
    {
        public void OnAuthorize(AuthorizationContext context)
        {
            context.IsAuthorized = false;
        }
    }

    public class WrapperTests
    {
        private readonly Wrapper wrapper = new Wrapper();
        private readonly PeopleService service;

        public WrapperTests()
        {
            service = wrapper.Wrap(new PeopleService());
        }

        [Fact]
        public void ArgumentErrorsGoIntoTheOpenScopeAndTheCallStillRuns()
        {
            var state = new RecordingState();
            using (wrapper.BeginValidation(state))
            {
                // Parameter errors are expected with no key, Person's property errors under the
                // property name, and the calls still run and return false.
                Assert.False(service.Save(null, true));
                Assert.False(service.Add(new Person { Age = 200 }));
            }

            Assert.Equal(new[]
            {
                ":The UserName field is required.",
                ":The field Admin flag must be between False and False.",
                "Name:The Name field is required.",
                "Age:The field Age must be between 0 and 150."
            }, state.Errors);
        }

        [Fact]
        public void ScopeCollectsAcrossCallsUntilDisposed()
        {
            var scope = wrapper.BeginValidation();
            service.Save(null, false);
            // The error from the previous call is still in the open scope, so even this valid call
            // sees an invalid state.
            Assert.False(service.Save("bob", false));
            Assert.Same(scope, wrapper.ValidationScope);

            scope.Dispose();
            Assert.Null(wrapper.ValidationScope);
        }

        [Fact]
        public void WithoutScopeEachCallGetsATemporaryOneAlsoWhenItThrows()
        {
            // Without an open scope each call validates alone, so the valid call below sees a
            // clean state.
            Assert.False(service.Save(null, false));
            Assert.Null(wrapper.ValidationScope);

            // The scope must be gone even after the method throws.
            Assert.ThrowsAny<Exception>(() => service.Save("throw", true));
            Assert.Null(wrapper.ValidationScope);
            Assert.True(service.Save("bob", false));
        }

        [Fact]
        public void DeniedCallsThrowBeforeTheyRun()
        {
            IPrincipal user = new GenericPrincipal(new GenericIdentity("alice"), new[] { "User" });
            // The lambda captures the local user, so reassigning it below changes the principal
            // for the next call.
            wrapper.EnableAuthorization(() => user);

            service.ForAliceOrBob();
            Assert.Throws<UnauthorizedException>(() => service.ForAdmins());

            user = new GenericPrincipal(new GenericIdentity("carol"), new[] { "Admin" });
            service.ForAdmins();
            Assert.Throws<UnauthorizedException>(() => service.ForAliceOrBob());

            // A GenericIdentity with an empty name is not authenticated, so the class-level
            // Authorize denies Save and the inherited method as well.
            user = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            Assert.Throws<UnauthorizedException>(() => service.Save("bob", false));
            Assert.Throws<UnauthorizedException>(() => service.Inherited());
        }

        [Fact]
        public void FiltersAreSkippedWithoutAPrincipalSource()
        {
            // Before EnableAuthorization no filter runs, so even DenyAll and the Admin check let
            // the call through; afterwards DenyAll refuses though carol has the Admin role.
            wrapper.Filters.Add(new DenyAll());
            service.ForAdmins();

            wrapper.EnableAuthorization(() => new GenericPrincipal(new GenericIdentity("carol"), new[] { "Admin" }));
            Assert.Throws<UnauthorizedException>(() => service.ForAdmins());
        }
    }
}
