/*
 * Collects content for translation from an editor form and stores one translation project row per
 * content item and target language. Index and Send both fill the view model through
 * InitializeViewModel. Send then builds the shared _translationProjectRows work list from the root
 * content, optional descendants, children of configured container types, and blocks found in
 * content areas, XHTML fragments and local blocks. UpdateRows turns that work list into dated
 * rows, one per language. The block scanners record BlockPlaceholders that tell where each
 * language-specific block sits in its parent. The work list lives in the controller instance, so
 * the helpers only work after Send has created it.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Personalization;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Settings;
using Aldalix.AutoConnect.Episerver11.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using EPiServer.Core.Html.StringParsing;
using Aldalix.AutoConnect.Episerver11.Extentions;

namespace Aldalix.AutoConnect.Episerver11.Controllers
{
    [RoutePrefix("Aldalix")]
    public class SendToTranslationController : Controller
    {
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(SendToTranslationController));
        private readonly IContentLoader _contentLoader;
        private readonly ITranslationDataService _translationDataService;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Work list of content ids for the current Send call. It is created in Send and grown by
        /// the scan helpers while Send iterates it, which is why those loops re-read Count or copy
        /// the ids first.
        /// </summary>
        private List<TranslationProjectRow> _translationProjectRows;
        /// <summary>
        /// Ids of blocks whose own content areas were already scanned. Add returns false for an id
        /// already present, so a block nested in itself, directly or through other blocks, is not
        /// scanned again.
        /// </summary>
        private readonly HashSet<string> _checkedBlocks = new HashSet<string>();
        private readonly IContentLanguageSettingsHandler _contentLanguageSettingsHandler;

        public SendToTranslationController()
        {
            _contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();
            _languageBranchRepository = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _contentLanguageSettingsHandler = ServiceLocator.Current.GetInstance<IContentLanguageSettingsHandler>();
            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            var profile = EPiServerProfile.Current;
            // The editor's profile language, when set, becomes the UI culture, so later lookups
            // that use the current UI culture follow it.
            if (!string.IsNullOrEmpty(profile?.Language))
            {
                Thread.CurrentThread.CurrentUICulture =
                     CultureInfo.GetCultureInfo(profile.Language);
            }
        }

        /// <summary>
        /// Only users in the CmsEditors or CmsAdmins roles reach the form; index is passed to the
        /// view unchanged.
        /// </summary>
        [Authorize(Roles = "CmsEditors, CmsAdmins")]
        [Route("SendToTranslation/Index")]
        public ActionResult Index(string contentId, int index = 1)
        {
            var model = new SendToTranslationViewModel
            {
                ContentId = contentId,
                Index = index
            };
            InitializeViewModel(model);
            return View(model);
        }

        /// <summary>
        /// Loads the content and fills the model's property list, language options and source
        /// language. Send calls it again on post, so the model's content and lists are rebuilt
        /// before validation.
        /// </summary>
        public void InitializeViewModel(SendToTranslationViewModel viewModel)
        {
            IContent content;
            var historyHeading = _localizationService.GetString("/Translations/ContentView/Articles");
            
            // On a first visit the working copy comes from the id query value, and ContentId is
            // overwritten with the plain content id. For example, id "42_7" gives ContentId "42",
            // replacing any value passed to Index. Posts that carry CurrentWorkingCopy skip this
            // branch.
            if (string.IsNullOrEmpty(viewModel.CurrentWorkingCopy))
            {
                var q = HttpContext.Request.QueryString;
                var parameter = q["id"];
                content = _contentLoader.Get<IContent>(new ContentReference(parameter));
                viewModel.CurrentLanguage = content.Property.LanguageBranch;
                viewModel.ContentId = content.ContentLink.ID.ToString();
                viewModel.CurrentWorkingCopy = parameter;
            }
            else
            {
                content = ContentHelper.GetContent(viewModel.CurrentWorkingCopy);
            }

            bool includeContentDesc = true;
            // SkipNameOnContentTypes is a comma-separated list of content type ids, such as
            // "12,15". Each entry must parse as an int, or int.Parse throws. A match passes false
            // to GetPropertyDefinitions.
            var noNameContentTypes = AldalixTranslationSettings.Instance.SkipNameOnContentTypes;
            if (!string.IsNullOrEmpty(noNameContentTypes))
            {
                var noNameContentTypeIds = noNameContentTypes.Split(',').Select(int.Parse).ToList();
                if (noNameContentTypeIds.Contains(content.ContentTypeID))
                {
                    includeContentDesc = false;
                }
            }
            var properties = content.GetPropertyDefinitions(includeContentDesc);
            // Languages configured on the content restrict the enabled branches; when none are
            // configured, every enabled branch is offered.
            var availableLanguages = _contentLanguageSettingsHandler.Get(content.ContentLink).Select(l => l.LanguageBranch).ToList();
            var languages = availableLanguages.Any()
                ? _languageBranchRepository.ListEnabled().Where(l => availableLanguages.Contains(l.LanguageID)).ToList()
                : _languageBranchRepository.ListEnabled().ToList();
               
            // First throws InvalidOperationException when the current language is not among these
            // languages, for example a branch that is disabled or not allowed for this content.
            var langSourceSelected = languages.First(l => l.LanguageID == viewModel.CurrentLanguage);

            // A posted-back source language is kept; only an empty one defaults to the content's
            // current branch.
            if (string.IsNullOrEmpty(viewModel.SourceLanguage))
            {
                viewModel.SourceLanguage = langSourceSelected.LanguageID;
            }
            viewModel.CurrentLanguageName = langSourceSelected.Name;
            viewModel.CurrentContent = content;
            viewModel.Properties = properties;
            viewModel.Languages = languages.Select(x => new SelectListItem
            {
                Selected = false,
                Text = x.Name,
                Value = x.LanguageID
            });
            viewModel.HistoryHeading = historyHeading;
            viewModel.IsCatalogContent = false;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "CmsEditors, CmsAdmins")]
        [Route("SendToTranslation/Send")]
        public ActionResult Send(SendToTranslationViewModel model)
        {
            InitializeViewModel(model);
            
            // Picking the source language as a target adds a model error and returns the form.
            // ChoosenLanguages must not be null here.
            if (model.ChoosenLanguages.Contains(model.SourceLanguage))
            {
                ModelState.AddModelError("MultipleLanguage", _localizationService.GetString("/Translations/ContentView/ErrorMessages/SameSourceAndTarget"));
            }

            if (!ModelState.IsValid)
            {      
                return View("Index", model);
            }

            // The root content is always the first work item, so model.SelectedProperties apply to
            // it alone.
            _translationProjectRows = new List<TranslationProjectRow>
            {                
                new TranslationProjectRow {ContentId = model.ContentId}     
            };

            if (model.IncludeChildren)
            {
                var contentRef = new ContentReference(model.ContentId);
                // GetDescendents yields references at every depth. They are added without a
                // duplicate check because the root is not among them.
                var children = _contentLoader.GetDescendents(contentRef).ToList();
                _translationProjectRows.AddRange(children.Select(c => new TranslationProjectRow {ContentId = c.ID.ToString()}));
            }

            // ContentId must be a plain integer here; a working-copy id such as "42_7" would make
            // int.Parse throw.
            var currentContent = _contentLoader.Get<IContent>(new ContentReference(int.Parse(model.ContentId)));
            var blockFolderSelected = AldalixTranslationSettings.Instance.SelectedContentTypes;
            if (!string.IsNullOrEmpty(blockFolderSelected))
            {
                var contentTypes = blockFolderSelected.Split(',').Select(int.Parse).ToList();

                // When the root's type is in SelectedContentTypes, its direct children join the
                // list unless already present, for example after IncludeChildren added them as
                // descendants.
                if (contentTypes.Contains(currentContent.ContentTypeID))
                {
                    var children = _contentLoader.GetChildren<IContent>(currentContent.ContentLink).ToList();
                    if (children.Any())
                    {
                        _translationProjectRows.AddRange(children.Where(c => _translationProjectRows.All(t => t.ContentId != c.ContentLink.ID.ToString()))
                            .Select(c => new TranslationProjectRow {ContentId = c.ContentLink.ID.ToString()}));
                    }                    
                }
            }
            
            var excludeTitles = AldalixTranslationSettings.Instance.SkipNameOnContentTypes;
            List<int> excludeContentTypeIds = new List<int>();
            if (!string.IsNullOrEmpty(excludeTitles))
            {
                excludeContentTypeIds = excludeTitles.Split(',').Select(int.Parse).ToList();
            }
            if (model.IncludeBlock)
            {
                // The ids are copied first because CheckForContentAreas appends block rows to
                // _translationProjectRows during the loop. Iterating the copy keeps this pass to
                // the rows present now, and nested blocks are reached through recursion instead.
                // Rows with no version in CurrentLanguage are not scanned.
                var distinctRows = _translationProjectRows.Select(t => t.ContentId).Distinct().ToList();
                foreach (var pageId in distinctRows)
                {
                    currentContent = ContentHelper.GetContent(pageId, model.CurrentLanguage);
                    if (currentContent != null)
                    {
                        CheckForContentAreas(currentContent);
                    }
                }
            }

            var projectRows = new List<TranslationProjectRow>();
            // First pass: project rows for everything gathered so far, starting at index 0.
            UpdateRows(model, projectRows, 0, excludeContentTypeIds);
            
            // Marks where the first pass stopped, so rows appended below by the XHTML and
            // local-block scans can be sent in a second pass.
            var existingProjectRows = _translationProjectRows.Count;
            // Count is re-read on every turn, so rows appended inside the loop are visited too,
            // and their own XHTML and local blocks are scanned in turn.
            for (int index = 0; index < _translationProjectRows.Count; index++)
            {
                var tr = _translationProjectRows[index];
                
                currentContent = ContentHelper.GetContent(tr.ContentId, model.CurrentLanguage);
                if (currentContent != null)
                {
                    // Same property choice as UpdateRows: the root uses the posted selection, and
                    // every other item uses all of its property definitions.
                    var includeContentDesc = !excludeContentTypeIds.Contains(currentContent.ContentTypeID);
                    var properties = currentContent.GetPropertyDefinitions(includeContentDesc);
                    List<string> selectedProperties = new List<string>();
                    if (tr.ContentId == model.ContentId)
                    {
                        selectedProperties = model.SelectedProperties;
                    }
                    else
                    {
                        if (properties.Any())
                        {
                            selectedProperties =
                                properties.Select(p => p.ID.ToString()).ToList();
                        }
                    }
                    // Only XHTML properties in the selection are searched for embedded content;
                    // with no definitions, this scan is skipped.
                    if (properties.Any())
                    {
                        CheckForXhtmlProperties(currentContent, 
                            properties.Where(p => selectedProperties.Contains(p.ID.ToString())).ToList());
                    }
                    // Local blocks are checked even when the content has no property definitions.
                    CheckForLocalBlocks(currentContent, selectedProperties);   
                }
            }
            // Runs only if the loop added items. For example, with 5 items in the first pass and 2
            // added, UpdateRows starts at index 5 and creates rows for just those 2.
            if (_translationProjectRows.Count > existingProjectRows)
            {
                UpdateRows(model, projectRows, existingProjectRows, excludeContentTypeIds);
            }
            
            // All project rows are saved in one call, and the editor is then sent to the history
            // view for the same working copy.
            _translationDataService.SaveTranslationProjectRows(projectRows);

            return RedirectToAction("Index", "ContentTranslationHistory", new
            {
                id = model.CurrentWorkingCopy
            });
        }

        /// <summary>
        /// Appends one project row per work item from startIndex and per chosen language, so 3
        /// items and 2 languages give 6 rows. Items with no version in CurrentLanguage give none.
        /// selectedContentTypes holds the SkipNameOnContentTypes ids, used in the same way as
        /// excludeContentTypeIds in Send.
        /// </summary>
        private void UpdateRows(SendToTranslationViewModel model, ICollection<TranslationProjectRow> projectRows, int startIndex,
            List<int> selectedContentTypes)
        {
            foreach (var tr in _translationProjectRows.Skip(startIndex))
            {
                var content = ContentHelper.GetContent(tr.ContentId, model.CurrentLanguage);
                if (content != null)
                {
                    List<string> selectedProperties = new List<string>();
                    if (tr.ContentId == model.ContentId)
                    {
                        selectedProperties = model.SelectedProperties;
                    }
                    else
                    {
                        var includeContentDesc = !selectedContentTypes.Contains(content.ContentTypeID);
                        var properties = content.GetPropertyDefinitions(includeContentDesc);
                        if (properties.Any())
                        {
                            selectedProperties = properties.Select(p => p.ID.ToString()).ToList();
                        }
                    }

                    foreach (var chosenLanguage in model.ChoosenLanguages)
                    {
                        // Every new row starts with status "marked", the local time and the
                        // signed-in user's name, and carries the placeholders gathered for its
                        // item.
                        var translation = new TranslationProjectRow
                        {
                            Date = DateTime.Now,
                            ContentId = tr.ContentId,
                            ContentType = content.ToTranslationType(),
                            ContentName = content.Name,
                            Properties = selectedProperties,
                            MasterLanguage = model.CurrentLanguage,                            
                            SourceLanguage = model.SourceLanguage,
                            Language = chosenLanguage,
                            Status = "marked",
                            User = User.Identity.Name,
                            BlockPlaceholders = tr.BlockPlaceholders
                        };
                        projectRows.Add(translation);
                    }
                }
            }
        }

        /// <summary>
        /// Looks inside selected, language-specific properties whose value is a block stored on the
        /// content itself. It registers the blocks in their language-specific content areas, using
        /// the inner area's property id as the placeholder and the outer block property's id as
        /// localBlockPropertyId.
        /// </summary>
        private void CheckForLocalBlocks(IContent content, List<string> selectedProperties)
        {
            var bdProps = content.Property.Where(p => selectedProperties.Contains(p.PropertyDefinitionID.ToString()) 
                && p.IsLanguageSpecific && p.Value is BlockData).ToList();
            foreach (var bdProp in bdProps)
            {
                var localBlockProperties = ((IContentData)bdProp.Value).Property.Where(bdp => bdp.IsLanguageSpecific
                    && bdp.Value is ContentArea).ToList();
                if (localBlockProperties.Any())
                {
                    foreach (var localBlockProp in localBlockProperties)
                    {
                        var contentArea = localBlockProp.Value as ContentArea;
                        if (contentArea?.Items != null)
                        {
                            // isLanguageSpecific is always true at this point, because the filter
                            // above kept only language-specific properties.
                            GetTranslationProjectRowsForContentArea(content.ContentLink.ID.ToString(), contentArea,
                                localBlockProp.IsLanguageSpecific,
                                localBlockProp.PropertyDefinitionID.ToString(), bdProp.PropertyDefinitionID.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every ContentArea property of the content, selected or not, so blocks in any area
        /// become work items. Only language-specific areas record placeholders.
        /// </summary>
        private void CheckForContentAreas(IContent content)
        {
            foreach (var prop in content.Property.Where(p => p.PropertyValueType == typeof(ContentArea)))
            {
                var contentArea = prop.Value as ContentArea;
                if (contentArea?.Items != null)
                {
                    GetTranslationProjectRowsForContentArea(content.ContentLink.ID.ToString(), contentArea, 
                        prop.IsLanguageSpecific, prop.PropertyDefinitionID.ToString());
                }
            }
        }

        /// <summary>
        /// Adds content embedded in selected XHTML properties, directly or inside personalized
        /// groups, as work items, and scans its content areas. The type checks are exact, so
        /// subclasses of these fragment types are not matched. Embedded items get no
        /// BlockPlaceholder, and items already in the list are not rescanned.
        /// </summary>
        private void CheckForXhtmlProperties(IContent content, List<PropertyDefinition> selectedProperties)
        {
            foreach (var prop in content.Property.Where(p => p.PropertyValueType == typeof(XhtmlString)))
            {
                if (selectedProperties.Select(p => p.ID).Contains(prop.PropertyDefinitionID))
                {
                    var xhtml = prop.Value as XhtmlString;
                    if (xhtml == null)
                    {
                        continue;
                    }
                    foreach (var fragment in xhtml.Fragments)
                    {
                        var type = fragment.GetType();
                        if (type == typeof(ContentFragment))
                        {
                            var contentFragment = (ContentFragment) fragment;
                            if (_translationProjectRows.All(t => t.ContentId != contentFragment.ContentLink.ID.ToString()))
                            {
                                _translationProjectRows.Add(new TranslationProjectRow
                                {
                                    ContentId = contentFragment.ContentLink.ID.ToString()
                                });
                                CheckForContentAreas(contentFragment.GetContent());
                            }
                        }
                        else if (type == typeof(PersonalizedContentFragment))
                        {
                            var personalizedFragment = (PersonalizedContentFragment) fragment;
                            foreach (var personFragment in personalizedFragment.Fragments)
                            {
                                if (personFragment.GetType() == typeof(ContentFragment))
                                {
                                    var contentFragment = (ContentFragment) personFragment;
                                    if (_translationProjectRows.All(t => t.ContentId != contentFragment.ContentLink.ID.ToString()))
                                    {
                                        _translationProjectRows.Add(new TranslationProjectRow
                                        {
                                            ContentId = contentFragment.ContentLink.ID.ToString()
                                        });
                                        CheckForContentAreas(contentFragment.GetContent());
                                    }
                                }
                            }
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Adds each block in the area to the work list once, reusing an existing row, and records
        /// its position when the area is language-specific. sortOrder counts only blocks: for
        /// [block A, page P, block B], A gets 0 and B gets 1. Pages and empty links are skipped.
        /// </summary>
        private void GetTranslationProjectRowsForContentArea(string parentContentId, ContentArea contentArea, 
                bool isLanguageSpecific, string placeholderId, string localBlockPropertyId = null)
        {
            var sortOrder = 0;
            foreach (var contentAreaItem in contentArea.Items)
            {
                IContent contentAreaContent;
                if (!ContentReference.IsNullOrEmpty(contentAreaItem.ContentLink))
                {
                    contentAreaContent = _contentLoader.Get<IContent>(contentAreaItem.ContentLink);
                    if (contentAreaContent is BlockData)
                    {
                        var isNew = false;
                        var translationProjectRow =
                            _translationProjectRows.FirstOrDefault(t => t.ContentId == contentAreaContent.ContentLink.ID.ToString());
                        if (translationProjectRow == null)
                        {
                            translationProjectRow = new TranslationProjectRow
                            {
                                ContentId = contentAreaContent.ContentLink.ID.ToString()
                            };
                            isNew = true;
                        }

                        if (isLanguageSpecific)
                        {
                            // A placeholder is added only when no identical parent, placeholder,
                            // local block and position exists. Rescanning the same area adds
                            // nothing, while the same block used twice in one area gets one
                            // placeholder per position.
                            if (!translationProjectRow.BlockPlaceholders.Any(bp => bp.ParentId == parentContentId
                                            && bp.PlaceholderId == placeholderId && bp.LocalBlockPropertyId == localBlockPropertyId
                                            && bp.SortOrder == sortOrder))
                            {
                                var blockPlaceholder = new BlockPlaceholder(parentContentId, placeholderId, localBlockPropertyId, sortOrder);
                                translationProjectRow.BlockPlaceholders.Add(blockPlaceholder);
                            }
                        }
                        // A new row joins the list only after its placeholder is set, so the
                        // lookup above cannot find a half-built row.
                        if (isNew)
                        {
                            _translationProjectRows.Add(translationProjectRow);
                        }
                        sortOrder++;

                        // The block's own content areas are scanned once per controller instance,
                        // and nested blocks get this block's id as their parent.
                        if (_checkedBlocks.Add(translationProjectRow.ContentId))
                        {
                            var content = _contentLoader.Get<IContent>(contentAreaContent.ContentLink);
                            CheckForContentAreas(content);
                        }
                    }
                }
            }
        }
    }
}
