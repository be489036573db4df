/*
 * Serves an MVC page, under the Aldalix route prefix, showing the translation history of one CMS
 * content item. The constructor resolves its services from the service locator and sets the
 * thread's UI culture from the current editor profile, so later localized lookups use that
 * language. Index passes the content id and index to InitializeViewModel, which gathers the
 * content, its property definitions, its translation rows and the enabled language branches into
 * one view model.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Personalization;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Extentions;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.ViewModels;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;

namespace Aldalix.AutoConnect.Episerver11.Controllers
{
    [RoutePrefix("Aldalix")]
    public class ContentTranslationHistoryController : Controller
    {
        private readonly IContentLoader _contentLoader;
        private readonly ITranslationDataService _translationDataService;
        private readonly LocalizationService _localizationService;
        private readonly ILanguageBranchRepository _languageBranchRepository;
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(ContentTranslationHistoryController));

        public ContentTranslationHistoryController()
        {
            _contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _languageBranchRepository = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            // Setting the culture before any action runs means the heading lookup in
            // InitializeViewModel already uses the editor's language; a missing profile or empty
            // language leaves the culture unchanged.
            var profile = EPiServerProfile.Current;
            if (!string.IsNullOrEmpty(profile?.Language))
            {
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(profile.Language);
            }
        }

        /// <summary>
        /// Only users in the CmsEditors or CmsAdmins role reach this action; index defaults to 1
        /// when the request omits it.
        /// </summary>
        [Authorize(Roles = "CmsEditors, CmsAdmins")]
        [Route("ContentTranslationHistory/Index")]
        public ActionResult Index(string contentId, int index = 1)
        {
            var viewModel = InitializeViewModel(contentId, index);
            return View(viewModel);
        }

        public ContentTranslationHistoryViewModel InitializeViewModel(string contentId, int index = 1)
        {
            IContent content;
            var heading = _localizationService.GetString("/Translations/ContentView/Articles");
            // Without an explicit contentId the id comes from the query string's id parameter, and
            // that raw value is then stored as contentId so the model carries the id actually
            // used.
            if (string.IsNullOrEmpty(contentId))
            {
                var query = HttpContext.Request.QueryString;
                var contentReference = query["id"];
                content = _contentLoader.Get<IContent>(new ContentReference(contentReference));
                contentId = contentReference;
            }
            else
            {
                content = ContentHelper.GetContent(contentId);
            }
            var propertyDefinitions = content.GetPropertyDefinitions(true);
            // Rows are looked up by the content link's numeric ID alone, as a string, and sorted
            // by Date descending so the newest entry comes first.
            var logs = _translationDataService.GetTranslationProjectRowsForContent(content.ContentLink.ID.ToString())
                .OrderByDescending(p => p.Date).ToList();
            var model = new ContentTranslationHistoryViewModel
            {
                CurrentContent = content,
                ContentId = contentId,
                Properties = propertyDefinitions,
                TranslationRows = logs,
                Index = index,
                TranslationLogCount = logs.Count,
                HistoryHeading = heading,
                IsCatalogContent = false,
                LanguageBranches = _languageBranchRepository.ListEnabled().ToList(),
                CanBeTranslated = content is ILocalizable && content.ContentTypeID != 1
            };

            return model;
        }
    }
}
