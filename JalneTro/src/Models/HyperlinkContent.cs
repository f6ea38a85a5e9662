/*
 * Plain holder for a URL and its alias text.
 */
using Alvilix.FF.Foundation;
using Alvilix.Models;

namespace JalneTro.Models
{
    public class HyperlinkContent
    {
        public string Url { get; set; }

        public string Alias { get; set; }

    }
}
