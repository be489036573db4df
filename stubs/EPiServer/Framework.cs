// Stand-in for EPiServer CMS 11: initialization modules, the initialization engine and framework configuration. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
            Dependencies = dependencies;
        }

        public Type[] Dependencies { get; }
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }
}

namespace EPiServer.Framework.Initialization
{
    // Finds [InitializableModule] classes in the given assemblies (and this stub assembly), orders them by
    // [ModuleDependency], registers [ServiceConfiguration] classes, lets IConfigurableModule fill the
    // container, sets ServiceLocator.Current and then initializes every module in order.
    public class InitializationEngine
    {
        private readonly List<Assembly> _assemblies;
        private List<IInitializableModule> _modules = new List<IInitializableModule>();

        public InitializationEngine(IEnumerable<Assembly> assemblies)
        {
            // Only this assembly and assemblies that reference it can hold modules or service classes.
            var self = typeof(InitializationEngine).Assembly;
            _assemblies = assemblies.Where(a => a.GetReferencedAssemblies().Any(n => n.Name == self.GetName().Name))
                .Concat(new[] { self }).Distinct().ToList();
            Container = new ServiceContainer();
            Locate = new ServiceLocationHelper(Container);
        }

        public ServiceContainer Container { get; }
        public ServiceLocationHelper Locate { get; }

        public void Initialize()
        {
            var types = _assemblies.SelectMany(GetTypes).ToList();
            foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    Container.Add(attribute.ServiceType ?? type, l => ServiceContainer.Create(l, type), attribute.Lifecycle);
                }
            }

            var ordered = new List<Type>();
            foreach (var type in types.Where(IsModule))
            {
                AddInOrder(type, ordered, new HashSet<Type>());
            }
            _modules = ordered.Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList();

            var context = new ServiceConfigurationContext(Container);
            foreach (var module in _modules.OfType<IConfigurableModule>())
            {
                module.ConfigureContainer(context);
            }
            ServiceLocator.SetLocator(Container);
            foreach (var module in _modules)
            {
                module.Initialize(this);
            }
        }

        public void Uninitialize()
        {
            foreach (var module in Enumerable.Reverse(_modules))
            {
                module.Uninitialize(this);
            }
        }

        private static bool IsModule(Type type)
        {
            return type.IsClass && !type.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(type)
                   && type.GetCustomAttribute<InitializableModuleAttribute>() != null;
        }

        // Depth-first: a module's dependencies (also from unscanned assemblies) come before it.
        private static void AddInOrder(Type type, List<Type> ordered, HashSet<Type> visiting)
        {
            if (ordered.Contains(type) || !visiting.Add(type))
            {
                return;
            }
            foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>().SelectMany(a => a.Dependencies))
            {
                if (IsModule(dependency))
                {
                    AddInOrder(dependency, ordered, visiting);
                }
            }
            ordered.Add(type);
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}

namespace EPiServer.Framework.Configuration
{
    public class EPiServerFrameworkSection
    {
        public static EPiServerFrameworkSection Instance { get; set; } = new EPiServerFrameworkSection();

        public AppDataElement AppData { get; set; } = new AppDataElement();
    }

    public class AppDataElement
    {
        public string BasePath { get; set; } = "App_Data";
    }
}
