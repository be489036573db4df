// Stand-in for EPiServer CMS 11: service location (IServiceLocator, ServiceLocator, Injected, ServiceConfiguration, container). Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Framework;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Transient,
        Singleton
    }

    public interface IServiceLocator
    {
        object GetInstance(Type serviceType);
        TService GetInstance<TService>();
        IEnumerable<TService> GetAllInstances<TService>();
        bool TryGetExistingInstance(Type serviceType, out object instance);
    }

    public static class ServiceLocatorExtensions
    {
        public static bool TryGetExistingInstance<TService>(this IServiceLocator locator, out TService instance)
        {
            var found = locator.TryGetExistingInstance(typeof(TService), out var value);
            instance = found ? (TService)value : default(TService);
            return found;
        }
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }

        public static void SetLocator(IServiceLocator locator)
        {
            Current = locator;
        }
    }

    public struct Injected<T>
    {
        public T Service => ServiceLocator.Current.GetInstance<T>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; }
    }

    public interface IServiceConfigurationProvider
    {
        IServiceConfigurationProvider Add(Type serviceType, Func<IServiceLocator, object> factory, ServiceInstanceScope lifetime);
        bool Contains(Type serviceType);
    }

    public static class ServiceConfigurationProviderExtensions
    {
        public static IServiceConfigurationProvider AddSingleton<TService, TImplementation>(this IServiceConfigurationProvider services)
            where TImplementation : TService
        {
            return services.Add(typeof(TService), l => ServiceContainer.Create(l, typeof(TImplementation)), ServiceInstanceScope.Singleton);
        }

        public static IServiceConfigurationProvider AddSingleton<TService>(this IServiceConfigurationProvider services, Func<IServiceLocator, TService> factory)
        {
            return services.Add(typeof(TService), l => factory(l), ServiceInstanceScope.Singleton);
        }

        public static IServiceConfigurationProvider AddTransient<TService, TImplementation>(this IServiceConfigurationProvider services)
            where TImplementation : TService
        {
            return services.Add(typeof(TService), l => ServiceContainer.Create(l, typeof(TImplementation)), ServiceInstanceScope.Transient);
        }
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IServiceConfigurationProvider services)
        {
            Services = services;
        }

        public IServiceConfigurationProvider Services { get; }
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class ServiceLocationHelper
    {
        public ServiceLocationHelper(IServiceLocator locator)
        {
            Advanced = locator;
        }

        public IServiceLocator Advanced { get; }
    }

    // Minimal container: the last registration of a type wins for GetInstance, GetAllInstances returns all; an
    // unregistered concrete class is built through its constructor.
    public class ServiceContainer : IServiceLocator, IServiceConfigurationProvider
    {
        private readonly Dictionary<Type, List<Func<object>>> _registrations = new Dictionary<Type, List<Func<object>>>();

        public IServiceConfigurationProvider Add(Type serviceType, Func<IServiceLocator, object> factory, ServiceInstanceScope lifetime)
        {
            Func<object> resolve = () => factory(this);
            if (lifetime == ServiceInstanceScope.Singleton)
            {
                var instance = new Lazy<object>(resolve);
                resolve = () => instance.Value;
            }
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(serviceType, out var list))
                {
                    _registrations[serviceType] = list = new List<Func<object>>();
                }
                list.Add(resolve);
            }
            return this;
        }

        public bool Contains(Type serviceType)
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey(serviceType);
            }
        }

        public object GetInstance(Type serviceType)
        {
            var all = Registered(serviceType);
            if (all.Count > 0)
            {
                return all[all.Count - 1]();
            }
            if (serviceType.IsClass && !serviceType.IsAbstract)
            {
                return Create(this, serviceType);
            }
            throw new InvalidOperationException("No service registered for " + serviceType.FullName);
        }

        public TService GetInstance<TService>() => (TService)GetInstance(typeof(TService));

        public IEnumerable<TService> GetAllInstances<TService>() => Registered(typeof(TService)).Select(r => (TService)r()).ToList();

        public bool TryGetExistingInstance(Type serviceType, out object instance)
        {
            instance = Contains(serviceType) ? GetInstance(serviceType) : null;
            return instance != null;
        }

        // Uses the public constructor with the most parameters that are all registered.
        internal static object Create(IServiceLocator locator, Type type)
        {
            var container = locator as ServiceContainer;
            var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => container != null && container.Contains(p.ParameterType)))
                ?? throw new InvalidOperationException("Cannot create " + type.FullName);
            return ctor.Invoke(ctor.GetParameters().Select(p => locator.GetInstance(p.ParameterType)).ToArray());
        }

        private List<Func<object>> Registered(Type serviceType)
        {
            lock (_registrations)
            {
                return _registrations.TryGetValue(serviceType, out var list) ? list.ToList() : new List<Func<object>>();
            }
        }
    }
}
