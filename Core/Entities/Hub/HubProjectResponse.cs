/*
 * The hub's answer for one project, holding an empty HubProject until deserialization fills it.
 */
namespace Aldalix.AutoConnect.Core.Entities.Hub
{
    public class HubProjectResponse
    {
        public HubProject project { get; set; } = new HubProject();
    }

    public class HubProject
    {
        public string idNumber { get; set; }
        public string status { get; set; }
    }
}
