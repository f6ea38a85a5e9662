/*
 * Builds the installer's first page: its LicenseBox rich-text control is filled from the embedded
 * termsofuse.rtf resource during construction, and the install button's click opens ProgressPage.
 * The caller's NavigationService and InstallerContext are kept and passed on unchanged to
 * ProgressPage, together with a mode taken from _mode.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Resources;
using Installer.SharedLib;

namespace JalneTro.Installer.Pages;

public partial class WelcomePage : Page
{
    private readonly NavigationService _nav;
    private readonly InstallerContext _ctx;

    private InstallMode _mode;

    public WelcomePage(NavigationService nav, InstallerContext ctx)
    {
        InitializeComponent();
        // Must come after InitializeComponent, since LicenseBox only exists once the XAML has been
        // loaded.
        LoadEmbeddedLicenseRtf();
        _nav = nav;
        _ctx = ctx;
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == InstallMode.Install) _nav.Navigate(new ProgressPage(_nav, _ctx, InstallMode.Install));
        else _nav.Navigate(new ProgressPage(_nav, _ctx, InstallMode.Uninstall));
    }

    private void LoadLicenseRtf()
    {
        string path = Path.GetFullPath("./termsofuse.rtf");
        if (!File.Exists(path))
        {
            LicenseBox.AppendText($"License file not found: {path}");
            return;
        }

        using FileStream stream = File.OpenRead(path);

        TextRange range = new TextRange(LicenseBox.Document.ContentStart, LicenseBox.Document.ContentEnd);
        range.Load(stream, DataFormats.Rtf);
    }

    private void LoadEmbeddedLicenseRtf()
    {
        Uri uri = new("pack://application:,,,/termsofuse.rtf", UriKind.Absolute);
        StreamResourceInfo? info = Application.GetResourceStream(uri);
        
        // If there is no resource info or no stream, a plain-text message goes into the box and
        // loading is skipped.
        if (info?.Stream == null)
        {
            LicenseBox.AppendText("License resource not found: termsofuse.rtf");
            return;
        }

        // A range from ContentStart to ContentEnd makes Load replace the whole document with the
        // parsed RTF.
        TextRange range = new TextRange(LicenseBox.Document.ContentStart, LicenseBox.Document.ContentEnd);
        range.Load(info.Stream, DataFormats.Rtf);
    }
}
