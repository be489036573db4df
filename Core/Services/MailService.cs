using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using Aldalix.AutoConnect.Core.Services.Contracts;

namespace Aldalix.AutoConnect.Core.Services
{
    /// <summary>
    /// Sends through the host's system.net/mailSettings (smtp host or pickup directory, and from).
    /// </summary>
    public class MailService : IMailService
    {
        public void Send(string subject, string htmlBody, string recipients)
        {
            using (var message = new MailMessage { Subject = subject, Body = htmlBody, IsBodyHtml = true, BodyEncoding = Encoding.UTF8, SubjectEncoding = Encoding.UTF8 })
            using (var client = new SmtpClient())
            {
                // Mono's SmtpClient reads only the network part of the settings, so the delivery method,
                // the pickup directory ("~/..." or relative: under the application) and from are set here.
                var smtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (smtp != null)
                {
                    client.DeliveryMethod = smtp.DeliveryMethod;
                    var pickup = smtp.SpecifiedPickupDirectory?.PickupDirectoryLocation;
                    if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory && !string.IsNullOrEmpty(pickup))
                    {
                        client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pickup.StartsWith("~") ? pickup.TrimStart('~', '/', '\\') : pickup);
                        Directory.CreateDirectory(client.PickupDirectoryLocation);
                    }

                    if (!string.IsNullOrEmpty(smtp.From))
                    {
                        message.From = new MailAddress(smtp.From);
                    }
                }

                // An empty list throws here, as a message without recipient cannot be sent.
                message.To.Add(recipients);
                client.Send(message);
            }
        }
    }
}
