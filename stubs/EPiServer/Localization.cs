// Stand-in for EPiServer CMS 11: localization service, providers and the XML language-file provider. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EPiServer.Framework.Localization
{
    // Looks a key such as "/Translations/ContentView/Heading" up for the UI culture, its parent cultures and then
    // "en"; a missing key gives "[Missing text '/key' for 'English']".
    public abstract class LocalizationService
    {
        public string GetString(string resourceKey)
        {
            var key = resourceKey.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var culture = CultureInfo.CurrentUICulture;
            for (var c = culture; c.Name != ""; c = c.Parent)
            {
                var value = LoadString(key, resourceKey, c);
                if (value != null)
                {
                    return value;
                }
            }
            return LoadString(key, resourceKey, CultureInfo.GetCultureInfo("en"))
                   ?? string.Format("[Missing text '{0}' for '{1}']", resourceKey, culture.EnglishName);
        }

        protected abstract string LoadString(string[] normalizedKey, string originalKey, CultureInfo culture);
    }

    public class ProviderBasedLocalizationService : LocalizationService
    {
        private readonly List<LocalizationProvider> _providers = new List<LocalizationProvider>();

        public void AddProvider(LocalizationProvider provider) => _providers.Add(provider);

        protected override string LoadString(string[] normalizedKey, string originalKey, CultureInfo culture) =>
            _providers.Select(p => p.GetString(originalKey, normalizedKey, culture)).FirstOrDefault(s => s != null);
    }

    public abstract class LocalizationProvider : ProviderBase
    {
        public abstract string GetString(string originalKey, string[] normalizedKey, CultureInfo culture);
    }
}

namespace EPiServer.Framework.Localization.XmlResources
{
    // Reads the *.xml files in the folder given by the "physicalPath" setting, in the language-file format
    // <languages><language name="English" id="en"><Translations>...; key parts match case-insensitively.
    public class FileXmlLocalizationProvider : LocalizationProvider
    {
        public const string PhysicalPathKey = "physicalPath";

        private readonly List<XElement> _languages = new List<XElement>();

        public override void Initialize(string name, NameValueCollection config)
        {
            foreach (var file in Directory.GetFiles(config[PhysicalPathKey], "*.xml"))
            {
                _languages.AddRange(XDocument.Load(file).Root.Elements("language"));
            }
        }

        public override string GetString(string originalKey, string[] normalizedKey, CultureInfo culture)
        {
            foreach (var language in _languages.Where(l => (string)l.Attribute("id") == culture.Name))
            {
                var element = language;
                foreach (var part in normalizedKey)
                {
                    element = element?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(part, StringComparison.OrdinalIgnoreCase));
                }
                if (element != null && !element.HasElements)
                {
                    return element.Value;
                }
            }
            return null;
        }
    }
}
