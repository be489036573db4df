/*
 * Exercises the two file-backed services against a fresh temporary folder: TranslationDataService
 * for projects and their rows, and ErrorMessageService for the error log. The first test follows a
 * row from the unassigned pool, where the project id is Guid.Empty, into a project, and then
 * checks project lookups by status and archive flag. The second test checks that the log is newest
 * first and that CleanUp drops older entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one class instance per test, so each test gets its own GUID-named folder,
        /// which Dispose deletes recursively.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "autoconnect-" + Guid.NewGuid());

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RowsWaitInThePoolAndProjectsFilterByStatusAndArchive()
        {
            var data = new TranslationDataService(_folder);
            var project = new TranslationProject { Name = "P", Status = "marked" };
            data.SaveTranslationProject(project);
            Assert.NotEqual(Guid.Empty, project.Id);

            // A row with no ProjectId sits in the pool that a Guid.Empty query returns, and its
            // placeholder's sort order of 3 must come back unchanged after the save.
            var pending = new TranslationProjectRow { ContentId = "5", Language = "sv", BlockPlaceholders = { new BlockPlaceholder("1", "2", null, 3) } };
            var inProject = new TranslationProjectRow { ContentId = "5", Language = "de", ProjectId = project.Id };
            data.SaveTranslationProjectRows(new List<TranslationProjectRow> { pending, inProject });
            Assert.Equal(3, data.GetTranslationProjectRowsForProject(Guid.Empty).Single().BlockPlaceholders.Single().SortOrder);
            Assert.Equal("de", data.GetTranslationProjectRowsForProject(project.Id).Single().Language);
            pending.ProjectId = project.Id;
            // Saving the same row object again must update it, not add a copy: afterwards the pool
            // is empty, and once the de row is deleted, content 5 has exactly one row.
            data.SaveTranslationProjectRows(new List<TranslationProjectRow> { pending });
            Assert.Empty(data.GetTranslationProjectRowsForProject(Guid.Empty));
            data.DeleteTranslationRows(new List<Guid> { inProject.Id });
            Assert.Equal("sv", data.GetTranslationProjectRowsForContent("5").Single().Language);

            project.Status = "open";
            data.SaveTranslationProject(project);
            data.SaveTranslationProject(new TranslationProject { Name = "A", Status = "archived" });
            // The names are sorted before joining, so the checks do not depend on the order the
            // service returns projects in.
            Func<string, bool, string> names = (status, archived) => string.Join(",", data.GetTranslationProjectByStatus(status, archived).Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("P", names("open", false));
            // An empty or null status matches any status, and the flag decides whether archived
            // projects are included: "" with false gives only P, and null with true gives A and P.
            Assert.Equal("P", names("", false));
            Assert.Equal("A,P", names(null, true));
            Assert.Equal("", names("closed", false));
            Assert.Null(data.GetTranslationProject(Guid.NewGuid()));
        }

        [Fact]
        public void ErrorLogIsNewestFirstAndCleanUpCutsOlder()
        {
            var errors = new ErrorMessageService(_folder);
            errors.SaveErrorMessage("old", "m", null);
            // The pauses on both sides put the cut strictly between the two timestamps, so CleanUp
            // removes "old" and keeps "new".
            Thread.Sleep(30);
            var cut = DateTime.Now;
            Thread.Sleep(30);
            errors.SaveErrorMessage("new", "m", "trace");
            Assert.Equal(new[] { "new", "old" }, errors.GetErrorMessages().Select(m => m.Name));

            errors.CleanUp(cut);
            Assert.Equal("new", errors.GetErrorMessages().Single().Name);
        }
    }
}
