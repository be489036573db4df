/*
 * Brings up the CMS and the add-on once per test run in a static constructor. It finds the
 * repository's src folder, points the hosting environment at it, runs initialization and the
 * example seed, starts a local hub server on a free port and saves the add-on settings to use that
 * server. All tests share this static state, including HttpContext.Current and the saved settings,
 * which is why the assembly attribute turns off parallel test runs. The helpers hand out a new
 * editor request context, services from the service locator, content by id and language,
 * controllers bound to a fresh request, and a send-and-close round trip through the hub.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Initialization;
using Aldalix.AutoConnect.Episerver11.ScheduledTask;
using Aldalix.AutoConnect.Episerver11.Settings;
using AldalixHub;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Initialization;
using EPiServer.PlugIn;
using EPiServer.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldalix.AutoConnect.Tests
{
    /// <summary>
    /// Starts the host as the example site does: the stand-in's InitializationEngine, the example's
    /// seed, the add-on's settings pointing at a hub stand-in on this machine.
    /// </summary>
    public static class TestHost
    {
        public static readonly HubServer Hub;
        public static readonly string Source;

        static TestHost()
        {
            var src = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until it finds a folder that holds src/modules; if
            // there is none, GetDirectoryName returns null at the root and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(src, "src", "modules")))
            {
                // The trailing slash is removed so GetDirectoryName returns the parent rather than
                // the same folder.
                src = Path.GetDirectoryName(src.TrimEnd('/'));
            }
            Source = Path.Combine(src, "src");
            AppDomain.CurrentDomain.SetData(".appPath", Source + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // A request context is set before initialization and seeding, which run under it.
            HttpContext.Current = NewContext();
            new InitializationEngine(new[] { typeof(InitializeAldalixAutoConnect).Assembly }).Initialize();
            Example.Seed.Run();

            // Binding to port 0 lets the operating system pick a free loopback port; the listener
            // is stopped so the hub can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Hub = new HubServer(((IPEndPoint)probe.LocalEndpoint).Port, null);
            probe.Stop();
            Hub.Start();
            var settings = AldalixTranslationSettings.Instance;
            settings.AldalixUrl = Hub.BaseUrl;
            settings.Username = "autoconnect";
            settings.Password = "hub-secret";
            settings.CustomerNr = "1001";
            // A new database folder for each run keeps projects and rows stored by earlier runs
            // out of the tests.
            settings.NoSqlDatabasePath = Path.Combine(Path.GetTempPath(), "aldalix-tests-" + Guid.NewGuid());
            PlugInSettings.Save(settings);
            SiteDefinition.Current.SiteUrl = new Uri("http://127.0.0.1/");
        }

        public static HttpContext NewContext(string query = "")
        {
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", query), new HttpResponse(TextWriter.Null))
            {
                User = new GenericPrincipal(new GenericIdentity("editor"), new[] { "CmsEditors", "CmsAdmins" })
            };
            // Adds an in-process session with a 20-minute timeout, so code that reads Session
            // works under this context.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("session", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            return context;
        }

        public static ITranslationDataService Data => ServiceLocator.Current.GetInstance<ITranslationDataService>();

        public static IContentLoader Loader => ServiceLocator.Current.GetInstance<IContentLoader>();

        public static IContent Content(int id, string language)
        {
            return Loader.Get<IContent>(new ContentReference(id), new LanguageSelector(language));
        }

        /// <summary>
        /// Saves a marked project of the rows, sends it with the job "Create Aldalix projects" and
        /// has the hub stand-in's translators close it; gives the job's result.
        /// </summary>
        public static string SendAndClose(TranslationProject project, params TranslationProjectRow[] rows)
        {
            project.Status = "marked";
            Data.SaveTranslationProject(project);
            foreach (var row in rows)
            {
                row.ProjectId = project.Id;
                row.MasterLanguage = "en";
                // Keeps any source language the caller set and defaults the others to en.
                row.SourceLanguage = row.SourceLanguage ?? "en";
                row.Status = "marked";
            }
            Data.SaveTranslationProjectRows(rows.ToList());
            // The job sends the marked projects to the hub; reloading the project afterwards picks
            // up the hub project id the job stored.
            var result = new CreateAldalixProjects().Execute();
            project = Data.GetTranslationProject(project.Id);
            // Only a project the hub accepted has an id to close, and it is closed through the
            // hub's close endpoint with basic authentication.
            if (!string.IsNullOrEmpty(project.ZaltezaProjectId))
            {
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("autoconnect:hub-secret"));
                    web.UploadString(Hub.BaseUrl + "api/projects/" + project.ZaltezaProjectId + "/close", "");
                }
            }
            return result;
        }

        /// <summary>
        /// A controller in a request of the signed-in editor with a session.
        /// </summary>
        public static T Controller<T>(string query = "") where T : Controller, new()
        {
            // Replaces HttpContext.Current, so code that reads the current context and the
            // controller see the same request.
            HttpContext.Current = NewContext(query);
            var controller = new T();
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(HttpContext.Current), new RouteData(), controller);
            return controller;
        }
    }
}
