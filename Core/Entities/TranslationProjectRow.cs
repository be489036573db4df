/*
 * Holds one row as TranslationDataService stores it, where rows are found by ProjectId or by
 * ContentId. BlockPlaceholders records where the content stands in a parent, and its setter turns
 * null into an empty list.
 */
using System;
using System.Collections.Generic;

namespace Aldalix.AutoConnect.Core.Entities
{
    /// <summary>
    /// One content item to translate into one target language. ProjectId is Guid.Empty while the
    /// row waits in the pending pool.
    /// </summary>
    public class TranslationProjectRow
    {
        /// <summary>
        /// Starts as an empty list, and the setter keeps it from becoming null.
        /// </summary>
        private List<BlockPlaceholder> _blockPlaceholders = new List<BlockPlaceholder>();

        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public string ZaltezaProjectId { get; set; }
        public DateTime Date { get; set; }
        public string ContentId { get; set; }
        public string ContentType { get; set; }
        public string ContentName { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
        public string MasterLanguage { get; set; }
        public string SourceLanguage { get; set; }
        public string Language { get; set; }
        public string Status { get; set; }
        public string User { get; set; }
        public bool Publish { get; set; }

        public List<BlockPlaceholder> BlockPlaceholders
        {
            get { return _blockPlaceholders; }
            // Assigning null stores a fresh empty list, so callers can add or iterate without a
            // null check.
            set { _blockPlaceholders = value ?? new List<BlockPlaceholder>(); }
        }
    }
}
