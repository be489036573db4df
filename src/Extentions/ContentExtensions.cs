/*
 * Extension methods on CMS content that classify an item as block, page or basic content and pick
 * which of its properties are offered for translation. Both property pickers first keep only the
 * item's language-specific, non-null property data whose name doesn't start with "epi_" in any
 * casing. They then load each property's definition and keep only those whose tab ID appears in
 * the comma-separated SelectedTabs setting. The repository and localization service come lazily
 * through static injected fields.
 */
using EPiServer.Core;
using System.Collections.Generic;
using System.Linq;
using Aldalix.AutoConnect.Episerver11.Settings;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Framework.Localization;

namespace Aldalix.AutoConnect.Episerver11.Extentions
{
    public static class ContentExtensions
    {
        private static Injected<IPropertyDefinitionRepository> propertyDefinitionRepository;
        private static Injected<LocalizationService> localizationService;

        public static string ToTranslationType(this IContent content)
        {
            // Content that matches none of the checks yields an empty string.
            var type = string.Empty;
            if (content is BlockData)
                type = "Block";
            else if (content is PageData)
                type = "Page";
            else if (content is BasicContent) //Custom types generaly inherits from BasicContent, not PageData.
                type = "Basic";
            return type;
        }
        public static List<PropertyDefinition> GetMasterPropertyDefinitions(this IContentData content)
        {
            // No value-type filter is applied here, unlike GetPropertyDefinitions, so any
            // language-specific property with a value can be returned.
            var properties = content.Property.Where(p => p.IsLanguageSpecific && p.IsPropertyData && p.Value != null && !p.Name.ToLower().StartsWith("epi_")).ToList();

            var selectedTabsString = AldalixTranslationSettings.Instance.SelectedTabs;
            var selectedTabsIds = new List<string>();
            // A null or empty setting leaves the ID list empty, so no property passes the tab
            // check and the result is empty.
            if (!string.IsNullOrEmpty(selectedTabsString))
            {
                selectedTabsIds = selectedTabsString.Split(',').ToList();
            }

            var propertyDefinitions = new List<PropertyDefinition>();
            foreach (var property in properties)
            {
                var propertyDefinition = propertyDefinitionRepository.Service.Load(property.PropertyDefinitionID);
                // Tab IDs are compared as raw strings, so a setting of "1, 2" keeps tab 1 but not
                // tab 2, because the second entry is " 2" with a space.
                if (selectedTabsIds.Contains(propertyDefinition.Tab.ID.ToString()))
                {
                    propertyDefinitions.Add(propertyDefinition);
                }
            }

            return propertyDefinitions;
        }

        public static List<PropertyDefinition> GetPropertyDefinitions(this IContentData content, bool excludeBlockData, bool insertName)
        {
            // Keeps string, string array, XhtmlString and LinkItemCollection values; when
            // excludeBlockData is true, properties whose value is BlockData are kept as well, and
            // when it is false they are dropped.
            var properties = content.Property.Where(p => p.IsLanguageSpecific && p.IsPropertyData && p.Value != null &&
                                                          !p.Name.ToLower().StartsWith("epi_") &&
                                                          (
                                                              p.PropertyValueType == typeof(string) ||
                                                              p.PropertyValueType == typeof(string[]) ||
                                                              p.PropertyValueType == typeof(XhtmlString) ||
                                                              p.PropertyValueType == typeof(EPiServer.SpecializedProperties.LinkItemCollection) ||
                                                              (excludeBlockData && p.Value is EPiServer.Core.BlockData)
                                                          )).ToList();

            var selectedTabsString = AldalixTranslationSettings.Instance.SelectedTabs;
            var selectedTabsIds = new List<string>();
            if (!string.IsNullOrEmpty(selectedTabsString))
            {
                selectedTabsIds = selectedTabsString.Split(',').ToList();
            }

            var propertyDefinitions = new List<PropertyDefinition>();
            foreach (var property in properties)
            {
                var propertyDefinition = propertyDefinitionRepository.Service.Load(property.PropertyDefinitionID);
                if (selectedTabsIds.Contains(propertyDefinition.Tab.ID.ToString()))
                {
                    propertyDefinitions.Add(propertyDefinition);
                }
            }

            if (insertName)
                propertyDefinitions.Insert(0, new PropertyDefinition { ID = -1, EditCaption = localizationService.Service.GetString("/Translations/ContentView/Name") });

            return propertyDefinitions;
        }
        public static List<PropertyDefinition> GetPropertyDefinitions(this IContentData content, bool insertName)
        {
            // This overload always passes true for excludeBlockData, so properties holding block
            // values are included.
            return GetPropertyDefinitions(content, true, insertName);
        }
    }
}
