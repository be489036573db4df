/*
 * Fills the host's repositories at startup. It registers three language branches, two tabs, four
 * content types and ten property definitions. It then publishes a container with three shared
 * blocks, a start page that refers to them in several property shapes, and a child page, all in
 * English. Finally it builds the add-on's settings from matching appSettings and saves them.
 * Blocks are saved before the start page because its content areas and XHTML text need their
 * references, and the start page is saved before its child, which takes it as ParentLink.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Aldalix.AutoConnect.Episerver11.Settings;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.PlugIn;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;

namespace Example
{
    /// <summary>
    /// The host's content: languages en (master), sv and de; two tabs; a start page with a child, a
    /// shared block in a content area, a local block with its own content area, an XHTML text
    /// holding a block, a link collection and a string[]; a container of blocks. The add-on's
    /// settings are seeded from appSettings.
    /// </summary>
    public static class Seed
    {
        /// <summary>
        /// These ids serve both as content type ids saved below and, as strings, as setting values
        /// at the end, so one constant keeps both in step.
        /// </summary>
        public const int ContainerType = 5, BlockType = 4;

        public static void Run()
        {
            var languages = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
            languages.Save(new LanguageBranch { LanguageID = "en", Name = "English" });
            languages.Save(new LanguageBranch { LanguageID = "sv", Name = "Svenska" });
            languages.Save(new LanguageBranch { LanguageID = "de", Name = "Deutsch" });

            var tabs = ServiceLocator.Current.GetInstance<ITabDefinitionRepository>();
            var content = new TabDefinition { Name = "Content" };
            var settingsTab = new TabDefinition { Name = "Settings" };
            // The tab objects are kept because property definitions point at them and the Content
            // tab's ID becomes a setting at the end.
            tabs.Save(content);
            tabs.Save(settingsTab);

            var types = ServiceLocator.Current.GetInstance<IContentTypeRepository>();
            types.Save(new ContentType { ID = 2, Name = "StartPage" });
            types.Save(new ContentType { ID = 3, Name = "ArticlePage" });
            types.Save(new ContentType { ID = BlockType, Name = "TextBlock" });
            types.Save(new ContentType { ID = ContainerType, Name = "BlockContainer" });

            var definitions = ServiceLocator.Current.GetInstance<IPropertyDefinitionRepository>();
            // The definition ids 1 to 10 passed to Property below follow this list's order and
            // then Theme: Heading is 1, MainBody 2, Teasers 9 and Theme 10. The list and those
            // numbers must change together.
            foreach (var name in new[] { "Heading", "MainBody", "Links", "Keywords", "MainContentArea", "Hero", "Title", "Text", "Teasers" })
            {
                definitions.Save(new PropertyDefinition { Name = name, EditCaption = name, LanguageSpecific = true, Tab = content });
            }
            // Theme is the only definition on the Settings tab and the only one not marked
            // language-specific.
            definitions.Save(new PropertyDefinition { Name = "Theme", EditCaption = "Theme", Tab = settingsTab });

            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            // The container and its blocks are published first because later properties hold their
            // references.
            var container = Save(repository, new PageData { Name = "Shared blocks", ContentTypeID = ContainerType });
            var teaser = Save(repository, Block("Teaser block", "Read our news", container));
            var fragment = Save(repository, Block("Fragment block", "Inside the text", container));
            var heroTeaser = Save(repository, Block("Hero teaser", "Try it today", container));

            // The hero block is never saved on its own. It lives as a property value of the start
            // page and carries its own content area with the hero teaser.
            var hero = new BlockData { ContentTypeID = BlockType };
            hero.Property.Add(Property("Title", 7, "Big welcome"));
            hero.Property.Add(Property("Teasers", 9, Area(heroTeaser)));
            var start = new PageData { Name = "Start", ContentTypeID = 2 };
            start.Property.Add(Property("Heading", 1, "Welcome"));
            // The fragment block's ID is written into the XHTML, so the text refers to the
            // published block instead of copying it.
            start.Property.Add(Property("MainBody", 2, new XhtmlString("<p>Our site in short.</p><div data-contentlink=\"" + fragment.ID + "\">Fragment block</div>")));
            start.Property.Add(Property("Links", 3, new LinkItemCollection
            {
                new LinkItem { Text = "Contact", Title = "Write to us", Href = "/contact" },
                new LinkItem { Text = "About", Href = "/about" }
            }));
            start.Property.Add(Property("Keywords", 4, new[] { "news", "products" }));
            start.Property.Add(Property("MainContentArea", 5, Area(teaser)));
            start.Property.Add(Property("Hero", 6, hero));
            // Built without Property, so unlike the other values it is not flagged as
            // language-specific.
            start.Property.Add(new PropertyData("Theme", "dark") { PropertyDefinitionID = 10 });
            var startLink = Save(repository, start);

            var about = new PageData { Name = "About us", ContentTypeID = 3, ParentLink = startLink };
            about.Property.Add(Property("Heading", 1, "Who we are"));
            about.Property.Add(Property("MainBody", 2, new XhtmlString("<p>A small team.</p>")));
            Save(repository, about);

            var settings = new AldalixTranslationSettings();
            // Every writable setting whose name is an appSettings key takes that text converted to
            // its type, e.g. "20" for an int property becomes 20. Properties without a key keep
            // their defaults.
            foreach (var property in typeof(AldalixTranslationSettings).GetProperties().Where(p => p.CanWrite && ConfigurationManager.AppSettings[p.Name] != null))
            {
                property.SetValue(settings, Convert.ChangeType(ConfigurationManager.AppSettings[property.Name], property.PropertyType));
            }
            // These three are set after the loop, so appSettings cannot override them.
            settings.SelectedTabs = content.ID.ToString();
            settings.SelectedContentTypes = ContainerType.ToString();
            settings.SkipNameOnContentTypes = BlockType.ToString();
            PlugInSettings.Save(settings);
        }

        private static BlockData Block(string name, string title, ContentReference parent)
        {
            var block = new BlockData { Name = name, ContentTypeID = BlockType, ParentLink = parent };
            block.Property.Add(Property("Title", 7, title));
            block.Property.Add(Property("Text", 8, name + " text"));
            return block;
        }

        private static PropertyData Property(string name, int definitionId, object value)
        {
            // Every value made here is language-specific and tied to a definition by id.
            return new PropertyData(name, value) { PropertyDefinitionID = definitionId, IsLanguageSpecific = true };
        }

        private static ContentArea Area(ContentReference item)
        {
            var area = new ContentArea();
            area.Items.Add(new ContentAreaItem { ContentLink = item });
            return area;
        }

        private static ContentReference Save(IContentRepository repository, ContentData content)
        {
            // Each item is published in the English master language. ToReferenceWithoutVersion
            // drops the version part so references point at the item, not at one version of it.
            content.Language = CultureInfo.GetCultureInfo("en");
            return repository.Save((IContent)content, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion();
        }
    }
}
