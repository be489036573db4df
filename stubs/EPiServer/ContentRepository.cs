// Stand-in for EPiServer CMS 11: content loading, saving and versions (IContentLoader, IContentRepository, IContentVersionRepository) over an in-memory store, and CacheManager. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        Default = 0,
        Save = 1,
        CheckIn = 2,
        Publish = 3,
        ActionMask = 0xFF,
        ForceNewVersion = 0x100
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentVersion
    {
        public ContentReference ContentLink { get; set; }
        public string LanguageBranch { get; set; }
        public VersionStatus Status { get; set; }
        public string Name { get; set; }
        public bool IsMasterLanguageBranch { get; set; }
        public bool IsCommonDraft { get; set; }
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        T CreateLanguageBranch<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData;
    }

    public interface IContentVersionRepository
    {
        IEnumerable<ContentVersion> List(ContentReference contentLink);
        void SetCommonDraft(ContentReference contentLink);
    }

    public static class ContentRepositoryExtensions
    {
        public static ContentReference Publish(this IContentRepository repository, IContent content, AccessLevel access)
        {
            return repository.Save(content, SaveAction.Publish, access);
        }
    }

    public static class CacheManager
    {
        private static readonly ConcurrentDictionary<string, object> Items = new ConcurrentDictionary<string, object>();

        public static object Get(string key) => Items.TryGetValue(key, out var value) ? value : null;

        public static void Insert(string key, object value) => Items[key] = value;

        public static void Remove(string key) => Items.TryRemove(key, out _);
    }

    // Content per ID as a list of versions, each in one language. Every Save adds a version with a new WorkID,
    // published or draft; the first language saved is the master language. Loads return read-only copies: the
    // published version of the language, else its latest, else the master's.
    public class InMemoryContentRepository : IContentRepository, IContentVersionRepository
    {
        private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
        private int _lastId;
        private int _lastWorkId;

        private class Entry
        {
            public int Id;
            public string Master;
            public Guid Guid;
            public ContentReference ParentLink;
            public readonly List<Version> Versions = new List<Version>();
        }

        private class Version
        {
            public int WorkId;
            public string Language;
            public ContentData Data;
            public VersionStatus Status;
            public bool CommonDraft;
        }

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var data = (ContentData)content;
            if (data.IsReadOnly)
            {
                throw new NotSupportedException("Cannot save read-only content; use CreateWritableClone() first.");
            }
            lock (_entries)
            {
                Entry entry;
                if (ContentReference.IsNullOrEmpty(content.ContentLink))
                {
                    entry = new Entry { Id = ++_lastId, Guid = content.ContentGuid == Guid.Empty ? Guid.NewGuid() : content.ContentGuid };
                    _entries.Add(entry.Id, entry);
                }
                else
                {
                    entry = Find(content.ContentLink);
                }
                var language = data.Language?.Name ?? entry.Master ?? "en";
                entry.Master = entry.Master ?? language;
                entry.ParentLink = content.ParentLink ?? ContentReference.EmptyReference;
                var kind = action & SaveAction.ActionMask;
                var version = new Version
                {
                    WorkId = ++_lastWorkId,
                    Language = language,
                    Status = kind == SaveAction.Publish ? VersionStatus.Published : kind == SaveAction.CheckIn ? VersionStatus.CheckedIn : VersionStatus.CheckedOut
                };
                if (version.Status == VersionStatus.Published)
                {
                    foreach (var previous in entry.Versions.Where(v => v.Language == language && v.Status == VersionStatus.Published))
                    {
                        previous.Status = VersionStatus.PreviouslyPublished;
                    }
                }
                content.ContentLink = new ContentReference(entry.Id, version.WorkId);
                content.ContentGuid = entry.Guid;
                version.Data = data.CreateWritableClone();
                version.Data.ParentLink = entry.ParentLink;
                version.Data.Language = CultureInfo.GetCultureInfo(language);
                version.Data.MakeReadOnly();
                entry.Versions.Add(version);
                return content.ContentLink;
            }
        }

        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, null);

        public T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData
        {
            lock (_entries)
            {
                var entry = Find(contentLink);
                var version = contentLink.WorkID > 0
                    ? entry.Versions.FirstOrDefault(v => v.WorkId == contentLink.WorkID) ?? throw new ContentNotFoundException(contentLink)
                    : Current(entry, selector?.Language?.Name);
                return (T)(object)Materialize(entry, version, contentLink.WorkID > 0);
            }
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            lock (_entries)
            {
                return Children(contentLink.ID).Select(e => Materialize(e, Current(e, null), false)).OfType<T>().ToList();
            }
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            lock (_entries)
            {
                var result = new List<ContentReference>();
                var queue = new Queue<int>(new[] { contentLink.ID });
                while (queue.Count > 0)
                {
                    foreach (var child in Children(queue.Dequeue()).Where(c => c.Id != contentLink.ID && result.All(r => r.ID != c.Id)))
                    {
                        result.Add(new ContentReference(child.Id));
                        queue.Enqueue(child.Id);
                    }
                }
                return result;
            }
        }

        // A writable, unsaved copy of the master language with the language-specific values emptied.
        public T CreateLanguageBranch<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData
        {
            lock (_entries)
            {
                var entry = Find(contentLink);
                var branch = Materialize(entry, Current(entry, entry.Master), false).CreateWritableClone();
                branch.ContentLink = new ContentReference(entry.Id);
                branch.Language = selector.Language;
                foreach (var property in branch.Property.Where(p => p.IsLanguageSpecific))
                {
                    property.Value = null;
                }
                return (T)(object)branch;
            }
        }

        public IEnumerable<ContentVersion> List(ContentReference contentLink)
        {
            lock (_entries)
            {
                var entry = Find(contentLink);
                return entry.Versions.Select(v => new ContentVersion
                {
                    ContentLink = new ContentReference(entry.Id, v.WorkId),
                    LanguageBranch = v.Language,
                    Status = v.Status,
                    Name = v.Data.Name,
                    IsMasterLanguageBranch = v.Language == entry.Master,
                    IsCommonDraft = v.CommonDraft
                }).ToList();
            }
        }

        public void SetCommonDraft(ContentReference contentLink)
        {
            lock (_entries)
            {
                var version = Find(contentLink).Versions.FirstOrDefault(v => v.WorkId == contentLink.WorkID);
                foreach (var other in Find(contentLink).Versions.Where(v => version != null && v.Language == version.Language))
                {
                    other.CommonDraft = other == version;
                }
            }
        }

        private Entry Find(ContentReference contentLink)
        {
            if (ContentReference.IsNullOrEmpty(contentLink) || !_entries.TryGetValue(contentLink.ID, out var entry))
            {
                throw new ContentNotFoundException(contentLink);
            }
            return entry;
        }

        private IEnumerable<Entry> Children(int parentId)
        {
            return _entries.Values.Where(e => e.ParentLink.ID == parentId && e.Id != parentId).OrderBy(e => e.Id);
        }

        private static Version Current(Entry entry, string language)
        {
            if (language == null || entry.Versions.All(v => v.Language != language))
            {
                language = entry.Master;
            }
            var versions = entry.Versions.Where(v => v.Language == language).ToList();
            return versions.LastOrDefault(v => v.Status == VersionStatus.Published) ?? versions.Last();
        }

        // Read-only copy; a published version loaded without WorkID gets a link without WorkID, and a
        // non-master language takes the non-language-specific values of the master language.
        private static ContentData Materialize(Entry entry, Version version, bool keepWorkId)
        {
            var content = version.Data.CreateWritableClone();
            if (!keepWorkId && version.Status == VersionStatus.Published)
            {
                content.ContentLink = new ContentReference(entry.Id);
            }
            content.MasterLanguage = CultureInfo.GetCultureInfo(entry.Master);
            content.ExistingLanguages = entry.Versions.Select(v => v.Language).Distinct().Select(CultureInfo.GetCultureInfo).ToList();
            if (version.Language != entry.Master)
            {
                foreach (var shared in Current(entry, entry.Master).Data.Property.Where(p => !p.IsLanguageSpecific))
                {
                    var own = content.Property[shared.Name];
                    if (own == null)
                    {
                        content.Property.Add(shared.Copy());
                    }
                    else
                    {
                        own.Value = shared.Copy().Value;
                    }
                }
            }
            content.MakeReadOnly();
            return content;
        }
    }
}
