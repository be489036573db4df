/*
 * View model for the translation management page: projects and their rows, paging, the current
 * selection and the form fields for ordering a translation. The constructor sets Status to "open",
 * creates some collections empty, and resolves the property definition repository and localization
 * service through the service locator. AllTranslationRows, LanguageBranches and AvailableServices
 * start as null, so the computed language lists and the helpers that read them work only after
 * those are assigned. GetPropertyName keeps each definition it loads in Properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Entities;
using EPiServer.Framework.Localization;

namespace Aldalix.AutoConnect.Episerver11.ViewModels
{
    public class HandleTranslationsViewModel
    {
        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;
        private readonly LocalizationService _localizationService;
        public HandleTranslationsViewModel()
        {
            Status = "open";
            ProjectTranslationRows = new Dictionary<Guid, List<TranslationProjectRow>>();
            Properties = new List<PropertyDefinition>();
            SelectedIds = new List<string>();
            TranslationsRowsCount = new Dictionary<string, int>();
            _propertyDefinitionRepository = ServiceLocator.Current.GetInstance<IPropertyDefinitionRepository>();
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
        }

        public string Status { get; set; }

        public int PageIndex { get; set; }
        public int ContentPageIndex { get; set; }
        public int ProjectCount { get; set; }

        public Dictionary<string, int> TranslationsRowsCount { get; set; }

        public int PageSize { get; set; }
        public int ContentPageSize { get; set; }
        public List<TranslationProjectRow> AllTranslationRows { get; set; }
        public List<TranslationProjectRow> AllTranslationRowsByLanguage { get; set; }
        public List<TranslationProjectRow> TranslationRows { get; set; }
        public List<TranslationProject> Projects { get; set; }
        public Dictionary<Guid, List<TranslationProjectRow>> ProjectTranslationRows { get; set; }
        public List<string> SelectedIds { get; set; }
        public List<string> PublishIds { get; set; }

        /// <summary>
        /// ApplyFormatInEditMode applies the format to input fields too, so the date is shown and
        /// edited as year-month-day separated by dashes.
        /// </summary>
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:yyyy-MM-dd}")]
        public DateTime DeliveryDate { get; set; }
        public string SelectedLanguage { get; set; }

        public List<LanguageBranch> LanguageBranches { get; set; }

        public List<SelectListItem> AvailableSpecializations { get; set; }
        public List<SelectListItem> AvailableContactPersons { get; set; }
        public List<SelectListItem> AvailableServices { get; set; }

        public string SelectedSpecialization { get; set; }
        /// <summary>
        /// Model validation fails when no contact person is chosen.
        /// </summary>
        [Required]
        public string SelectedContactPerson { get; set; }
        public string SelectedService { get; set; }
        public string Comment { get; set; }
        public bool CopyCultureSpecificValues { get; set; }
        /// <summary>
        /// Name is required and may hold at most 50 characters.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public List<PropertyDefinition> Properties { get; set; }
        public bool IsConnected { get; set; }
        public bool ShowProjectTab { get; set; }
        public bool ShowDownloadTab { get; set; }
        public bool ShowArchived { get; set; }

        public string CurrentProject { get; set; }
        public string DownloadProjectId { get; set; }
        public string DownloadSourceLanguage { get; set; }
        public string DownloadTargetLanguage { get; set; }

        /// <summary>
        /// Rebuilt on every read from LanguageBranches, with the language ID as value and the
        /// branch name as text.
        /// </summary>
        public List<SelectListItem> AvailableLanguages { get { return LanguageBranches.Select(l => new SelectListItem { Value = l.LanguageID, Text = l.Name }).ToList(); } }
        /// <summary>
        /// Lists each language code found in AllTranslationRows once, using the code as both value
        /// and text. Rows in "de", "de" and "fr" give two items.
        /// </summary>
        public List<SelectListItem> TranslationLanguages { get { return AllTranslationRows.Select(tr => tr.Language).Distinct().Select(lang => new SelectListItem { Value = lang, Text = lang }).Distinct().ToList(); } }

        public string GetLanguageName(string languageId)
        {
            var language = LanguageBranches.FirstOrDefault(l => l.LanguageID == languageId);
            return language == null ? languageId : language.Name;
        }
        public string GetServiceName(string serviceId)
        {
            // An unknown service ID is returned as it is.
            var service = AvailableServices.FirstOrDefault(l => l.Value == serviceId);
            return service == null ? serviceId : service.Text;
        }
        public string GetPropertyName(string propertyId)
        {
            // The ID "-1" stands for the content name and returns the localized Name label without
            // any repository call.
            if (propertyId == "-1")
            {
                return _localizationService.GetString("/Translations/ContentView/Name");
            }
            PropertyDefinition propertyDefinition = null;
            if (Properties.Any())
            {
                // A non-numeric ID throws here or in the repository call below. Suppose a first
                // call with "42" finds nothing here: it loads definition 42 from the repository
                // and adds it, so a second call with "42" is answered from Properties.
                propertyDefinition = Properties.FirstOrDefault(p => p.ID == int.Parse(propertyId));
            }
            if (propertyDefinition == null)
            {
                propertyDefinition = _propertyDefinitionRepository.Load(int.Parse(propertyId));
            }
            if (propertyDefinition != null)
            {
                // A definition loaded from the repository is added to Properties for later calls.
                if (!Properties.Contains(propertyDefinition))
                    Properties.Add(propertyDefinition);
                // Returns the definition's localized display name. An ID that neither the list nor
                // the repository resolves gives an empty string.
                return propertyDefinition.TranslateDisplayName();
            }
            return string.Empty;
        }
    }
}
