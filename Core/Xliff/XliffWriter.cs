/*
 * Turns one content item's property values into translation files. Values without tags become
 * trans-units of a single XLIFF 1.2 document. Each value that contains a tag becomes its own XHTML
 * page from CreateHtml, which first runs ReplaceHtmlEntities so HTML-only entities do not break
 * the XML parse. Create gathers both kinds into an XliffResult and sets an error only when neither
 * kind was produced. When given a debug folder, it also writes everything there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;

namespace Aldalix.AutoConnect.Core.Xliff
{
    /// <summary>Plain values go out as XLIFF 1.2, each value with markup as an XHTML page.</summary>
    public class XliffWriter
    {
        public static readonly XNamespace Ns = "urn:oasis:names:tc:xliff:document:1.2";
        public const string XhtmlNs = "http://www.w3.org/1999/xhtml";
        /// <summary>
        /// A letter must follow "&lt;" or "&lt;/", so "a &lt; b" and "&lt;3" stay plain text, while
        /// "&lt;p&gt;" or "x&lt;br/&gt;" send the value to an HTML page.
        /// </summary>
        private static readonly Regex _tag = new Regex(@"</?[a-zA-Z][^<>]*>");
        /// <summary>
        /// Only named references match; numeric ones such as &amp;#160; have "#" after the
        /// ampersand and are left alone.
        /// </summary>
        private static readonly Regex _entity = new Regex(@"&[a-zA-Z][a-zA-Z0-9]*;");
        private readonly ILogFacade _log;

        public XliffWriter(ILogFacade log)
        {
            _log = log;
        }

        public XliffResult Create(string sourceLanguage, string targetLanguage, string contentId, Dictionary<string, string> contentData,
            string debugPath, bool copySourceToTarget, string editUrl)
        {
            var result = new XliffResult();
            var body = new XElement(Ns + "body");
            // A null dictionary acts as empty and so ends in the error branch below.
            foreach (var entry in contentData ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrEmpty(entry.Value))
                    continue;
                // A value with markup never also becomes a trans-unit. Its page is named from
                // content id and key, e.g. content "12" and key "MainBody" give
                // "12_MainBody.html".
                if (_tag.IsMatch(entry.Value))
                {
                    result.HtmlDocuments.Add($"{contentId}_{entry.Key}.html", CreateHtml(sourceLanguage, targetLanguage, contentId, entry.Key, entry.Value, editUrl));
                    continue;
                }
                // One XAttribute is reused; LINQ to XML copies an attribute that already has a
                // parent, so unit, source and target each get their own xml:space="preserve".
                var space = new XAttribute(XNamespace.Xml + "space", "preserve");
                var unit = new XElement(Ns + "trans-unit", new XAttribute("id", entry.Key), space, new XElement(Ns + "source", space, entry.Value));
                // Without copySourceToTarget the unit holds only a source.
                if (copySourceToTarget)
                    unit.Add(new XElement(Ns + "target", space, entry.Value));
                body.Add(unit);
            }

            if (body.HasElements)
            {
                // XElement ignores a null child, so without editUrl the header stays empty instead
                // of holding an empty note.
                var header = new XElement(Ns + "header", string.IsNullOrEmpty(editUrl) ? null : new XElement(Ns + "note", editUrl));
                // The ?? "" fallbacks are needed because XAttribute throws on a null value.
                result.XliffDocument = new XDocument(new XDeclaration("1.0", "utf-8", null),
                    new XElement(Ns + "xliff", new XAttribute("version", "1.2"),
                        new XElement(Ns + "file", new XAttribute("original", contentId ?? ""), new XAttribute("source-language", sourceLanguage ?? ""),
                            new XAttribute("target-language", targetLanguage ?? ""), new XAttribute("datatype", "plaintext"), header, body)));
            }
            else if (!result.HtmlDocuments.Any())
            {
                // Reached only when nothing at all was produced, and it returns before the debug
                // folder is touched. When only HTML pages exist, XliffDocument is not assigned and
                // no error is set.
                result.ErrorMessage = $"No translatable values for content {contentId}";
                _log?.AddLogentry(LogLevel.Warn, result.ErrorMessage);
                return result;
            }

            if (!string.IsNullOrEmpty(debugPath))
            {
                try
                {
                    // A failure while writing debug files is logged and swallowed, so it never
                    // changes the returned result.
                    Directory.CreateDirectory(debugPath);
                    // The ?. skips the .xlf file when only HTML pages were made.
                    result.XliffDocument?.Save(Path.Combine(debugPath, $"{contentId}_{targetLanguage}.xlf"));
                    foreach (var html in result.HtmlDocuments)
                        File.WriteAllText(Path.Combine(debugPath, html.Key), html.Value);
                }
                catch (Exception ex)
                {
                    _log?.AddLogentry(LogLevel.Error, $"Could not write XLIFF debug files to {debugPath}", ex);
                }
            }
            return result;
        }

        private static string CreateHtml(string sourceLanguage, string targetLanguage, string contentId, string key, string value, string editUrl)
        {
            // Markup that is still not well-formed goes in escaped, flagged for the reader.
            value = ReplaceHtmlEntities(value);
            var encoded = false;
            try
            {
                // This parse only tests well-formedness. The wrapper allows several top-level
                // nodes, so "<p>a</p><p>b</p>" passes while "<br>" fails for lack of a closing
                // tag.
                XElement.Parse("<body>" + value + "</body>");
            }
            catch (Exception)
            {
                encoded = true;
                // XText.ToString gives the escaped text, so "<br>" becomes "&lt;br&gt;" and the
                // page shows the markup as literal text.
                value = new XText(value).ToString();
            }

            // The head is created without a namespace; once joined as text it falls under the
            // XHTML default namespace declared on html.
            var head = new XElement("head", new XElement("title", $"{contentId} {key}"),
                Meta("content-id", contentId), Meta("property", key),
                Meta("source-language", sourceLanguage), Meta("target-language", targetLanguage),
                string.IsNullOrEmpty(editUrl) ? null : Meta("edit-url", editUrl),
                encoded ? Meta("encoded", "true") : null);
            // The page is built as a string because value is already markup. An XAttribute's
            // ToString gives an escaped pair such as lang="sv".
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + $"<html xmlns=\"{XhtmlNs}\" {new XAttribute("lang", sourceLanguage ?? "")}>\n"
                + $"{head}\n<body>{value}</body>\n</html>\n";
        }

        private static XElement Meta(string name, string content)
        {
            return new XElement("meta", new XAttribute("name", name), new XAttribute("content", content ?? ""));
        }

        // HTML named entities that XML does not know (&nbsp;) become their characters.
        internal static string ReplaceHtmlEntities(string value)
        {
            // A named reference is replaced only when WebUtility.HtmlDecode knows it and it
            // decodes to none of the five XML-special characters. So "&nbsp;" becomes U+00A0,
            // "&lt;" stays so it cannot become a real tag, and an unknown "&foo;" stays and later
            // makes the parse fail.
            return _entity.Replace(value, m =>
            {
                var decoded = WebUtility.HtmlDecode(m.Value);
                return decoded == m.Value || "&<>\"'".Contains(decoded) ? m.Value : decoded;
            });
        }
    }
}
