/*
 * Describes one text overlay as a record with a default for nearly every setting, and checks it in
 * Validate. Validate runs three groups of checks in order: text, placement, size and color, then
 * font, effects and animation, then spacing, stroke, shadow and background. Each group throws its
 * own ArgumentException on the first failure, so only one message is reported. Effect and
 * Visibility are checked last, and only when they are set.
 */
namespace JalneTro.Studio;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

public sealed record TextOverlay(
    string Id, string Text, double X = 0.5, double Y = 0.75, double Size = 0.06,
    string Color = "#FFFFFF", string Align = "center", bool Background = true,
    WidgetVisibility Visibility = null!, int FontWeight = 400, double Opacity = 1,
    double? Stroke = null, bool Shadow = false, bool Glow = false,
    string BackgroundColor = "#000000", string AnimationIn = "none",
    string AnimationOut = "none", string AnimationLoop = "none",
    double AnimationDuration = 0.3, double Rotation = 0,
    bool Italic = false, bool Underline = false, double LineSpacing = 1.25,
    double LetterSpacing = 0, string StrokeColor = "#000000",
    double ShadowOffset = 0.06, double ShadowBlur = 0.06,
    double BackgroundOpacity = 0.65, double? BackgroundRadius = null,
    string FontFamily = "Inter", string GradientColor = null!,
    TextEffect Effect = null!)
{
    /// <summary>
    /// System.Text.Json puts JSON properties that match no member here when reading and writes them
    /// back out when writing.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> AdditionalProperties { get; init; }
    /// <summary>
    /// The duration is not used here and is only passed on to Visibility.
    /// </summary>
    public void Validate(double duration)
    {
        // Accepts only finite values inside the inclusive range, so NaN and infinities always
        // fail.
        bool Within(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
        // Text must not be blank, may have at most 300 characters, and may contain no control
        // characters other than line breaks. At most four '\n' are allowed, which means five
        // lines. For example, "a\nb\nc\nd\ne\nf" has five '\n' and is rejected.
        if (!(Guid.TryParse(Id, out _) && !string.IsNullOrWhiteSpace(Text) && Text.Length <= 300
            && !Text.Any(c => char.IsControl(c) && c is not '\n' and not '\r') && Text.Count(c => c == '\n') <= 4
            && double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Size) && double.IsFinite(Rotation) && Rotation is >= -180 and <= 180 && X is >= 0 and <= 1 && Y is >= 0 and <= 1
            && Size is >= 0.02 and <= 0.2 && Align is "left" or "center" or "right"
            && Color is not null && Regex.IsMatch(Color, "^#[0-9a-fA-F]{6}$")))
            throw new ArgumentException("Choose valid text (up to 300 characters and five lines), placement, rotation, size and color.");
        // Font family and weight must come from fixed lists. A null Stroke or GradientColor means
        // the setting is unused and passes the check.
        if (!(FontFamily is "Inter" or "Rubik" or "PlayfairDisplay" or "BebasNeue" or "Audiowide" or "RubikDirt" or "Montserrat" or "JetBrainsMono"
            or "Pacifico" or "OpenSans" or "WorkSans" or "DMSans" or "Nunito" or "Oswald" or "Roboto" or "Bungee" or "Merriweather"
            or "Poppins" or "Raleway" or "Monoton" or "SourceSans3" or "BlackOpsOne" or "RubikGlitch"
            && FontWeight is 400 or 600 or 700 && double.IsFinite(Opacity) && Opacity is >= 0 and <= 1
            && (Stroke is not { } stroke || double.IsFinite(stroke) && stroke is >= 0 and <= 0.2)
            && (GradientColor is null || Regex.IsMatch(GradientColor, "^#[0-9a-fA-F]{6}$"))
            && BackgroundColor is not null && Regex.IsMatch(BackgroundColor, "^#[0-9a-fA-F]{6}$")
            && AnimationIn is "none" or "fade" or "slide-up" or "slide-down" && AnimationOut is "none" or "fade" or "slide-up" or "slide-down"
            && AnimationLoop is "none" or "pulse" && double.IsFinite(AnimationDuration) && AnimationDuration is >= 0.1 and <= 2))
            throw new ArgumentException("Choose valid text font, opacity, effects and animation settings.");
        // A null BackgroundRadius passes; any other value must be between 0 and 0.8.
        if (!(Within(LineSpacing, 1, 2) && Within(LetterSpacing, 0, .2) && StrokeColor is not null && Regex.IsMatch(StrokeColor, "^#[0-9a-fA-F]{6}$")
            && Within(ShadowOffset, 0, .3) && Within(ShadowBlur, 0, .25) && Within(BackgroundOpacity, 0, 1) && (BackgroundRadius is not { } radius || Within(radius, 0, .8))))
            throw new ArgumentException("Choose valid text spacing, stroke, shadow and background settings.");
        Effect?.Validate();
        Visibility?.Validate(duration);
    }
}
