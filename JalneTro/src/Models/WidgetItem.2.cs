/*
 * Widget entry holding a name, a type string, a preview image and an observable property list for
 * binding.
 */
using Avalonia.Media.Imaging;
using Alvilix.ME.Common;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace JalneTro.Models
{
    public class WidgetItem : ViewModelBase
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public Bitmap Preview { get; set; }

        public ObservableCollection<Property> Props { get; set; }
    }
}
