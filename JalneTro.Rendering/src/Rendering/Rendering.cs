/*
 * Describes how a source is framed on the canvas and how clip volume is lowered during rendering.
 * CanvasSettings checks the crop and transform values, picks even output dimensions for the chosen
 * aspect ratio and places the cropped source centred in that frame. ClipAudioSpan turns volume
 * spans into one FFmpeg aeval gain expression.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Globalization;
using System;

namespace JalneTro.Rendering;

public sealed record CanvasSettings(string Ratio = "Original", bool Fill = false, double Left = 0, double Top = 0, double Right = 0, double Bottom = 0, double Scale = 1, double Angle = 0, double X = 0, double Y = 0, bool FlipHorizontal = false, bool FlipVertical = false)
{
    public const double MaxCropPerAxis = 0.9;
    public static string[] Ratios { get; } = ["Original", "16:9", "9:16", "1:1", "4:3", "4:5", "21:9", "2:3"];

    public void Validate()
    {
        if (!Ratios.Contains(Ratio) || !IsValidCropAxis(Left, Right) || !IsValidCropAxis(Top, Bottom) || !Within(Scale, .25, 2) || !Within(Angle, -180, 180) || !Within(X, -1, 1) || !Within(Y, -1, 1)) throw new ArgumentException("Choose valid canvas framing, crop and transform settings.");
    }
    /// <summary>
    /// The two crop fractions on an axis may sum to at most 0.9, plus a tiny tolerance for floating
    /// error, so at least a tenth of the source stays visible and Place never divides by zero.
    /// </summary>
    static bool IsValidCropAxis(double first, double second) => Within(first, 0, MaxCropPerAxis) && Within(second, 0, MaxCropPerAxis) && first + second <= MaxCropPerAxis + .000001;
    static bool Within(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;

    public (int Width, int Height) Dimensions(int width, int height)
    {
        // Rounds to the nearest even value and never goes below 2; for example, 1081 becomes 1080.
        int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        double? ratio = Ratio switch { "16:9" => 16.0 / 9, "9:16" => 9.0 / 16, "1:1" => 1, "4:3" => 4.0 / 3, "4:5" => 4.0 / 5, "21:9" => 21.0 / 9, "2:3" => 2.0 / 3, _ => null };
        var frame = Math.Max(width, height);
        // The longer source side sets the frame. For 1920x1080 with "9:16", the width is 1920
        // times 0.5625, which gives 1080, and the height is 1920, so the result is 1080x1920.
        return ratio is { } value ? (Even(frame * Math.Min(1, value)), Even(frame * Math.Min(1, 1 / value))) : (Even(width), Even(height));
    }

    public CanvasPlacement Place(double sourceWidth, double sourceHeight, double width, double height)
    {
        var crop = sourceWidth * (1 - Left - Right);
        var cropHeight = sourceHeight * (1 - Top - Bottom);
        // Fill takes the larger scale so the crop covers the frame and overflows it; otherwise the
        // crop fits inside. Either way the crop is centred.
        var zoom = Fill ? Math.Max(width / crop, height / cropHeight) : Math.Min(width / crop, height / cropHeight);
        return new(sourceWidth * Left, sourceHeight * Top, crop, cropHeight, (width - crop * zoom) / 2, (height - cropHeight * zoom) / 2, crop * zoom, cropHeight * zoom);
    }
}
public sealed record CanvasPlacement(double SourceX, double SourceY, double SourceWidth, double SourceHeight, double X, double Y, double Width, double Height);

public sealed record ClipAudioSettings(double Volume = 1, bool Muted = false)
{
    public static ClipAudioSettings Default { get; } = new();
    [property: JsonIgnore]
    public bool IsValid => double.IsFinite(Volume) && Volume is >= 0 and <= 1;
    [property: JsonIgnore]
    public double Gain => Muted ? 0 : Volume;
}
public sealed record ClipAudioSpan(double Start, double End, ClipAudioSettings Audio)
{
    [property: JsonIgnore]
    public bool IsValid => double.IsFinite(Start) && double.IsFinite(End) && Start >= 0 && End > Start && Audio?.IsValid == true;
    public static string? GainFilter(System.Collections.Generic.IEnumerable<ClipAudioSpan> spans, double timeOrigin = 0)
    {
        // Spans that end before timeOrigin are dropped, and start times are shifted and clamped at
        // 0. A gain of 0.5 from 2 to 4 with origin 1 gives (-0.5)*gte(t,1)*lt(t,3).
        string[] terms = spans.Where(span => span.IsValid && span.Audio.Gain < 1 && span.End > timeOrigin).Select(span => $"({Number(span.Audio.Gain - 1)})*gte(t,{Number(Math.Max(0, span.Start - timeOrigin))})*lt(t,{Number(span.End - timeOrigin)})").ToArray();
        // Overlapping terms add up, and max(0, …) keeps the total gain from going negative; the
        // method returns null when no span lowers the gain.
        return terms.Length == 0 ? null : "aeval=exprs='val(ch)*max(0,1+" + string.Join("+", terms) + ")':c=same";
    }
    /// <summary>
    /// The invariant culture makes the decimal separator a dot, and at most nine decimals are
    /// written.
    /// </summary>
    static string Number(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
}

public sealed record SourceInterval(double Start, double End, double Boundary);
