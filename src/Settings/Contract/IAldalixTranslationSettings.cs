/*
 * Declares the settings for the translation service connection, account details, content
 * selections and project defaults. Only DatabasePath and ConnectionStringName are get-only, so
 * implementations supply them without exposing a setter.
 */
namespace Aldalix.AutoConnect.Episerver11.Settings.Contract
{
    public interface IAldalixTranslationSettings
    {
        string AldalixUrl { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string ServiceName { get; set; }
        string Specialization { get; set; }
        string CustomerNr { get; set; }
        string SelectedTabs { get; set; }
        string SelectedContentTypes { get; set; }
        string SkipNameOnContentTypes { get; set; }
        string DatabasePath { get; }
        string ConnectionStringName { get; }
        bool SendProjectConfirmationEmail { get; set; }
        int DefaultDeliveryTime { get; set; }
        string DefaultPriceProfile { get; set; }
        string AldalixXliffDebugPath { get; set; }
    }
}
