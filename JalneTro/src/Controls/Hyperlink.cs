/*
 * A Button showing a URL or an alias as its TextBlock content, with both exposed as direct
 * Avalonia properties for binding.
 */
using Avalonia;
using Avalonia.Controls;

namespace JalneTro.Controls
{
    public class Hyperlink : Button
    {
        public static readonly DirectProperty<Hyperlink, string> UrlProperty =
           AvaloniaProperty.RegisterDirect<Hyperlink, string>("Url", o => o.Url, (o, v) => o.Url = v);

        public static readonly DirectProperty<Hyperlink, string> AliasProperty =
           AvaloniaProperty.RegisterDirect<Hyperlink, string>("Alias", o => o.Alias, (o, v) => o.Alias = v);

        private string _url;

        public string Url
        {
            get { return _url; }
            set
            {
                // The content is replaced only while no alias is set; the "hyperlink" class is
                // added for a non-empty URL and not removed if the URL is cleared later.
                SetAndRaise(UrlProperty, ref _url, value);
                var newContent = new TextBlock() { Text = _url };

                if (string.IsNullOrEmpty(_alias))
                    Content = newContent;

                if(!string.IsNullOrEmpty(_url))
                    this.Classes.Add("hyperlink");
            }
        }

        private string _alias;

        public string Alias
        {
            get
            {
                // An empty alias reads as the URL, so bindings always see the displayed text.
                if (!string.IsNullOrEmpty(_alias))
                    return _alias;

                return _url;
            }
            set
            {
                SetAndRaise(AliasProperty, ref _alias, value);

                // Clearing the alias falls back to showing the URL.
                var newContent = new TextBlock() { Text = string.IsNullOrEmpty(_alias) ? _url : _alias };
                Content = newContent;
            }
        }
    }
}
