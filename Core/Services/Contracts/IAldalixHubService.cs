/*
 * Contract of the hub client: a connection check, customer persons, the specialization and service
 * lists, project creation from XLIFF, HTML and other files, and status and translated files per
 * hub project id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Entities.Hub;

namespace Aldalix.AutoConnect.Core.Services.Contracts
{
    public interface IAldalixHubService
    {
        /// <summary>
        /// True when the hub answers for this customer number.
        /// </summary>
        bool IsConnected(string customerNr);
        CustomerPersons GetCustomerContactPersons(string customerNr);
        ContactPersons GetCustomerSalesPersons(string customerNr);
        List<Specialization> GetSpecializations();
        List<Specialization> GetOfflineSpecializations();
        List<Service> GetServices();

        /// <summary>
        /// Each dictionary maps a file key to its content; the language codes, person and the other
        /// fields go to the hub in one request.
        /// </summary>
        CreateProjectResult CreateProject(Dictionary<string, XDocument> xliffData, Dictionary<string, string> htmlData,
            Dictionary<string, string> otherFiles, string sourceLanguage, List<string> targetLanguages, string name,
            PersonBase person, string reference, string orderNumber, string priceProfile, string service,
            string specialization, DateTime deliveryDate, string comment);

        /// <summary>
        /// hubProjectId is the id that CreateProject returned, as kept on projects and rows.
        /// </summary>
        HubProjectResponse GetProject(string hubProjectId);

        /// <summary>
        /// The translated files of a project, file name to file text.
        /// </summary>
        Dictionary<string, string> GetTranslatedFiles(string hubProjectId);
    }
}
