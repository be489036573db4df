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
    // The host's module: registers the in-memory services as singletons unless already registered; one
    // InMemoryContentRepository serves IContentLoader, IContentRepository and IContentVersionRepository.
    [InitializableModule]
    public class InitializationModule : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            var services = context.Services;
            if (!services.Contains(typeof(InMemoryContentRepository)))
            {
                services.AddSingleton<InMemoryContentRepository, InMemoryContentRepository>();
            }
            AddIfMissing<IContentLoader>(services, l => l.GetInstance<InMemoryContentRepository>());
            AddIfMissing<IContentRepository>(services, l => l.GetInstance<InMemoryContentRepository>());
            AddIfMissing<IContentVersionRepository>(services, l => l.GetInstance<InMemoryContentRepository>());
            AddIfMissing<ILanguageBranchRepository>(services, l => new InMemoryLanguageBranchRepository());
            AddIfMissing<IContentLanguageSettingsHandler>(services, l => new InMemoryContentLanguageSettingsHandler());
            AddIfMissing<IPropertyDefinitionRepository>(services, l => new InMemoryPropertyDefinitionRepository());
            AddIfMissing<ITabDefinitionRepository>(services, l => new InMemoryTabDefinitionRepository());
            AddIfMissing<IContentTypeRepository>(services, l => new InMemoryContentTypeRepository());
            AddIfMissing<LocalizationService>(services, l => new ProviderBasedLocalizationService());
            AddIfMissing<INotifier>(services, l => new EmptyNotifier());
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        private static void AddIfMissing<T>(IServiceConfigurationProvider services, Func<IServiceLocator, T> factory)
        {
            if (!services.Contains(typeof(T)))
            {
                services.AddSingleton(factory);
            }
        }

        private class EmptyNotifier : INotifier
        {
        }
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();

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
        // Set by the host (for example per request); null when nobody is signed in.
        public static EPiServerProfile Current { get; set; }

        public string Language { get; set; }
    }
}

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string CmsUiPath { get; set; } = "/episerver/cms/";

        public static string GetEditUrlForLanguage(ContentReference contentLink, string language) =>
            CmsUiPath + "?language=" + Uri.EscapeDataString(language ?? string.Empty) + "#context=epi.cms.contentdata:///" + contentLink;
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
        public virtual Type ForType => typeof(object);
    }

    public class ViewConfiguration<T> : ViewConfiguration
    {
        public override Type ForType => typeof(T);
    }
}
