// Stand-in for EPiServer CMS 11: content model (IContent, ContentData, PageData, BlockData, properties, ContentReference, ContentArea). Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.SpecializedProperties;

namespace EPiServer.Core
{
    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
        IEnumerable<CultureInfo> ExistingLanguages { get; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
        CultureInfo MasterLanguage { get; set; }
        IEnumerable<CultureInfo> ExistingLanguages { get; set; }
    }

    public interface IReadOnly<out T>
    {
        bool IsReadOnly { get; }
        void MakeReadOnly();
        T CreateWritableClone();
    }

    public enum VersionStatus
    {
        NotCreated,
        Rejected,
        CheckedOut,
        CheckedIn,
        PreviouslyPublished,
        Published
    }

    // Shared base of pages, blocks and basic content. Content handed out by the loader is read-only: Name and
    // property values can only be changed on a CreateWritableClone() copy.
    public abstract class ContentData : IContentData, IReadOnly<ContentData>
    {
        private string _name;
        private CultureInfo _language;

        public PropertyDataCollection Property { get; private set; } = new PropertyDataCollection();
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public int ContentTypeID { get; set; }
        public CultureInfo MasterLanguage { get; set; }
        public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = new List<CultureInfo>();
        public bool IsReadOnly { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                if (IsReadOnly)
                {
                    throw new NotSupportedException("The content is read-only; use CreateWritableClone() to change it.");
                }
                _name = value;
            }
        }

        public CultureInfo Language
        {
            get => _language;
            set
            {
                _language = value;
                Property.LanguageBranch = value?.Name;
            }
        }

        public void MakeReadOnly()
        {
            IsReadOnly = true;
            foreach (var property in Property)
            {
                property.MakeReadOnly();
            }
        }

        public virtual ContentData CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.IsReadOnly = false;
            clone.Property = Property.Copy();
            clone.ExistingLanguages = ExistingLanguages.ToList();
            return clone;
        }
    }

    public class PageData : ContentData, IContent, ILocalizable
    {
    }

    public class BlockData : ContentData, IContent, ILocalizable
    {
    }

    public class BasicContent : ContentData, IContent, ILocalizable
    {
    }

    public class PropertyData
    {
        private object _value;
        private Type _valueType;

        public PropertyData()
        {
        }

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public PropertyData(string name, Type valueType, object value) : this(name, value)
        {
            _valueType = valueType ?? _valueType;
        }

        public string Name { get; set; }
        public int PropertyDefinitionID { get; set; }
        public bool IsLanguageSpecific { get; set; }
        public bool IsPropertyData { get; set; } = true;
        public bool IsReadOnly { get; private set; }

        public object Value
        {
            get => _value;
            set
            {
                if (IsReadOnly)
                {
                    throw new NotSupportedException("Property '" + Name + "' is read-only; use CreateWritableClone() on the content.");
                }
                _value = value;
                _valueType = _valueType ?? value?.GetType();
            }
        }

        // The declared type, else the type of the first non-null value (kept when the value is cleared).
        public Type PropertyValueType
        {
            get => _valueType ?? typeof(object);
            set => _valueType = value;
        }

        public void MakeReadOnly()
        {
            IsReadOnly = true;
            (_value as ContentData)?.MakeReadOnly();
        }

        // Mutable values are deep-copied; strings and XhtmlString are shared as immutable.
        public PropertyData Copy()
        {
            var copy = (PropertyData)MemberwiseClone();
            copy.IsReadOnly = false;
            switch (_value)
            {
                case string[] array:
                    copy._value = array.Clone();
                    break;
                case LinkItemCollection links:
                    copy._value = new LinkItemCollection(links.Select(l => l.Clone()));
                    break;
                case ContentArea area:
                    copy._value = area.CreateWritableClone();
                    break;
                case ContentData block:
                    copy._value = block.CreateWritableClone();
                    break;
            }
            return copy;
        }

        public override string ToString() => _value?.ToString() ?? string.Empty;
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _items = new List<PropertyData>();

        public string LanguageBranch { get; set; }

        public PropertyData this[string name] =>
            _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(PropertyData property) => _items.Add(property);

        public PropertyDataCollection Copy()
        {
            var copy = new PropertyDataCollection { LanguageBranch = LanguageBranch };
            copy._items.AddRange(_items.Select(p => p.Copy()));
            return copy;
        }

        public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ID plus optional WorkID (a version); parses and prints "5" and "5_12". Equal by ID and WorkID.
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference(int contentID, int versionID = 0)
        {
            ID = contentID;
            WorkID = versionID;
        }

        public ContentReference(string complexReference)
        {
            var parts = (complexReference ?? string.Empty).Trim().Split('_');
            if (parts[0].Length > 0)
            {
                ID = int.Parse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture);
                WorkID = parts.Length > 1 && parts[1].Length > 0 ? int.Parse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
            }
        }

        public int ID { get; }
        public int WorkID { get; }

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || contentLink.ID == 0;

        public ContentReference ToReferenceWithoutVersion() => new ContentReference(ID);

        public bool Equals(ContentReference other) => other != null && other.ID == ID && other.WorkID == WorkID;

        public override bool Equals(object obj) => Equals(obj as ContentReference);

        public override int GetHashCode() => ID * 397 ^ WorkID;

        public override string ToString() => WorkID > 0 ? ID + "_" + WorkID : ID.ToString(CultureInfo.InvariantCulture);
    }

    public interface ILanguageSelector
    {
        CultureInfo Language { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        public LanguageSelector(string languageBranch)
        {
            LanguageBranch = languageBranch;
        }

        public string LanguageBranch { get; }
        public CultureInfo Language => string.IsNullOrEmpty(LanguageBranch) ? null : CultureInfo.GetCultureInfo(LanguageBranch);
    }

    public class ContentArea
    {
        public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();

        public ContentArea CreateWritableClone()
        {
            var clone = new ContentArea();
            foreach (var item in Items)
            {
                clone.Items.Add(new ContentAreaItem { ContentLink = item.ContentLink });
            }
            return clone;
        }
    }

    public class ContentAreaItem
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink)
            : base("Content with id " + contentLink + " was not found")
        {
        }
    }
}
