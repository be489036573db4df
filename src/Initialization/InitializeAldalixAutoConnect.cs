/*
 * Hooks the module into CMS startup. It registers the translation-data and error-message stores as
 * singletons and maps MVC attribute routes. It also chooses LogFacade as the logger type, adds a
 * view engine that looks in the module's Views folder, and registers the module's XML language
 * files as a localization provider. The ModuleDependency attribute makes this run after
 * EPiServer.Web.InitializationModule. SetupLogging has to run before anything asks LogInitializer
 * for a logger.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Routing;
using System.Web.Routing;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Localization.XmlResources;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Web;
using Aldalix.AutoConnect.Core.Services;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Settings;

namespace Aldalix.AutoConnect.Episerver11.Initialization
{
    public class AldalixViewEngine : RazorViewEngine
    {
        private static readonly string[] AdditionalViewFormats =
            {
                  "~/modules/Aldalix.AutoConnect/Views/{1}/{0}.cshtml"
            };

        public AldalixViewEngine()
        {
            // Union puts the module's format after the standard ones and drops duplicates, so the
            // site's own views are still found first.
            ViewLocationFormats = ViewLocationFormats.Union(AdditionalViewFormats).ToArray();
        }
    }

    [InitializableModule]
    [ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class InitializeAldalixAutoConnect : IConfigurableModule
    {
        /// <summary>
        /// The data and error-log stores live under the settings' DatabasePath, read when each
        /// store is first used.
        /// </summary>
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<ITranslationDataService>(locator => new TranslationDataService(AldalixTranslationSettings.Instance.DatabasePath));
            context.Services.AddSingleton<IErrorMessageService>(locator => new ErrorMessageService(AldalixTranslationSettings.Instance.DatabasePath));
        }

        public void Initialize(InitializationEngine context)
        {
            RouteTable.Routes.MapMvcAttributeRoutes();

            LogInitializer.SetupLogging(typeof(LogFacade));

            ViewEngines.Engines.Add(new AldalixViewEngine());


            // The as-cast yields null when the registered LocalizationService is not
            // provider-based, and then no language files are added.
            var loc = context.Locate.Advanced.GetInstance<LocalizationService>() as ProviderBasedLocalizationService;

            if (loc != null)
            {
                // This depends on HttpContext.Current being available during initialization, so
                // that the virtual module folder can be mapped to a disk path.
                string path = HttpContext.Current.Server.MapPath("~/modules/Aldalix.AutoConnect/lang");

                // If the lang folder is missing, the provider is skipped and startup continues.
                if (System.IO.Directory.Exists(path))
                {
                    var config = new NameValueCollection
                    {
                        { FileXmlLocalizationProvider.PhysicalPathKey, path }
                    };
                    var provider = new FileXmlLocalizationProvider();
                    // The file provider loads the XML files from the folder given under
                    // PhysicalPathKey before it joins the localization service.
                    provider.Initialize("aldalixLanguageFiles", config);
                    loc.AddProvider(provider);
                }
            }
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void Preload(string[] parameters)
        {
        }
    }
}
