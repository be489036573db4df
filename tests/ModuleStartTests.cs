/*
 * Checks the add-on's startup module in two ways. One is a fresh ASP.NET application domain built
 * over a temporary copy of the test binaries and the module's language files; the other is the
 * shared TestHost's service locator. SiteStart derives from MarshalByRefObject, so Run executes
 * inside the new domain and only its string result crosses back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Aldalix.AutoConnect.Episerver11.Initialization;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class ModuleStartTests
    {
        [Fact]
        public void ModuleMapsRoutesAddsViewEngineAndLanguageFiles()
        {
            // A new folder on each run. CreateApplicationHost loads SiteStart's assembly from the
            // site's bin, so every test dll is copied there.
            var site = Path.Combine(Path.GetTempPath(), "aldalix-site-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            }
            // Language files are copied from the source tree into the same modules path inside the
            // site.
            var lang = Path.Combine(site, "modules", "Aldalix.AutoConnect", "lang");
            Directory.CreateDirectory(lang);
            foreach (var file in Directory.GetFiles(Path.Combine(TestHost.Source, "modules", "Aldalix.AutoConnect", "lang")))
            {
                File.Copy(file, Path.Combine(lang, Path.GetFileName(file)));
            }

            var start = (SiteStart)ApplicationHost.CreateApplicationHost(typeof(SiteStart), "/", site);
            // Expects the route to map to HandleTranslations, exactly one AldalixViewEngine and
            // the translated heading Translation.
            Assert.Equal("HandleTranslations|1|Translation", start.Run());
        }

        [Fact]
        public void ContentViewIsRegisteredForTheEditLinks()
        {
            // First use of TestHost, ahead of reading ServiceLocator.Current.
            Assert.NotNull(TestHost.Hub);
            var view = ServiceLocator.Current.GetAllInstances<ViewConfiguration>().Single(v => v.Key == "SendToTranslationView");
            Assert.Equal("/Aldalix/ContentTranslationHistory/Index", view.ViewType);
        }

        /// <summary>
        /// Runs in the ASP.NET application domain of a site laid out as the example's.
        /// </summary>
        public class SiteStart : MarshalByRefObject
        {
            public string Run()
            {
                // Sets a current HttpContext before initialization runs the modules.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
                // Initializes over the assemblies ASP.NET references for the site, which include
                // the dlls copied into bin.
                new InitializationEngine(BuildManager.GetReferencedAssemblies().Cast<Assembly>()).Initialize();
                var request = new HttpContextWrapper(new HttpContext(new SimpleWorkerRequest("Aldalix/HandleTranslations/Index", "", TextWriter.Null)));
                return RouteTable.Routes.GetRouteData(request)?.Values["controller"] + "|" + ViewEngines.Engines.OfType<AldalixViewEngine>().Count() + "|"
                    + ServiceLocator.Current.GetInstance<LocalizationService>().GetString("/Translations/ContentView/Heading");
            }
        }
    }
}
