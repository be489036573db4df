/*
 * Form model for sending one content item to translation: the properties and languages to
 * translate, options for including children and blocks, catalog variant choices and the item's
 * history rows. The constructor creates SelectedVariantProperties and ChoosenLanguages empty.
 * SelectedProperties stays null until model binding fills it.
 */
using EPiServer.Core;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using EPiServer.DataAbstraction;
using Aldalix.AutoConnect.Core.Entities;

namespace Aldalix.AutoConnect.Episerver11.ViewModels
{
    public class SendToTranslationViewModel
    {
        public SendToTranslationViewModel()
        {
            SelectedVariantProperties = new List<string>();
            ChoosenLanguages = new List<string>();
        }

        public IContent CurrentContent { get; set; }
        public string ContentId { get; set; }
        public string CurrentWorkingCopy { get; set; }
        public string CurrentLanguage { get; set; }
        public string CurrentLanguageName { get; set; }
        public List<PropertyDefinition> Properties { get; set; }
        public List<TranslationProjectRow> VariantTranslationsRows { get; set; }
        public bool IsCatalogContent { get; set; }
        /// <summary>
        /// Model validation fails unless at least one property is selected, and a null list fails
        /// too.
        /// </summary>
        [ListHasElements]
        public List<string> SelectedProperties { get; set; }
        public List<PropertyDefinition> VariantProperties { get; set; } 
        public List<string> SelectedVariantProperties { get; set; }
        public List<string> SelectedVariants { get; set; }
        public IEnumerable<SelectListItem> Languages { get; set; }
        public string SourceLanguage { get; set; }
        /// <summary>
        /// At least one target language is needed. The empty list from the constructor fails until
        /// languages are posted.
        /// </summary>
        [ListHasElements]
        public List<string> ChoosenLanguages { get; set; }
        public bool IncludeChildren { get; set; }
        public bool IncludeBlock { get; set; }
        public List<Core.Entities.TranslationProjectRow> TranslationRows { get; set; }
        public int Index { get; set; }
        public int TranslationLogCount { get; set; }
        public string HistoryHeading { get; set; }
        public string GetPropertyName(string propertyId)
        {
            // Only Properties is searched, with no repository fallback and no special ID. An
            // unknown ID gives an empty string, and a non-numeric one throws when Properties has
            // items.
            var prop = Properties.FirstOrDefault(p => p.ID == int.Parse(propertyId));
            if (prop != null)
            {
                // EditCaption wins when it is set. With an empty caption and Name "MainBody", the
                // result is "MainBody".
                if (!string.IsNullOrEmpty(prop.EditCaption))
                {
                    return prop.EditCaption;
                }
                return prop.Name;
            }
            return string.Empty;
        }
    }
}
