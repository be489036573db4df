using System.Collections.Generic;
using System.Xml.Linq;

namespace Aldalix.AutoConnect.Core.Xliff
{
    /// <summary>
    /// What XliffWriter.Create made for one content item. When neither document was made,
    /// ErrorMessage says why.
    /// </summary>
    public class XliffResult
    {
        public XDocument XliffDocument { get; set; }
        public Dictionary<string, string> HtmlDocuments { get; } = new Dictionary<string, string>();
        public string ErrorMessage { get; set; }
    }
}
