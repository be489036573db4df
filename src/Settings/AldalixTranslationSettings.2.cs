using EPiServer.Core;
using EPiServer.ServiceLocation;
using Aldalix.AutoConnect.Core.Helpers;
using Aldalix.AutoConnect.Episerver11.Helpers;
using Aldalix.AutoConnect.Episerver11.Settings.Contract;

namespace Aldalix.AutoConnect.Episerver11.Settings
{
    public class AldalixTranslationSettings : IAldalixTranslationSettings
    {
        public static IAldalixTranslationSettings Instance => 
                ServiceLocator.Current.GetInstance<IAldalixTranslationSettings>();

        public string AldalixUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ServiceName { get; set; }
        public string Specialization { get; set; }
        public string CustomerNr { get; set; }
        public string SelectedTabs { get; set; }
        public string SelectedContentTypes { get; set; }
        public string SkipNameOnContentTypes { get; set; }
        public string DatabasePath { get; private set; }
        public string ConnectionStringName { get; private set; }
        public bool SendProjectConfirmationEmail { get; set; }
        public int DefaultDeliveryTime { get; set; }
        public string DefaultPriceProfile { get; set; }
        public string AldalixXliffDebugPath { get; set; }
    }
}
