/*
 * Serves an admin page that lists stored error messages, open only to CMS editors and admins, and
 * a post action that cleans the log and shows the same view again. The constructor gets the
 * error-message service from the service locator. It also sets the thread's UI culture from the
 * current user's profile language, so localized view text follows that profile.
 */
using EPiServer.Personalization;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.ViewModels;
using System;
using System.Globalization;
using System.Threading;
using System.Web.Mvc;

namespace Aldalix.AutoConnect.Episerver11.Controllers
{
    [RoutePrefix("Aldalix")]
    public class ErrorMessageController : Controller
    {
        private readonly IErrorMessageService _errorMessageService;

        public ErrorMessageController()
        {
            _errorMessageService = ServiceLocator.Current.GetInstance<IErrorMessageService>();
            var profile = EPiServerProfile.Current;
            // When there is no profile or the profile has no language, the thread keeps its
            // current UI culture.
            if (!string.IsNullOrEmpty(profile?.Language))
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(profile.Language);
        }

        [Authorize(Roles = "CmsEditors, CmsAdmins")]
        [Route("ErrorMessage/Index")]
        public ActionResult Index(int pageIndex = 1, string status = "open", string selectedLanguage = "")
        {

            var model = new ErrorMessageViewModel
            {
                ErrorMessages = _errorMessageService.GetErrorMessages()
            };

            return View("Index", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "CmsEditors, CmsAdmins")]
        [Route("ErrorMessage/ClearLog")]
        public ActionResult ClearLog()
        {
            // The current local time is passed to the cleanup, and the list is loaded again
            // afterwards so the view shows what remains.
            _errorMessageService.CleanUp(DateTime.Now);

            var model = new ErrorMessageViewModel
            {
                ErrorMessages = _errorMessageService.GetErrorMessages()
            };
            return View("Index", model);
        }
    }
}
