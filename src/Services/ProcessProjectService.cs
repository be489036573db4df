using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Helper;
using Aldalix.AutoConnect.Core.Log;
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
        private const string ContentLink = "<a href=\"{0}\">{1} - translates to {2} as {3}</a>";
        /// <summary>
        /// Every instance gets its logger from LogInitializer, so LogInitializer.SetupLogging must
        /// have run before this class is constructed, or GetLogger fails.
        /// </summary>
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(ProcessProjectService));
        private readonly IContentRepository _contentRepository;
        private readonly LocalizationService _localizationService;
        private readonly IAldalixHubService _aldalixHubService;
        private readonly ITranslationDataService _translationDataService;
        private readonly IErrorMessageService _errorMessageService;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly IList<LanguageBranch> _languageBranches;
        private readonly XliffReader _xliffReader;

        /// <summary>
        /// All dependencies are resolved from the service locator when the object is created. The
        /// enabled language branches are read once here, so branches enabled later are not seen by
        /// this instance.
        /// </summary>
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
            // The hub client is built from the settings values current at construction. Changing
            // the settings later does not affect an existing instance.
            _aldalixHubService = new AldalixHubService(AldalixTranslationSettings.Instance.AldalixUrl, settings.ServiceName, settings.Username, settings.Password, _log);
        }
    }
}
