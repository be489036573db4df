/*
 * Stores translation projects and rows in two LiteDB collections of translations.db. Every method
 * goes through Run and LiteStore, which open the file for that one call under a process-wide lock,
 * so no database stays open between calls and returned objects are freshly deserialized. Saves are
 * upserts keyed on Id, and a Guid.Empty id is first replaced by a new one, so saving the same
 * object twice updates it instead of adding a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Services.Contracts;
using LiteDB;

namespace Aldalix.AutoConnect.Core.Services
{
    /// <summary>
    /// Projects and rows in a LiteDB file under the database folder.
    /// </summary>
    public class TranslationDataService : ITranslationDataService
    {
        private const string Projects = "projects";
        private const string Rows = "rows";
        private readonly string _fileName;

        public TranslationDataService(string databasePath)
        {
            Directory.CreateDirectory(databasePath);
            // LiteStore places the log file beside it as translations-log.db.
            _fileName = Path.Combine(databasePath, "translations.db");
        }

        public TranslationProject GetTranslationProject(Guid id)
        {
            // Null when no project has this id.
            return Run(db => db.GetCollection<TranslationProject>(Projects).FindById(id));
        }

        /// <summary>
        /// Example: status "closed" with showArchived false gives only closed projects; status null
        /// gives every project that is not archived.
        /// </summary>
        public List<TranslationProject> GetTranslationProjectByStatus(string status, bool showArchived)
        {
            // Archived projects are only listed when asked for, and then whatever the status filter.
            return Run(db => db.GetCollection<TranslationProject>(Projects).FindAll()
                .Where(p => p.Status == "archived"
                    ? showArchived
                    : string.IsNullOrEmpty(status) || p.Status == status)
                .ToList());
        }

        public void SaveTranslationProject(TranslationProject project)
        {
            // The new id is written onto the caller's object, so after saving it holds the stored
            // id.
            if (project.Id == Guid.Empty)
            {
                project.Id = Guid.NewGuid();
            }

            // Upsert inserts when the id is new and otherwise replaces the whole stored document.
            Run(db => db.GetCollection<TranslationProject>(Projects).Upsert(project));
        }

        public List<TranslationProjectRow> GetTranslationProjectRowsForProject(Guid projectId)
        {
            // Guid.Empty finds the rows still waiting in the pending pool.
            return Run(db => RowCollection(db).Find(r => r.ProjectId == projectId).ToList());
        }

        public List<TranslationProjectRow> GetTranslationProjectRowsForContent(string contentId)
        {
            return Run(db => RowCollection(db).Find(r => r.ContentId == contentId).ToList());
        }

        public void SaveTranslationProjectRows(List<TranslationProjectRow> rows)
        {
            // New ids are written into the caller's row objects before the batch upsert; a null
            // list throws here.
            foreach (var row in rows.Where(r => r.Id == Guid.Empty))
            {
                row.Id = Guid.NewGuid();
            }

            Run(db => RowCollection(db).Upsert(rows));
        }

        public void DeleteTranslationRows(List<Guid> ids)
        {
            // Count enumerates every id, which is what makes the deletes run; ids that are not
            // stored are passed over, and the number itself is discarded.
            Run(db =>
            {
                var rows = RowCollection(db);
                return ids.Count(id => rows.Delete(id));
            });
        }

        /// <summary>
        /// Every access ensures the two lookup indexes, so a new file gets them on first use;
        /// EnsureIndex leaves an existing index as it is.
        /// </summary>
        private static ILiteCollection<TranslationProjectRow> RowCollection(LiteDatabase db)
        {
            var rows = db.GetCollection<TranslationProjectRow>(Rows);
            rows.EnsureIndex(r => r.ProjectId);
            rows.EnsureIndex(r => r.ContentId);
            return rows;
        }

        private T Run<T>(Func<LiteDatabase, T> action)
        {
            return LiteStore.Run(_fileName, action);
        }
    }

    /// <summary>
    /// Opens a LiteDB file for one operation, one operation at a time. LiteDB gets the data and log
    /// files as streams and checkpoints before closing: with its own file handling it cannot read
    /// back its log under Mono ("ReadFull must read PAGE_SIZE bytes").
    /// </summary>
    internal static class LiteStore
    {
        /// <summary>
        /// A single lock for every LiteDB file in the process, so the error log and the project
        /// store also wait for each other.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// Both files are opened with FileShare.None, so if another process holds them the
        /// FileStream constructor throws.
        /// </summary>
        public static T Run<T>(string fileName, Func<LiteDatabase, T> action)
        {
            lock (Lock)
            {
                using (var data = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (var log = new FileStream(Path.ChangeExtension(fileName, null) + "-log.db", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (var db = new LiteDatabase(data, null, log))
                {
                    // If action throws, no checkpoint is made, and the using blocks still close
                    // the database and both streams.
                    var result = action(db);
                    // Checkpoint copies committed pages from the log into the data file before the
                    // streams close, so the next open finds all the data in the data file.
                    db.Checkpoint();
                    return result;
                }
            }
        }
    }
}
