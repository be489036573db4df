using System;

namespace Aldalix.AutoConnect.Core.Entities
{
    /// <summary>
    /// A bundle of rows sent to the hub as one project. ZaltezaProjectId is the hub's id.
    /// </summary>
    public class TranslationProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public string Status { get; set; }
        public DateTime StatusChanged { get; set; }
        public string User { get; set; }
        public DateTime DeliveryDate { get; set; }
        public string Service { get; set; }
        public string Specialization { get; set; }
        public string PriceProfile { get; set; }
        public string Comment { get; set; }
        public int ContactId { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public bool CopyCultureSpecificValues { get; set; }
        public string ZaltezaProjectId { get; set; }
    }
}
