// Stand-in for EPiServer CMS 11: localization service, providers and the XML language-file provider. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework.Localization
{
    // Looks a key such as "/Translations/ContentView/Heading" up for the culture, its parent cultures and then
    // the fallback culture; a missing key gives "[Missing text '/key' for 'English']".
    public abstract class LocalizationService
    {
        public static LocalizationService Current => ServiceLocator.Current.GetInstance<LocalizationService>();

        public CultureInfo FallbackCulture { get; set; } = CultureInfo.GetCultureInfo("en");

        public string GetString(string resourceKey) => GetStringByCulture(resourceKey, CultureInfo.CurrentUICulture);

        public string GetString(string resourceKey, string fallback) => GetStringByCulture(resourceKey, fallback, CultureInfo.CurrentUICulture);

        public string GetStringByCulture(string resourceKey, CultureInfo culture)
        {
            return GetStringByCulture(resourceKey, null, culture)
                   ?? string.Format("[Missing text '{0}' for '{1}']", resourceKey, culture.EnglishName);
        }

        public string GetStringByCulture(string resourceKey, string fallback, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(resourceKey))
            {
                return fallback;
            }
            var normalizedKey = resourceKey.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (var c = culture; c != null && !Equals(c, CultureInfo.InvariantCulture); c = c.Parent)
            {
                var value = LoadString(normalizedKey, resourceKey, c);
                if (value != null)
                {
                    return value;
                }
            }
            return (FallbackCulture == null ? null : LoadString(normalizedKey, resourceKey, FallbackCulture)) ?? fallback;
        }

        protected abstract string LoadString(string[] normalizedKey, string originalKey, CultureInfo culture);
    }

    public class ProviderBasedLocalizationService : LocalizationService
    {
        private readonly List<LocalizationProvider> _providers = new List<LocalizationProvider>();

        public IList<LocalizationProvider> Providers => _providers;

        public void AddProvider(LocalizationProvider provider)
        {
            lock (_providers)
            {
                _providers.Add(provider);
            }
        }

        protected override string LoadString(string[] normalizedKey, string originalKey, CultureInfo culture)
        {
            lock (_providers)
            {
                return _providers.Select(p => p.GetString(originalKey, normalizedKey, culture)).FirstOrDefault(s => s != null);
            }
        }
    }

    public abstract class LocalizationProvider : ProviderBase
    {
        public abstract string GetString(string originalKey, string[] normalizedKey, CultureInfo culture);
    }
}

namespace EPiServer.Framework.Localization.XmlResources
{
    // Reads every *.xml file in the folder given by the "physicalPath" setting, in the language-file format
    // <languages><language name="English" id="en"><Translations>...; element names match case-insensitively.
    public class FileXmlLocalizationProvider : LocalizationProvider
    {
        public const string PhysicalPathKey = "physicalPath";

        private readonly List<XElement> _languages = new List<XElement>();

        public override void Initialize(string name, NameValueCollection config)
        {
            var path = config?[PhysicalPathKey];
            config?.Remove(PhysicalPathKey);
            base.Initialize(name, config);
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                var root = XDocument.Load(file).Root;
                if (root != null)
                {
                    _languages.AddRange(root.Elements().Where(e => e.Name.LocalName.Equals("language", StringComparison.OrdinalIgnoreCase)));
                }
            }
        }

        public override string GetString(string originalKey, string[] normalizedKey, CultureInfo culture)
        {
            foreach (var language in _languages.Where(l => string.Equals((string)l.Attribute("id"), culture.Name, StringComparison.OrdinalIgnoreCase)))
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
