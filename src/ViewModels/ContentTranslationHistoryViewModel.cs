/*
 * Carries the translation history of one content item to its view, with helpers that turn language
 * and property IDs into display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Aldalix.AutoConnect.Episerver11.ViewModels
{
    public class ContentTranslationHistoryViewModel
    {
        public string CurrentLanguage { get; set; }
        public IContent CurrentContent { get; set; }
        public string ContentId { get; set; }
        public List<PropertyDefinition> Properties { get; set; }
        public bool IsCatalogContent { get; set; }
        public List<Core.Entities.TranslationProjectRow> TranslationRows { get; set; }
        public int Index { get; set; }
        public int TranslationLogCount { get; set; }
        public string HistoryHeading { get; set; }
        public List<LanguageBranch> LanguageBranches { get; set; }
        public bool CanBeTranslated { get; set; }

        public string GetLanguageName(string languageId)
        {
            // An unknown language ID comes back unchanged, so "sv" with no matching branch shows
            // as "sv". LanguageBranches must be set before this is called.
            var language = LanguageBranches.FirstOrDefault(l => l.LanguageID == languageId);
            return language == null ? languageId : language.Name;
        }

        public string GetPropertyName(string propertyId)
        {
            // propertyId is parsed for each candidate, so a non-numeric ID throws when Properties
            // has items. An unknown ID, including "-1", gives an empty string.
            var prop = Properties.FirstOrDefault(p => p.ID == int.Parse(propertyId));
            if (prop != null)
            {
                return prop.TranslateDisplayName();
            }
            return string.Empty;
        }
    }
}
