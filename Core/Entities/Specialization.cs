/*
 * Specialization from the hub or from the embedded offline JSON list.
 */
namespace Aldalix.AutoConnect.Core.Entities
{
    public class Specialization
    {
        public string name { get; set; }
        public string localizedname { get; set; }
    }
}
