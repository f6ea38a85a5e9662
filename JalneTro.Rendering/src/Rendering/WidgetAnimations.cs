namespace JalneTro.Rendering;

using System;
using System.Collections.Generic;

/// <summary>
/// Shared timing and animation settings for a widget.
/// </summary>
/// <param name="In">Entry effect.</param>
/// <param name="Out">Exit effect.</param>
/// <param name="InDuration">Enter duration in seconds.</param>
/// <param name="OutDuration">Exit duration in seconds.</param>
/// <param name="InDirection">Entry direction.</param>
/// <param name="OutDirection">Exit direction.</param>
public sealed record WidgetAnimation(
    string In = "none", string Out = "none", double InDuration = .3, double OutDuration = .3,
    string InDirection = "up", string OutDirection = "up")
{
    /// <summary>
    /// Gets a value that indicates whether either directional animation is enabled.
    /// </summary>
    public bool Enabled => In != "none" || Out != "none";

    /// <summary>
    /// Validates the animation settings.
    /// </summary>
    /// <exception cref="ArgumentException">The settings are not in the supported ranges.</exception>
    public void Validate()
    {
        static bool Effect(string value) => value is "none" or "fade" or "slide" or "zoom";
        static bool Direction(string value) => value is "up" or "down" or "left" or "right";

        if (!Effect(In) || !Effect(Out) || !Direction(InDirection) || !Direction(OutDirection) ||
            !double.IsFinite(InDuration) || InDuration is < .1 or > 2 ||
            !double.IsFinite(OutDuration) || OutDuration is < .1 or > 2)
        {
            throw new ArgumentException("Choose valid widget animation settings.");
        }
    }
}

/// <summary>
/// Parameters for one directional animation sample.
/// </summary>
/// <param name="Animation">Animation settings.</param>
/// <param name="Time">Timeline time.</param>
/// <param name="Start">Clip start.</param>
/// <param name="End">Clip end.</param>
/// <param name="ClipStart">Optional trim start.</param>
/// <param name="ClipEnd">Optional trim end.</param>
/// <param name="Cuts">Removed spans.</param>
public sealed record WidgetAnimationRequest(
    WidgetAnimation Animation, double Time, double Start, double End,
    double ClipStart = 0, double? ClipEnd = null, SpeedChartSpan[]? Cuts = null);

/// <summary>
/// State of a directional animated widget.
/// </summary>
/// <param name="Opacity">Sampled opacity.</param>
/// <param name="Scale">Sampled scale.</param>
/// <param name="X">Horizontal offset.</param>
/// <param name="Y">Vertical offset.</param>
public sealed record WidgetAnimationState(double Opacity = 1, double Scale = 1, double X = 0, double Y = 0);

/// <summary>
/// Evaluates deterministic directional widget motion.
/// </summary>
public static class WidgetAnimationEvaluator
{
    /// <summary>
    /// Evaluates one state without overriding the caller's base visual target.
    /// </summary>
    /// <param name="request">Animation request.</param>
    public static WidgetAnimationState Evaluate(WidgetAnimationRequest request)
    {
        static double Smooth(double value)
        {
            value = Math.Clamp(value, 0, 1);
            // Smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with flat ends.
            return value * value * (3 - 2 * value);
        }

        var animation = request.Animation;
        // A null or disabled animation leaves the widget fully visible at every time.
        if (animation?.Enabled != true)
        {
            return new(1, 1, 0, 0);
        }

        var start = Math.Max(request.Start, request.ClipStart);
        var end = Math.Min(request.End, request.ClipEnd ?? request.End);
        double Duration(double source)
        {
            // Math.Clamp throws when min exceeds max, so the upper bound is raised to start when
            // trimming leaves end before start.
            var trimmed = Math.Clamp(source, start, Math.Max(start, end)) - start;
            foreach (var cut in request.Cuts ?? [])
            {
                // Removes the part of each cut that lies inside [start, min(source, end)], so
                // elapsed and total time count only kept footage.
                trimmed -= Math.Max(0, Math.Min(source, Math.Min(end, cut.End)) - Math.Max(start, cut.Start));
            }
            // Cuts that overlap each other can subtract more than the trimmed span, so the result
            // is floored at zero.
            return Math.Max(0, trimmed);
        }

        var duration = Duration(end);
        // Outside the kept span the widget is hidden, and end is exclusive.
        if (duration <= 0 || request.Time < start || request.Time >= end)
        {
            return new(0, 1, 0, 0);
        }

        var elapsed = Duration(request.Time);
        var idle = animation.In == "none" ? 0 : animation.InDuration;
        var release = animation.Out == "none" ? 0 : animation.OutDuration;
        // When the kept duration is shorter than both effects together, both are shortened in
        // proportion. For example, 0.4 s kept with 0.3 s in and 0.3 s out gives ramp 0.667, so
        // each effect lasts 0.2 s.
        var ramp = Math.Min(1, duration / Math.Max(.001, idle + release));
        double Weight(string effect, double position, double configured)
        {
            if (effect == "none")
            {
                return 1;
            }
            return configured > 0 ? Smooth(position / (configured * ramp)) : 1;
        }
        var progress = Weight(animation.In, elapsed, idle);
        // The exit weight uses the time remaining, so it falls from 1 to 0 as the end approaches.
        var exit = Weight(animation.Out, duration - elapsed, release);
        var opacity = progress * exit;
        var scale = 1.0;
        var x = 0.0;
        var y = 0.0;

        void Motion(string effect, string direction, double progress, bool entering)
        {
            if (effect == "zoom")
            {
                // Scale runs from 0.85 to 1. Zoom in and out multiply, so two half-finished zooms
                // give 0.925².
                scale *= .85 + .15 * progress;
            }
            if (effect != "slide")
            {
                return;
            }
            // At progress 0 the offset is 0.18. The sign is flipped for entry, so an "up" entry
            // starts at y = +0.18 and an "up" exit ends at y = -0.18.
            var distance = .18 * (1 - progress) * (entering ? -1 : 1);
            switch (direction)
            {
                case "left": x -= distance; break;
                case "right": x += distance; break;
                case "up": y -= distance; break;
                case "down": y += distance; break;
            }
        }

        Motion(animation.In, animation.InDirection, progress, true);
        Motion(animation.Out, animation.OutDirection, exit, false);
        return new(opacity, scale, x, y);
    }
}

/// <summary>
/// A renderer-neutral vector or text primitive.
/// </summary>
/// <param name="Op">Primitive operation.</param>
/// <param name="P">Numeric operands.</param>
/// <param name="Color">Color value.</param>
/// <param name="Text">Text content.</param>
/// <param name="Font">Font size.</param>
/// <param name="Align">Text alignment.</param>
/// <param name="Gradient">Gradient value.</param>
public record Mark(
    string Op, double[] P, string Color,
    string? Text = null, double Font = 0, string Align = "left", string? Gradient = null);

/// <summary>
/// A renderer-neutral image description.
/// </summary>
/// <param name="Width">Image width in pixels.</param>
/// <param name="Height">Image height in pixels.</param>
/// <param name="Marks">Ordered drawing instructions.</param>
public record Scene(double Width, double Height, List<Mark> Marks);
