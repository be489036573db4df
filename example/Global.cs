using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Compilation;
using EPiServer.Framework.Initialization;
using EPiServer.Web;

namespace Example
{
    /// <summary>
    /// The host's application start: runs the stand-in's InitializationEngine (the host's module and
    /// the add-on's InitializeAldalixAutoConnect), then seeds languages, content and settings.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            new InitializationEngine(BuildManager.GetReferencedAssemblies().Cast<Assembly>()).Initialize();
            SiteDefinition.Current.SiteUrl = new Uri(ConfigurationManager.AppSettings["SiteUrl"]);
            Seed.Run();
        }

        /// <summary>
        /// Sign-in stand-in: every request is signed in as the editor "editor", member of CmsEditors
        /// and CmsAdmins.
        /// </summary>
        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            Context.User = new GenericPrincipal(new GenericIdentity("editor", "Forms"), new[] { "CmsEditors", "CmsAdmins" });
        }

        /// <summary>
        /// A value in the session keeps its id across requests, as the add-on's ticks need.
        /// </summary>
        protected void Session_Start(object sender, EventArgs e)
        {
            Session["SignedIn"] = "editor";
        }
    }
}
