/*
 * A translation service the hub offers, listed by GetServices.
 */
namespace Aldalix.AutoConnect.Core.Entities
{
    public class Service
    {
        public int id { get; set; }
        public string name { get; set; }
    }
}
