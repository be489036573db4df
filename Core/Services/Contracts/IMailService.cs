namespace Aldalix.AutoConnect.Core.Services.Contracts
{
    public interface IMailService
    {
        /// <summary>
        /// Sends an HTML mail; recipients are separated by commas.
        /// </summary>
        void Send(string subject, string htmlBody, string recipients);
    }
}
