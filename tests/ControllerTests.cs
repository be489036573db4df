/*
 * Drives the add-on's MVC controllers through TestHost against the example content and the shared
 * translation data store. It checks which rows sending content creates, how ticked rows become
 * projects, how a project is handled afterwards and how the error log is cleared. Rows filed under
 * the empty project id are read as the queue of sent rows not yet in a project. Most tests delete
 * that queue first, because TestHost.Data outlives a single test and leftover rows would change
 * the counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services.Contracts;
using Aldalix.AutoConnect.Episerver11.Controllers;
using Aldalix.AutoConnect.Episerver11.ViewModels;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class ControllerTests
    {
        private static List<TranslationProjectRow> Pending()
        {
            return TestHost.Data.GetTranslationProjectRowsForProject(Guid.Empty);
        }

        /// <summary>
        /// Sends one content item to a single target language with itself as working copy; children
        /// also sets IncludeBlock, so blocks are followed exactly when children are.
        /// </summary>
        private static void Send(string contentId, string source, string target, bool children, params string[] properties)
        {
            TestHost.Controller<SendToTranslationController>().Send(new SendToTranslationViewModel
            {
                ContentId = contentId, CurrentWorkingCopy = contentId, CurrentLanguage = "en", SourceLanguage = source,
                SelectedProperties = properties.ToList(), ChoosenLanguages = { target }, IncludeChildren = children, IncludeBlock = children
            });
        }

        [Fact]
        public void SendMarksPageChildrenAndBlocksWhereTheyStandAndHistoryShowsThem()
        {
            TestHost.Data.DeleteTranslationRows(Pending().Select(r => r.Id).ToList());

            // Property ids are passed as strings, and -1 is sent along with the others.
            Send("5", "en", "de", true, "-1", "1", "2", "3", "4", "6");

            // ToDictionary throws on a repeated ContentId, so this line also proves that no
            // content got two rows.
            var rows = Pending().ToDictionary(r => r.ContentId);
            // Page 5 with children must yield one row per content item: the page itself plus 2, 3,
            // 4 and 6.
            Assert.Equal(new[] { "2", "3", "4", "5", "6" }, rows.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "-1", "1", "2", "3", "4", "6" }, rows["5"].Properties);
            // A row other than the sent page gets its own property ids (7 and 8 for content 2),
            // not the ones chosen for the page.
            Assert.Equal(new[] { "7", "8" }, rows["2"].Properties);
            var teaser = rows["2"].BlockPlaceholders.Single();
            // Content 2 is expected directly under page 5: parent and placeholder are both 5, no
            // local block property and sort order 0. Content 4 instead sits in placeholder 9,
            // reached through local block property 6, still with parent 5.
            Assert.Equal(new object[] { "5", "5", null, 0 }, new object[] { teaser.ParentId, teaser.PlaceholderId, teaser.LocalBlockPropertyId, teaser.SortOrder });
            var heroTeaser = rows["4"].BlockPlaceholders.Single();
            Assert.Equal(new[] { "5", "9", "6" }, new[] { heroTeaser.ParentId, heroTeaser.PlaceholderId, heroTeaser.LocalBlockPropertyId });
            // Content 3 gets a row but no block placeholder.
            Assert.Empty(rows["3"].BlockPlaceholders);

            // The history view for page 5 reads the rows just written, so the new German row must
            // come first.
            var history = TestHost.Controller<ContentTranslationHistoryController>().InitializeViewModel("5");
            Assert.True(history.CanBeTranslated);
            Assert.Equal("de", history.TranslationRows.First().Language);
        }

        [Fact]
        public void SendFormTakesTheIdFromTheQueryAndSendAddsEachContentOnce()
        {
            // Index gets null and must take content 6 from the query string id=6.
            var form = (SendToTranslationViewModel)((ViewResult)TestHost.Controller<SendToTranslationController>("id=6&index=1").Index(null)).Model;
            Assert.Equal("About us", form.CurrentContent.Name);

            TestHost.Data.DeleteTranslationRows(Pending().Select(r => r.Id).ToList());
            Send("1", "en", "de", true, "-1");
            // Page 1 with children yields rows for 1 through 4.
            Assert.Equal(new[] { "1", "2", "3", "4" }, Pending().Select(r => r.ContentId).OrderBy(k => k));

            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            // Builds a block whose content area lists the block itself: the first Save gives it a
            // reference, that reference goes into its own area, and the second Save stores the
            // loop.
            var loop = new BlockData { Name = "Loop", ContentTypeID = Example.Seed.BlockType, Language = CultureInfo.GetCultureInfo("en") };
            var area = new ContentArea();
            loop.Property.Add(new PropertyData("Teasers", area) { PropertyDefinitionID = 9, IsLanguageSpecific = true });
            area.Items.Add(new ContentAreaItem { ContentLink = repository.Save(loop, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion() });
            repository.Save(loop, SaveAction.Publish, AccessLevel.NoAccess);
            Send(loop.ContentLink.ID.ToString(), "en", "sv", true, "-1");
            // Following children and blocks through the self-reference must still queue the block
            // only once for Swedish.
            Assert.Single(Pending(), r => r.Language == "sv");
        }

        [Fact]
        public void TicksBecomeProjectsPerSourceLanguageWithTheirPublishFlags()
        {
            TestHost.Data.DeleteTranslationRows(Pending().Select(r => r.Id).ToList());
            // Two Swedish sends from different source languages, en for page 5 and de for content
            // 6, give two pending rows.
            Send("5", "en", "sv", false, "-1", "1");
            Send("6", "de", "sv", false, "-1", "1");
            // The row id as a string, the form that the Select and Publish actions take.
            var other = Pending().Single(r => r.ContentId == "6").Id.ToString();

            var index = (HandleTranslationsViewModel)((ViewResult)TestHost.Controller<HandleTranslationsController>().Index()).Model;
            Assert.True(index.IsConnected);
            // Index reports the hub as connected, lists three contact persons and shows both
            // pending rows.
            Assert.Equal(3, index.AvailableContactPersons.Count);
            Assert.Equal(2, index.TranslationRows.Count);

            var controller = TestHost.Controller<HandleTranslationsController>();
            // SelectAll and PublishAll tick the en to sv group, while Select and Publish tick the
            // de row on its own, so every pending row is both selected and marked for publishing.
            controller.SelectAll("en", "sv", true);
            controller.Select(other, true);
            controller.PublishAll("en", "sv", true);
            controller.Publish(other, true);
            // The contact person is one semicolon-separated string; its trailing 1 is expected
            // back as ContactId.
            controller.CreateProject(new HandleTranslationsViewModel { Name = "Two sources", SelectedContactPerson = "Anna Lindqvist;anna@example.com;1" }, null);

            // CreateProject empties the queue and splits the ticks into one marked project per
            // source language, both with the given name and with Publish kept on every row.
            Assert.Empty(Pending());
            var projects = TestHost.Data.GetTranslationProjectByStatus("marked", false).Where(p => p.Name == "Two sources").ToList();
            Assert.Equal(2, projects.Count);
            Assert.All(projects.SelectMany(p => TestHost.Data.GetTranslationProjectRowsForProject(p.Id)), r => Assert.True(r.Publish));
            Assert.Equal(1, projects[0].ContactId);

            Send("5", "en", "sv", false, "-1");
            // Remove takes the row id, an int and the language; its own result is not checked
            // here.
            controller.Remove(Pending().Single().Id.ToString(), 1, "sv");
            Send("5", "en", "sv", false, "-1");
            // The deleteAll command, given an empty model, clears whatever is still queued.
            controller.CreateProject(new HandleTranslationsViewModel(), "deleteAll");
            Assert.Empty(Pending());
        }

        [Fact]
        public void HandleProjectDownloadsDraftsPublishesCancelsAndArchives()
        {
            var project = new TranslationProject { Name = "Handled", ContactEmail = "anna@example.com" };
            // SendAndClose leaves the project closed on the hub, so translated files are ready for
            // Download.
            TestHost.SendAndClose(project, new TranslationProjectRow { ContentId = "6", Language = "de", Publish = true, Properties = { "-1", "1" } });
            var controller = TestHost.Controller<HandleTranslationsController>();
            var about = new List<string> { "6" };

            // HandleProject picks its action by which of the four string arguments carries a
            // value: the first downloads, the second cancels, the third archives and the fourth
            // publishes, for the content ids listed.
            controller.HandleProject(project.Id, "Download", null, null, null, about, "", 1);
            // Download writes the hub's translation, prefixed with [de] by the test hub, into
            // content 6's German version. It leaves that version checked out rather than
            // published, even though the row asked for publishing.
            Assert.Equal("[de] About us", TestHost.Content(6, "de").Name);
            Assert.Equal(EPiServer.Core.VersionStatus.CheckedOut, Version(6, "de").Status);
            controller.HandleProject(project.Id, null, null, null, "Publish", about, "", 1);
            Assert.Equal(EPiServer.Core.VersionStatus.Published, Version(6, "de").Status);

            // Cancel marks the project and each of its rows cancelled; Archive then sets the
            // project to archived.
            controller.HandleProject(project.Id, null, "Cancel", null, null, null, "", 1);
            Assert.Equal("cancelled", TestHost.Data.GetTranslationProject(project.Id).Status);
            Assert.All(TestHost.Data.GetTranslationProjectRowsForProject(project.Id), r => Assert.Equal("cancelled", r.Status));
            controller.HandleProject(project.Id, null, null, "Archive", null, null, "", 1);
            Assert.Equal("archived", TestHost.Data.GetTranslationProject(project.Id).Status);
        }

        private static ContentVersion Version(int id, string language)
        {
            // The latest version in the language, taken as the last one List returns.
            return ServiceLocator.Current.GetInstance<IContentVersionRepository>().List(new EPiServer.Core.ContentReference(id)).Last(v => v.LanguageBranch == language);
        }

        [Fact]
        public void ClearLogEmptiesTheErrorLog()
        {
            var controller = TestHost.Controller<ErrorMessageController>();
            // Saves one error so that Index has something to show before ClearLog.
            ServiceLocator.Current.GetInstance<IErrorMessageService>().SaveErrorMessage("Test", "message", null);
            Assert.NotEmpty(((ErrorMessageViewModel)((ViewResult)controller.Index()).Model).ErrorMessages);

            Assert.Empty(((ErrorMessageViewModel)((ViewResult)controller.ClearLog()).Model).ErrorMessages);
        }
    }
}
