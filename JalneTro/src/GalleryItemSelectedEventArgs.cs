/*
 * Event data holding the gallery item passed in, exposed read-only.
 */
using System;
using JalneTro.ViewModels;

public sealed class GalleryItemSelectedEventArgs(GalleryItem item) : EventArgs
{
    public GalleryItem Item { get; } = item;
}
