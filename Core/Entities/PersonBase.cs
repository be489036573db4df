/*
 * A person as the hub sends it: numeric id, name, email.
 */
namespace Aldalix.AutoConnect.Core.Entities
{
    public class PersonBase
    {
        public int id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
    }
}
