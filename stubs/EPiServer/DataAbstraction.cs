// Stand-in for EPiServer CMS 11: language branches, content language settings, property definitions, tabs and content types with in-memory repositories. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
    public enum ScheduledIntervalType
    {
        Days
    }

    internal interface IHasID
    {
        int ID { get; set; }
    }

    public class LanguageBranch : IHasID
    {
        public int ID { get; set; }
        public string LanguageID { get; set; }
        public string Name { get; set; }
    }

    public interface ILanguageBranchRepository
    {
        IList<LanguageBranch> ListEnabled();
        void Save(LanguageBranch languageBranch);
    }

    public class ContentLanguageSetting
    {
        public string LanguageBranch { get; set; }
    }

    public interface IContentLanguageSettingsHandler
    {
        IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink);
    }

    public class TabDefinition : IHasID
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Gives Name unchanged in this stub; EPiServer localizes it.
        /// </summary>
        public string LocalizedName => Name;
    }

    public interface ITabDefinitionRepository
    {
        IEnumerable<TabDefinition> List();
        void Save(TabDefinition tabDefinition);
    }

    public class PropertyDefinition : IHasID
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string EditCaption { get; set; }
        public bool LanguageSpecific { get; set; }
        public TabDefinition Tab { get; set; }

        /// <summary>
        /// Neither name is translated in this stub; EPiServer looks the caption up through its
        /// localization.
        /// </summary>
        public string TranslateDisplayName() => string.IsNullOrEmpty(EditCaption) ? Name : EditCaption;
    }

    public interface IPropertyDefinitionRepository
    {
        PropertyDefinition Load(int id);
        void Save(PropertyDefinition propertyDefinition);
    }

    public class ContentType : IHasID
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string LocalizedName => Name;
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();
        void Save(ContentType contentType);
    }

    // Keeps items by ID (one instance per service); Save with ID 0 assigns the next free ID, with a known ID replaces.
    public class InMemoryRepository : ILanguageBranchRepository, ITabDefinitionRepository, IPropertyDefinitionRepository, IContentTypeRepository,
        IContentLanguageSettingsHandler
    {
        private readonly List<IHasID> _items = new List<IHasID>();

        private List<T> Of<T>()
        {
            lock (_items)
            {
                return _items.OrderBy(i => i.ID).OfType<T>().ToList();
            }
        }

        private void Add(IHasID item)
        {
            lock (_items)
            {
                item.ID = item.ID != 0 ? item.ID : (_items.Max(i => (int?)i.ID) ?? 0) + 1;
                _items.RemoveAll(i => i.ID == item.ID);
                _items.Add(item);
            }
        }

        /// <summary>
        /// Every saved branch is listed, since this stub's LanguageBranch has no Enabled flag;
        /// EPiServer lists only enabled branches.
        /// </summary>
        public IList<LanguageBranch> ListEnabled() => Of<LanguageBranch>();
        public void Save(LanguageBranch languageBranch) => Add(languageBranch);
        IEnumerable<TabDefinition> ITabDefinitionRepository.List() => Of<TabDefinition>();
        public void Save(TabDefinition tabDefinition) => Add(tabDefinition);
        public PropertyDefinition Load(int id) => Of<PropertyDefinition>().Find(p => p.ID == id);
        public void Save(PropertyDefinition propertyDefinition) => Add(propertyDefinition);
        IEnumerable<ContentType> IContentTypeRepository.List() => Of<ContentType>();
        public void Save(ContentType contentType) => Add(contentType);
        /// <summary>
        /// Always empty in this stub; EPiServer returns the language settings that apply to the
        /// content.
        /// </summary>
        public IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink) => new ContentLanguageSetting[0];
    }
}
