/*
 * Turns the hub's translated files into TranslatedContent items, one per content id and target
 * language. Read keeps only .xlf, .xliff, .html and .htm names, whatever their case, replaces HTML
 * entities through XliffWriter and parses the text as XML. XLIFF goes to ReadXliff, which gives
 * one item per file element, and HTML goes to ReadHtml, which gives one item holding one property.
 * Items for the same content id and language are merged, with later files overwriting earlier
 * keys, and a file that fails is logged and skipped without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;

namespace Aldalix.AutoConnect.Core.Xliff
{
    /// <summary>One TranslatedContent per content id and language from translated files.</summary>
    public class XliffReader
    {
        /// <summary>
        /// May be null, and then read errors are dropped without a trace.
        /// </summary>
        private readonly ILogFacade _log;

        public XliffReader(ILogFacade log)
        {
            _log = log;
        }

        public List<TranslatedContent> Read(Dictionary<string, string> files)
        {
            var result = new List<TranslatedContent>();
            foreach (var file in files ?? new Dictionary<string, string>())
            {
                // Example: "Page-5.XLF" gives ".xlf"; a name with no extension gives "" and the
                // file is skipped.
                var extension = Path.GetExtension(file.Key ?? "").ToLowerInvariant();
                var isXliff = extension == ".xlf" || extension == ".xliff";
                if (!isXliff && extension != ".html" && extension != ".htm")
                    continue;
                try
                {
                    // HTML entities such as &nbsp; are not XML.
                    var doc = XDocument.Parse(XliffWriter.ReplaceHtmlEntities(file.Value), LoadOptions.PreserveWhitespace);
                    // Each file element of an XLIFF document becomes its own item, while an HTML
                    // file gives exactly one.
                    foreach (var content in isXliff ? ReadXliff(doc) : new List<TranslatedContent> { ReadHtml(doc) })
                    {
                        // Content ids compare exactly and languages ignore case, so "sv-SE" and
                        // "sv-se" merge into one item.
                        var existing = result.FirstOrDefault(c => c.ContentId == content.ContentId
                            && string.Equals(c.TargetLanguage, content.TargetLanguage, StringComparison.OrdinalIgnoreCase));
                        // Example: an XLIFF carrying keys "-1" and "5" and an HTML file carrying
                        // key "12" for the same id and language end as one item with all three
                        // keys.
                        if (existing == null)
                            result.Add(content);
                        else
                            foreach (var text in content.Texts)
                                existing.Texts[text.Key] = text.Value;
                    }
                }
                catch (Exception ex)
                {
                    // Only this file is lost; items gathered from earlier files stay in the
                    // result.
                    _log?.AddLogentry(LogLevel.Error, $"Could not read translated file {file.Key}", ex);
                }
            }
            return result;
        }

        private static IEnumerable<XElement> Named(XContainer container, string localName)
        {
            // Matches on local name only, so XLIFF in any namespace, or in none, is read the same
            // way.
            return container.Descendants().Where(e => e.Name.LocalName == localName);
        }

        private static List<TranslatedContent> ReadXliff(XDocument xliff)
        {
            return Named(xliff, "file").Select(file =>
            {
                // A missing original or target-language attribute leaves that value null, and such
                // items still merge with each other.
                var content = new TranslatedContent { ContentId = (string)file.Attribute("original"), TargetLanguage = (string)file.Attribute("target-language") };
                foreach (var unit in Named(file, "trans-unit"))
                {
                    // Only a direct target child counts, and Value keeps just its text, so inline
                    // markup inside the target is flattened.
                    var target = unit.Elements().FirstOrDefault(e => e.Name.LocalName == "target");
                    // Units without an id or a target are skipped; a repeated id keeps the last
                    // target.
                    if (target != null && unit.Attribute("id") != null)
                        content.Texts[(string)unit.Attribute("id")] = target.Value;
                }
                return content;
            }).ToList();
        }

        private static TranslatedContent ReadHtml(XDocument doc)
        {
            // The content attribute of the first meta element whose name attribute matches, or
            // null.
            string Meta(string name) => (string)Named(doc, "meta").FirstOrDefault(e => (string)e.Attribute("name") == name)?.Attribute("content");
            var key = Meta("property");
            var body = Named(doc, "body").FirstOrDefault();
            // An HTML file must name both the content and the property through meta elements and
            // have a body; otherwise Read logs it and skips the file.
            if (Meta("content-id") == null || key == null || body == null)
                throw new FormatException("No content-id or property meta or no body.");

            // The language comes from the target-language meta, else from the root element's lang
            // attribute, else it stays null.
            var content = new TranslatedContent
            {
                ContentId = Meta("content-id"),
                TargetLanguage = Meta("target-language") ?? (string)doc.Root.Attribute("lang")
            };
            // body.Value is plain text with all markup removed; it is kept as it stands only when
            // the encoded meta is "true".
            var value = body.Value;
            if (Meta("encoded") != "true")
            {
                // Without the XHTML namespace the elements serialize as the CMS wrote them.
                foreach (var element in body.Descendants())
                {
                    // Removing namespace declarations keeps xmlns attributes out of the serialized
                    // elements.
                    element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                    // Example: an XHTML p element comes out as "<p>Hi</p>" instead of carrying an
                    // xmlns attribute.
                    if (element.Name.NamespaceName == XliffWriter.XhtmlNs)
                        element.Name = element.Name.LocalName;
                }
                // Serializes the children of body, not body itself, without indentation, so
                // whitespace stays as it was in the file.
                value = string.Concat(body.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            }
            // Trims leading and trailing whitespace, such as the line breaks around the body
            // content.
            content.Texts[key] = value.Trim();
            return content;
        }
    }
}
