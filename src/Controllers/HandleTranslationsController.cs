/*
 * An EPiServer admin-menu MVC controller for managing translation rows and the projects they are
 * sent out in. Rows are fetched with Guid.Empty as their project id until CreateProject groups the
 * selected ones by source language and SaveProject gives each group its own project. Checkbox
 * state for "select" and "publish" is kept per browser session in CacheManager, under keys built
 * from the session id plus "_SelectedIds" or "_PublishIds". The GET endpoints Select, SelectAll,
 * Publish and PublishAll edit those lists, and InitializeViewModel reads them back. HandleProject
 * downloads, publishes, cancels or archives an existing project, and every POST action then
 * rebuilds the model through InitializeViewModel and renders the Index view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Mvc;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Entities.Hub;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.Services;
using Aldalix.AutoConnect.Episerver11.Settings;
using Aldalix.AutoConnect.Episerver11.ViewModels;
using Aldalix.AutoConnect.Core.Services;
using LogInitializer = Aldalix.AutoConnect.Episerver11.Log.LogInitializer;

namespace Aldalix.AutoConnect.Episerver11.Controllers
{
    /// <summary>
    /// The plug-in Url matches the Index route formed by this prefix, and the Authorize attribute
    /// limits every action to users in the CmsAdmins role.
    /// </summary>
    [RoutePrefix("Aldalix")]
    [GuiPlugIn(Area = PlugInArea.AdminMenu, Url = "/Aldalix/HandleTranslations/Index", DisplayName = "Handle Aldalix Translations", LanguagePath = "/Translations/Plugin")]
    [Authorize(Roles = "CmsAdmins")]
    public class HandleTranslationsController : Controller
    {
        /// <summary>
        /// Projects shown per page on the project tab; page 3 skips (3 - 1) * 10 = 20 projects and
        /// takes the next 10.
        /// </summary>
        private const int PageSize = 10;

        /// <summary>
        /// Unassigned rows shown per page for the selected language; contentPageIndex 2 skips 100
        /// rows and takes the next 100.
        /// </summary>
        private const int ContentPageSize = 100;

        private readonly ITranslationDataService _translationDataService;
        private readonly IErrorMessageService _errorMessageService;
        private readonly AldalixHubService _aldalixHubService;
        private readonly IMailService _mailService;
        private readonly IProcessProjectService _processProjectService;

        private readonly LocalizationService _localizationService;

        private readonly ILanguageBranchRepository _languageBranchRepository;

        /// <summary>
        /// Enabled language branches listed once in the constructor; HandleProject looks up each
        /// row's master language in this snapshot.
        /// </summary>
        private readonly IList<LanguageBranch> _languageBranches; 

        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(HandleTranslationsController));

        private readonly IContentRepository _contentRepository;

        private readonly IContentVersionRepository _contentVersionRepository;

        /// <summary>
        /// Services are resolved through ServiceLocator, and the hub client is created from the
        /// URL, service name and credentials in AldalixTranslationSettings.
        /// </summary>
        public HandleTranslationsController()
        {
            _processProjectService = new ProcessProjectService();
            _mailService = new MailService();
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();
            _languageBranchRepository = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
            _languageBranches = _languageBranchRepository.ListEnabled();
            _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
            _contentVersionRepository = ServiceLocator.Current.GetInstance<IContentVersionRepository>();
            var settings = AldalixTranslationSettings.Instance;
            _aldalixHubService = new AldalixHubService(settings.AldalixUrl, settings.ServiceName, settings.Username, settings.Password, _log);

            // Set UI culture to the language of the current user's profile
            var profile = EPiServer.Personalization.EPiServerProfile.Current;

            // The UI culture changes only when the profile exists and has a non-empty language;
            // CultureInfo.GetCultureInfo throws for a name .NET does not recognise.
            if (!string.IsNullOrEmpty(profile?.Language))
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(profile.Language);
            }

        }

        /// <summary>
        /// A request with clearCache=true drops the session's select and publish lists before the
        /// model reads them.
        /// </summary>
        [Route("HandleTranslations/Index")]
        public ActionResult Index(int contentPageIndex = 1, int pageIndex = 0, string status = "open", string selectedLanguage = "", bool? showArchived = null, bool clearCache = false)
        {
            HandleTranslationsViewModel model = new HandleTranslationsViewModel() { Status = status, SelectedLanguage = selectedLanguage };
            if (clearCache)
            {
                ClearCache();
            }

            InitializeViewModel(model, contentPageIndex, pageIndex, status, showArchived);

            return View("Index", model);
        }

        /// <summary>
        /// Both keys include the session id, so each session keeps its own lists and clearing them
        /// leaves other sessions untouched.
        /// </summary>
        private void ClearCache()
        {
            CacheManager.Remove(Session.SessionID + "_PublishIds");
            CacheManager.Remove(Session.SessionID + "_SelectedIds");
        }

        /// <summary>
        /// Fills the model from three sources: hub lookups (connection state, contacts,
        /// specializations, services), one page of projects for the given status, and one content
        /// page of unassigned rows for the selected language. It also restores the cached checkbox
        /// lists.
        /// </summary>
        public void InitializeViewModel(HandleTranslationsViewModel model, int contentPageIndex, int pageIndex, string status = "", bool? showArchived = null)
        {
            model.IsConnected = _aldalixHubService.IsConnected(AldalixTranslationSettings.Instance.CustomerNr);
            model.LanguageBranches = _languageBranchRepository.ListEnabled().ToList();
            model.AvailableContactPersons = GetAvailableContactPersons();
            model.AvailableSpecializations = GetAvailableSpecializations();
            model.AvailableServices = GetAvailableServices();
            model.PageSize = PageSize;
            model.ContentPageSize = ContentPageSize;
            // The project tab opens when a project page was requested or the archive flag was sent
            // at all. For example, pageIndex 2 gives true, while pageIndex 0 with showArchived
            // null gives false.
            model.ShowProjectTab = pageIndex > 0 || showArchived.HasValue;
            model.ShowArchived = showArchived ?? false;
            if (model.ShowArchived)
            {
                // In archive mode the status filter is emptied, so GetTranslationProjectByStatus
                // receives "" together with the archived flag.
                status = string.Empty;
            }

            if (string.IsNullOrEmpty(model.SelectedLanguage))
            {
                model.SelectedLanguage = string.Empty;
            }

            // An unset delivery date becomes today plus DefaultDeliveryTime days. When that
            // setting is 0 or negative, 14 days are used instead.
            if (model.DeliveryDate == DateTime.MinValue)
            {
                model.DeliveryDate = DateTime.Now.AddDays(AldalixTranslationSettings.Instance.DefaultDeliveryTime > 0 ? AldalixTranslationSettings.Instance.DefaultDeliveryTime : 14);
            }

            // Page 0 and negative pages become page 1, which makes the Skip below (1 - 1) * 10 =
            // 0.
            pageIndex = pageIndex > 0 ? pageIndex : 1;

            var projects = _translationDataService.GetTranslationProjectByStatus(status, model.ShowArchived).OrderByDescending(p => p.Date).ToList();

            // The count is taken before paging, so the view sees the total number of projects and
            // not just the 10 on this page.
            model.ProjectCount = projects.Count;

            projects = projects.Skip((pageIndex - 1) * PageSize)
                .Take(PageSize)
                .ToList();
            foreach (var project in projects)
            {
                // Projects without a stored service display the configured service name. This
                // assignment only changes the loaded object and is not saved here.
                if (string.IsNullOrEmpty(project.Service))
                {
                    project.Service = AldalixTranslationSettings.Instance.ServiceName;
                }
                List<TranslationProjectRow> translationRows = _translationDataService.GetTranslationProjectRowsForProject(project.Id);
                model.ProjectTranslationRows.Add(project.Id, translationRows);
            }

            model.ContentPageIndex = contentPageIndex;
            model.PageIndex = pageIndex;
            model.Projects = projects;
            // Rows without a project are the ones listed for assignment and counted per language.
            List<TranslationProjectRow> allRows = _translationDataService.GetTranslationProjectRowsForProject(Guid.Empty);
            model.AllTranslationRows = allRows;
            if (model.AllTranslationRows.Any())
            {
                // If no language was chosen, or the chosen one has no unassigned rows, the first
                // row's language is used. For example, "sv" with rows only in "de" switches to
                // "de".
                if (string.IsNullOrEmpty(model.SelectedLanguage) || !allRows.Select(t => t.Language).Contains(model.SelectedLanguage))
                {
                    model.SelectedLanguage = allRows.First().Language;
                }
            }

            // One count per target language among the unassigned rows, e.g. 120 "de" rows and 5
            // "fr" rows give { de: 120, fr: 5 }.
            foreach (var translationRow in allRows.GroupBy(t => t.Language))
            {
                model.TranslationsRowsCount.Add(translationRow.Key, translationRow.Count());
            }
            // With no unassigned rows, the dictionary still gets one entry: the selected language,
            // which may be "", with a count of 0.
            if (model.TranslationsRowsCount.Count == 0)
            {
                model.TranslationsRowsCount.Add(model.SelectedLanguage, 0);
            }

            // Content paging works like project paging, but contentPageIndex is used as given.
            // Index 1 skips 0 rows and index 3 skips 200.
            int skip = ContentPageSize * (contentPageIndex - 1);
            int take = ContentPageSize;
            model.TranslationRows = allRows.Where(t => t.Language == model.SelectedLanguage)
                .Skip(skip)
                .Take(take)
                .ToList();
            // Holds every row for the language, unpaged, next to the paged TranslationRows above.
            model.AllTranslationRowsByLanguage = allRows.Where(tr => tr.Language == model.SelectedLanguage).ToList();
            // A missing cache entry gives an empty list, so a new session starts with nothing
            // selected or marked for publishing.
            model.PublishIds = (List<string>)CacheManager.Get(Session.SessionID + "_PublishIds") ?? new List<string>();
            model.SelectedIds = (List<string>)CacheManager.Get(Session.SessionID + "_SelectedIds") ?? new List<string>();
        }

        /// <summary>
        /// Replaces the session's publish list. The list is cleared in every case, and with
        /// add=true it is refilled with the ids of all unassigned rows from sourceLanguage to
        /// language. With add=false it stays empty. The response body is plain "OK".
        /// </summary>
        [HttpGet]
        [Route("HandleTranslations/PublishAll")]
        public ActionResult PublishAll(string sourceLanguage, string language, bool add)
        {
            List<string> publishIds = (List<string>)CacheManager.Get(Session.SessionID + "_PublishIds") ?? new List<string>();
            publishIds.Clear();
            if (add)
            {
                List<TranslationProjectRow> allRows = _translationDataService.GetTranslationProjectRowsForProject(Guid.Empty);
                publishIds.AddRange(allRows.Where(t => t.SourceLanguage == sourceLanguage && t.Language == language).Select(t => t.Id.ToString()));
            }

            // Re-inserting under the same key stores the list even when the cache had no entry and
            // a new list was created above.
            CacheManager.Insert(Session.SessionID + "_PublishIds", publishIds);
            return Content("OK");
        }

        /// <summary>
        /// Does the same as PublishAll for the selection list, which CreateProject reads to decide
        /// which rows go into a project.
        /// </summary>
        [HttpGet]
        [Route("HandleTranslations/SelectAll")]
        public ActionResult SelectAll(string sourceLanguage, string language, bool add)
        {
            List<string> selectIds = (List<string>)CacheManager.Get(Session.SessionID + "_SelectedIds") ?? new List<string>();
            selectIds.Clear();
            if (add)
            {
                List<TranslationProjectRow> allRows = _translationDataService.GetTranslationProjectRowsForProject(Guid.Empty);
                selectIds.AddRange(allRows.Where(t => t.SourceLanguage == sourceLanguage && t.Language == language).Select(t => t.Id.ToString()));
            }

            CacheManager.Insert(Session.SessionID + "_SelectedIds", selectIds);
            return Content("OK");
        }

        /// <summary>
        /// Adds or removes one row id in the selection list. Adding an id that is already present
        /// stores it twice, and Remove deletes only its first occurrence.
        /// </summary>
        [HttpGet]
        [Route("HandleTranslations/Select")]
        public ActionResult Select(string id, bool add)
        {
            List<string> projectRows = (List<string>)CacheManager.Get(Session.SessionID + "_SelectedIds") ?? new List<string>();
            if (add)
            {
                projectRows.Add(id);
            }
            else
            {
                projectRows.Remove(id);
            }

            CacheManager.Insert(Session.SessionID + "_SelectedIds", projectRows);

            return Content("OK");
        }

        /// <summary>
        /// Adds or removes one row id in the publish list. SaveProject copies this membership into
        /// each row's Publish flag.
        /// </summary>
        [HttpGet]
        [Route("HandleTranslations/Publish")]
        public ActionResult Publish(string id, bool add)
        {
            List<string> projectRows = (List<string>)CacheManager.Get(Session.SessionID + "_PublishIds") ?? new List<string>();
            if (add)
            {
                projectRows.Add(id);
            }
            else
            {
                projectRows.Remove(id);
            }

            CacheManager.Insert(Session.SessionID + "_PublishIds", projectRows);

            return Content("OK");
        }

        /// <summary>
        /// A non-empty deleteAll deletes every unassigned row. ModelState is cleared first, so
        /// binding errors from the posted form are not shown. Otherwise a project is built from the
        /// session's selected ids.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Route("HandleTranslations/CreateProject")]
        public ActionResult CreateProject(HandleTranslationsViewModel viewModel, string deleteAll)
        {
            if (!string.IsNullOrEmpty(deleteAll))
            {
                ModelState.Clear();
                List<TranslationProjectRow> allRows = _translationDataService.GetTranslationProjectRowsForProject(Guid.Empty);
                _translationDataService.DeleteTranslationRows(allRows.Select(t => t.Id).ToList());
            }
            else
            {
                List<string> ids = (List<string>)CacheManager.Get(Session.SessionID + "_SelectedIds") ?? new List<string>();
                if (ids.Any())
                {
                    List<TranslationProjectRow> selectedRows = new List<TranslationProjectRow>();
                    List<TranslationProjectRow> allRows = _translationDataService.GetTranslationProjectRowsForProject(Guid.Empty);
                    foreach (string id in ids)
                    {
                        // Guid.Parse throws on an id that is not a GUID. A valid id with no
                        // matching unassigned row, such as a row already removed, is skipped.
                        var row = allRows.FirstOrDefault(x => x.Id == Guid.Parse(id));
                        if (row != null)
                        {
                            selectedRows.Add(row);
                        }
                    }

                    // All selected rows must share one target language and one master language.
                    // For example, selecting rows for "de" and "fr" adds an error and creates no
                    // project. Differing source languages are allowed and are split by the
                    // grouping below.
                    if (selectedRows.Select(t => t.Language).Distinct().Count() > 1 || selectedRows.Select(t => t.MasterLanguage).Distinct().Count() > 1)
                    {
                        ModelState.AddModelError("MultipleLanguage", _localizationService.GetString("/Translations/Plugin/Error/MultipleLanguage"));
                    }

                    // IsValid also reflects binding errors of the posted viewModel, so those stop
                    // project creation just as the language check does.
                    if (ModelState.IsValid)
                    {
                        // One project is created per source language. The cache is cleared once
                        // every group has read its publish ids in SaveProject.
                        var saved = false;
                        foreach (var translations in selectedRows.GroupBy(t => t.SourceLanguage))
                        {
                            // Each group gets its own project and its own errors. A failed group
                            // adds its messages under keys SaveProject_0, SaveProject_1 and so on,
                            // and does not stop the groups that follow.
                            List<string> errors = SaveProject(viewModel, translations.ToList());
                            if (errors.Any())
                            {
                                for (int i = 0; i < errors.Count; i++)
                                {
                                    ModelState.AddModelError("SaveProject_" + i, errors[i]);
                                    _errorMessageService.SaveErrorMessage("SaveProject", errors[i], null);
                                }
                            }
                            else
                            {
                                saved = true;
                            }
                        }
                        // The session lists are cleared only if at least one group was saved. If
                        // every group failed, the selections stay for another attempt.
                        if (saved)
                        {
                            ClearCache();
                        }
                    }
                }
            }

            // The page is rebuilt on content page 1 and project page 1, keeping the language and
            // form values of the posted model.
            InitializeViewModel(viewModel, 1, 0);
            return View("Index", viewModel);
        }

        /// <summary>
        /// The first non-null submit value decides the action, checked in this order: download,
        /// publish, cancel, archive. Download and publish also need downloadContent. An unknown
        /// projectId skips every action and only re-renders the page.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Route("HandleTranslations/HandleProject")]
        public ActionResult HandleProject(Guid projectId, string download, string cancel, string archive, string publish, List<string> downloadContent, string status, int pageIndex)
        {
            TranslationProject project = _translationDataService.GetTranslationProject(projectId);
            if (project != null)
            {
                if (download != null && downloadContent != null)
                {
                    try
                    {
                        // Download errors are caught below. They become a model error, a log entry
                        // and a stored error message.
                        _processProjectService.Download(project, downloadContent, true);
                        TempData["Status"] = _localizationService.GetString("/Translations/Plugin/Messages/DownloadComplete");
                    }
                    catch (Exception e)
                    {
                        ModelState.AddModelError("DownloadError", _localizationService.GetString("/Translations/Plugin/Error/CouldNotDownload"));
                        _log.AddLogentry(LogLevel.Error, "", e);
                        _errorMessageService.SaveErrorMessage("DownloadError", e.Message, e.StackTrace);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(publish) && downloadContent != null)
                {
                    try
                    {
                        HubProjectResponse hubProject = _aldalixHubService.GetProject(project.ZaltezaProjectId);
                        var published = false;

                        // Publishing only proceeds when the hub knows the project, meaning it has
                        // an idNumber, and reports it as closed, with or without errors. Otherwise
                        // nothing is published and the publish error is shown.
                        if (downloadContent.Any() && !string.IsNullOrEmpty(hubProject.project.idNumber))
                        {
                            // Lower-casing makes the comparison case-insensitive, so "Closed" and
                            // "ClosedWithErrors" both match.
                            string projectStatus = hubProject.project.status.ToLower();

                            if (projectStatus == "closed" || projectStatus == "closedwitherrors")
                            {
                                // The success message depends only on the hub status. It appears
                                // even if none of the content ids matches a row or loads.
                                published = true;
                                List<TranslationProjectRow> translationProjectRows = _translationDataService.GetTranslationProjectRowsForProject(project.Id);
                                foreach (string contentId in downloadContent)
                                {
                                    // Each content id is matched to this project's row, and the
                                    // content is read in the row's master language. Ids without a
                                    // row, an enabled branch or content are passed over without a
                                    // message.
                                    var row = translationProjectRows.FirstOrDefault(pr => pr.ContentId == contentId);
                                    if (row != null)
                                    {
                                        LanguageBranch languageBranch = _languageBranches.FirstOrDefault(l => l.LanguageID == row.MasterLanguage);
                                        if (languageBranch != null)
                                        {
                                            IContent content = ContentHelper.GetContent(contentId, languageBranch.LanguageID);
                                            if (content != null)
                                            {
                                                var language = row.Language;
                                                // If the content already has the target language,
                                                // that version is loaded; otherwise a new language
                                                // branch is created. Either way it is cloned,
                                                // because instances from the repository are
                                                // read-only. An example is a page in "en" published
                                                // to a row whose Language is "de".
                                                IContent writableContent = (IContent)(content.ExistingLanguages.Any(x => x.Name == language) ?
                                                _contentRepository.Get<ContentData>(content.ContentLink, new LanguageSelector(language))
                                                :
                                                _contentRepository.CreateLanguageBranch<ContentData>(content.ContentLink, new LanguageSelector(language))).CreateWritableClone();
                                                // AccessLevel.NoAccess is passed as the required
                                                // access level, so publishing does not check the
                                                // current user's rights on the content.
                                                _contentRepository.Publish(writableContent, AccessLevel.NoAccess);
                                                // Makes the version just published the common draft
                                                // for that language branch.
                                                _contentVersionRepository.SetCommonDraft(writableContent.ContentLink);

                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (published)
                            TempData["Status"] = _localizationService.GetString("/Translations/Plugin/Messages/PublishComplete");
                        else
                            ModelState.AddModelError("PublishError", _localizationService.GetString("/Translations/Plugin/Error/CouldNotPublish"));

                    }
                    catch (Exception e)
                    {
                        ModelState.AddModelError("PublishError", _localizationService.GetString("/Translations/Plugin/Error/CouldNotPublish"));
                        _log.AddLogentry(LogLevel.Error, "", e);
                        _errorMessageService.SaveErrorMessage("PublishError", e.Message, e.StackTrace);
                    }
                }
                else if (cancel != null)
                {
                    try
                    {
                        // The PM responsible and the sales person are collected as recipients.
                        // Either one is left out when its contact or email is missing, so the
                        // joined list may be empty.
                        ContactPersons contacts = _aldalixHubService.GetCustomerSalesPersons(AldalixTranslationSettings.Instance.CustomerNr);
                        List<string> emails = new List<string>();
                        if (contacts.pmResponsible?.contact != null && !string.IsNullOrEmpty(contacts.pmResponsible.contact.email))
                        {
                            emails.Add(contacts.pmResponsible.contact.email);
                        }

                        if (contacts.salesPerson?.contact != null && !string.IsNullOrEmpty(contacts.salesPerson.contact.email))
                        {
                            emails.Add(contacts.salesPerson.contact.email);
                        }

                        // Whether to send mail is decided before the status changes: only a
                        // project that was "open" (case-insensitive) sends a cancellation notice.
                        bool send = project.Status.ToLower() == "open";
                        project.Status = "cancelled";
                        // The project and all its rows are saved as cancelled before the mail goes
                        // out. A failed mail therefore only changes the status message and does
                        // not undo the cancellation.
                        _translationDataService.SaveTranslationProject(project);
                        List<TranslationProjectRow> rows = _translationDataService.GetTranslationProjectRowsForProject(project.Id);
                        foreach (var row in rows)
                        {
                            row.Status = "cancelled";
                        }

                        _translationDataService.SaveTranslationProjectRows(rows);
                        if (send)
                        {
                            try
                            {
                                StringBuilder sb = new StringBuilder();
                                // Placeholder {0} receives the hub project id and {1} the name of
                                // the cancelling user.
                                sb.Append("<p>" + string.Format(_localizationService.GetString("/Translations/Plugin/Messages/ProjectCancelled"), project.ZaltezaProjectId, User.Identity.Name) + "<p>");
                                _mailService.Send(_localizationService.GetString("/Translations/Plugin/ProjectCancelled"), sb.ToString(), string.Join(",", emails));
                                TempData["Status"] = _localizationService.GetString("/Translations/Plugin/Messages/CancellationComplete");
                            }
                            catch (Exception e)
                            {
                                _log.AddLogentry(LogLevel.Error, "", e);
                                TempData["Status"] = _localizationService.GetString("/Translations/Plugin/Error/CouldNotCancelEmail");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _log.AddLogentry(LogLevel.Error, "", e);
                        ModelState.AddModelError("CancelError", _localizationService.GetString("/Translations/Plugin/Error/CouldNotCancel"));
                        _errorMessageService.SaveErrorMessage("CancelError", e.Message, e.StackTrace);
                    }
                }
                else if (archive != null)
                {
                    // Archiving only changes the status. An exception from the save is not caught
                    // here.
                    project.Status = "archived";
                    _translationDataService.SaveTranslationProject(project);
                }
            }

            // A new model is built instead of the posted one, so the language filter is reset. The
            // posted project page is kept, the project tab is forced open, and the handled
            // project's hub id is passed as CurrentProject.
            HandleTranslationsViewModel viewModel = new HandleTranslationsViewModel();
            InitializeViewModel(viewModel, 1, pageIndex);
            viewModel.ShowProjectTab = true;
            if (project != null)
            {
                viewModel.CurrentProject = project.ZaltezaProjectId;
            }

            return View("Index", viewModel);
        }

        /// <summary>
        /// Creates one project in status "marked" from the form values and moves the given rows
        /// into it. It returns error messages, and an empty list means success. Any exception is
        /// logged, stored and returned as a single "SaveProject: ..." message.
        /// </summary>
        public List<string> SaveProject(HandleTranslationsViewModel model, List<TranslationProjectRow> translationRows)
        {
            try
            {
                List<string> ids = (List<string>)CacheManager.Get(Session.SessionID + "_PublishIds") ?? new List<string>();
                // The contact value has the form name;email;id, as built in
                // GetAvailableContactPersons. For example, "name;mail;42" gives ContactName
                // "name", ContactEmail "mail" and ContactId 42. An id that is missing or not
                // numeric throws and is reported as an error.
                string[] contactValues = model.SelectedContactPerson.Split(';');
                List<TranslationProjectRow> rows = new List<TranslationProjectRow>();
                TranslationProject project = new TranslationProject()
                {
                    Name = model.Name,
                    Date = DateTime.Now,
                    Status = "marked",
                    StatusChanged = DateTime.Now,
                    User = User.Identity.Name,
                    DeliveryDate = model.DeliveryDate,
                    Service = model.SelectedService,
                    Specialization = model.SelectedSpecialization,
                    PriceProfile = AldalixTranslationSettings.Instance.DefaultPriceProfile,
                    Comment = model.Comment,
                    ContactId = int.Parse(contactValues[2]),
                    ContactName = contactValues[0],
                    ContactEmail = contactValues[1],
                    CopyCultureSpecificValues = model.CopyCultureSpecificValues
                };
                // The project is saved before the rows, which then take project.Id. An exception
                // after this point leaves the project stored without its rows.
                _translationDataService.SaveTranslationProject(project);
                foreach (var projectRow in translationRows)
                {
                    projectRow.ProjectId = project.Id;
                    // A row is marked for publishing exactly when its id is in the session publish
                    // list. The comparison uses the same Guid string form that PublishAll stores.
                    projectRow.Publish = ids.Any(p => p == projectRow.Id.ToString());
                    rows.Add(projectRow);
                }

                _translationDataService.SaveTranslationProjectRows(rows);
                TempData["Status"] = _localizationService.GetString("/Translations/Plugin/Messages/ProjectCreated");
            }
            catch (Exception e)
            {
                _log.AddLogentry(LogLevel.Error, "Could not save project and project rows", e);
                _errorMessageService.SaveErrorMessage("SaveProject", e.Message, e.StackTrace);
                return new List<string> { "SaveProject: " + e.Message };
            }

            return new List<string>();
        }

        /// <summary>
        /// Deletes one unassigned row. An id that is not a GUID, or a failed delete, is caught,
        /// logged and shown as a delete error. The page is then rebuilt with the same language and
        /// content page.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Route("HandleTranslations/Remove")]
        public ActionResult Remove(string id, int contentPageIndex, string selectedLanguage)
        {
            try
            {
                List<Guid> ids = new List<Guid> { Guid.Parse(id) };
                _translationDataService.DeleteTranslationRows(ids);
            }
            catch (Exception e)
            {
                _log.AddLogentry(LogLevel.Error, e.Message, null);
                ModelState.AddModelError("DeleteError", _localizationService.GetString("/Translations/Plugin/Error/CouldNotDelete"));
                _errorMessageService.SaveErrorMessage("Remove", e.Message, e.StackTrace);
            }

            HandleTranslationsViewModel viewModel = new HandleTranslationsViewModel { SelectedLanguage = selectedLanguage };
            InitializeViewModel(viewModel, contentPageIndex, 0);
            return View("Index", viewModel);
        }

        private List<SelectListItem> GetAvailableContactPersons()
        {
            // Options are sorted by name. The value packs name, email and id separated by ';',
            // which SaveProject splits by position.
            return _aldalixHubService.GetCustomerContactPersons(AldalixTranslationSettings.Instance.CustomerNr).persons.OrderBy(p => p.name).Select(p => new SelectListItem { Text = p.name, Value = $"{p.name};{p.email};{p.id}" }).ToList();
        }

        private List<SelectListItem> GetAvailableSpecializations()
        {
            // The option whose name equals the configured Specialization is preselected. The value
            // is the specialization name and the text is its localized name.
            return _aldalixHubService.GetSpecializations().Select(s => new SelectListItem { Text = s.localizedname, Value = s.name, Selected = s.name == AldalixTranslationSettings.Instance.Specialization }).ToList();
        }

        private List<SelectListItem> GetAvailableServices()
        {
            // Services are sorted by name and use the id as the value. The option whose name
            // equals the configured ServiceName is preselected.
            return _aldalixHubService.GetServices().OrderBy(s => s.name).Select(s => new SelectListItem { Text = s.name, Value = s.id.ToString(), Selected = s.name == AldalixTranslationSettings.Instance.ServiceName }).ToList();
        }
    }
}
