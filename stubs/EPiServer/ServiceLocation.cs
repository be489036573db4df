// Stand-in for EPiServer CMS 11: service location (IServiceLocator, ServiceLocator, Injected, ServiceConfiguration, container). Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Framework;

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// Only two scopes here, while EPiServer has more, such as Scoped and Hybrid; Add treats every
    /// scope but Singleton as transient.
    /// </summary>
    public enum ServiceInstanceScope
    {
        Transient,
        Singleton
    }

    public interface IServiceLocator
    {
        TService GetInstance<TService>();
        IEnumerable<TService> GetAllInstances<TService>();
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; internal set; }
    }

    public struct Injected<T>
    {
        public T Service => ServiceLocator.Current.GetInstance<T>();
    }

    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    public interface IServiceConfigurationProvider
    {
        IServiceConfigurationProvider Add(Type serviceType, Func<IServiceLocator, object> factory, ServiceInstanceScope lifetime);
    }

    public static class ServiceConfigurationProviderExtensions
    {
        public static IServiceConfigurationProvider AddSingleton<TService>(this IServiceConfigurationProvider services, Func<IServiceLocator, TService> factory) =>
            services.Add(typeof(TService), l => factory(l), ServiceInstanceScope.Singleton);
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

    // The last registration of a type wins for GetInstance; GetAllInstances returns all.
    public class ServiceContainer : IServiceLocator, IServiceConfigurationProvider
    {
        private readonly Dictionary<Type, List<Func<object>>> _registrations = new Dictionary<Type, List<Func<object>>>();

        public IServiceConfigurationProvider Add(Type serviceType, Func<IServiceLocator, object> factory, ServiceInstanceScope lifetime)
        {
            var singleton = new Lazy<object>(() => factory(this));
            if (!_registrations.ContainsKey(serviceType))
            {
                _registrations[serviceType] = new List<Func<object>>();
            }
            _registrations[serviceType].Add(lifetime == ServiceInstanceScope.Singleton ? () => singleton.Value : (Func<object>)(() => factory(this)));
            return this;
        }

        /// <summary>
        /// With no registration for TService, Registered gives an empty list and Last() throws
        /// InvalidOperationException, whereas EPiServer's locator throws its own
        /// ActivationException.
        /// </summary>
        public TService GetInstance<TService>() => (TService)Registered<TService>().Last()();

        public IEnumerable<TService> GetAllInstances<TService>() => Registered<TService>().Select(r => (TService)r()).ToList();

        private List<Func<object>> Registered<TService>() =>
            _registrations.TryGetValue(typeof(TService), out var list) ? list : new List<Func<object>>();
    }
}
