using System.Collections.Generic;

namespace Aldalix.AutoConnect.Core.Models
{
    /// <summary>
    /// What an import did, as links to the content: published, saved as draft, and failed.
    /// </summary>
    public class DownloadResult
    {
        public List<string> PublishedContent { get; } = new List<string>();
        public List<string> SavedContent { get; } = new List<string>();
        public List<string> ErrorContent { get; } = new List<string>();
    }
}
