/*
 * Static helpers that load CMS content from an ID string, optionally in a given language, plus a
 * check on whether a string looks like JSON.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using System;

namespace Aldalix.AutoConnect.Episerver11.Helpers
{
    public static class ContentHelper
    {
        private static Injected<IContentLoader> contentLoader;

        public static IContent GetContent(string contentId, string language)
        {
            // Any exception from building the reference or loading the content is caught and
            // turned into null, so callers must check for null.
            try
            {
                return contentLoader.Service.Get<IContent>(new ContentReference(contentId), new LanguageSelector(language));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static IContent GetContent(string contentId)
        {
            try
            {
                return contentLoader.Service.Get<IContent>(new ContentReference(contentId));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsCatalogContent(string contentType)
        {
            return false;
        }

        public static bool IsJson(string input)
        {
            // Only the trimmed ends are checked, not the contents: "{ a }" passes, "{]" fails, and
            // a null input throws here.
            input = input.Trim();
            return (input.StartsWith("{") && input.EndsWith("}"))
                   || (input.StartsWith("[") && input.EndsWith("]"));
        }
    }
}
