/*
 * Checks the export of marked projects to the hub and the import of translations back into
 * content. TestHost.SendAndClose creates a project and closes it on the test hub, whose
 * translation prefixes each text with the target language in brackets. Start and Teaser build rows
 * for page 5 and for content 2 placed in it, so exported and imported values can be compared one
 * by one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.ScheduledTask;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class ImportTests
    {
        private static TranslationProjectRow Start(string language, bool publish)
        {
            // Page 5 with properties -1, 1, 2, 3, 4 and 6; publish decides whether the import
            // publishes or saves a draft.
            return new TranslationProjectRow { ContentId = "5", ContentName = "Start", Language = language, Publish = publish, Properties = { "-1", "1", "2", "3", "4", "6" } };
        }

        private static TranslationProjectRow Teaser(string language)
        {
            // Content 2 with properties 7 and 8, placed directly under page 5 at sort order 0;
            // Publish stays false.
            return new TranslationProjectRow { ContentId = "2", Language = language, Properties = { "7", "8" }, BlockPlaceholders = { new BlockPlaceholder("5", "5", null, 0) } };
        }

        [Fact]
        public void CreateProjectsSendsEveryValueKindAndReportsMissingContent()
        {
            // A marked project whose only row points at content 999, which doesn't exist, so
            // creating it must fail and be reported without stopping the other project.
            var gone = new TranslationProject { Name = "Gone", Status = "marked" };
            TestHost.Data.SaveTranslationProject(gone);
            TestHost.Data.SaveTranslationProjectRows(new List<TranslationProjectRow> { new TranslationProjectRow { ProjectId = gone.Id, ContentId = "999", Language = "de", Properties = { "-1" } } });
            var result = TestHost.SendAndClose(new TranslationProject { Name = "To German" }, Start("de", true), Teaser("de"));

            var project = TestHost.Data.GetTranslationProjectByStatus("open", false).Single(p => p.Name == "To German");
            // The result joins one message per project with <br />: the hub's project id for the
            // success and an error for the failed one.
            Assert.Contains("Project created with id " + project.ZaltezaProjectId, result);
            Assert.Contains("<br />Could not create project", result);
            Assert.All(TestHost.Data.GetTranslationProjectRowsForProject(project.Id), r => Assert.Equal("open", r.Status));
            Assert.Contains(ServiceLocator.Current.GetInstance<IErrorMessageService>().GetErrorMessages(), m => m.Name.Contains("Content 999 was not found"));
            var files = new Core.Services.AldalixHubService(TestHost.Hub.BaseUrl, null, "autoconnect", "hub-secret", null).GetTranslatedFiles(project.ZaltezaProjectId);
            // Maps each trans-unit id to its last child element, which is the target once the hub
            // has closed the project.
            var units = XDocument.Parse(files["5.xlf"]).Descendants().Where(e => e.Name.LocalName == "trans-unit").ToDictionary(e => (string)e.Attribute("id"), e => e.Elements().Last().Value);
            Assert.Equal("[de] Start", units["-1"]);
            // Multi-part values travel joined with |, and the hub prefixes the whole joined value
            // once. The local block in property 6 goes out as unit BlockData-6-7, and property 2
            // as its own HTML file, 5_2.
            Assert.Equal("[de] Contact-Write to us|About", units["3"]);
            Assert.Equal("[de] news|products", units["4"]);
            Assert.Equal("[de] Big welcome", units["BlockData-6-7"]);
            Assert.Contains("<p>[de] Our site in short.</p>", files["5_2.html"]);
        }

        [Fact]
        public void ContentTwiceInAProjectGoesOutOnceWithTheMasterAsSourceLanguage()
        {
            var twice = new TranslationProject { Name = "Twice" };
            // The same row twice, with an empty source language.
            TestHost.SendAndClose(twice, About(), About());

            var files = new Core.Services.AldalixHubService(TestHost.Hub.BaseUrl, null, "autoconnect", "hub-secret", null).GetTranslatedFiles(TestHost.Data.GetTranslationProject(twice.Id).ZaltezaProjectId);
            // Only one file element comes back, and its source language is en even though
            // SourceLanguage was empty.
            Assert.Equal("en", (string)XDocument.Parse(files["6.xlf"]).Root.Elements().Single().Attribute("source-language"));
        }

        private static TranslationProjectRow About()
        {
            return new TranslationProjectRow { ContentId = "6", Language = "de", SourceLanguage = "", Properties = { "-1", "1" } };
        }

        [Fact]
        public void TranslationProgressPublishesTickedRowsAndSavesTheOthersAsDrafts()
        {
            TestHost.SendAndClose(new TranslationProject { Name = "To Swedish", ContactEmail = "anna@example.com" }, Start("sv", true), Teaser("sv"));

            // Runs the import job directly and reads its summary: the Start row asks to publish
            // and the Teaser row doesn't, so one row is published and one saved.
            var result = new TranslationProgress().Execute();

            Assert.Contains("1 published, 1 saved, 0 failed", result);
            var start = TestHost.Content(5, "sv");
            Assert.Equal("[sv] Start", start.Name);
            // After import, only the first keyword carries the prefix that the hub put on the
            // joined value.
            Assert.Equal(new[] { "[sv] news", "products" }, (string[])start.Property["Keywords"].Value);
            Assert.Equal("[sv] Contact", ((LinkItemCollection)start.Property["Links"].Value)[0].Text);
            var versions = ServiceLocator.Current.GetInstance<IContentVersionRepository>();
            // The latest Swedish version of page 5 must still reference block 2 itself in
            // MainContentArea.
            var draft = TestHost.Loader.Get<IContent>(versions.List(new ContentReference(5)).Last(v => v.LanguageBranch == "sv").ContentLink);
            Assert.Equal("2", ((ContentArea)draft.Property["MainContentArea"].Value).Items.Single().ContentLink.ToString());
            // Block 2 gets exactly one Swedish version, checked out as a draft, with its text
            // translated.
            Assert.Equal(VersionStatus.CheckedOut, versions.List(new ContentReference(2)).Single(v => v.LanguageBranch == "sv").Status);
            Assert.Equal("[sv] Teaser block text", TestHost.Content(2, "sv").Property["Text"].Value);
        }
    }
}
