// Stand-in for EPiServer CMS 11: XhtmlString with its content fragments, and link collections. Plain in-memory behaviour for the add-on and the example site; not EPiServer's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer.Core.Html.StringParsing;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    // Rich text. Fragments holds a ContentFragment per element with a data-contentlink attribute, for example
    // <div data-contentlink="12"></div>.
    public class XhtmlString
    {
        private readonly string _text;

        public XhtmlString(string text)
        {
            _text = text ?? "";
        }

        public IList<IStringFragment> Fragments =>
            Regex.Matches(_text, @"\bdata-contentlink\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase).Cast<Match>()
                .Select(m => (IStringFragment)new ContentFragment(new ContentReference(m.Groups[1].Value))).ToList();

        public string ToEditString() => _text;

        public override string ToString() => _text;
    }
}

namespace EPiServer.Core.Html.StringParsing
{
    public interface IStringFragment
    {
    }

    public class ContentFragment : IStringFragment
    {
        public ContentFragment(ContentReference contentLink)
        {
            ContentLink = contentLink;
        }

        public ContentReference ContentLink { get; }

        public IContent GetContent() => ServiceLocator.Current.GetInstance<IContentLoader>().Get<IContent>(ContentLink);
    }

    public class PersonalizedContentFragment : IStringFragment
    {
        public IList<IStringFragment> Fragments { get; } = new List<IStringFragment>();
    }
}

namespace EPiServer.SpecializedProperties
{
    public class LinkItemCollection : Collection<LinkItem>
    {
    }

    public class LinkItem
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Href { get; set; }
    }
}
