namespace Aldalix.AutoConnect.Core.Entities.Hub
{
    /// <summary>
    /// An empty ProjectId means the hub did not create the project; ErrorMessage says why.
    /// </summary>
    public class CreateProjectResult
    {
        public string ProjectId { get; set; }
        public string ErrorMessage { get; set; }
    }
}
