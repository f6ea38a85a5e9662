/*
 * Event data that wraps one StravaActivity, set once at construction and then exposed read-only to
 * event handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PCLUntils;
using JalneTro.Rendering;
using JalneTro.ViewModels;

namespace JalneTro.Views;

public sealed class StravaActivitySelectedEventArgs : EventArgs
{
    public StravaActivitySelectedEventArgs(StravaActivity activity)
    {
        // The activity is stored exactly as passed in, with no null check here.
        Activity = activity;
    }

    public StravaActivity Activity { get; }
}
