using System.Collections.Generic;

namespace Aldalix.AutoConnect.Core.Xliff
{
    /// <summary>
    /// Translated texts of one content item read back by XliffReader, keyed as XliffWriter keyed
    /// them ("-1" for the name, a property definition id, "BlockData-7-12").
    /// </summary>
    public class TranslatedContent
    {
        public string ContentId { get; set; }
        public string TargetLanguage { get; set; }
        public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>();
    }
}
