/*
 * Validation attribute that passes only for a List<string> holding at least one item. Its error
 * text is looked up in localization by member name.
 */
using System.Collections.Generic;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using System.ComponentModel.DataAnnotations;

namespace Aldalix.AutoConnect.Episerver11.ViewModels
{
    public class ListHasElements : ValidationAttribute
    {
        private readonly LocalizationService _localizationService;

        public ListHasElements()
        {
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
        }
        public override string FormatErrorMessage(string name)
        {
            // The key ends with the name passed in, so ChoosenLanguages reads
            // /Translations/ContentView/ErrorMessages/ChoosenLanguages.
            return _localizationService.GetString($@"/Translations/ContentView/ErrorMessages/{name}");
        }

        public override bool IsValid(object list)
        {
            // Null, an empty list and any other type all fail, because ?. yields null and null > 0
            // is false.
            if ((list as List<string>)?.Count > 0)
            {
                return true;
            }
            return false;
        }
    }
}
