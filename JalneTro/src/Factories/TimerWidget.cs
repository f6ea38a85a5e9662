/*
 * Shows elapsed playback time as a timer widget. Live instances recompute the elapsed time and the
 * edited duration on each data frame the media element renders. SetElapsed can also set these
 * values directly. Render takes colour and style from the config entry and draws elapsed seconds
 * against the duration through the shared drawing code.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Alvilix.Models;
using JalneTro.Rendering;

namespace JalneTro.Factories
{
    public sealed class TimerWidget : WidgetBase
    {
        private TimeSpan _elapsed;
        private TimeSpan _duration;
        private bool _finalFrame;

        public List<WidgetConfig> Config { get; set; }

        public TimerWidget(bool subscribeToLiveFrames = true) : base(subscribeToLiveFrames)
        {
            MaxWidth = 360;
            MaxHeight = 130;
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
                UpdateFromPreview();
            }
        }

        public static string FormatElapsed(TimeSpan elapsed) => WidgetScene.FormatElapsed(elapsed);

        public void SetElapsed(TimeSpan elapsed, TimeSpan duration, bool finalFrame = false)
        {
            // Negative times clamp to zero; the duration and final-frame flag are stored as given.
            _elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
            _duration = duration;
            _finalFrame = finalFrame;
            InvalidateVisual();
        }

        private void OnFrameRendered(object sender, EventArgs e) => UpdateFromPreview();

        private void UpdateFromPreview()
        {
            var rawPosition = App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero;
            var timeline = App.ViewModel?.TL?.ViewModel;
            // The raw media position is mapped onto the edited timeline when one exists and used
            // as is otherwise; a negative result clamps to 0. Live updates never set the
            // final-frame flag.
            double displaySeconds = timeline?.SourceToVisualTimeLine(rawPosition.TotalSeconds) ?? rawPosition.TotalSeconds;
            SetElapsed(TimeSpan.FromSeconds(Math.Max(0, displaySeconds)),
                timeline?.GetBaseVideoEditedDuration() ?? TimeSpan.Zero);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
            {
                // Remove-then-add leaves one handler even after the constructor subscribed.
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
                App.ViewModel.MediaElement.DataFrameRendered += OnFrameRendered;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (SubscribeToLiveFrames && App.ViewModel?.MediaElement != null)
                App.ViewModel.MediaElement.DataFrameRendered -= OnFrameRendered;
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            // A missing or out-of-range config entry falls back to white.
            var color = configs != null && _id >= 0 && _id < configs.Count
                ? SharedWidgetDrawing.CssColor(configs[_id].PropValue[2]) : "#FFFFFF";
            var style = "Glass";
            if (configs != null && _id >= 0 && _id < configs.Count)
            {
                var config = configs[_id];
                var appearanceIndex = config.PropName.IndexOf("Style");
                if (appearanceIndex >= 0 && appearanceIndex < config.PropValue.Count)
                {
                    // The list ends with the selected index, which must parse and point before
                    // that last item: "Glass,Orbit,1" picks "Orbit", while "Glass,Orbit,2" keeps
                    // "Glass".
                    var properties = config.PropValue[appearanceIndex].Split(',');
                    if (int.TryParse(properties[properties.Length - 1], out var selected) &&
                        selected >= 0 && selected < properties.Length - 1)
                        style = properties[selected];
                }
            }
            // The unit is fixed. On the final frame the Orbit style shows the full duration
            // instead of the elapsed time, and the range runs from 0 to the duration in seconds.
            SharedWidgetDrawing.Draw(context, new WidgetFrame(
                "Timer", style, "KM/H", color,
                (_finalFrame && style == "Orbit" ? _duration : _elapsed).TotalSeconds, 0, _duration.TotalSeconds,
                Width: Bounds.Width, Height: Bounds.Height), null, false);
        }
    }
}
