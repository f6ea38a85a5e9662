using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Alvilix.ME;
using Alvilix.Models;
using JalneTro.Classes;
using JalneTro.Helpers;
using JalneTro.Models;
using JalneTro.ViewModels;

namespace JalneTro.Views
{
    public partial class GalleryView : UserControl
    {
        
    }
}
