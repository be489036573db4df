/*
 * Persistence of translation projects and their rows, with rows looked up either by owning project
 * id or by content id.
 */
using System;
using System.Collections.Generic;
using Aldalix.AutoConnect.Core.Entities;

namespace Aldalix.AutoConnect.Core.Services.Contracts
{
    public interface ITranslationDataService
    {
        TranslationProject GetTranslationProject(Guid id);
        /// <summary>
        /// Archived projects appear only when showArchived is set.
        /// </summary>
        List<TranslationProject> GetTranslationProjectByStatus(string status, bool showArchived);
        void SaveTranslationProject(TranslationProject project);
        List<TranslationProjectRow> GetTranslationProjectRowsForProject(Guid projectId);
        List<TranslationProjectRow> GetTranslationProjectRowsForContent(string contentId);
        void SaveTranslationProjectRows(List<TranslationProjectRow> rows);
        void DeleteTranslationRows(List<Guid> ids);
    }
}
