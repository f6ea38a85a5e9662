using Avalonia.Controls;

namespace JalneTro.Controls
{
    /// <summary>
    /// Hosts one timeline track and its clips (the item template of the Timeline's tracks).
    /// </summary>
    public partial class ClipHost : UserControl
    {
        public ClipHost()
        {
            InitializeComponent();
        }
    }
}
