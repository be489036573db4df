/*
 * A scheduled job that turns each local translation project in status "marked" into a project on
 * the Aldalix hub. For every project it loads the master content of each stored row and flattens
 * the chosen properties into a key/value map. XliffWriter then builds XLIFF or HTML documents from
 * that map. All of a project's documents go to the hub in one CreateProject call, together with
 * the contact and ordering details. On success, the hub's id is stored on the project and its
 * rows, and both move to "open", the status TranslationProgress polls. A failing project is
 * logged, stored through the error-message service and reported, and the remaining projects still
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Helper;
using Aldalix.AutoConnect.Core.Services;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Core.Xliff;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.Settings;
using Aldalix.AutoConnect.Episerver11.Extentions;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Log;

namespace Aldalix.AutoConnect.Episerver11.ScheduledTask
{
    [ScheduledPlugIn(DisplayName = "Create Aldalix projects",
        LanguagePath = "/Translations/Plugin/CreateProjects",
        DefaultEnabled = true,
        InitialTime = "1.1:0:0",
        IntervalType = ScheduledIntervalType.Days,
        IntervalLength = 1,
        SortIndex = 110000)]
    public class CreateAldalixProjects : ScheduledJobBase
    {
        private readonly ITranslationDataService _translationDataService;
        private readonly IErrorMessageService _errorMessageService;
        private readonly IAldalixHubService _aldalixHubService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// _messages gathers successes and _errorMessages gathers failures for the job's result
        /// text; nothing clears them after the constructor.
        /// </summary>
        private readonly List<string> _messages;
        private readonly List<string> _errorMessages;
        /// <summary>
        /// The logger is created for the TranslationProgress type, so entries from this job carry
        /// that logger's name.
        /// </summary>
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(TranslationProgress));
        /// <summary>
        /// This holds the site URL without its trailing slash, or null when no site URL is set, in
        /// which case Execute returns before using it.
        /// </summary>
        private readonly string _baseUrl;

        public CreateAldalixProjects()
        {
            _localizationService =
                ServiceLocator.Current.GetInstance<LocalizationService>();

            var settings = AldalixTranslationSettings.Instance;
            // Each job instance builds its own hub client from the current settings, with the hub
            // URL, service name and credentials.
            _aldalixHubService = new AldalixHubService(settings.AldalixUrl, settings.ServiceName, settings.Username, settings.Password, _log);

            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();
            _messages = new List<string>();
            _errorMessages = new List<string>();
            _baseUrl = SiteDefinition.Current.SiteUrl?.ToString().TrimEnd('/');
        }

        public override string Execute()
        {
            // Without a site URL no edit links can be built, so the job returns a localized
            // message and processes nothing.
            if (SiteDefinition.Current.SiteUrl == null)
                return _localizationService.GetString("/Translations/TranslationProgress/MissingUrl");

            ProcessExistingProjects();

            // Success messages first, then error messages, all separated by "<br />".
            return string.Join("<br />", _messages.Concat(_errorMessages));
        }

        private void ProcessExistingProjects()
        {
            // Only projects in status "marked" are read; when there are none, the job reports "No
            // projects found" and stops.
            var projects = _translationDataService.GetTranslationProjectByStatus("marked", false);

            if (!projects.Any())
            {
                _messages.Add("No projects found");
                return;
            }

            _log.AddLogentry(LogLevel.Info, string.Format("Found {0} marked projects", projects.Count), null);
            foreach (var project in projects)
            {
                try
                {
                    // These are per-project accumulators: the target languages that produced a
                    // document, the writer's error messages, and the XLIFF and HTML documents to
                    // upload.
                    var validTargetLanguages = new List<string>();
                    var errorMessages = new List<string>();
                    var xliffData = new Dictionary<string, XDocument>();
                    var htmlData = new Dictionary<string, string>();

                    var projectRows =
                        _translationDataService.GetTranslationProjectRowsForProject(project.Id);

                    // The source language is taken from the first row only, falling back to its
                    // master language, and it is used for every row; First throws on a project
                    // with no rows, which the catch turns into an error for that project.
                    var sourceLanguage = projectRows.First().SourceLanguage;
                    if (string.IsNullOrEmpty(sourceLanguage))
                        sourceLanguage = projectRows.First().MasterLanguage;

                    foreach (var projectRow in projectRows)
                    {

                        // The content is loaded in the row's master language; a missing item is
                        // logged and stored, and the row is skipped without making the project
                        // fail.
                        var content = ContentHelper.GetContent(projectRow.ContentId, projectRow.MasterLanguage);

                        if (content == null)
                        {
                            _log.AddLogentry(LogLevel.Error, $"ProcessProjects - Content {projectRow.ContentId} was not found", null);
                            _errorMessageService.SaveErrorMessage($"ProcessProjects - Content {projectRow.ContentId} was not found",
                                                                  string.Empty,
                                                                  null);
                            continue;
                        }

                        var contentData = new Dictionary<string, string>();
                        // Property ids are strings: "-1" stands for the content name and any other
                        // id is a property definition id; the ContainsKey check skips repeated
                        // ids.
                        foreach (var propertyId in projectRow.Properties)
                        {
                            if (!contentData.ContainsKey(propertyId))
                            {
                                if (propertyId == "-1")
                                {
                                    contentData.Add(propertyId, content.Name);
                                }
                                else
                                {
                                    // First throws when no property has that definition id, and
                                    // int.Parse throws on a non-numeric id; either one fails the
                                    // whole project through the catch.
                                    var prop = content.Property.First(p => p.PropertyDefinitionID == int.Parse(propertyId));
                                    // Properties whose value is null are left out of the map, so
                                    // they are not sent for translation.
                                    if (prop.Value != null)
                                    {
                                        // A local block is expanded into one entry per block
                                        // property, keyed as
                                        // "BlockData-{propertyId}-{definitionId}"; for example,
                                        // property 34 inside block property 12 becomes
                                        // "BlockData-12-34".
                                        if (prop.Value is BlockData)
                                        {
                                            var blockData = (IContentData)prop.Value;
                                            foreach (var selectableProperty in blockData.GetPropertyDefinitions(false, false))
                                            {
                                                var property = blockData.Property.First(p => p.PropertyDefinitionID == selectableProperty.ID);

                                                // A string array is joined with "|", so {"a","b"} is
                                                // sent as "a|b", and
                                                // ProcessProjectService.WriteValue splits it back.
                                                var val = property.Value.ToString();
                                                if (property.PropertyValueType == typeof(string[]))
                                                {
                                                    var arr = (string[])property.Value;
                                                    val = string.Join("|", arr);
                                                }
                                                contentData.Add($"BlockData-{propertyId}-{selectableProperty.ID}", val);
                                            }
                                        }
                                        else if (prop.Value is LinkItemCollection)
                                        {
                                            // Each link becomes its Text, or "Text-Title" when it
                                            // has a title, and the links are joined with "|", for
                                            // example "Home-Start|Contact"; the import splits on
                                            // the first "-" to rebuild them.
                                            var links = prop.Value as LinkItemCollection;
                                            var strLinks = new List<string>();
                                            foreach (var linkItem in links)
                                            {
                                                strLinks.Add(!string.IsNullOrEmpty(linkItem.Title)
                                                    ? $"{linkItem.Text}-{linkItem.Title}"
                                                    : linkItem.Text);
                                            }

                                            contentData.Add(propertyId, string.Join("|", strLinks));
                                        }
                                        else
                                        {
                                            // Other values use ToString, except that string arrays
                                            // are joined with "|" and an XhtmlString uses its edit
                                            // string so that its markup is kept.
                                            var val = prop.Value.ToString();
                                            if (prop.PropertyValueType == typeof(string[]))
                                            {
                                                var arr = (string[])prop.Value;
                                                val = string.Join("|", arr);
                                            }
                                            else if (prop.PropertyValueType == typeof(XhtmlString))
                                            {
                                                val = ((XhtmlString)prop.Value).ToEditString();
                                            }
                                            contentData.Add(propertyId, val);
                                        }
                                    }
                                }
                            }
                        }

                        // This is the edit URL of the content in its target language, which is
                        // passed to the writer alongside the texts.
                        var url = _baseUrl + PageEditing.GetEditUrlForLanguage(new ContentReference(projectRow.ContentId),
                                                                                projectRow.Language);

                        // LanguageHelper maps the row's language to the target code. The writer
                        // returns an XLIFF document, HTML documents, or neither, and in the last
                        // case it supplies an error message.
                        var xliffDocument = new XliffWriter(_log).Create(sourceLanguage,
                                                                         LanguageHelper.GetMatchingTargetLanguageCode(projectRow.Language),
                                                                         projectRow.ContentId,
                                                                         contentData,
                                                                         AldalixTranslationSettings.Instance.AldalixXliffDebugPath,
                                                                         false,
                                                                         url);
                        // A row adds its language to the target list only when the writer produced
                        // at least one document; otherwise its error message is kept for the
                        // summary below.
                        if (xliffDocument.XliffDocument != null || xliffDocument.HtmlDocuments.Any())
                        {
                            if (!validTargetLanguages.Contains(projectRow.Language))
                                validTargetLanguages.Add(projectRow.Language);

                            if (xliffDocument.XliffDocument != null)
                            {
                                // XLIFF documents are keyed by content ID, so a second row of the
                                // same content replaces the first one's document.
                                xliffData[projectRow.ContentId] = xliffDocument.XliffDocument;
                            }

                            if (xliffDocument.HtmlDocuments.Any())
                            {
                                foreach (var htmlDocument in xliffDocument.HtmlDocuments)
                                {
                                    // A second row of the same content replaces the same HTML key.
                                    htmlData[htmlDocument.Key] = htmlDocument.Value;
                                }
                            }
                        }
                        else
                            errorMessages.Add(xliffDocument.ErrorMessage);
                    }

                    // The collected writer errors are stored only when no row produced any
                    // document, and the hub call below runs in either case.
                    if (!xliffData.Any() && !htmlData.Any())
                        _errorMessageService.SaveErrorMessage("Documents",
                                                              string.Join("<br />", errorMessages),
                                                              null);

                    var person = new PersonBase
                    {
                        email = project.ContactEmail,
                        id = project.ContactId,
                        name = project.ContactName,
                    };

                    // The hub answer carries either a new project id or an error message; the
                    // empty dictionary and the two nulls are passed for parameters this job leaves
                    // unset.
                    var projectResult = _aldalixHubService.CreateProject(xliffData,
                                                                          htmlData,
                                                                          new Dictionary<string, string>(),
                                                                          sourceLanguage,
                                                                          validTargetLanguages,
                                                                          project.Name,
                                                                          person,
                                                                          null,
                                                                          null,
                                                                          project.PriceProfile,
                                                                          project.Service,
                                                                          project.Specialization,
                                                                          project.DeliveryDate,
                                                                          project.Comment);

                    // An empty id means the hub did not create the project; the project keeps
                    // status "marked", so the next run selects it again.
                    if (string.IsNullOrEmpty(projectResult.ProjectId))
                    {
                        _errorMessageService.SaveErrorMessage("CreateProject", projectResult.ErrorMessage, null);
                        _errorMessages.Add($"Could not create project: {projectResult.ErrorMessage}");
                    }
                    else
                    {
                        // Storing the hub id and moving the project to "open" hands it over to
                        // TranslationProgress, which imports open projects once the hub closes
                        // them.
                        project.ZaltezaProjectId = projectResult.ProjectId;
                        project.Status = "open";
                        _translationDataService.SaveTranslationProject(project);

                        // Every row gets the hub id and the "open" status, including rows that
                        // were skipped because their content was missing.
                        foreach (var projectRow in projectRows)
                        {
                            projectRow.ZaltezaProjectId = projectResult.ProjectId;
                            projectRow.Status = "open";
                        }
                        _translationDataService.SaveTranslationProjectRows(projectRows);

                        _messages.Add($"Project created with id {projectResult.ProjectId}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception fails only the current project; it is logged, stored with its
                    // stack trace and reported, and the loop moves on to the next project.
                    _log.AddLogentry(LogLevel.Error, "Error while creating Aldalix project: ", ex);
                    _errorMessageService.SaveErrorMessage("Error while creating Aldalix project " + project.Name, ex.Message, ex.StackTrace);
                    _errorMessages.Add($"Error while creating Aldalix project: {ex.Message}");
                }
            }
        }
    }
}
