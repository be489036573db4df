/*
 * Holds the connector's admin-editable settings through Episerver's plug-in settings. The
 * GuiPlugIn attribute registers the class with PlugInArea.None. Each PlugInProperty attribute
 * names the admin control used to edit that property, and AdminControlValue names the property of
 * that control that carries the value. Instance hands out a cached object that
 * PlugInSettings.AutoPopulate fills with the saved values, and each constructed object subscribes
 * to PlugInSettings.SettingsChanged so that a save clears the cache. ConnectionStringName and
 * DatabasePath turn the raw settings into usable values with fallbacks.
 */
using System;
using System.IO;
using System.Web.Hosting;
using System.Web.UI.WebControls;
using EPiServer.Framework.Configuration;
using EPiServer.PlugIn;
using Aldalix.AutoConnect.Episerver11.Settings.Contract;
using Aldalix.AutoConnect.Episerver11.Settings.Controls;

namespace Aldalix.AutoConnect.Episerver11.Settings
{
    [GuiPlugIn(Area = PlugInArea.None, DisplayName = @"Aldalix Auto Connect Settings")]
    public class AldalixTranslationSettings : IAldalixTranslationSettings
    {
        /// <summary>
        /// Shared by every caller in the application domain. Instance sets it, and the static
        /// SettingsChanged handler resets it to null.
        /// </summary>
        private static AldalixTranslationSettings _instance;

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/AldalixUrl")]
        public string AldalixUrl { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/Username")]
        public string Username { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/Password")]
        public string Password { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/ServiceName")]
        public string ServiceName { get; set; }

        /// <summary>
        /// The custom dropdown's DropDownListValue is read and written, so the stored value is the
        /// name of one specialization.
        /// </summary>
        [PlugInProperty(LanguagePath = @"/Translations/Settings/Specialization", AdminControl = typeof(SpecializationSelectorPropertyControl), AdminControlValue = @"DropDownListValue")]
        public string Specialization { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/DefaultPriceProfile")]
        public string DefaultPriceProfile { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/CustomerNr")]
        public string CustomerNr { get; set; }

        /// <summary>
        /// Stored as the comma-joined IDs of the checked tab definitions, for example "3,7". An
        /// empty string means no tab is checked.
        /// </summary>
        [PlugInProperty(LanguagePath = @"/Translations/Settings/SelectedTabs", AdminControl = typeof(TabSelectorPropertyControl), AdminControlValue = @"CheckboxListValue")]
        public string SelectedTabs { get; set; }

        [PlugInProperty(LanguagePath = @"/Translations/Settings/SelectedContentTypes", AdminControl = typeof(ContentTypeSelectorPropertyControl), AdminControlValue = @"CheckboxListValue")]
        public string SelectedContentTypes { get; set; }

        /// <summary>
        /// Uses the same content type checkbox list as SelectedContentTypes, so it also holds
        /// comma-separated content type IDs.
        /// </summary>
        [PlugInProperty(LanguagePath = @"/Translations/Settings/SkipNameOnContentTypes", AdminControl = typeof(ContentTypeSelectorPropertyControl), AdminControlValue = @"CheckboxListValue")]
        public string SkipNameOnContentTypes { get; set; }

        /// <summary>
        /// AdminControlValue "Checked" binds the bool to the check box's Checked property. The next
        /// property works the same way.
        /// </summary>
        [PlugInProperty(AdminControl = typeof(CheckBox), LanguagePath = @"/Translations/Settings/CopyCultureSpecificValues", AdminControlValue = @"Checked")]
        public bool CopyCultureSpecificValues { get; set; }

        [PlugInProperty(AdminControl = typeof(CheckBox), LanguagePath = @"/Translations/Settings/SendProjectConfirmationEmail", AdminControlValue = @"Checked")]
        public bool SendProjectConfirmationEmail { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/DefaultDeliveryTime")]
        public int DefaultDeliveryTime { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/NoSqlDatabasePath")]
        public string NoSqlDatabasePath { get; set; }

        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/SqlConnectionStringName")]
        public string SqlConnectionStringName { get; set; }
        [PlugInProperty(AdminControl = typeof(TextBox), LanguagePath = @"/Translations/Settings/AldalixXliffDebugPath")]
        public string AldalixXliffDebugPath { get; set; }

        public string ConnectionStringName
        {
            get
            {
                // A null or empty name falls back to "EPiServerDB". So "" yields "EPiServerDB",
                // while "TranslationsDb" is returned unchanged.
                return !string.IsNullOrEmpty(SqlConnectionStringName) ? SqlConnectionStringName : @"EPiServerDB";
            }
        }
        /// <summary>
        /// An explicit path wins. Otherwise an existing "ZaltezaAutoConnect" folder under AppData
        /// is kept, and only then "AldalixAutoConnect" is used.
        /// </summary>
        public string DatabasePath
        {
            get
            {
                if (!string.IsNullOrEmpty(NoSqlDatabasePath))
                {
                    return NoSqlDatabasePath;
                }
                // Built from the site's physical root and the AppData base path in the Episerver
                // framework configuration. Path.Combine drops the root if that base path is
                // already absolute.
                var path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, EPiServerFrameworkSection.Instance.AppData.BasePath, @"ZaltezaAutoConnect");
                if (Directory.Exists(path))
                {
                    return path;
                }
                // This path is returned whether or not the folder exists, and nothing here creates
                // it.
                return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, EPiServerFrameworkSection.Instance.AppData.BasePath, @"AldalixAutoConnect");
            }
        }

        public AldalixTranslationSettings()
        {
            // Every construction adds one more subscription to the static event, including each
            // one Instance makes after a reset. All of these subscriptions run the same static
            // handler.
            PlugInSettings.SettingsChanged += AldalixTranslationSettingsSettingsChanged;
        }
        static void AldalixTranslationSettingsSettingsChanged(object sender, EventArgs e)
        {
            // Dropping the cached object makes the next Instance read construct and populate a
            // fresh one.
            _instance = null;
        }

        /// <summary>
        /// The null check and the assignment are not locked, so two threads can both create an
        /// instance. The instance is read once, so a save that drops it meanwhile does not hand
        /// out null. AutoPopulate runs on every read, so values are reloaded each time.
        /// </summary>
        public static AldalixTranslationSettings Instance
        {
            get
            {
                var instance = _instance;
                if (instance == null)
                {
                    instance = _instance = new AldalixTranslationSettings();
                }
                PlugInSettings.AutoPopulate(instance);
                return instance;
            }
        }
    }
}
