// Stand-in for EPiServer CMS 11: XhtmlString with its string fragments, and link collections. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using EPiServer.Core.Html.StringParsing;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    // Rich text. Fragments splits the text into static text and content fragments: any element with a
    // data-contentlink attribute (for example <div data-contentlink="12"></div>) is a ContentFragment.
    public class XhtmlString : IHtmlString
    {
        private static readonly Regex ContentElement = new Regex(
            @"<(?<tag>[a-zA-Z][\w:-]*)\b[^>]*?\bdata-contentlink\s*=\s*[""'](?<link>[^""']*)[""'][^>]*?(?:/>|>.*?</\k<tag>\s*>)",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly string _text;

        public XhtmlString() : this(string.Empty)
        {
        }

        public XhtmlString(string text)
        {
            _text = text ?? string.Empty;
        }

        public bool IsEmpty => string.IsNullOrWhiteSpace(_text);

        public IList<IStringFragment> Fragments
        {
            get
            {
                var fragments = new List<IStringFragment>();
                var position = 0;
                foreach (Match match in ContentElement.Matches(_text))
                {
                    if (match.Index > position)
                    {
                        fragments.Add(new StaticFragment(_text.Substring(position, match.Index - position)));
                    }
                    fragments.Add(new ContentFragment(new ContentReference(match.Groups["link"].Value), match.Value));
                    position = match.Index + match.Length;
                }
                if (position < _text.Length)
                {
                    fragments.Add(new StaticFragment(_text.Substring(position)));
                }
                return fragments;
            }
        }

        public string ToEditString() => _text;

        public string ToHtmlString() => _text;

        public override string ToString() => _text;
    }
}

namespace EPiServer.Core.Html.StringParsing
{
    public interface IStringFragment
    {
        string InternalFormat { get; }
    }

    public class StaticFragment : IStringFragment
    {
        public StaticFragment(string value)
        {
            InternalFormat = value;
        }

        public string InternalFormat { get; }

    }

    public class ContentFragment : IStringFragment
    {
        public ContentFragment(ContentReference contentLink, string internalFormat)
        {
            ContentLink = contentLink;
            InternalFormat = internalFormat;
        }

        public ContentReference ContentLink { get; }
        public string InternalFormat { get; }

        public IContent GetContent() => ServiceLocator.Current.GetInstance<IContentLoader>().Get<IContent>(ContentLink);

    }

    public class PersonalizedContentFragment : IStringFragment
    {
        public IList<IStringFragment> Fragments { get; } = new List<IStringFragment>();
        public string InternalFormat => string.Concat(Fragments.Select(f => f.InternalFormat));

    }
}

namespace EPiServer.SpecializedProperties
{
    public class LinkItemCollection : Collection<LinkItem>
    {
        public LinkItemCollection()
        {
        }

        public LinkItemCollection(IEnumerable<LinkItem> items) : base(items.ToList())
        {
        }
    }

    public class LinkItem
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Href { get; set; }

        public LinkItem Clone() => (LinkItem)MemberwiseClone();
    }
}
