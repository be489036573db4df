/*
 * Registers, through ServiceConfiguration, an extra edit view for any IContentData. Its heading
 * and description come from localization, and its body is an iframe widget loading
 * /Aldalix/ContentTranslationHistory/Index.
 */
using System;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Aldalix.AutoConnect.Episerver11.ViewConfigurations
{
    [ServiceConfiguration(typeof(ViewConfiguration))]
    public class SendToTranslationView : ViewConfiguration<IContentData>
    {
        public SendToTranslationView()
        {
            var localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            Key = "SendToTranslationView";
            Name = localizationService.GetString("/Translations/ContentView/Heading");
            Description = localizationService.GetString("/Translations/ContentView/Description");
            // The iframe widget loads the ViewType address as the view's content.
            ControllerType = "epi-cms/widget/IFrameController";
            ViewType = "/Aldalix/ContentTranslationHistory/Index";
            IconClass = "epi-iconCatalog epi-icon--medium";
        }
    }
}
