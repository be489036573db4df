using System.Collections.Generic;

namespace Aldalix.AutoConnect.Core.Entities
{
    /// <summary>
    /// The persons of a customer that may be a project's contact.
    /// </summary>
    public class CustomerPersons
    {
        public List<PersonBase> persons { get; set; } = new List<PersonBase>();
    }
}
