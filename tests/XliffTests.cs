/*
 * Round-trips one content item through XliffWriter and XliffReader. Plain texts become
 * trans-units, while a value with HTML markup becomes a separate HTML document. Both are
 * translated by hand the way the hub would translate them, and then read back together with one
 * unreadable file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Xliff;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class XliffTests
    {
        [Fact]
        public void WrittenDocumentsReadBackAsTranslated()
        {
            // Key 15 is empty and must be left out of both outputs; key 14 holds markup, so it
            // goes to 5_14.html instead of becoming a trans-unit.
            var data = new Dictionary<string, string>
            {
                { "-1", "Start page" },
                { "12", "Welcome & hello" },
                { "13", "red|green|blue" },
                { "14", "<p>Some text</p><div data-contentlink=\"12\">Block</div>" },
                { "BlockData-7-12", "Block heading" },
                { "15", "" }
            };

            var result = new XliffWriter(null).Create("en", "sv", "5", data, null, false, "http://localhost/edit/5");

            Assert.Null(result.ErrorMessage);
            Assert.Equal(new[] { "5_14.html" }, result.HtmlDocuments.Keys.ToArray());
            XNamespace ns = "urn:oasis:names:tc:xliff:document:1.2";
            var units = result.XliffDocument.Descendants(ns + "trans-unit").ToList();
            // The units keep the input order and skip keys 14 and 15.
            Assert.Equal(new[] { "-1", "12", "13", "BlockData-7-12" }, units.Select(u => (string)u.Attribute("id")));

            // Translate as the hub does: a target per unit, "[sv] " before each text node of the body.
            foreach (var unit in units)
                unit.Add(new XElement(ns + "target", "[sv] " + unit.Element(ns + "source").Value));
            // Whitespace is preserved so the text nodes and markup reach the reader unchanged.
            var html = XDocument.Parse(result.HtmlDocuments["5_14.html"], LoadOptions.PreserveWhitespace);
            foreach (var text in html.Descendants().First(e => e.Name.LocalName == "body").DescendantNodes().OfType<XText>())
                text.Value = "[sv] " + text.Value;

            var files = new Dictionary<string, string>
            {
                { "5_sv.xlf", result.XliffDocument.ToString() },
                { "5_14.html", html.ToString(SaveOptions.DisableFormatting) },
                { "broken.xlf", "<xliff" }
            };
            // The unparsable broken.xlf must be skipped rather than failing the whole read.
            var translated = new XliffReader(null).Read(files);

            var content = Assert.Single(translated);
            Assert.Equal("5", content.ContentId);
            Assert.Equal("sv", content.TargetLanguage);
            Assert.Equal("[sv] Start page", content.Texts["-1"]);
            Assert.Equal("[sv] Welcome & hello", content.Texts["12"]);
            Assert.Equal("[sv] red|green|blue", content.Texts["13"]);
            Assert.Equal("[sv] Block heading", content.Texts["BlockData-7-12"]);
            Assert.Equal("<p>[sv] Some text</p><div data-contentlink=\"12\">[sv] Block</div>", content.Texts["14"]);
            // There are five texts, the four units plus the HTML document, with key 15 still
            // absent.
            Assert.Equal(5, content.Texts.Count);
        }
    }
}
