/*
 * Resolves an AccountService from a Ninject kernel and calls Register and then LogIn, each inside
 * its own validation scope whose state prints errors to the console. The kernel hands out one
 * shared Wrapper, which has authorization enabled. A custom activation strategy swaps any
 * activated Service for the result of Wrapper.Wrap.
 */
using Applay;
using Example.Application.Account;
using Example.Persistence;
using Ninject;
using Ninject.Activation.Strategies;
using System;
using System.Security.Principal;

namespace Example.Console {
    internal class Program {
        private static void Main(string[] args) {
            var kernel = CreateKernel();

            var wrapper = kernel.Get<Wrapper>();
            // Singleton scope means both calls below use the one instance, and it passes through
            // the activation strategy once.
            var accountService = kernel.Get<AccountService>();

            // Each scope gets a fresh state starting valid, so registration errors do not carry
            // into the login scope.
            using( var validationScope = wrapper.BeginValidation( new ConsoleValidationState() ) ) {
                var model = new RegisterModel {
                    Email = "demo.user@mail.example",
                    Password = "123",
                    PasswordConfirmation = "12"
                };
                accountService.Register( model );
            }

            using( var validationScope = wrapper.BeginValidation( new ConsoleValidationState() ) ) {
                var model = new LogInModel {
                    Email = "demo.user@mail.example",
                    Password = "123"
                };
                if( accountService.LogIn( model ) ) {
                    System.Console.WriteLine( "Logged in." );
                }
            }

            System.Console.ReadKey();
        }

        private static IKernel CreateKernel() {
            var kernel = new StandardKernel();

            var wrapper = new Wrapper();
            // The delegate yields a principal named DemoUser in the single role Administrator.
            wrapper.EnableAuthorization( () => {
                var genericIdentity = new GenericIdentity( "DemoUser" );
                return new GenericPrincipal( genericIdentity, new[] { "Administrator" } );
            } );

            // The static field must be set before any resolve, or Activate would meet a null
            // Wrapper when it wraps a Service.
            WrappedActionvationStrategy.Wrapper = wrapper;
            kernel.Components.Add<IActivationStrategy, WrappedActionvationStrategy>();

            // ToConstant hands out the same Wrapper instance that the strategy uses.
            kernel.Bind<Wrapper>().ToConstant( wrapper );
            kernel.Bind<IEntities>().To<Entities>();
            kernel.Bind<AccountService>().ToSelf().InSingletonScope();

            return kernel;
        }

        public class ConsoleValidationState : IValidationState {
            public bool IsValid { get; private set; }

            public ConsoleValidationState() {
                IsValid = true;
            }

            /// <summary>
            /// The keys are not used; any one error leaves IsValid false for the rest of this
            /// state's life.
            /// </summary>
            public void AddError( string message, params string[] keys ) {
                IsValid = false;
                System.Console.WriteLine( "Error: " + message );
            }
        }
    }

    public class WrappedActionvationStrategy : ActivationStrategy {
        public static Wrapper Wrapper;

        public override void Activate( Ninject.Activation.IContext context, Ninject.Activation.InstanceReference reference ) {
            // The check uses the runtime type, so subclasses of Service are also replaced before
            // later strategies run.
            if( typeof( Service ).IsAssignableFrom( reference.Instance.GetType() ) ) {
                reference.Instance = Wrapper.Wrap<Service>( (Service)reference.Instance );
            }

            base.Activate( context, reference );
        }
    }
}
