using System.Collections.Generic;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Models;

namespace Aldalix.AutoConnect.Core.Services.Contracts
{
    public interface IProcessProjectService
    {
        /// <summary>
        /// Imports the hub's translations of a closed project for the content ids asked; with
        /// draftsOnly nothing is published.
        /// </summary>
        DownloadResult Download(TranslationProject project, List<string> contentIds, bool draftsOnly);
    }
}
