/*
 * Builds and sends an HTML summary mail to a translation project's contact address, grouping
 * content entries under localized headings for published, saved and failed content and for failed
 * projects. Each non-empty list becomes a heading followed by its entries joined with line breaks,
 * always in that fixed order. Any exception while building or sending is caught rather than
 * rethrown. It is recorded both through the error-message service and in the log.
 */
using EPiServer.Framework.Localization;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Services.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

using EntityTranslationProject = Aldalix.AutoConnect.Core.Entities.TranslationProject;
namespace Aldalix.AutoConnect.Episerver11.Helpers
{
    public static class EmailHelper
    {
        public static void NotifyUser(IMailService mailService, ILogFacade log, LocalizationService localizationService, IErrorMessageService errorMessageService, EntityTranslationProject project, List<string> publishedContent, List<string> savedContent, List<string> errorContent, List<string> projectFailed)
        {
            // A null list or null project also fails inside this try and ends up in the catch
            // below.
            try
            {
                // No mail is sent when all four lists are empty.
                if (publishedContent.Any() || savedContent.Any() || errorContent.Any() || projectFailed.Any())
                {
                    var emailBody = new System.Text.StringBuilder();

                    // A heading is written only for a list that has entries, so empty sections are
                    // left out of the mail.
                    if (publishedContent.Any())
                    {
                        emailBody.Append("<p><h3>" + localizationService.GetString("/Translations/TranslationProgress/PublishedContent") + "</h3></p>");
                        emailBody.Append("<p>" + string.Join("<br />", publishedContent) + "</p>");
                    }
                    if (savedContent.Any())
                    {
                        emailBody.Append("<p><h3>" + localizationService.GetString("/Translations/TranslationProgress/SavedContent") + "</h3></p>");
                        emailBody.Append("<p>" + string.Join("<br />", savedContent) + "</p>");
                    }
                    if (errorContent.Any())
                    {
                        emailBody.Append("<p><h3>" + localizationService.GetString("/Translations/TranslationProgress/ErrorContent") + "</h3></p>");
                        emailBody.Append("<p>" + string.Join("<br />", errorContent) + "</p>");
                    }
                    if (projectFailed.Any())
                    {
                        emailBody.Append("<p><h3>" + localizationService.GetString("/Translations/TranslationProgress/ProjectFailed") + "</h3></p>");
                        emailBody.Append("<p>" + string.Join("<br />", projectFailed) + "</p>");
                    }

                    var mailTo = project.ContactEmail;
                    // With a name this gives "Name (id)"; with a null or empty name only the
                    // ZaltezaProjectId is used.
                    var projectName = (!string.IsNullOrEmpty(project.Name) ? project.Name + " (" + project.ZaltezaProjectId + ")" : project.ZaltezaProjectId);
                    // The localized subject is used as a format string with projectName filling
                    // its {0} slot; for example, a project named "Site" with id 42 puts "Site
                    // (42)" there.
                    var mailSubject = string.Format(localizationService.GetString("/Translations/TranslationProgress/EmailSubject"), projectName);
                    mailService.Send(mailSubject, emailBody.ToString(), mailTo);
                }
            }
            catch (Exception ex)
            {
                // The error store gets the message text and stack trace, while the log entry gets
                // the whole exception object.
                errorMessageService.SaveErrorMessage("Could not notify user about translations that are ready", ex.Message, ex.StackTrace);
                log.AddLogentry(Core.Log.Enum.LogLevel.Error, "Could not notify user about translations that are ready: ", ex);
            }
        }
    }
}
