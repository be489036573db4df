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
    public enum SaveAction
    {
        Save = 1,
        Publish = 3
    }
}

namespace EPiServer.Security
{
    /// <summary>
    /// EPiServer's AccessLevel also has Read, Edit, Publish and other levels; only NoAccess exists
    /// in this stub.
    /// </summary>
    public enum AccessLevel
    {
        NoAccess
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentVersion
    {
        public ContentReference ContentLink { get; set; }
        public string LanguageBranch { get; set; }
        public VersionStatus Status { get; set; }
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
        public static ContentReference Publish(this IContentRepository repository, IContent content, AccessLevel access) =>
            repository.Save(content, SaveAction.Publish, access);
    }

    public static class CacheManager
    {
        /// <summary>
        /// Entries here stay until removed, while EPiServer's cache can evict them at any time, so
        /// a Get can still give null there for a key that was inserted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Items = new ConcurrentDictionary<string, object>();

        public static object Get(string key) => Items.TryGetValue(key, out var value) ? value : null;

        public static void Insert(string key, object value) => Items[key] = value;

        public static void Remove(string key) => Items.TryRemove(key, out _);
    }

    // Per content ID a list of versions, each in one language; every Save adds one (published or draft) and the
    // first language saved is the master. Loads give read-only copies of the language's published version, else
    // its latest, else the master's.
    public class InMemoryContentRepository : IContentRepository, IContentVersionRepository
    {
        private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
        private int _lastWorkId;

        private class Entry
        {
            public int Id;
            public string Master;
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

        /// <summary>
        /// The access argument is ignored, so no rights are checked; EPiServer checks the current
        /// user against it, and NoAccess skips that check.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var data = (ContentData)content;
            if (data.IsReadOnly)
            {
                throw new NotSupportedException("Read-only content; use CreateWritableClone() first.");
            }
            lock (_entries)
            {
                var entry = ContentReference.IsNullOrEmpty(content.ContentLink) ? new Entry { Id = _entries.Count + 1 } : Find(content.ContentLink);
                _entries[entry.Id] = entry;
                var language = data.Language?.Name ?? entry.Master ?? "en";
                entry.Master = entry.Master ?? language;
                entry.ParentLink = data.ParentLink;
                var status = action == SaveAction.Publish ? VersionStatus.Published : VersionStatus.CheckedOut;
                foreach (var previous in entry.Versions.Where(v => v.Language == language && v.Status == status && status == VersionStatus.Published))
                {
                    previous.Status = VersionStatus.PreviouslyPublished;
                }
                content.ContentLink = new ContentReference(entry.Id, ++_lastWorkId);
                var copy = data.CreateWritableClone();
                copy.Language = CultureInfo.GetCultureInfo(language);
                copy.MakeReadOnly();
                entry.Versions.Add(new Version { WorkId = _lastWorkId, Language = language, Data = copy, Status = status });
                return content.ContentLink;
            }
        }

        /// <summary>
        /// Without a WorkID and without a selector this stub loads the master language, where
        /// EPiServer uses the current content language.
        /// </summary>
        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, null);

        public T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData
        {
            lock (_entries)
            {
                var entry = Find(contentLink);
                var version = contentLink.WorkID > 0
                    ? entry.Versions.FirstOrDefault(v => v.WorkId == contentLink.WorkID) ?? throw new ContentNotFoundException(contentLink)
                    : Current(entry, selector?.Language?.Name);
                // Content that is not a T throws InvalidCastException here; EPiServer throws
                // TypeMismatchException.
                return (T)(object)Materialize(entry, version, contentLink.WorkID > 0);
            }
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            lock (_entries)
            {
                // Children are loaded in their master language here, not in the current content
                // language as in EPiServer.
                return Children(contentLink.ID).Select(e => Materialize(e, Current(e, null), false)).OfType<T>().ToList();
            }
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            lock (_entries)
            {
                var result = new List<ContentReference>();
                for (var i = -1; i < result.Count; i++)
                {
                    result.AddRange(Children(i < 0 ? contentLink.ID : result[i].ID).Select(e => new ContentReference(e.Id)));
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
                var branch = Current(entry, entry.Master).Data.CreateWritableClone();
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
                return Find(contentLink).Versions.Select(v => new ContentVersion
                {
                    ContentLink = new ContentReference(contentLink.ID, v.WorkId),
                    LanguageBranch = v.Language,
                    Status = v.Status,
                    IsCommonDraft = v.CommonDraft
                }).ToList();
            }
        }

        public void SetCommonDraft(ContentReference contentLink)
        {
            lock (_entries)
            {
                var versions = Find(contentLink).Versions;
                var draft = versions.FirstOrDefault(v => v.WorkId == contentLink.WorkID);
                foreach (var version in versions.Where(v => v.Language == draft?.Language))
                {
                    version.CommonDraft = version == draft;
                }
            }
        }

        private Entry Find(ContentReference contentLink) =>
            !ContentReference.IsNullOrEmpty(contentLink) && _entries.TryGetValue(contentLink.ID, out var entry) ? entry : throw new ContentNotFoundException(contentLink);

        private IEnumerable<Entry> Children(int parentId) => _entries.Values.Where(e => e.ParentLink.ID == parentId).OrderBy(e => e.Id);

        private static Version Current(Entry entry, string language)
        {
            var versions = entry.Versions.Where(v => v.Language == language).ToList();
            versions = versions.Count > 0 ? versions : entry.Versions.Where(v => v.Language == entry.Master).ToList();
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
            content.ExistingLanguages = entry.Versions.Select(v => CultureInfo.GetCultureInfo(v.Language)).Distinct().ToList();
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
