/*
 * Serves the example host's plain HTML pages, each built as a string and wrapped by Page. The
 * pages are an index, a content list with links into every ViewConfiguration, one item's language
 * versions with properties flattened by Show, and admin-menu plug-ins and scheduled jobs found by
 * reflection over Aldalix assemblies. There is also a settings form that both renders and saves
 * AldalixTranslationSettings through each property's PlugInProperty admin control. That control's
 * value property is where posted text and typed settings meet. Labels come from
 * LocalizationService through Text, which falls back when a text is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Compilation;
using System.Web.Mvc;
using System.Web.UI.WebControls;
using Aldalix.AutoConnect.Episerver11.Settings;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Example
{
    /// <summary>
    /// The host's own pages, each short: edit view, admin menu, scheduled jobs, plug-in settings and a
    /// content item's language versions.
    /// </summary>
    public class HostController : Controller
    {
        /// <summary>
        /// Resolved once when the class is first used, so the service locator must be set up by the
        /// initialization engine before any request reaches this controller.
        /// </summary>
        private static readonly LocalizationService Localization = ServiceLocator.Current.GetInstance<LocalizationService>();
        private static readonly IContentRepository Repository = ServiceLocator.Current.GetInstance<IContentRepository>();

        [Route("host")]
        public ActionResult Index()
        {
            return Page("Example host", "<ul><li><a href=\"/host/edit\">Edit view</a></li><li><a href=\"/host/admin\">Admin menu</a></li>" +
                "<li><a href=\"/host/jobs\">Scheduled jobs</a></li><li><a href=\"/host/settings\">Plug-in settings</a></li></ul>");
        }

        [Route("host/edit")]
        public ActionResult Edit()
        {
            // Views are read once per request, and every content row gets one link per view,
            // passing its content reference as id.
            var views = ServiceLocator.Current.GetAllInstances<ViewConfiguration>().ToList();
            var html = new StringBuilder("<table><tr><th>Id</th><th>Name</th><th>Views</th></tr>");
            // Each reference returned under ContentReference.EmptyReference is loaded on its own
            // to show its name.
            foreach (var content in Repository.GetDescendents(ContentReference.EmptyReference).Select(l => Repository.Get<IContent>(l)))
            {
                html.AppendFormat("<tr><td>{0}</td><td><a href=\"/host/content?id={0}\">{1}</a></td><td>", content.ContentLink.ID, Encode(content.Name));
                foreach (var view in views)
                {
                    html.AppendFormat("<a href=\"{0}?id={1}\" title=\"{2}\">{3}</a> ", view.ViewType, content.ContentLink, Encode(view.Description), Encode(view.Name));
                }
                html.Append("</td></tr>");
            }
            return Page("Edit view", html.Append("</table>").ToString());
        }

        [Route("host/content")]
        public ActionResult Versions(string id)
        {
            var link = new ContentReference(id);
            var html = new StringBuilder();
            // One section per version, each loaded by its own ContentLink so the properties shown
            // belong to that version.
            foreach (var version in ServiceLocator.Current.GetInstance<IContentVersionRepository>().List(link))
            {
                var content = Repository.Get<IContent>(version.ContentLink);
                html.AppendFormat("<h2>{0} ({1}) {2}{3}</h2><table>", version.LanguageBranch, version.ContentLink, version.Status, version.IsCommonDraft ? ", common draft" : "");
                html.AppendFormat("<tr><th>Name</th><td>{0}</td></tr>", Encode(content.Name));
                foreach (var property in content.Property)
                {
                    // Values pass through Show before encoding, so lists, content areas and blocks
                    // appear as one line of text.
                    html.AppendFormat("<tr><th>{0}</th><td>{1}</td></tr>", property.Name, Encode(Show(property.Value)));
                }
                html.Append("</table>");
            }
            return Page("Language versions of " + id, html.ToString());
        }

        [Route("host/admin")]
        public ActionResult Admin()
        {
            var html = new StringBuilder("<ul>");
            foreach (var type in PlugInTypes())
            {
                var plugIn = type.GetCustomAttribute<GuiPlugInAttribute>();
                // HasFlag tests only the AdminMenu bit, so a plug-in registered for several areas
                // including the admin menu is listed too.
                if (plugIn != null && plugIn.Area.HasFlag(PlugInArea.AdminMenu))
                {
                    html.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", plugIn.Url, Encode(Text(plugIn.LanguagePath + "/displayname", plugIn.DisplayName)));
                }
            }
            return Page("Admin menu", html.Append("</ul>").ToString());
        }

        [Route("host/jobs")]
        public ActionResult Jobs(string run)
        {
            var html = new StringBuilder();
            // Jobs are listed by SortIndex, and each form posts its job type's full name as run.
            foreach (var type in PlugInTypes().Where(t => t.GetCustomAttribute<ScheduledPlugInAttribute>() != null).OrderBy(t => t.GetCustomAttribute<ScheduledPlugInAttribute>().SortIndex))
            {
                var job = type.GetCustomAttribute<ScheduledPlugInAttribute>();
                html.AppendFormat("<form method=\"post\"><h2>{0}</h2><p>{1}</p><input type=\"hidden\" name=\"run\" value=\"{2}\"/><button>Start</button></form>",
                    Encode(Text(job.LanguagePath + "/displayname", job.DisplayName)), Encode(Text(job.LanguagePath + "/description", job.Description)), type.FullName);
                // Only the job whose full name matches the posted run executes, on a fresh
                // instance from its parameterless constructor. Its returned message appears right
                // under that job's form.
                if (Request.HttpMethod == "POST" && run == type.FullName)
                {
                    html.AppendFormat("<div id=\"result\">{0}</div>", ((ScheduledJobBase)Activator.CreateInstance(type)).Execute());
                }
            }
            return Page("Scheduled jobs", html.ToString());
        }

        /// <summary>
        /// Renders each [PlugInProperty] of the settings with its AdminControl, whose
        /// AdminControlValue carries the value both ways; saved through PlugInSettings.
        /// </summary>
        [Route("host/settings")]
        public ActionResult Settings()
        {
            var settings = AldalixTranslationSettings.Instance;
            var html = new StringBuilder("<form method=\"post\"><table>");
            foreach (var property in typeof(AldalixTranslationSettings).GetProperties())
            {
                var attribute = property.GetCustomAttribute<PlugInPropertyAttribute>();
                if (attribute == null)
                {
                    continue;
                }
                // The attribute names the control type and the property on it that carries the
                // value. A control with an EditControl property is treated as a list whose items
                // hold the choices.
                var control = (WebControl)Activator.CreateInstance(attribute.AdminControl);
                var valueProperty = control.GetType().GetProperty(attribute.AdminControlValue);
                var list = (control.GetType().GetProperty("EditControl") == null) ? null : control;
                if (Request.HttpMethod == "POST")
                {
                    // A field that was not posted, such as an unchecked checkbox, gives an empty
                    // array instead of null.
                    var posted = Request.Form.GetValues(property.Name) ?? new string[0];
                    if (list != null)
                    {
                        var items = Items(list);
                        foreach (ListItem item in items.Items)
                        {
                            // Posted values select items, and the control's value property turns
                            // that selection into the setting's value. That value is stored
                            // without conversion, so its type must equal the setting's.
                            item.Selected = posted.Contains(item.Value);
                        }
                        property.SetValue(settings, valueProperty.GetValue(control));
                        continue;
                    }
                    // A bool value property is true only when "true" was posted, the value the
                    // checkbox below sends. Other controls get the first posted value or "".
                    // ChangeType then maps the text to the setting's type, e.g. "30" into an int
                    // setting gives 30, so the text must parse as that type.
                    valueProperty.SetValue(control, valueProperty.PropertyType == typeof(bool) ? (object)posted.Contains("true") : posted.FirstOrDefault() ?? "");
                    property.SetValue(settings, Convert.ChangeType(valueProperty.GetValue(control), property.PropertyType));
                    // The POST pass only updates settings and renders nothing.
                    continue;
                }
                // For display, the setting is loaded into the control first, bools as they are and
                // all else as a string, so list items come out already selected.
                valueProperty.SetValue(control, valueProperty.PropertyType == typeof(bool) ? property.GetValue(settings) : Convert.ToString(property.GetValue(settings)));
                html.AppendFormat("<tr><th title=\"{0}\">{1}</th><td>", Encode(Text(attribute.LanguagePath + "/help", "")), Encode(Text(attribute.LanguagePath + "/caption", property.Name)));
                if (list != null)
                {
                    // A CheckBoxList becomes checkboxes sharing the property's name, which is why
                    // the POST pass reads all values. Any other list becomes a single select.
                    var multiple = Items(list) is CheckBoxList;
                    html.AppendFormat(multiple ? "" : "<select name=\"{0}\">", property.Name);
                    foreach (ListItem item in Items(list).Items)
                    {
                        html.AppendFormat(multiple ? "<label><input type=\"checkbox\" name=\"{0}\" value=\"{1}\"{2}/>{3}</label> " : "<option value=\"{1}\"{2}>{3}</option>",
                            property.Name, Encode(item.Value), item.Selected ? (multiple ? " checked" : " selected") : "", Encode(item.Text));
                    }
                    html.Append(multiple ? "" : "</select>");
                }
                else if (control is CheckBox)
                {
                    html.AppendFormat("<input type=\"checkbox\" name=\"{0}\" value=\"true\"{1}/>", property.Name, ((CheckBox)control).Checked ? " checked" : "");
                }
                else
                {
                    // Any control that is neither a list nor a CheckBox is cast to TextBox.
                    html.AppendFormat("<input name=\"{0}\" value=\"{1}\" size=\"50\"/>", property.Name, Encode(((TextBox)control).Text));
                }
                html.Append("</td></tr>");
            }
            if (Request.HttpMethod == "POST")
            {
                // Saved once after every property was updated, then redirected so a reload issues
                // a GET and shows the stored values.
                PlugInSettings.Save(settings);
                return Redirect("/host/settings");
            }
            return Page("Plug-in settings", html.Append("</table><button>Save</button></form>").ToString());
        }

        private static ListControl Items(WebControl control)
        {
            // Reading Controls makes the composite control create its EditControl and items.
            control.Controls.GetType();
            return (ListControl)control.GetType().GetProperty("EditControl").GetValue(control);
        }

        private static IEnumerable<Type> PlugInTypes()
        {
            // Only assemblies whose name starts with "Aldalix" are searched, so the host's own
            // types never appear.
            return BuildManager.GetReferencedAssemblies().Cast<Assembly>().Where(a => a.GetName().Name.StartsWith("Aldalix")).SelectMany(a => a.GetTypes());
        }

        private static string Text(string path, string fallback)
        {
            var text = Localization.GetString(path);
            // A result beginning with "[Missing text" counts as not found, e.g. Text("/x/caption",
            // "Timeout") gives "Timeout" when no text exists at that path.
            return text.StartsWith("[Missing text") ? fallback : text;
        }

        private static string Show(object value)
        {
            // Anything that is IEnumerable<object> (a string[] through array covariance, a
            // collection of link items) or a ContentArea is flattened as a list. A string is
            // IEnumerable<char>, not IEnumerable<object>, so it falls through to Convert.ToString.
            var items = value as IEnumerable<object> ?? (value as ContentArea)?.Items.Select(i => (object)("content " + i.ContentLink));
            if (items != null)
            {
                // A LinkItem shows "Text Title ", and any other item shows two spaces then the
                // item. For example, the keywords {"news", "products"} give "  news |   products".
                return string.Join(" | ", items.Select(i => (i as EPiServer.SpecializedProperties.LinkItem)?.Text + " " + (i as EPiServer.SpecializedProperties.LinkItem)?.Title + " " + (i is EPiServer.SpecializedProperties.LinkItem ? "" : i)));
            }
            var block = value as BlockData;
            // A block lists its properties as "Name: value" pairs joined by "; ", recursing
            // through Show, so a local block's content area shows inside it. A null value becomes
            // "".
            return block != null ? string.Join("; ", block.Property.Select(p => p.Name + ": " + Show(p.Value))) : Convert.ToString(value);
        }

        private static string Encode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        private ContentResult Page(string title, string body)
        {
            // Title and body go into the page as raw HTML.
            return Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>" + title + "</title><style>body{font-family:sans-serif}th{text-align:left;padding-right:1em}</style></head><body><p><a href=\"/host\">Example host</a></p><h1>" +
                title + "</h1>" + body + "</body></html>", "text/html");
        }
    }
}
