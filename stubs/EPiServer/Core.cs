// Stand-in for EPiServer CMS 11: content model (IContent, ContentData, PageData, BlockData, properties, ContentReference, ContentArea). Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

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
        int ContentTypeID { get; set; }
        IEnumerable<CultureInfo> ExistingLanguages { get; }
    }

    public interface ILocalizable
    {
    }

    /// <summary>
    /// EPiServer's VersionStatus has more states, such as CheckedIn, Rejected and DelayedPublish;
    /// only these three exist in this stub.
    /// </summary>
    public enum VersionStatus
    {
        CheckedOut,
        PreviouslyPublished,
        Published
    }

    // Content from the loader is read-only: Name and property values change only on a CreateWritableClone() copy.
    public abstract class ContentData : IContentData
    {
        private string _name;
        private CultureInfo _language;

        public PropertyDataCollection Property { get; private set; } = new PropertyDataCollection();
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public int ContentTypeID { get; set; }
        public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = new List<CultureInfo>();
        public bool IsReadOnly { get; private set; }

        public string Name
        {
            get => _name;
            set => _name = IsReadOnly ? throw new NotSupportedException("Read-only content; use CreateWritableClone().") : value;
        }

        public CultureInfo Language
        {
            get => _language;
            set => Property.LanguageBranch = (_language = value)?.Name;
        }

        public void MakeReadOnly()
        {
            IsReadOnly = true;
            foreach (var property in Property)
            {
                property.MakeReadOnly();
            }
        }

        public ContentData CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.IsReadOnly = false;
            clone.Property = Property.Copy();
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

    /// <summary>
    /// EPiServer's PropertyData is abstract, with a typed subclass for each kind of value; in this
    /// stub one concrete class holds any value.
    /// </summary>
    public class PropertyData
    {
        private object _value;
        private Type _valueType;

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public int PropertyDefinitionID { get; set; }
        public bool IsLanguageSpecific { get; set; }
        public bool IsPropertyData => true;
        public bool IsReadOnly { get; private set; }

        public object Value
        {
            get => _value;
            set
            {
                if (IsReadOnly)
                {
                    throw new NotSupportedException("Read-only property; use CreateWritableClone() on the content.");
                }
                _value = value;
                _valueType = _valueType ?? value?.GetType();
            }
        }

        // The type of the first non-null value, kept when the value is cleared.
        public Type PropertyValueType => _valueType ?? typeof(object);

        public void MakeReadOnly()
        {
            IsReadOnly = true;
            (_value as ContentData)?.MakeReadOnly();
        }

        // Content areas and local blocks are copied; other values are shared.
        public PropertyData Copy()
        {
            var copy = (PropertyData)MemberwiseClone();
            copy.IsReadOnly = false;
            copy._value = (object)(_value as ContentArea)?.CreateWritableClone() ?? (_value as ContentData)?.CreateWritableClone() ?? _value;
            return copy;
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private List<PropertyData> _items = new List<PropertyData>();

        public string LanguageBranch { get; set; }

        public PropertyData this[string name] => _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(PropertyData property) => _items.Add(property);

        public PropertyDataCollection Copy() => new PropertyDataCollection { LanguageBranch = LanguageBranch, _items = _items.Select(p => p.Copy()).ToList() };

        public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ID plus optional WorkID (a version); parses and prints "5" and "5_12".
    public class ContentReference
    {
        public static readonly ContentReference EmptyReference = new ContentReference(0);

        public ContentReference(int contentID, int versionID = 0)
        {
            ID = contentID;
            WorkID = versionID;
        }

        public ContentReference(string complexReference)
        {
            var parts = (complexReference ?? "").Trim().Split('_');
            ID = parts[0] == "" ? 0 : int.Parse(parts[0], CultureInfo.InvariantCulture);
            WorkID = parts.Length > 1 && parts[1] != "" ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Equals, GetHashCode and == are not overridden here, so two references with the same ID
        /// and WorkID compare unequal and do not match as dictionary keys; EPiServer's
        /// ContentReference compares by value.
        /// </summary>
        public int ID { get; }
        public int WorkID { get; }

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || contentLink.ID == 0;

        public ContentReference ToReferenceWithoutVersion() => new ContentReference(ID);

        public override string ToString() => WorkID > 0 ? ID + "_" + WorkID : ID.ToString(CultureInfo.InvariantCulture);
    }

    public interface ILanguageSelector
    {
        CultureInfo Language { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        private readonly string _languageBranch;

        public LanguageSelector(string languageBranch)
        {
            _languageBranch = languageBranch;
        }

        public CultureInfo Language => string.IsNullOrEmpty(_languageBranch) ? null : CultureInfo.GetCultureInfo(_languageBranch);
    }

    public class ContentArea
    {
        public IList<ContentAreaItem> Items { get; private set; } = new List<ContentAreaItem>();

        public ContentArea CreateWritableClone() =>
            new ContentArea { Items = Items.Select(i => new ContentAreaItem { ContentLink = i.ContentLink }).ToList() };
    }

    public class ContentAreaItem
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    }

    public class ContentNotFoundException : Exception
    {
        public ContentNotFoundException(ContentReference contentLink) : base("Content with id " + contentLink + " was not found")
        {
        }
    }
}
