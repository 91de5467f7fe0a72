/*
 * Intercepts calls on Service objects through a remoting transparent proxy, so that each call is
 * authorized and its arguments are validated before the real method runs. Wrapper.Wrap builds the
 * proxy and hands the service its Wrapper. Each intercepted call then goes through Proxy.Invoke,
 * which runs the authorization filters, opens a temporary validation scope if none is current,
 * records DataAnnotations failures in that scope's state and invokes the method. The current
 * ValidationScope lives on the Wrapper and is shared by every service wrapped by it;
 * Service.ModelState reads it from there. Validation failures do not stop a call, while a failed
 * authorization throws UnauthorizedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Principal;

namespace Applay
{
    public interface IValidationState
    {
        /// <summary>
        /// Proxy.Invoke calls this once for each failed ValidationResult, passing its message and
        /// member names; keys is empty when a result names no member.
        /// </summary>
        void AddError(string message, params string[] keys);
        bool IsValid { get; }
    }

    public class ValidationState : IValidationState
    {
        public ValidationState()
        {
            IsValid = true;
        }

        /// <summary>
        /// Only the validity flag changes; message and keys are not stored, so a caller learns that
        /// validation failed but not why. Once false, IsValid stays false for the life of this
        /// state.
        /// </summary>
        public void AddError(string message, params string[] keys)
        {
            IsValid = false;
        }

        public bool IsValid { get; private set; }
    }

    public class ValidationScope : IDisposable
    {
        private readonly Wrapper wrapper;
        private readonly IValidationState validationState;

        /// <summary>
        /// Constructing a scope makes it the wrapper's current scope at once, replacing any scope
        /// already set there.
        /// </summary>
        internal ValidationScope(Wrapper wrapper, IValidationState validationState)
        {
            this.wrapper = wrapper;
            this.wrapper.ValidationScope = this;
            this.validationState = validationState;
        }

        public IValidationState ValidationState
        {
            get { return validationState; }
        }

        /// <summary>
        /// Sets the wrapper's current scope to null instead of restoring an earlier one, so
        /// ModelState has no scope after this until a new one begins.
        /// </summary>
        public void Dispose()
        {
            wrapper.ValidationScope = null;
        }
    }

    public class Wrapper
    {
        private readonly ServiceFilterCollection filters;
        /// <summary>
        /// When this is null, Proxy.Authorize skips every filter, Authorize attributes included.
        /// </summary>
        internal Func<IPrincipal> getPrincipal;

        public Wrapper()
        {
            filters = new ServiceFilterCollection();
        }

        /// <summary>
        /// Each wrapper holds one current scope, which every proxy made from it reads and replaces.
        /// </summary>
        public ValidationScope ValidationScope { get; internal set; }

        public T Wrap<T>(T service)
            where T : Service
        {
            // The transparent proxy passes as T to the caller, which is why T must be a Service (a
            // MarshalByRefObject). Calls on it go to Proxy.Invoke instead of straight to the
            // service.
            return (T) new Proxy(this, service).GetTransparentProxy();
        }

        public ServiceFilterCollection Filters
        {
            get { return filters; }
        }

        public void EnableAuthorization(Func<IPrincipal> getPrincipal)
        {
            this.getPrincipal = getPrincipal;
        }

        /// <summary>
        /// Until the returned scope is disposed, validation errors from every call through this
        /// wrapper collect in one state.
        /// </summary>
        public ValidationScope BeginValidation()
        {
            return BeginValidation(new ValidationState());
        }

        public ValidationScope BeginValidation(IValidationState validationState)
        {
            return new ValidationScope(this, validationState);
        }
    }

    internal class Proxy : RealProxy
    {
        private readonly Wrapper wrapper;
        private readonly Service service;

        public Proxy(Wrapper wrapper, Service service)
            : base(service.GetType())
        {
            this.wrapper = wrapper;
            this.service = service;

            // Gives the service its wrapper so that ModelState can reach the current scope inside
            // proxied methods.
            this.service.Initialize(wrapper);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var methodCallMessage = (IMethodCallMessage) msg;

            var serviceType = service.GetType();
            // The copy lets reflection write ref and out results into it without touching the
            // message's array. The same array is returned as the reply's out arguments.
            var arguments = (object[]) methodCallMessage.Args.Clone();
            // Matches the name and the exact parameter types on the runtime type, so the overload
            // the caller chose is found, and ReflectedType is the concrete service type.
            var methodInfo = serviceType.GetMethod(methodCallMessage.MethodName, (Type[]) methodCallMessage.MethodSignature);

            // Authorization runs before any scope opens or validation happens, so a denied call
            // adds no validation errors.
            Authorize(methodInfo);

            var wasScopeNull = false;
            if (wrapper.ValidationScope == null)
            {
                // BeginValidation stores the new scope on the wrapper itself. The return value is
                // not kept, and the code below reaches the scope through the wrapper.
                wrapper.BeginValidation();
                wasScopeNull = true;
            }

            var validationResults = new List<ValidationResult>();
            Validate(methodCallMessage, methodInfo, validationResults);

            if (validationResults.Count > 0)
            {
                var validationState = wrapper.ValidationScope.ValidationState;

                foreach (var validationResult in validationResults)
                {
                    validationState.AddError(validationResult.ErrorMessage, validationResult.MemberNames.ToArray());
                }
            }

            object returnValue;
            try
            {
                // The method runs even when validation added errors; inside it, ModelState.IsValid
                // shows whether any were added. An exception from the method arrives wrapped in
                // TargetInvocationException.
                returnValue = Invoke(arguments, methodInfo);
            }
            finally
            {
                // A scope opened by the caller is left open, so errors from several calls collect in
                // one state. The temporary scope is disposed, also when the invoked method throws.
                if (wasScopeNull)
                {
                    wrapper.ValidationScope.Dispose();
                }
            }

            return new ReturnMessage(returnValue,
                                     arguments,
                                     arguments.Count(),
                                     methodCallMessage.LogicalCallContext,
                                     methodCallMessage);
        }

        private object Invoke(object[] arguments, MethodInfo methodInfo)
        {
            return methodInfo.Invoke(service, arguments);
        }

        private void Authorize(MethodInfo methodInfo)
        {
            if (wrapper.getPrincipal == null)
            {
                return;
            }

            var user = wrapper.getPrincipal();
            // Every filter gets the same context, so each one sees, and can change, the result
            // left by the filters before it.
            var context = new AuthorizationContext(methodInfo, user);

            foreach (var filter in AuthorizationFiltersFor(methodInfo))
            {
                filter.OnAuthorize(context);
            }

            if (!context.IsAuthorized)
            {
                throw new UnauthorizedException();
            }
        }

        private IEnumerable<IAuthorizationFilter> AuthorizationFiltersFor(MethodInfo methodInfo)
        {
            // Filter order is global filters, then the service class's attributes (also for a method
            // it inherits), then method attributes. Every filter runs, and any one of them can clear
            // IsAuthorized.
            var filters = wrapper.Filters
                                 .OfType<IAuthorizationFilter>()
                                 .ToList();

            // ToList made a copy, so these attribute filters are not added to wrapper.Filters and
            // do not pile up across calls.
            filters.AddRange(methodInfo.ReflectedType.GetCustomAttributes(true).OfType<IAuthorizationFilter>());
            filters.AddRange(methodInfo.GetCustomAttributes(true).OfType<IAuthorizationFilter>());

            return filters;
        }

        private void Validate(IMethodCallMessage mcm, MethodInfo methodInfo, ICollection<ValidationResult> validationResults)
        {
            // InArgs holds by-value and ref arguments but not pure out ones. Dropping out
            // parameters here keeps index i pointing at the same parameter in both arrays.
            var arguments = mcm.InArgs;
            var parameters = methodInfo.GetParameters()
                                       .Where(p => !p.IsOut)
                                       .ToArray();

            for (var i = 0; i < arguments.Length; i++)
            {
                var argument = arguments[i];
                var parameterInfo = parameters[i];

                // Attributes on the parameter are checked first; for example, [Required] on a
                // parameter whose argument is null adds one error.
                ValidateArgument(argument, parameterInfo, validationResults);

                if (argument != null)
                {
                    // Next the argument's own property attributes are checked, all of them because
                    // validateAllProperties is true. A null argument skips this step, since the
                    // context needs an instance.
                    Validator.TryValidateObject(argument, new ValidationContext(argument), validationResults, true);
                }
            }
        }

        private static void ValidateArgument(object argument, ParameterInfo parameterInfo, ICollection<ValidationResult> validationResults)
        {
            // ValidationContext refuses a null instance, so an empty object is used for a null
            // argument; the null value itself still goes to TryValidateValue.
            var validationContext = new ValidationContext(argument ?? new object());
            // The display name fills the field name in error messages, for example "The UserName
            // field is required."
            validationContext.DisplayName = DisplayNameFrom(parameterInfo);

            var validationAttributes = parameterInfo.GetCustomAttributes<ValidationAttribute>(true);
            Validator.TryValidateValue(argument, validationContext, validationResults, validationAttributes);
        }

        private static string DisplayNameFrom(ParameterInfo parameterInfo)
        {
            DisplayAttribute displayAttribute = parameterInfo.GetCustomAttribute<DisplayAttribute>(true);

            if (displayAttribute == null)
            {
                // Without a Display attribute, the name is the parameter name with its first
                // letter upper-cased, so "userName" becomes "UserName".
                return parameterInfo.Name.First().ToString().ToUpper() + parameterInfo.Name.Substring(1);
            }
            else return displayAttribute.GetName();
        }
    }

    public abstract class Service : MarshalByRefObject
    {
        private Wrapper wrapper;

        internal void Initialize(Wrapper wrapper)
        {
            this.wrapper = wrapper;
        }

        /// <summary>
        /// This works only while a scope is current, which inside any proxied call is always true.
        /// On an unwrapped service, or outside a call with no open scope, it throws
        /// InvalidOperationException.
        /// </summary>
        public IValidationState ModelState
        {
            get
            {
                if (wrapper == null)
                {
                    throw new InvalidOperationException("Cannot access validation state. The service has not been initialized.");
                }
                if (wrapper.ValidationScope == null)
                {
                    throw new InvalidOperationException("Cannot access validation state. Missing validation scope.");
                }

                return wrapper.ValidationScope.ValidationState;
            }
        }
    }

    public abstract class ServiceFilterAttribute : Attribute, IServiceFilter
    {
    }

    public interface IAuthorizationFilter : IServiceFilter
    {
        void OnAuthorize(AuthorizationContext context);
    }

    public interface IServiceFilter
    {
    }

    public class ServiceFilterCollection : Collection<IServiceFilter>
    {
    }

    public class AuthorizationContext
    {
        private readonly MethodInfo methodInfo;
        private readonly IPrincipal user;

        public AuthorizationContext(MethodInfo methodInfo, IPrincipal user)
        {
            this.methodInfo = methodInfo;
            this.user = user;

            IsAuthorized = true;
        }

        public bool IsAuthorized { get; set; }

        public MethodInfo MethodInfo
        {
            get { return methodInfo; }
        }

        public IPrincipal User
        {
            get { return user; }
        }
    }

    public class AuthorizeAttribute : ServiceFilterAttribute, IAuthorizationFilter
    {
        /// <summary>
        /// OnAuthorize checks these arrays, not the raw strings. They start empty, which means no
        /// user or role restriction, and are rebuilt each time Users or Roles is set.
        /// </summary>
        private string[] usersSplit = new string[0];
        private string[] rolesSplit = new string[0];
        private string users;
        private string roles;

        public void OnAuthorize(AuthorizationContext context)
        {
            var user = context.User;
            var isAuthenticated = user != null && user.Identity != null && user.Identity.IsAuthenticated;

            // The result is combined with the incoming value, so a denial from an earlier filter
            // stays. An unauthenticated user is denied even when Users and Roles are empty. User
            // names match ignoring case, and Roles need membership in any one listed role, so
            // Roles = "Admin, Editor" lets an Editor through.
            context.IsAuthorized = context.IsAuthorized &&
                                   isAuthenticated &&
                                   (usersSplit.Length <= 0 || usersSplit.Contains(user.Identity.Name, StringComparer.OrdinalIgnoreCase)) &&
                                   (rolesSplit.Length <= 0 || rolesSplit.Any(user.IsInRole));
        }

        public string Users
        {
            get { return users; }
            set
            {
                users = value;
                usersSplit = SplitString(value);
            }
        }

        public string Roles
        {
            get { return roles; }
            set
            {
                roles = value;
                rolesSplit = SplitString(value);
            }
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " a, ,b " gives ["a", "b"],
        /// while null or "" gives an empty array.
        /// </summary>
        private static string[] SplitString(string original)
        {
            if (string.IsNullOrEmpty(original))
            {
                return new string[0];
            }
            var split = original.Split(',');
            var trimmed = from piece in split
                          let trimmedPiece = piece.Trim()
                          where !string.IsNullOrEmpty(trimmedPiece)
                          select trimmedPiece;

            return trimmed.ToArray();
        }
    }

    /// <summary>
    /// Proxy.Authorize throws this with the parameterless constructor when the filters leave the
    /// call unauthorized.
    /// </summary>
    [Serializable]
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException()
        {
        }

        public UnauthorizedException(string message)
            : base(message)
        {
        }
    }
}
