// Stand-in for EPiServer CMS 11: initialization modules, the initialization engine and framework configuration. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework
{
    public class InitializableModuleAttribute : Attribute
    {
    }

    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
            Dependencies = dependencies;
        }

        public Type[] Dependencies { get; }
    }

    /// <summary>
    /// EPiServer's interface also declares Uninitialize; this one has only Initialize, and modules
    /// are never shut down.
    /// </summary>
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    // Scans the given assemblies that reference this one (and this one): registers [ServiceConfiguration] classes,
    // orders the [InitializableModule] classes by [ModuleDependency], lets IConfigurable modules fill the
    // container, sets ServiceLocator.Current and initializes the modules in order.
    public class InitializationEngine
    {
        private readonly ServiceContainer _container = new ServiceContainer();
        private readonly List<Type> _types;

        public InitializationEngine(IEnumerable<Assembly> assemblies)
        {
            var self = typeof(InitializationEngine).Assembly;
            _types = assemblies.Where(a => a.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name))
                .Concat(new[] { self }).Distinct().SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
            Locate = new ServiceLocationHelper(_container);
        }

        public ServiceLocationHelper Locate { get; }

        public void Initialize()
        {
            foreach (var type in _types)
            {
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    // Each such class is registered as transient, so every resolve creates a new
                    // instance; EPiServer registers it with the lifecycle the attribute gives.
                    _container.Add(attribute.ServiceType, l => Activator.CreateInstance(type), ServiceInstanceScope.Transient);
                }
            }
            var ordered = new List<Type>();
            foreach (var type in _types.Where(t => t.GetCustomAttribute<InitializableModuleAttribute>() != null))
            {
                AddInOrder(type, ordered);
            }
            var modules = ordered.Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();
            foreach (var module in modules.OfType<IConfigurableModule>())
            {
                module.ConfigureContainer(new ServiceConfigurationContext(_container));
            }
            ServiceLocator.Current = _container;
            foreach (var module in modules)
            {
                module.Initialize(this);
            }
        }

        // Depth-first: a module's dependencies come before it.
        private static void AddInOrder(Type type, List<Type> ordered)
        {
            if (!ordered.Contains(type))
            {
                foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(a => a.Dependencies))
                {
                    AddInOrder(dependency, ordered);
                }
                ordered.Add(type);
            }
        }
    }
}

namespace EPiServer.Framework.Configuration
{
    public class EPiServerFrameworkSection
    {
        public static EPiServerFrameworkSection Instance { get; } = new EPiServerFrameworkSection();

        public AppDataElement AppData { get; } = new AppDataElement();
    }

    public class AppDataElement
    {
        /// <summary>
        /// A fixed relative path in this stub; EPiServer reads it from the appData element of its
        /// configuration.
        /// </summary>
        public string BasePath => "App_Data";
    }
}
