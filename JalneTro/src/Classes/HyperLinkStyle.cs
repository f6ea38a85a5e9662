/*
 * Brings the hyperlink styles from the HyperText.Avalonia package into the app, resolving the
 * include against a base URI passed in directly or taken from the XAML service provider. The
 * include is wrapped lazily in a Styles collection, and the resource-provider members forward
 * owner and resource queries to that wrapper.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace JalneTro.Classes;

public class HyperLinkStyle : Styles, IResourceProvider, IResourceNode, IStyle
{
    private readonly IStyle _controlsStyles;
    private IStyle? _loaded;

    public HyperLinkStyle(Uri? baseUri)
    {
        _controlsStyles = new StyleInclude(baseUri) { Source = new Uri("avares://HyperText.Avalonia/Styles/HyperlinkStyle.axaml") };
    }

    /// <summary>
    /// Used from XAML, where the base URI comes from the IUriContext service; without that service
    /// it is null.
    /// </summary>
    public HyperLinkStyle(IServiceProvider serviceProvider)
        : this(((IUriContext?)serviceProvider.GetService(typeof(IUriContext)))?.BaseUri)
    {
    }

    public new IResourceHost? Owner => (Loaded as IResourceProvider)?.Owner;

    public IStyle Loaded
    {
        get
        {
            if (_loaded is not null) return _loaded;
            _loaded = new Styles { _controlsStyles };
            return _loaded;
        }
    }

    bool IResourceNode.HasResources => (Loaded as IResourceProvider)?.HasResources ?? false;

    /// <summary>
    /// Empty until Loaded has been read once, because this getter does not force loading.
    /// </summary>
    IReadOnlyList<IStyle> IStyle.Children => _loaded?.Children ?? Array.Empty<IStyle>();

    public new event EventHandler? OwnerChanged
    {
        add
        {
            if (Loaded is IResourceProvider provider) provider.OwnerChanged += value;
        }
        remove
        {
            if (Loaded is IResourceProvider provider) provider.OwnerChanged -= value;
        }
    }

    void IResourceProvider.AddOwner(IResourceHost owner) => (Loaded as IResourceProvider)?.AddOwner(owner);

    void IResourceProvider.RemoveOwner(IResourceHost owner) => (Loaded as IResourceProvider)?.RemoveOwner(owner);
}
