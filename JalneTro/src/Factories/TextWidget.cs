/*
 * Renders a free text overlay widget in one of two ways. A config with no stored appearance or
 * effect is drawn as the label's scene. Otherwise it is drawn through a Skia custom draw
 * operation. All settings live in the widget's config entry as parallel PropName and PropValue
 * lists. The appearance and effect are JSON strings under their own names, parsed only when their
 * raw text changes. Render finds the visible segment from the playhead or the export position,
 * gets opacity and offset from AnimationPose and hands an EffectDrawOperation to the renderer,
 * while EffectPreview draws an effect on a fixed sample text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using Alvilix.Models;
using JalneTro.Helpers;
using JalneTro.Rendering;
using JalneTro.Studio;
using static JalneTro.Studio.TextOverlayDrawing;

namespace JalneTro.Factories
{
    /// <summary>A free text overlay widget with optional appearance and animated effect.</summary>
    public sealed class TextWidget : WidgetBase
    {
        /// <summary>
        /// Config property holding the appearance as JSON; its presence alone moves Render to the
        /// styled path.
        /// </summary>
        private const string StyleProperty = "TextAppearance";
        /// <summary>
        /// Raw JSON last seen; _style is re-parsed only when this differs, so an unchanged or
        /// broken string is not parsed on every frame.
        /// </summary>
        private string? _styleJson;
        private TextOverlay? _style;
        /// <summary>
        /// Web defaults (camelCase names, case-insensitive reads) are used both to write and to
        /// read the appearance; effects use default options for both.
        /// </summary>
        internal static readonly System.Text.Json.JsonSerializerOptions StyleJson = new(System.Text.Json.JsonSerializerDefaults.Web);
        private const string EffectProperty = "TextEffect";
        private TimeSpan _exportPosition;

        public List<WidgetConfig> Config { get; set; }

        public TextWidget() : this(true) { }

        private string? _effectJson;
        private TextEffect? _effect;
        private TextOverlay? _measuredText;
        private Size _measuredSize;
        private TextOverlayLayout? _layout;
        private TextLabel? _sceneLabel;
        private Size _sceneSize;
        private Scene? _scene;

        internal TextWidget(bool live) : base(live)
        {
            Content = PlaceHolder;
            MinWidth = 1;
            MinHeight = 1;
        }

        /// <summary>
        /// Pairs each name with the value at the same index; PropValue must be at least as long as
        /// PropName, and a repeated name makes ToDictionary throw ArgumentException.
        /// </summary>
        private static TextLabel Label(WidgetConfig config) => TextLabel.FromProperties(
            config.PropName.Select((name, index) => new KeyValuePair<string, string>(name, config.PropValue[index])).ToDictionary());

        public bool TryUpdateProperty(string name, string value)
        {
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            if (configs == null || _id < 0 || _id >= configs.Count) return false;
            var config = configs[_id];
            var index = config.PropName.IndexOf(name);
            if (index < 0) return false;
            // The new value is written first so Validate sees the whole edited set. Building the
            // label is inside the try, so a failure there also rolls back. The old value is then
            // restored, and nothing is saved or redrawn.
            var previous = config.PropValue[index];
            config.PropValue[index] = value;
            try { Label(config).Validate(); }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
            {
                config.PropValue[index] = previous;
                return false;
            }
            WidgetHelper.ConfigSave(configs, true);
            InvalidateVisual();
            return true;
        }

        internal TextOverlay ReadAppearance(WidgetConfig config)
        {
            var index = config.PropName.IndexOf(StyleProperty);
            var json = index >= 0 ? config.PropValue.ElementAtOrDefault(index) : null;
            // A JSON error leaves _style null for that string, and the fallback below is used
            // until the string changes.
            if (_styleJson != json)
            {
                _styleJson = json;
                _style = null;
                if (json != null)
                {
                    try { _style = System.Text.Json.JsonSerializer.Deserialize<TextOverlay>(json, StyleJson); }
                    catch (System.Text.Json.JsonException) { }
                }
            }
            if (_style != null) return _style;
            // Without a usable appearance, one is built from the label's text, size, colour,
            // alignment, weight and background, with fixed values for everything else.
            var label = Label(config);
            return new TextOverlay("", label.Text, .5, .75, label.FontSize,
                label.Color, label.Align, label.Background, null, label.Weight,
                1, 0, false, false,
                label.BackgroundColor, "none", "none", "none", .3, 0,
                false, false, 1.25, 0, "#000000", .06, .06,
                label.BackgroundOpacity);
        }

        internal void SetAppearance(WidgetConfig config, TextOverlay appearance)
        {
            var index = config.PropName.IndexOf(StyleProperty);
            // Text and effect are blanked before saving because Render takes the text from the
            // label properties and the effect from its own property.
            var json = System.Text.Json.JsonSerializer.Serialize(appearance with { Text = "", Effect = null }, StyleJson);
            if (index < 0)
            {
                config.PropName.Add(StyleProperty);
                config.PropValue.Add(json);
            }
            else config.PropValue[index] = json;
            // Saves the app's shared config list even when Config is set.
            WidgetHelper.ConfigSave(App.ViewModel?.WidgetConfigs, true);
            RefreshAnimation();
            InvalidateVisual();
        }

        internal void SetFramePosition(TimeSpan position) => _exportPosition = position;

        internal TextEffect? ReadEffect(WidgetConfig config)
        {
            var index = config.PropName.IndexOf(EffectProperty);
            var json = index >= 0 ? config.PropValue.ElementAtOrDefault(index) : null;
            // The same string as last time returns the cached result, including a null cached
            // after a failed parse.
            if (json == _effectJson) return _effect;
            _effectJson = json;
            _effect = null;
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var effect = System.Text.Json.JsonSerializer.Deserialize<TextEffect>(json);
                    // Deserialization and validation failures both leave null, so a stored invalid
                    // effect draws as no effect.
                    effect?.Validate();
                    _effect = effect;
                }
                catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException) { }
            }
            return _effect;
        }

        internal void SetEffect(WidgetConfig config, TextEffect? effect)
        {
            // Validate runs before anything changes, so an invalid effect throws to the caller and
            // leaves the config untouched.
            effect?.Validate();
            var index = config.PropName.IndexOf(EffectProperty);
            if (effect == null)
            {
                if (index >= 0)
                {
                    config.PropName.RemoveAt(index);
                    config.PropValue.RemoveAt(index);
                }
            }
            else
            {
                var json = System.Text.Json.JsonSerializer.Serialize(effect);
                if (index >= 0) config.PropValue[index] = json;
                else
                {
                    config.PropName.Add(EffectProperty);
                    config.PropValue.Add(json);
                }
            }
            WidgetHelper.ConfigSave(App.ViewModel?.WidgetConfigs, true);
            RefreshAnimation();
            InvalidateVisual();
        }

        internal sealed class EffectPreview : Control
        {
            private TextEffect? _effect;
            private bool _animateAppearance;
            private readonly TextOverlay _sample;
            private TextOverlayLayout? _sampleLayout;
            private Size _sampleSize;
            private double _time;

            public EffectPreview(TextEffect effect, TextOverlay? appearance = null,
                                 bool animateAppearance = false, double sampleSize = .56)
            {
                _effect = effect;
                _animateAppearance = animateAppearance;
                var style = appearance ?? new TextOverlay("", "Aa", .5, .75, .06, "#FFFFFF",
                    "center", false, null, 700,
                    1, 0, false, false,
                    "#000000", "none", "none", "none", .3, 0,
                    false, false, 1.25, 0, "#000000", .06, .06,
                    .65);
                // The typing effect gets a word as its sample, other effects get "Aa"; the sample
                // size and effect replace those of the given appearance.
                _sample = style with { Text = _effect?.Kind == "typing" ? "Type" : "Aa", Size = sampleSize, Effect = _effect };
            }

            internal void SetTime(double time)
            {
                if (_effect != null || _animateAppearance)
                {
                    // The sample clock does not advance while the player is running.
                    if (App.ViewModel?.MediaElement?.IsPlaying == true) return;
                    _time = time;
                    InvalidateVisual();
                }
            }

            public override void Render(DrawingContext context)
            {
                var size = Bounds.Size;
                if (size.Width < 1 || size.Height < 1) return;
                // Measured on first render and again whenever the control size changes, with the
                // size truncated to whole pixels.
                if (_sampleLayout == null || _sampleSize != size)
                {
                    _sampleLayout = TextOverlayDrawing.Measure(_sample, (int)size.Width, (int)size.Height);
                    _sampleSize = size;
                }
                // With appearance animation, the pose spans a fixed 2 seconds: time 0.5 gives 0.5
                // elapsed and 1.5 remaining.
                var (opacity, offset) = _animateAppearance
                    ? AnimationPose(_sample, _time, 2 - _time, 2)
                    : (1, 0);
                context.Custom(new EffectDrawOperation(
                    new Rect(size), _sample with { Opacity = opacity }, _sampleLayout, _time, offset));
            }
        }

        private double _nativePreviewOpacity = 1;
        /// <summary>
        /// Styled widgets keep the base opacity at 1 (or 0 when the opacity is 0) and apply the
        /// requested value inside Render instead, so 0.4 leaves the base at 1 and
        /// _nativePreviewOpacity at 0.4. Legacy widgets pass the value straight to the base.
        /// </summary>
        protected override void SetPreviewOpacity(WidgetConfig config, double opacity)
        {
            var custom = ReadEffect(config) != null || config.PropName.Contains(StyleProperty);
            base.SetPreviewOpacity(config, custom && opacity > 0 ? 1 : opacity);
            var nativeOpacity = custom ? opacity : 1;
            if (_nativePreviewOpacity != nativeOpacity)
            {
                _nativePreviewOpacity = nativeOpacity;
                InvalidateVisual();
            }
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            var configs = Config ?? App.ViewModel?.WidgetConfigs;
            if (configs == null || _id < 0 || _id >= configs.Count || Bounds.Width <= 0 || Bounds.Height <= 0) return;
            var config = configs[_id];
            var label = Label(config);
            var effect = ReadEffect(config);
            // Old free text overlays have no appearance or effect. Preserve their
            // original absolute pixels rather than silently resizing them.
            if (effect == null && !config.PropName.Contains(StyleProperty))
            {
                var size = Bounds.Size;
                // Rebuilt only when the label or size differs from the last build; the clip keeps
                // the scene inside the widget.
                if (_scene == null || _sceneLabel != label || _sceneSize != size)
                {
                    _scene = label.Build(size.Width, size.Height);
                    _sceneLabel = label;
                    _sceneSize = size;
                }
                using (context.PushClip(new Rect(size)))
                {
                    SharedWidgetDrawing.DrawScene(context, _scene, null);
                }
                return;
            }
            var hostSize = Bounds.Size;
            var appearance = ReadAppearance(config);
            // The stored size is scaled by height over the shorter side: a 400 by 200 box keeps it
            // (200/200), a 200 by 400 box doubles it (400/200).
            var sampled = appearance with {
                Text = label.Text,
                Size = appearance.Size * hostSize.Height / Math.Min(hostSize.Width, hostSize.Height),
                Effect = effect
            };
            // The cached layout is reused while the sampled overlay and host size match; measuring
            // rounds the size up to whole pixels, at least 1.
            if (_layout == null || _measuredText != sampled || _measuredSize != hostSize)
            {
                _layout = TextOverlayDrawing.Measure(sampled, Math.Max(1, (int)Math.Ceiling(hostSize.Width)),
                    Math.Max(1, (int)Math.Ceiling(hostSize.Height)));
                _measuredText = sampled;
                _measuredSize = hostSize;
            }
            // Live widgets follow the timeline playhead, then the media frame position, then zero;
            // otherwise the position from SetFramePosition is used.
            var playback = SubscribeToLiveFrames
                ? (App.ViewModel?.TL?.ViewModel?.Playhead ?? App.ViewModel?.MediaElement?.FramePosition ?? TimeSpan.Zero)
                : _exportPosition;
            var seconds = playback.TotalSeconds;
            const double defaultDuration = 3;
            // A range applies while start <= seconds < end. With no matching range, the widget's
            // own from and until values apply, and until defaults to start plus 3. For example,
            // from 10 with no until gives start 10 and end 13 at 11 seconds, so the pose gets 1
            // elapsed, 2 remaining and 3 total.
            var segment = configs[_id].VisibilityRanges?.Find(item => seconds >= item.Start && seconds < item.End);
            var start = segment?.Start ?? configs[_id].VisibleFromSeconds ?? 0;
            var end = segment?.End
                ?? (configs[_id].VisibleUntilSeconds is { } until ? until : start + defaultDuration);
            var pose = AnimationPose(sampled, seconds - start, end - seconds, end - start);
            // The preview opacity from SetPreviewOpacity only affects live widgets; exports use
            // the pose alone.
            var liveFadeOpacity = pose.Opacity *
                (SubscribeToLiveFrames ? _nativePreviewOpacity : 1);
            // The effect clock starts at the segment start and never goes negative; without an
            // effect it stays 0.
            var offset = effect == null ? 0 : Math.Max(0, seconds - start);
            context.Custom(new EffectDrawOperation(
                new Rect(hostSize), sampled with { Opacity = liveFadeOpacity },
                _layout, offset, pose.X));
        }

        private sealed class EffectDrawOperation : ICustomDrawOperation
        {
            public EffectDrawOperation(Rect bounds, TextOverlay text, TextOverlayLayout layout,
                                       double time, double offset = 0)
                => (Bounds, Overlay, Layout, Time, Offset) = (bounds, text, layout, time, offset);
            public Rect Bounds { get; }
            public bool HitTest(Point point) => false;
            /// <summary>
            /// The layout is compared by reference, so a remeasured layout counts as a change even
            /// if its contents are equal.
            /// </summary>
            public bool Equals(ICustomDrawOperation? other) =>
                other is EffectDrawOperation op && Bounds == op.Bounds &&
                Overlay == op.Overlay && ReferenceEquals(Layout, op.Layout) && Time == op.Time &&
                Offset == op.Offset;
            private TextOverlay Overlay { get; }
            private TextOverlayLayout Layout { get; }
            private double Time { get; }
            private double Offset { get; }

            public void Render(ImmediateDrawingContext context)
            {
                var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                if (lease == null) return; // non-Skia backend
                using var api = lease.Lease();
                var canvas = api.SkCanvas;
                // Fit the laid-out block into the rectangle, shrinking (never
                // growing) when the font is too big for it.
                var (w, h) = TextOverlayDrawing.Bounds(Overlay, Layout, int.MaxValue, int.MaxValue);
                // Example: a 300 by 100 block in a 200 by 200 box gives min(1, 0.667, 2) = 0.667.
                var fit = (float)Math.Min(1, Math.Min(Bounds.Width / w, Bounds.Height / h));
                // Save and RestoreToCount undo the translate and scale so later drawing on the
                // shared canvas is not shifted.
                var saved = canvas.Save();
                var center = Bounds.Center;
                // Offset moves the block down by that fraction of the box height.
                canvas.Translate((float)center.X, (float)(center.Y + Bounds.Height * Offset));
                canvas.Scale(fit);
                Draw(canvas, Overlay, Layout, 0, 0, Time);
                canvas.RestoreToCount(saved);
            }

            public void Dispose() { }
        }

    }
}
