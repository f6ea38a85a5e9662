/*
 * Handles the telemetry speed and combine-videos dialogs and drives an inspector panel for a
 * timeline clip's video effect. SelectVideoEffect fills the panel, keeps the clip and timeline in
 * fields, and subscribes to clip property changes, timeline effect changes and the slider's
 * pointer events. HideVideoEffectInspector removes those same subscriptions and clears the state;
 * it runs when the clip is deselected or no longer sits on any track. Slider moves become an
 * intensity from 0 to 1 that is written back to the clip and autosaved, and one undo state is
 * pushed per pointer drag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alvilix.ME;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalneTro.Classes;
using JalneTro.ViewModels;
using Avalonia.VisualTree;
using MsBox.Avalonia;
using SkiaSharp;
using JalneTro.Controls;
using JalneTro.Models;
using JalneTro.Rendering;
using JalneTro.Accounts;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Input;

namespace JalneTro.Views
{
  public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the speed dialog modally behind the dimming overlay, and refreshes the smart-cuts
        /// review only when the dialog returns true. The finally block clears the modal flag and
        /// overlay even if the dialog throws.
        /// </summary>
        async void OnTelemetrySpeedClick(object sender, RoutedEventArgs e)
        {
            var model = App.ViewModel;
            var timelineControl = model?.TL;
            var timeline = timelineControl?.ViewModel;
            if (timeline is null) return;

            var window = new TelemetrySpeedWindow(timeline);
            model.IsModalOpen = true; model.OpacityGrid.IsVisible = true;
            try { if (await window.ShowDialog<bool>(this)) timelineControl.RefreshSmartCutsReview(true); }
            finally { model.IsModalOpen = false; model.OpacityGrid.IsVisible = false; }
        }

        async void OnCombineVideosClick(object sender, RoutedEventArgs e)
        {
            var model = App.ViewModel;
            if (model is null) return;

            // The dialog offers the open project's recordings; a combined one joins the gallery.
            model.IsModalOpen = true; model.OpacityGrid.IsVisible = true;
            try { await new CombineVideosWindow(model.GalleryItems).ShowDialog(this); }
            finally { model.IsModalOpen = false; model.OpacityGrid.IsVisible = false; }
        }

        /// <summary>
        /// Intensity is stored from 0 to 1 and shown as a whole percent, so 0.456 displays as 46
        /// and "46%". Any selected overlay is cleared first.
        /// </summary>
        internal void SelectVideoEffect(ClipViewModel clip)
        {
            var effect = clip.VideoEffect;
            var timeline = App.ViewModel?.TL?.ViewModel;
            if (effect is null || timeline is null) return;

            SelectOverlay(null);
            VideoEffectTitle.Text = effect.Name;
            VideoEffectIntensity.Value = Math.Round(effect.Intensity * 100);
            VideoEffectIntensityValue.Text = $"{VideoEffectIntensity.Value:0}%";
            selectedVideoEffect = clip;
            effectTimeline = timeline;
            clip.PropertyChanged += OnEffectSelectionChanged;
            timeline.VideoEffectsChanged += OnEffectTimelineChanged;
            // Tunnel routing lets these handlers see presses and releases on their way down to the
            // slider, before the slider handles them itself.
            VideoEffectIntensity.AddHandler(PointerPressedEvent, OnEffectPointerPressed, RoutingStrategies.Tunnel);
            VideoEffectIntensity.AddHandler(PointerReleasedEvent, OnEffectPointerReleased, RoutingStrategies.Tunnel);
            VideoEffectIntensity.PointerCaptureLost += OnEffectPointerReleased;
            VideoEffectInspector.IsVisible = true;
        }

        internal void HideVideoEffectInspector()
        {
            // Does nothing when no effect is selected, so a second call is a no-op.
            if (selectedVideoEffect is null || effectTimeline is null) return;
            selectedVideoEffect.PropertyChanged -= OnEffectSelectionChanged;
            effectTimeline.VideoEffectsChanged -= OnEffectTimelineChanged;
            selectedVideoEffect = null;
            effectTimeline = null;
            // Resets the drag flags so the next selection starts with no grouped undo pending.
            effectPointerEdit = effectUndoPushed = false;
            VideoEffectIntensity.RemoveHandler(PointerPressedEvent, OnEffectPointerPressed);
            VideoEffectIntensity.RemoveHandler(PointerReleasedEvent, OnEffectPointerReleased);
            VideoEffectIntensity.PointerCaptureLost -= OnEffectPointerReleased;
            VideoEffectInspector.IsVisible = false;
        }

        void OnEffectSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of IsSelected to false hides the panel; all other property changes are
            // ignored.
            if (e.PropertyName == nameof(ClipViewModel.IsSelected) && selectedVideoEffect?.IsSelected == false)
                HideVideoEffectInspector();
        }

        void OnEffectTimelineChanged()
        {
            // Hides the panel once the selected clip is no longer in any track's clip list.
            if (effectTimeline is null || !effectTimeline.Tracks.Any(track => track.Clips.Contains(selectedVideoEffect)))
                HideVideoEffectInspector();
        }

        void OnEffectPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Marks the start of a drag so the next value change pushes one undo state and later
            // changes in the same drag do not.
            effectPointerEdit = true;
            effectUndoPushed = false;
        }

        void OnEffectPointerReleased(object sender, RoutedEventArgs e) => effectPointerEdit = false;

        /// <summary>
        /// Example: the slider at 45.6 rounds to 46, giving an intensity of 0.46. An unchanged
        /// intensity returns before any undo push. Outside a drag every change pushes undo; inside
        /// a drag only the first one does.
        /// </summary>
        void OnVideoEffectIntensityChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            var effect = selectedVideoEffect?.VideoEffect;
            var timeline = effectTimeline;
            if (effect is null || timeline is null) return;

            var rounded = Math.Round(e.NewValue);
            var intensity = rounded / 100;
            if (effect.Intensity == intensity) return;
            if (!effectPointerEdit || !effectUndoPushed)
            {
                timeline.PushUndoState();
                effectUndoPushed = true;
            }

            // The effect is replaced with a modified copy made by `with` instead of being edited
            // in place, so the clip's setter receives a new value.
            selectedVideoEffect.VideoEffect = effect with { Intensity = intensity };
            VideoEffectIntensityValue.Text = $"{rounded:0}%";
            timeline.AutoSave();
        }

        /// <summary>
        /// Scales the size so its longer side fits the limit, never enlarges it, and keeps each
        /// side at least 1 pixel. For example, 1920x1080 with a limit of 480 scales by 0.25 to
        /// 480x270, while 100x50 stays unchanged.
        /// </summary>
        static PixelSize EffectPreviewSize(PixelSize size, double limit)
        {
            var scale = Math.Min(1, limit / Math.Max(size.Width, size.Height));
            return new PixelSize(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
        }
    }
}
