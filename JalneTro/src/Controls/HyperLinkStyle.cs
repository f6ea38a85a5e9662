/*
 * Wraps the hyperlink style from the HyperText.Avalonia assembly as a Styles object and forwards
 * resource-provider calls to it. The constructor builds a StyleInclude whose relative paths
 * resolve against the given base URI or the IUriContext from the XAML service provider. The
 * include is wrapped in a Styles collection only on the first read of Loaded. Owner, HasResources,
 * OwnerChanged and the owner add and remove calls all go through Loaded and so trigger that
 * creation, while Children reads the cached field and stays empty until then.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Styling;

namespace JalneTro.Controls
{
    public class HyperLinkStyle : Styles, IResourceProvider
    {
        private readonly IStyle _controlsStyles;
        private bool _isLoading;
        private IStyle? _loaded;
        private CancellationTokenSource? _currentCancellationTokenSource;
        private Task? _currentThemeUpdateTask;

        public HyperLinkStyle(Uri? baseUri)
        {
            _controlsStyles = new StyleInclude(baseUri)
            {
                Source = new Uri("avares://HyperText.Avalonia/Styles/HyperlinkStyle.axaml"),
            };
        }

        public HyperLinkStyle(IServiceProvider serviceProvider)
            : this(
                ((IUriContext?)serviceProvider.GetService(typeof(IUriContext)))?.BaseUri)
        {
        }

        /// <inheritdoc/>
        public IResourceHost? Owner => (Loaded as IResourceProvider)?.Owner;

        /// <summary>
        /// Gets the loaded style.
        /// </summary>
        public IStyle Loaded
        {
            get
            {
                if (_loaded is not null)
                {
                    return _loaded;
                }

                _isLoading = true;

                // Created once and cached, so every later read returns the same instance.
                _loaded = new Styles
                {
                    _controlsStyles
                };

                _isLoading = false;
                return _loaded;
            }
        }

        /// <inheritdoc/>
        bool IResourceNode.HasResources =>
            (Loaded as IResourceProvider)?.HasResources == true;

        /// <inheritdoc/>
        IReadOnlyList<IStyle> IStyle.Children => _loaded?.Children ?? Array.Empty<IStyle>();

        /// <inheritdoc/>
        public event EventHandler? OwnerChanged
        {
            add
            {
                if (Loaded is IResourceProvider v)
                    v.OwnerChanged += value;
            }
            remove
            {
                if (Loaded is IResourceProvider v)
                    v.OwnerChanged -= value;
            }
        }

        /// <inheritdoc/>
        void IResourceProvider.AddOwner(IResourceHost owner)
        {
            (Loaded as IResourceProvider)?.AddOwner(owner);
        }

        /// <inheritdoc/>
        void IResourceProvider.RemoveOwner(IResourceHost owner)
        {
            (Loaded as IResourceProvider)?.RemoveOwner(owner);
        }
    }
}
