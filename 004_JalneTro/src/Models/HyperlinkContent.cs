using Alvilix.Export.Export;
using Alvilix.FF.Foundation;
using Alvilix.Models;
using Alvilix.Models.Widgets;

namespace JalneTro.Models
{
    /// <summary>
    /// A URL paired with the text shown for it.
    /// </summary>
    public class HyperlinkContent
    {
        public string Url { get; set; }

        public string Alias { get; set; }

    }
}
