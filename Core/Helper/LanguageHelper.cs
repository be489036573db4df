using System.Globalization;

namespace Aldalix.AutoConnect.Core.Helper
{
    public static class LanguageHelper
    {
        /// <summary>
        /// The hub's code for an EPiServer language id: a neutral culture ("sv") becomes its
        /// specific culture ("sv-SE"); a specific one ("en-GB") stays; an unknown id is kept.
        /// </summary>
        public static string GetMatchingTargetLanguageCode(string languageId)
        {
            if (string.IsNullOrEmpty(languageId))
            {
                return languageId;
            }

            try
            {
                var culture = CultureInfo.GetCultureInfo(languageId);
                return culture.IsNeutralCulture ? CultureInfo.CreateSpecificCulture(languageId).Name : culture.Name;
            }
            catch (CultureNotFoundException)
            {
                return languageId;
            }
        }
    }
}
