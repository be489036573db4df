// Stand-in for EPiServer CMS 11: the host's own module and site services (InitializationModule, SiteDefinition, PageEditing, EPiServerProfile, INotifier, ViewConfiguration). Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Notification;
using EPiServer.ServiceLocation;

namespace EPiServer.Web
{
    // The host's module: registers the in-memory services as singletons; one InMemoryContentRepository serves
    // IContentLoader, IContentRepository and IContentVersionRepository.
    [InitializableModule]
    public class InitializationModule : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            var services = context.Services;
            var content = new InMemoryContentRepository();
            services.AddSingleton<IContentLoader>(l => content);
            services.AddSingleton<IContentRepository>(l => content);
            services.AddSingleton<IContentVersionRepository>(l => content);
            services.AddSingleton<ILanguageBranchRepository>(l => new InMemoryRepository());
            services.AddSingleton<IContentLanguageSettingsHandler>(l => new InMemoryRepository());
            services.AddSingleton<IPropertyDefinitionRepository>(l => new InMemoryRepository());
            services.AddSingleton<ITabDefinitionRepository>(l => new InMemoryRepository());
            services.AddSingleton<IContentTypeRepository>(l => new InMemoryRepository());
            // No provider is added to this service, so until one is added each GetString returns
            // the missing-text string.
            services.AddSingleton<LocalizationService>(l => new ProviderBasedLocalizationService());
            services.AddSingleton<INotifier>(l => new Notifier());
        }

        public void Initialize(InitializationEngine context)
        {
        }

        /// <summary>
        /// INotifier declares no members in this stub, unlike EPiServer's, which posts
        /// notifications.
        /// </summary>
        private class Notifier : INotifier
        {
        }
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; } = new SiteDefinition();

        /// <summary>
        /// Null until set in this stub; EPiServer fills it from the site configuration.
        /// </summary>
        public Uri SiteUrl { get; set; }
    }
}

namespace EPiServer.Notification
{
    public interface INotifier
    {
    }
}

namespace EPiServer.Personalization
{
    public class EPiServerProfile
    {
        // Nobody is signed in to a profile in the stand-in.
        public static EPiServerProfile Current => null;

        public string Language { get; }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrlForLanguage(ContentReference contentLink, string language) =>
            "/episerver/cms/?language=" + Uri.EscapeDataString(language ?? "") + "#context=epi.cms.contentdata:///" + contentLink;
    }
}

namespace EPiServer.Shell
{
    public class ViewConfiguration
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ControllerType { get; set; }
        public string ViewType { get; set; }
        public string IconClass { get; set; }
    }

    public class ViewConfiguration<T> : ViewConfiguration
    {
    }
}
