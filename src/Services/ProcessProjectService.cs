/*
 * Imports a hub project's finished translations into the CMS. Download fetches and parses the
 * translated files. For each requested row it writes the texts into a writable target-language
 * branch of the master content, then saves or publishes that branch. It also places block rows
 * into their parents' content areas and collects edit links for the summary mail. The text keys
 * follow the scheme CreateAldalixProjects used on export, and WriteText and WriteValue reverse
 * that encoding. Row statuses are saved after the loop, and the project then takes the hub's
 * current status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Helper;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Models;
using Aldalix.AutoConnect.Core.Services;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Core.Xliff;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.Settings;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Episerver11.Extentions;

namespace Aldalix.AutoConnect.Episerver11.Services
{
    public class ProcessProjectService : IProcessProjectService
    {
        /// <summary>
        /// The format arguments are the edit URL, the master name, the target language and the name
        /// after "as"; that last one is the master's name until the import succeeds, and the
        /// translated name afterwards.
        /// </summary>
        private const string ContentLink = "<a href=\"{0}\">{1} - translates to {2} as {3}</a>";
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(ProcessProjectService));
        private readonly IContentRepository _contentRepository;
        private readonly LocalizationService _localizationService;
        private readonly IAldalixHubService _aldalixHubService;
        private readonly ITranslationDataService _translationDataService;
        private readonly IErrorMessageService _errorMessageService;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IList<LanguageBranch> _languageBranches;
        private readonly XliffReader _xliffReader;

        public ProcessProjectService()
        {
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
            _contentVersionRepository = ServiceLocator.Current.GetInstance<IContentVersionRepository>();
            var languageBranchRepository = ServiceLocator.Current
                .GetInstance<ILanguageBranchRepository>();
            _languageBranches = languageBranchRepository.ListEnabled();
            _xliffReader = new XliffReader(_log);

            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();

            var settings = AldalixTranslationSettings.Instance;
            _aldalixHubService = new AldalixHubService(settings.AldalixUrl, settings.ServiceName, settings.Username, settings.Password, _log);
        }

        /// <summary>
        /// Writes the hub's translations of the asked rows into their target language branches.
        /// Rows ticked Publish are published unless draftsOnly; the others are saved as drafts.
        /// Block rows come last, so that their parents' branches exist when a block is placed.
        /// </summary>
        public DownloadResult Download(TranslationProject project, List<string> contentIds, bool draftsOnly)
        {
            var result = new DownloadResult();
            // All of the project's translated files are fetched and parsed once, up front, and
            // rows are matched to them by content id.
            var translations = _xliffReader.Read(_aldalixHubService.GetTranslatedFiles(project.ZaltezaProjectId));
            var rows = _translationDataService.GetTranslationProjectRowsForProject(project.Id);
            // OrderBy on a bool sorts false before true, so rows without block placeholders are
            // imported first, and the stable sort keeps the stored order within each group.
            foreach (var row in rows.Where(r => contentIds.Contains(r.ContentId)).OrderBy(r => r.BlockPlaceholders.Any()))
            {
                // When the master is missing, the row is marked "missing" and listed by name and
                // id, for example "Teaser (42)", without an edit link.
                var master = ContentHelper.GetContent(row.ContentId, row.MasterLanguage);
                if (master == null)
                {
                    row.Status = "missing";
                    result.ErrorContent.Add($"{row.ContentName} ({row.ContentId})");
                    continue;
                }
                // The link is built before the try so that the catch can report it, and at this
                // point it shows the master's name twice.
                var link = string.Format(ContentLink, EditUrl(master.ContentLink, row.Language), master.Name, row.Language, master.Name);
                try
                {
                    // Translations are matched by content id only, with the first match taken.
                    var translation = translations.FirstOrDefault(t => t.ContentId == row.ContentId);
                    if (translation == null)
                    {
                        // Throwing sends the row to the catch, where it is listed as failed and
                        // keeps its earlier status.
                        throw new InvalidOperationException($"The hub sent no translation of content {row.ContentId}");
                    }
                    var content = GetWritableBranch(master, row.Language, project.CopyCultureSpecificValues);
                    foreach (var text in translation.Texts)
                    {
                        WriteText(content, master, text.Key, text.Value);
                    }
                    // The row is published only when it is ticked Publish and draftsOnly is false;
                    // for example, Publish=true with draftsOnly=true is saved as a draft.
                    var action = row.Publish && !draftsOnly ? SaveAction.Publish : SaveAction.Save;
                    // AccessLevel.NoAccess makes the repository skip the access check for the
                    // current user when saving.
                    var saved = _contentRepository.Save(content, action, AccessLevel.NoAccess);
                    // Each parent that receives a block is saved with this same action, so a
                    // published block goes into a published parent version.
                    foreach (var placeholder in row.BlockPlaceholders)
                    {
                        PlaceBlock(placeholder, master.ContentLink, row.Language, action);
                    }
                    link = string.Format(ContentLink, EditUrl(master.ContentLink, row.Language), master.Name, row.Language, content.Name);
                    if (action == SaveAction.Publish)
                    {
                        result.PublishedContent.Add(link);
                    }
                    else
                    {
                        // A saved draft is made the common draft, which is the version editors
                        // open for that branch.
                        _contentVersionRepository.SetCommonDraft(saved);
                        result.SavedContent.Add(link);
                    }
                    // Only a successful import sets the row to "closed"; failed rows keep their
                    // status.
                    row.Status = "closed";
                }
                catch (Exception ex)
                {
                    _log.AddLogentry(LogLevel.Error, $"Could not import content {row.ContentId} into {row.Language}", ex);
                    _errorMessageService.SaveErrorMessage($"Import of content {row.ContentId}", ex.Message, ex.StackTrace);
                    result.ErrorContent.Add(link);
                }
            }
            // All of the project's rows are saved here, including rows that were not requested.
            _translationDataService.SaveTranslationProjectRows(rows);

            // The project takes the hub's current status in lower case, along with the time of the
            // change; an empty status leaves the project unchanged.
            var hubStatus = _aldalixHubService.GetProject(project.ZaltezaProjectId).project.status;
            if (!string.IsNullOrEmpty(hubStatus))
            {
                project.Status = hubStatus.ToLower();
                project.StatusChanged = DateTime.Now;
                _translationDataService.SaveTranslationProject(project);
            }
            return result;
        }

        private static string EditUrl(ContentReference contentLink, string language)
        {
            // With no site URL, the null concatenates as empty, so only the relative edit path is
            // returned.
            return SiteDefinition.Current.SiteUrl?.ToString().TrimEnd('/') + PageEditing.GetEditUrlForLanguage(contentLink, language);
        }

        /// <summary>
        /// The existing target branch, or a new one that starts with the master's
        /// language-specific values when copyCultureSpecificValues is set.
        /// </summary>
        private IContent GetWritableBranch(IContent master, string language, bool copyCultureSpecificValues)
        {
            // The version part is dropped so that loading or branching works on the content item
            // rather than on one version.
            var contentLink = master.ContentLink.ToReferenceWithoutVersion();
            if (master.ExistingLanguages.Any(l => l.Name == language))
            {
                // Loaded content is read-only, so an existing branch is returned as a writable
                // clone that can be changed and saved.
                return (IContent)_contentRepository.Get<ContentData>(contentLink, new LanguageSelector(language)).CreateWritableClone();
            }
            var branch = (IContent)_contentRepository.CreateLanguageBranch<ContentData>(contentLink, new LanguageSelector(language));
            // A new branch otherwise starts from its default values; with the flag set, each
            // language-specific non-null master value is copied over first, and the translated
            // texts then overwrite their own properties.
            if (copyCultureSpecificValues)
            {
                var copy = ((ContentData)master).CreateWritableClone();
                foreach (var property in copy.Property.Where(p => p.IsLanguageSpecific && p.Value != null))
                {
                    branch.Property[property.Name].Value = property.Value;
                }
            }
            return branch;
        }

        /// <summary>
        /// Writes one translated text back the way CreateAldalixProjects read it: "-1" is the
        /// name, "BlockData-p-d" property d of the local block in property p, any other key a
        /// property definition id. Links and blocks start from the master's values.
        /// </summary>
        private static void WriteText(IContent content, IContent master, string key, string text)
        {
            if (key == "-1")
            {
                content.Name = text;
                return;
            }
            if (key.StartsWith("BlockData-"))
            {
                // Splitting "BlockData-12-34" on "-" gives {"BlockData","12","34"}, where 12 is
                // the block property on the content and 34 is the property inside the block.
                var ids = key.Split('-');
                var blockProperty = content.Property.First(p => p.PropertyDefinitionID == int.Parse(ids[1]));
                // A new branch may hold no block value yet, so the master's block is used as the
                // starting point and its untranslated properties are kept.
                var block = (BlockData)(blockProperty.Value ?? MasterValue(master, blockProperty.Name));
                WriteValue(block.Property.First(p => p.PropertyDefinitionID == int.Parse(ids[2])), null, text);
                // The changed block is assigned back to its property so that it is part of the
                // content that gets saved.
                blockProperty.Value = block;
                return;
            }
            // Plain keys are property definition ids; int.Parse or First throws on an unknown key,
            // and the row fails. The master's property of the same name is passed in for link
            // lists.
            var property = content.Property.First(p => p.PropertyDefinitionID == int.Parse(key));
            WriteValue(property, master.Property[property.Name], text);
        }

        private static object MasterValue(IContent master, string propertyName)
        {
            // The value is read from a writable clone of the master, so the target starts from the
            // master's value.
            return ((ContentData)master).CreateWritableClone().Property[propertyName].Value;
        }

        private static void WriteValue(PropertyData property, PropertyData masterProperty, string text)
        {
            if (property.PropertyValueType == typeof(string[]))
            {
                // This reverses the export's "|" join, so "a|b" becomes {"a","b"}.
                property.Value = text.Split('|');
            }
            else if (property.PropertyValueType == typeof(XhtmlString))
            {
                // The text is the edit string sent on export, so its markup becomes the new
                // XhtmlString.
                property.Value = new XhtmlString(text);
            }
            else if (property.PropertyValueType == typeof(LinkItemCollection))
            {
                // Links are rebuilt from the master's list, or from the property's own value when
                // no master property is given, as for block properties; hrefs always stay the
                // master's.
                var masterLinks = (LinkItemCollection)(masterProperty ?? property).Value;
                var texts = text.Split('|');
                var links = new LinkItemCollection();
                // The master's link count decides the result: surplus translated parts are
                // ignored, and links without a part keep the master's text and title; for example,
                // master [A, B] with text "X" gives [X, B].
                for (var i = 0; i < masterLinks.Count; i++)
                {
                    var link = new LinkItem { Href = masterLinks[i].Href, Text = masterLinks[i].Text, Title = masterLinks[i].Title };
                    if (i < texts.Length)
                    {
                        // A link with a title went out as "Text-Title".
                        var parts = string.IsNullOrEmpty(link.Title) ? new[] { texts[i] } : texts[i].Split(new[] { '-' }, 2);
                        // A count of 2 keeps any further dashes in the title, so "Start-Home-Page"
                        // gives Text "Start" and Title "Home-Page"; a link without a title takes
                        // the whole part as its text.
                        link.Text = parts[0];
                        link.Title = parts.Length > 1 ? parts[1] : link.Title;
                    }
                    links.Add(link);
                }
                property.Value = links;
            }
            else
            {
                // Any other property type is set to the plain translated string.
                property.Value = text;
            }
        }

        /// <summary>
        /// Puts a translated block into its parent's target branch, in the language-specific
        /// content area (on the parent, or in the parent's local block) at the block's position.
        /// </summary>
        private void PlaceBlock(BlockPlaceholder placeholder, ContentReference blockLink, string language, SaveAction action)
        {
            // If the parent cannot be found, the block is not placed and no error is raised.
            var parentMaster = ContentHelper.GetContent(placeholder.ParentId);
            if (parentMaster == null)
            {
                return;
            }
            // The parent's target branch is fetched or created without copying the master's
            // language-specific values.
            var parent = GetWritableBranch(parentMaster, language, false);
            IContentData holder = parent;
            // When the area sits inside a local block on the parent, that block is filled from the
            // master if it is empty, and it becomes the holder of the area.
            if (!string.IsNullOrEmpty(placeholder.LocalBlockPropertyId))
            {
                var localBlockProperty = parent.Property.First(p => p.PropertyDefinitionID == int.Parse(placeholder.LocalBlockPropertyId));
                localBlockProperty.Value = localBlockProperty.Value ?? MasterValue(parentMaster, localBlockProperty.Name);
                holder = (IContentData)localBlockProperty.Value;
            }
            var areaProperty = holder.Property.First(p => p.PropertyDefinitionID == int.Parse(placeholder.PlaceholderId));
            // A null value, or one that is not a ContentArea, starts a new empty area.
            var area = areaProperty.Value as ContentArea ?? new ContentArea();
            // A block whose ID is already in the area is not added again, and the parent is not
            // saved.
            if (area.Items.Any(i => i.ContentLink.ID == blockLink.ID))
            {
                return;
            }
            // Math.Min keeps the index within range; for example, SortOrder 5 in an area with two
            // items appends the block at index 2.
            area.Items.Insert(Math.Min(placeholder.SortOrder, area.Items.Count), new ContentAreaItem { ContentLink = blockLink.ToReferenceWithoutVersion() });
            areaProperty.Value = area;
            // The parent branch is saved with the block row's action, and each placeholder leads
            // to its own save.
            _contentRepository.Save(parent, action, AccessLevel.NoAccess);
        }
    }
}
