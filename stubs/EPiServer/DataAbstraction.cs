// Stand-in for EPiServer CMS 11: language branches, content language settings, property definitions, tabs and content types with in-memory repositories. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
    public enum ScheduledIntervalType
    {
        None,
        Seconds,
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years
    }

    public class LanguageBranch
    {
        public int ID { get; set; }
        public string LanguageID { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public CultureInfo Culture => CultureInfo.GetCultureInfo(LanguageID);
    }

    public interface ILanguageBranchRepository
    {
        IList<LanguageBranch> ListEnabled();
        IList<LanguageBranch> ListAll();
        LanguageBranch Load(string languageID);
        void Save(LanguageBranch languageBranch);
    }

    public class ContentLanguageSetting
    {
        public ContentReference DefinedOnContent { get; set; }
        public string LanguageBranch { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public interface IContentLanguageSettingsHandler
    {
        IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink);
        void Save(ContentLanguageSetting setting);
    }

    public class TabDefinition
    {
        private string _localizedName;

        public int ID { get; set; }
        public string Name { get; set; }

        public string LocalizedName
        {
            get => _localizedName ?? Name;
            set => _localizedName = value;
        }
    }

    public interface ITabDefinitionRepository
    {
        IEnumerable<TabDefinition> List();
        TabDefinition Load(int id);
        void Save(TabDefinition tabDefinition);
    }

    public class PropertyDefinition
    {
        public int ID { get; set; }
        public int ContentTypeID { get; set; }
        public string Name { get; set; }
        public string EditCaption { get; set; }
        public bool LanguageSpecific { get; set; }
        public TabDefinition Tab { get; set; }

        public string TranslateDisplayName() => string.IsNullOrEmpty(EditCaption) ? Name : EditCaption;
    }

    public interface IPropertyDefinitionRepository
    {
        PropertyDefinition Load(int id);
        IEnumerable<PropertyDefinition> List();
        void Save(PropertyDefinition propertyDefinition);
    }

    public class ContentType
    {
        private string _localizedName;

        public int ID { get; set; }
        public string Name { get; set; }

        public string LocalizedName
        {
            get => _localizedName ?? Name;
            set => _localizedName = value;
        }
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();
        ContentType Load(int id);
        ContentType Load(string name);
        void Save(ContentType contentType);
    }

    // Keeps items by ID; Save with ID 0 assigns the next free ID, Save with a known ID replaces.
    public abstract class InMemoryRepository<T> where T : class
    {
        private readonly List<T> _items = new List<T>();
        private readonly Func<T, int> _getId;
        private readonly Action<T, int> _setId;

        protected InMemoryRepository(Func<T, int> getId, Action<T, int> setId)
        {
            _getId = getId;
            _setId = setId;
        }

        public IEnumerable<T> List()
        {
            lock (_items)
            {
                return _items.ToList();
            }
        }

        public T Load(int id) => List().FirstOrDefault(i => _getId(i) == id);

        public void Save(T item)
        {
            lock (_items)
            {
                if (_getId(item) == 0)
                {
                    _setId(item, _items.Count == 0 ? 1 : _items.Max(_getId) + 1);
                }
                _items.RemoveAll(i => _getId(i) == _getId(item));
                _items.Add(item);
            }
        }
    }

    public class InMemoryLanguageBranchRepository : InMemoryRepository<LanguageBranch>, ILanguageBranchRepository
    {
        public InMemoryLanguageBranchRepository() : base(l => l.ID, (l, id) => l.ID = id)
        {
        }

        public IList<LanguageBranch> ListEnabled() => ListAll().Where(l => l.Enabled).ToList();

        public IList<LanguageBranch> ListAll() => List().OrderBy(l => l.ID).ToList();

        public LanguageBranch Load(string languageID) =>
            List().FirstOrDefault(l => string.Equals(l.LanguageID, languageID, StringComparison.OrdinalIgnoreCase));

        public new void Save(LanguageBranch languageBranch)
        {
            var existing = Load(languageBranch.LanguageID);
            if (languageBranch.ID == 0 && existing != null)
            {
                languageBranch.ID = existing.ID;
            }
            base.Save(languageBranch);
        }
    }

    public class InMemoryContentLanguageSettingsHandler : IContentLanguageSettingsHandler
    {
        private readonly List<ContentLanguageSetting> _settings = new List<ContentLanguageSetting>();

        // Settings defined on the content itself only; no inheritance from parents.
        public IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink)
        {
            lock (_settings)
            {
                return _settings.Where(s => s.DefinedOnContent != null && s.DefinedOnContent.ID == contentLink.ID && s.IsActive).ToList();
            }
        }

        public void Save(ContentLanguageSetting setting)
        {
            lock (_settings)
            {
                _settings.RemoveAll(s => s.DefinedOnContent?.ID == setting.DefinedOnContent?.ID && s.LanguageBranch == setting.LanguageBranch);
                _settings.Add(setting);
            }
        }
    }

    public class InMemoryTabDefinitionRepository : InMemoryRepository<TabDefinition>, ITabDefinitionRepository
    {
        public InMemoryTabDefinitionRepository() : base(t => t.ID, (t, id) => t.ID = id)
        {
        }
    }

    public class InMemoryPropertyDefinitionRepository : InMemoryRepository<PropertyDefinition>, IPropertyDefinitionRepository
    {
        public InMemoryPropertyDefinitionRepository() : base(p => p.ID, (p, id) => p.ID = id)
        {
        }
    }

    public class InMemoryContentTypeRepository : InMemoryRepository<ContentType>, IContentTypeRepository
    {
        public InMemoryContentTypeRepository() : base(c => c.ID, (c, id) => c.ID = id)
        {
        }

        public ContentType Load(string name) => List().FirstOrDefault(c => c.Name == name);
    }
}
