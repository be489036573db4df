/*
 * A scheduled job that asks the hub about every local project in status "open". Once the hub
 * reports the project closed or closed with errors, it imports the translations through
 * ProcessProjectService.Download and mails the contact a summary. Projects that are still in
 * progress are skipped and checked again on a later run. Each project is handled in its own try
 * block, so a failure is logged, stored and reported without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Notification;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Helper;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Models;
using Aldalix.AutoConnect.Core.Services;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Core.Xliff;
using Aldalix.AutoConnect.Episerver11.Helpers;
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
        private readonly IAldalixHubService _aldalixHubService;
        private readonly LocalizationService _localizationService;
        private readonly INotifier _notifier;
        /// <summary>
        /// The logger is created for this job's own type, and the hub client below shares it.
        /// </summary>
        private readonly ILogFacade _log = LogInitializer.GetLogger(typeof(TranslationProgress));

        public TranslationProgress()
        {
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            _notifier = ServiceLocator.Current.GetInstance<INotifier>();
            _processProjectService = new ProcessProjectService();
            _mailService = new MailService();

            _translationDataService = ServiceLocator.Current.GetInstance<ITranslationDataService>();
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();
            var settings = AldalixTranslationSettings.Instance;
            _aldalixHubService = new AldalixHubService(settings.AldalixUrl, settings.ServiceName, settings.Username, settings.Password, _log);
        }

        /// <summary>
        /// Imports every "open" project that the hub has closed, and mails the project's contact
        /// what was published, saved and failed.
        /// </summary>
        public override string Execute()
        {
            // Without a site URL the job returns a localized message and asks the hub nothing.
            if (SiteDefinition.Current.SiteUrl == null)
                return _localizationService.GetString("/Translations/TranslationProgress/MissingUrl");

            var messages = new List<string>();
            foreach (var project in _translationDataService.GetTranslationProjectByStatus("open", false))
            {
                try
                {
                    // The hub status is compared in lower case, so both "Closed" and
                    // "ClosedWithErrors" match; a null status counts as not closed, and an
                    // exception from GetProject goes to the catch.
                    var status = _aldalixHubService.GetProject(project.ZaltezaProjectId).project.status?.ToLower();
                    if (status != "closed" && status != "closedwitherrors")
                        continue;

                    // Every row's content id is requested, so the whole project is imported, and
                    // draftsOnly is false, so rows ticked Publish are published.
                    var contentIds = _translationDataService.GetTranslationProjectRowsForProject(project.Id).Select(r => r.ContentId).ToList();
                    var result = _processProjectService.Download(project, contentIds, false);
                    // Download has already moved the project to the hub's lower-cased status, so a
                    // closed project is not selected as "open" on the next run.
                    EmailHelper.NotifyUser(_mailService, _log, _localizationService, _errorMessageService, project,
                        result.PublishedContent, result.SavedContent, result.ErrorContent, new List<string>());
                    messages.Add($"Project {project.ZaltezaProjectId} imported: {result.PublishedContent.Count} published, {result.SavedContent.Count} saved, {result.ErrorContent.Count} failed");
                }
                catch (Exception ex)
                {
                    _log.AddLogentry(LogLevel.Error, "Error while processing Aldalix project: ", ex);
                    _errorMessageService.SaveErrorMessage("Error while processing Aldalix project " + project.Name, ex.Message, ex.StackTrace);
                    messages.Add($"Error while processing Aldalix project: {ex.Message}");
                }
            }

            // "No projects found" is also returned when open projects exist but none of them is
            // closed on the hub yet.
            return messages.Any() ? string.Join("<br />", messages) : "No projects found";
        }
    }
}
