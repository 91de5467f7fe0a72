// Stand-in for Ninject, which is not served here: only what 002_ExampleConsole calls, in Ninject's
// namespaces. Constructor arguments are resolved by Microsoft.Extensions.DependencyInjection; every
// added activation strategy runs on each instance that the kernel creates.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Activation;
using Ninject.Activation.Strategies;

namespace Ninject
{
    public interface IKernel
    {
        IComponentContainer Components { get; }
        IBindingToSyntax<T> Bind<T>();
        T Get<T>();
    }

    public interface IComponentContainer
    {
        void Add<TComponent, TImplementation>()
            where TComponent : class
            where TImplementation : TComponent, new();
    }

    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;
        IBindingInSyntax<T> ToSelf();
        void ToConstant(T value);
    }

    public interface IBindingInSyntax<T>
    {
        void InSingletonScope();
    }

    public class StandardKernel : IKernel, IComponentContainer
    {
        private readonly List<Binding> bindings = new List<Binding>();
        private readonly List<IActivationStrategy> strategies = new List<IActivationStrategy>();
        private IServiceProvider provider;

        public IComponentContainer Components
        {
            get { return this; }
        }

        public void Add<TComponent, TImplementation>()
            where TComponent : class
            where TImplementation : TComponent, new()
        {
            strategies.Add((IActivationStrategy) new TImplementation());
        }

        public IBindingToSyntax<T> Bind<T>()
        {
            // Each new binding discards the built provider, so singletons made before it are made
            // again on the next Get; Ninject keeps them.
            provider = null;
            var binding = new Binding<T>(this);
            bindings.Add(binding);
            return binding;
        }

        public T Get<T>()
        {
            if (provider == null)
            {
                IServiceCollection services = new ServiceCollection();
                foreach (var binding in bindings)
                {
                    services.Add(binding.Describe());
                }
                provider = services.BuildServiceProvider();
            }
            // A type with no binding throws here, where Ninject binds an unbound concrete class to
            // itself; with two bindings of one type the last wins, where Ninject reports them as
            // ambiguous.
            return provider.GetRequiredService<T>();
        }

        private object Activate(IServiceProvider services, Type implementation)
        {
            var context = new Context();
            var reference = new InstanceReference { Instance = ActivatorUtilities.CreateInstance(services, implementation) };
            // Only strategies added through Components run; Ninject also runs its built-in
            // strategies, such as property injection and disposal tracking.
            foreach (var strategy in strategies)
            {
                strategy.Activate(context, reference);
            }
            return reference.Instance;
        }

        private abstract class Binding
        {
            public abstract ServiceDescriptor Describe();
        }

        private class Binding<T> : Binding, IBindingToSyntax<T>, IBindingInSyntax<T>
        {
            private readonly StandardKernel kernel;
            private Type implementation;
            private object constant;
            private ServiceLifetime lifetime = ServiceLifetime.Transient;

            public Binding(StandardKernel kernel)
            {
                this.kernel = kernel;
            }

            public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T
            {
                implementation = typeof(TImplementation);
                return this;
            }

            public IBindingInSyntax<T> ToSelf()
            {
                return To<T>();
            }

            public void ToConstant(T value)
            {
                constant = value;
            }

            public void InSingletonScope()
            {
                lifetime = ServiceLifetime.Singleton;
            }

            public override ServiceDescriptor Describe()
            {
                if (implementation == null)
                {
                    return new ServiceDescriptor(typeof(T), constant);
                }
                return new ServiceDescriptor(typeof(T), services => kernel.Activate(services, implementation), lifetime);
            }
        }

        private class Context : IContext
        {
        }
    }
}

namespace Ninject.Activation
{
    public interface IContext
    {
    }

    public class InstanceReference
    {
        public object Instance { get; set; }
    }
}

namespace Ninject.Activation.Strategies
{
    public interface IActivationStrategy
    {
        void Activate(IContext context, InstanceReference reference);
    }

    public abstract class ActivationStrategy : IActivationStrategy
    {
        public virtual void Activate(IContext context, InstanceReference reference)
        {
        }
    }
}
