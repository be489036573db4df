using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Globalization;
using EPiServer.Notification;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Helper;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Models;
using Aldalix.AutoConnect.Core.Services;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Core.Xliff;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Services;
using Aldalix.AutoConnect.Episerver11.Settings;

namespace Aldalix.AutoConnect.Episerver11.ScheduledTask
{
    /// <summary>
    /// This job runs once a day, ahead of "Create Aldalix projects" because its SortIndex is lower.
    /// </summary>
    [ScheduledPlugIn(DisplayName = "Process translation projects",
        LanguagePath = "/Translations/Plugin/ScheduledTask",
        DefaultEnabled = true,
        InitialTime = "1.1:0:0",
        IntervalType = ScheduledIntervalType.Days,
        IntervalLength = 1,
        SortIndex = 100000)]
    public class TranslationProgress : ScheduledJobBase
    {
        private readonly ITranslationDataService _translationDataService;
        private readonly IErrorMessageService _errorMessageService;
        private readonly IMailService _mailService;
        private readonly IProcessProjectService _processProjectService;
        private readonly LocalizationService _localizationService;
        private readonly INotifier _notifier;
        /// <summary>
        /// This logger depends on LogInitializer.SetupLogging having run, which happens during
        /// module initialization.
        /// </summary>
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(TranslationProgress));

        /// <summary>
        /// The process service and mail service are created directly rather than resolved. As a
        /// result, the process service reads the enabled language branches and settings each time
        /// this job object is constructed.
        /// </summary>
        public TranslationProgress()
        {
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _notifier = ServiceLocator.Current.GetInstance<INotifier>();
            _processProjectService = new ProcessProjectService();
            _mailService = new MailService();

            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();
        }
    }
}
