namespace Aldalix.AutoConnect.Core.Entities
{
    /// <summary>
    /// The hub's project manager and sales person for a customer.
    /// </summary>
    public class ContactPersons
    {
        public Contact pmResponsible { get; set; }
        public Contact salesPerson { get; set; }
    }

    public class Contact
    {
        public PersonBase contact { get; set; }
    }
}
