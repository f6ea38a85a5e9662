/*
 * Lays out and rasterizes styled text overlays with SkiaSharp, and builds time-based alpha and
 * vertical-position expressions for a frame filter. Measure wraps the text and shrinks the font
 * until the rotated box fits the canvas. Bounds, Render, RenderEffectFrames and Draw all reuse
 * that layout, so a caller rendering many frames can measure once. Draw applies rotation,
 * whole-text or per-cluster effects and opacity, then hands each line or cluster to Line, which
 * paints colour split, shadow or glow, stroke, fill and underline through Text. Fonts come from
 * embedded resources: the Inter weights load with the class, the other families on first use.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.IO;
using SkiaSharp;
using JalneTro.Rendering;

namespace JalneTro.Studio;
public static class TextOverlayDrawing {
  /// <summary>
  /// Reads an Inter weight from the resources of the assembly holding WidgetScene; a font that does
  /// not decode throws InvalidOperationException.
  /// </summary>
  static SKTypeface Load(string weight) {
    using var stream = typeof(WidgetScene).Assembly.GetManifestResourceStream($"JalneTro.Rendering.Fonts.Inter-{weight}.ttf");
    return SKTypeface.FromStream(stream) ?? throw new InvalidOperationException("Text font could not load.");
  }

  /// <summary>
  /// Weight used in MakeFont for the single-weight display families.
  /// </summary>
  const int DefaultWeight = 400;

  /// <summary>
  /// Loaded during type initialization, so a bad Inter resource makes the first use of the class
  /// fail. Only 400, 600 and 700 exist, and MakeFont indexes this directly, so any other Inter
  /// weight throws KeyNotFoundException.
  /// </summary>
  static readonly Dictionary<int, SKTypeface> Typefaces = new() {
    [400] = Load("Regular"), [600] = Load("SemiBold"), [700] = Load("Bold")
  };

  /// <summary>
  /// Built on first use of a non-Inter family. Eight display families have only weight 400 and the
  /// rest have 400, 600 and 700; MakeFont remaps weights with the same family list, so the two
  /// lists must stay in step.
  /// </summary>
  static readonly Lazy<Dictionary<(string Family, int Weight), SKTypeface>> AdditionalTypefaces = new(() =>
    new[] { "Rubik", "PlayfairDisplay", "BebasNeue", "Montserrat", "JetBrainsMono", "Pacifico", "DMSans", "Merriweather", "Nunito", "OpenSans", "Oswald", "Poppins", "Raleway", "Roboto", "SourceSans3", "WorkSans", "Audiowide", "BlackOpsOne", "Bungee", "Monoton", "RubikDirt", "RubikGlitch" }.SelectMany(family => (family is "BebasNeue" or "Audiowide" or "RubikDirt" or "Pacifico" or "BlackOpsOne" or "RubikGlitch" or "Bungee" or "Monoton" ? new[] { 400 } : new[] { 400, 600, 700 }).Select(weight => (family, weight)))
      .ToDictionary(key => key, key => { using var stream = typeof(TextOverlayDrawing).Assembly.GetManifestResourceStream($"StudioTextFonts.{key.family}-{key.weight}.ttf"); return SKTypeface.FromStream(stream) ?? throw new InvalidOperationException("Text font could not load."); }));

  public static (double X, double Opacity) AnimationPose(TextOverlay text, double elapsed, double remaining, double length) => TextAnimation.Evaluate(text.AnimationIn, text.AnimationOut, text.AnimationLoop, text.AnimationDuration, elapsed, remaining, length);
  /// <summary>
  /// Multiplies the frame's existing alpha by one factor per active alpha animation. The result is
  /// empty when no factor applies, including when only slide animations are set. T is the filter's
  /// own clock, so sourceStart is added to compare it with visibility times.
  /// </summary>
  public static string AnimationFilter(TextOverlay text, double sourceStart, double sourceEnd) {
    // Invariant culture keeps dots as decimal separators, with at most six decimals.
    static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    if (text.AnimationIn == "none" && text.AnimationOut == "none" && text.AnimationLoop == "none") return "";
    // The ramp is capped at half the visible span so fade-in and fade-out never overlap. Example:
    // visible 2 to 6 with duration 3 gives fade 2, so at source time 3 the fade-in factor is
    // (3-2)/2 = 0.5.
    var start = text.Visibility?.Start ?? 0; var end = text.Visibility?.End ?? sourceEnd; var fade = Math.Min(text.AnimationDuration, (end - start) / 2); var time = $"(T+{N(sourceStart)})"; var alpha = new List<string>();
    if (text.AnimationIn == "fade") alpha.Add($"max(0,min(1,({time}-{N(start)})/{N(fade)}))");
    if (text.AnimationOut == "fade") alpha.Add($"max(0,min(1,({N(end)}-{time})/{N(fade)}))");
    // Swings between 0.6 and 1.0 once per time unit, at full alpha when visibility starts.
    if (text.AnimationLoop == "pulse") alpha.Add($"(0.8+0.2*cos(2*PI*({time}-{N(start)})))");
    return alpha.Count == 0 ? "" : $"format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='alpha(X,Y)*({string.Join("*", alpha)})'";
  }

  /// <summary>
  /// Returns a y expression over the filter's t: the static top plus a slide offset of 6% of height
  /// that shrinks to zero over the in ramp and grows over the out ramp.
  /// </summary>
  public static string AnimatedTop(TextOverlay text, int top, int height, double sourceStart, double sourceEnd) {
    static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    var start = text.Visibility?.Start ?? 0; var end = text.Visibility?.End ?? sourceEnd; var fade = Math.Min(text.AnimationDuration, (end - start) / 2); var time = $"(t+{N(sourceStart)})"; var travel = N(height * .06); var expression = N(top);
    // slide-up starts below and rises into place. Example: top 100 and height 500 give travel 30,
    // so the expression reads 130 at start and 100 once fade has passed.
    if (text.AnimationIn is "slide-up" or "slide-down")
      expression += $"{(text.AnimationIn == "slide-up" ? "+" : "-")}{travel}*max(0,min(1,1-({time}-{N(start)})/{N(fade)}))";
    // This term is 0 until the last fade seconds and reaches full travel at end; slide-up
    // subtracts and moves the text up, slide-down adds.
    if (text.AnimationOut is "slide-up" or "slide-down")
      expression += $"{(text.AnimationOut == "slide-up" ? "-" : "+")}{travel}*max(0,min(1,1-({N(end)}-{time})/{N(fade)}))";
    return expression;
  }

  /// <summary>
  /// Single-weight families are forced to DefaultWeight so their lookups hit the 400 entry. Italic
  /// is a synthetic horizontal skew, not an italic face.
  /// </summary>
  static SKFont MakeFont(TextOverlay text, float size) => new(text.FontFamily == "Inter" ? Typefaces[text.FontWeight] : AdditionalTypefaces.Value[(text.FontFamily, text.FontFamily is "BebasNeue" or "Audiowide" or "RubikDirt" or "Pacifico" or "BlackOpsOne" or "RubikGlitch" or "Bungee" or "Monoton" ? DefaultWeight : text.FontWeight)], size) { SkewX = text.Italic ? -.22f : 0 };

  /// <summary>
  /// In the cluster path the width is the sum of cluster widths plus spacing between clusters only.
  /// Example: clusters of 10 and 12 with spacing 2 give 24. An empty line would give minus spacing,
  /// hence the clamp to 0.
  /// </summary>
  static float MeasureLine(SKFont font, string line, float spacing, bool separate = false) {
    if (!separate && spacing == 0) return font.MeasureText(line);
    var width = 0f; foreach (var cluster in Clusters(line)) width += font.MeasureText(cluster.ToString()) + spacing;
    return Math.Max(0, width - spacing);
  }

  /// <summary>
  /// One grapheme cluster and its width without letter spacing.
  /// </summary>
  public sealed record TextGraphemeRun(string Text, float Advance);

  public sealed record TextOverlayLayout(string[] Lines, float FontSize, float Padding, int Width, int Height) {
    /// <summary>Per-cluster advances, set only for text whose effect runs per cluster.</summary>
    public TextGraphemeRun[][]? Runs { get; init; }
  }

  /// <summary>
  /// Grapheme clusters keep combined characters and emoji whole when wrapping, spacing and
  /// animating.
  /// </summary>
  public static IEnumerable<string> Clusters(string text) { var enumerator = StringInfo.GetTextElementEnumerator(text); while (enumerator.MoveNext()) yield return enumerator.GetTextElement(); }

  /// <summary>
  /// Axis-aligned box around a rectangle rotated by degrees; at 90° a 100×50 box becomes about
  /// 50×100.
  /// </summary>
  static (double Width, double Height) RotatedBounds(int width, int height, double rotation) {
    var radians = rotation * Math.PI / 180; var cos = Math.Abs(Math.Cos(radians)); var sin = Math.Abs(Math.Sin(radians));
    return (width * cos + height * sin, width * sin + height * cos);
  }

  /// <summary>
  /// Starts at Size times the shorter canvas side and shrinks by 10% per pass until the rotated box
  /// fits 95% of width and 90% of height. Pass 30 (about 4% of the start size) returns regardless,
  /// with Width and Height clamped to the canvas.
  /// </summary>
  public static TextOverlayLayout Measure(TextOverlay text, int width, int height) {
    var size = (float)(Math.Min(width, height) * text.Size); for (var pass = 0; ; pass++) {
      using var font = MakeFont(text, size);
      var spacing = size * (float)text.LetterSpacing; var separate = text.Effect is { WholeText: false }; var lines = new List<string>();
      // Explicit newlines always start a new line and carriage returns are dropped; empty text
      // still yields one empty line.
      foreach (var source in text.Text.Replace("\r", "").Split('\n')) {
        var line = "";
        foreach (var cluster in Clusters(source)) {
          var next = line + cluster;
          // Wrap width is 80% of the canvas. A line's first cluster is always accepted, so one
          // over-wide cluster still gets a line of its own.
          if (line.Length > 0 && MeasureLine(font, next, spacing, separate) > width * .8f) {
            var space = line.LastIndexOf(' ');
            // Breaks at the last space past index 0 and carries the words after it; with no such
            // space the line is cut before the current cluster.
            if (space <= 0) { lines.Add(line); line = cluster.ToString(); } else { lines.Add(line[..space]); line = line[(space + 1)..] + cluster; }
          } else line = next;
        }
        lines.Add(line);
      }
      // Padding, in font sizes, leaves room for shadow or glow blur (0.8) and for the italic skew
      // (0.4).
      var padding = size * (text.Shadow || text.Glow ? .8f : text.Italic ? .4f : .25f);
      var widthPx = Math.Max(1, (int)Math.Ceiling(lines.Select(line => MeasureLine(font, line, spacing, separate)).DefaultIfEmpty(0).Max() + padding * 2));
      var heightPx = Math.Max(1, (int)Math.Ceiling(lines.Count * size * (float)text.LineSpacing + padding * 2));
      var bounds = RotatedBounds(widthPx, heightPx, text.Rotation);
      // Runs are filled only for per-cluster effects, one array per wrapped line, which Draw
      // indexes by line.
      if (pass >= 30 || (bounds.Height <= height * .9 && bounds.Width <= width * .95)) return new(lines.ToArray(), size, padding, Math.Min(width, widthPx), Math.Min(height, heightPx)) { Runs = separate ? [.. lines.Select(line => Clusters(line).Select(cluster => new TextGraphemeRun(cluster, font.MeasureText(cluster))).ToArray())] : null };
      size *= .9f;
    }
  }

  public static (int Width, int Height) Bounds(TextOverlay text, TextOverlayLayout layout, int width, int height) {
    // An effect adds a margin on every side so moved, scaled or blurred clusters stay in frame:
    // one font size, plus 12% of the larger layout side for pulse.
    var margin = text.Effect == null ? 0 : (int)Math.Ceiling(layout.FontSize + (text.Effect.Kind == "pulse" ? Math.Max(layout.Width, layout.Height) * .12 : 0));
    var rotated = RotatedBounds(layout.Width + margin * 2, layout.Height + margin * 2, text.Rotation);
    // Subtracting a tiny amount before rounding up stops floating error such as 50.000000000000004
    // from adding a pixel.
    return (Math.Clamp((int)Math.Ceiling(rotated.Width - .000000001), 1, width), Math.Clamp((int)Math.Ceiling(rotated.Height - .000000001), 1, height));
  }

  /// <summary>
  /// Writes one PNG per frame of the visible span, all sharing the given layout, named from 00000,
  /// and returns the frame index, counted from sourceStart, that 00000 stands for.
  /// </summary>
  public static int RenderEffectFrames(string directory, TextOverlay text, TextOverlayLayout layout, int width, int height, double sourceStart, double sourceEnd, double fps, CancellationToken cancellationToken) {
    Directory.CreateDirectory(directory);
    var visibleStart = text.Visibility?.Start ?? 0; var visibleEnd = Math.Min(text.Visibility?.End ?? sourceEnd, sourceEnd);
    // Example: visibility starting at 2 with sourceStart 1 at 30 fps gives first 30; last is
    // rounded up so a final partial frame is drawn too.
    var first = Math.Max(0, (int)Math.Floor((visibleStart - sourceStart) * fps));
    var last = Math.Max(first, (int)Math.Ceiling((visibleEnd - sourceStart) * fps));
    // localTime counts from when the overlay became visible and is held at 0 before it.
    for (var index = first; index <= last; index++) { cancellationToken.ThrowIfCancellationRequested(); var localTime = Math.Max(0, sourceStart + index / fps - visibleStart); Render(Path.Combine(directory, $"{index - first:D5}.png"), text, width, height, localTime, layout); }
    return first;
  }

  /// <summary>
  /// The image has the effect-padded, rotated size from Bounds, with the text centred on a
  /// transparent background.
  /// </summary>
  public static (int Width, int Height) Render(string file, TextOverlay text, int width, int height, double localTime = 0, TextOverlayLayout? measured = null) {
    var layout = measured ?? Measure(text, width, height); var bounds = Bounds(text, layout, width, height);
    var outputWidth = bounds.Width; var outputHeight = bounds.Height;
    using var surface = SKSurface.Create(new SKImageInfo(outputWidth, outputHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
    surface.Canvas.Clear(SKColors.Transparent);
    Draw(surface.Canvas, text, layout, outputWidth / 2f, outputHeight / 2f, localTime);
    using var image = surface.Snapshot(); using var data = image.Encode(SKEncodedImageFormat.Png, 90); using var output = File.Create(file); data.SaveTo(output); return (outputWidth, outputHeight);
  }

  /// <summary>
  /// Restoring to the first save at the end keeps every translation, rotation and layer pushed here
  /// from leaking to the caller's canvas.
  /// </summary>
  public static void Draw(SKCanvas canvas, TextOverlay text, TextOverlayLayout layout, float centerX, float centerY, double localTime) {
    var effect = text.Effect; var restore = canvas.Save(); canvas.Translate(centerX, centerY); canvas.RotateDegrees((float)text.Rotation); canvas.Translate(-layout.Width / 2f, -layout.Height / 2f);
    // A whole-text effect is evaluated as cluster 0 of 1, shifted by Y font sizes and scaled about
    // the layout centre.
    if (effect?.WholeText == true) { var render = effect.Evaluate(localTime, 0, 1); canvas.Translate(layout.Width / 2f, layout.Height / 2f + (float)render.Y * layout.FontSize); canvas.Scale((float)render.Scale); canvas.Translate(-layout.Width / 2f, -layout.Height / 2f); }
    // Opacity is one layer so shadow, stroke and fill fade together instead of showing through one
    // another.
    using var opacity = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * text.Opacity)) }; canvas.SaveLayer(opacity);
    // This paint draws the background and is then passed to Line, which overwrites its colour and
    // style, so the background must be drawn first.
    using var paint = new SKPaint { IsAntialias = true, Color = SKColor.Parse(text.BackgroundColor).WithAlpha((byte)Math.Round(255 * text.BackgroundOpacity)) };
    // BackgroundRadius is in font sizes; without it the corner radius equals the padding.
    if (text.Background) { var radius = text.BackgroundRadius is { } backgroundRadius ? (float)backgroundRadius * layout.FontSize : layout.Padding; canvas.DrawRoundRect(0, 0, layout.Width, layout.Height, radius, radius, paint); }
    using var font = MakeFont(text, layout.FontSize);
      var size = layout.FontSize;
      var spacing = size * (float)text.LetterSpacing;
      var align = text.Align == "left" ? SKTextAlign.Left : text.Align == "right" ? SKTextAlign.Right : SKTextAlign.Center;
      var anchor = align == SKTextAlign.Left ? layout.Padding : align == SKTextAlign.Right ? layout.Width - layout.Padding : layout.Width / 2f;
      var separate = effect is { WholeText: false };
      // The cluster index runs across all lines, so effects can stagger over the whole text, not
      // per line.
      var total = layout.Runs?.Sum(line => line.Length) ?? 0; var grapheme = 0;
      for (var index = 0; index < layout.Lines.Length; index++) {
        // The first baseline sits one font size below the top padding; later lines step by
        // FontSize times LineSpacing.
        var baseline = layout.Padding + layout.FontSize + index * layout.FontSize * (float)text.LineSpacing;
        if (separate) {
          // The start aligns the line's total advance, counting spacing only between clusters as
          // MeasureLine does.
          var runs = layout.Runs![index]; var x = Aligned(anchor, runs.Sum(run => run.Advance) + Math.Max(0, runs.Length - 1) * spacing, align);
          foreach (var run in runs) {
            var render = effect!.Evaluate(localTime, grapheme++, total);
            // The cursor sits at the current cluster's left edge even when that cluster is hidden,
            // 6.5% of a font size wide and at least 1 pixel.
            if (render.Cursor) using (var cursor = new SKPaint { Color = SKColor.Parse(text.Color), IsAntialias = true }) canvas.DrawRect(x, baseline - size * .8f, Math.Max(1, size * .065f), size * .9f, cursor);
            // Whitespace clusters are not drawn but still advance x.
            if (render.Alpha > 0 && !string.IsNullOrWhiteSpace(run.Text)) {
              // Moves to the cluster's centre plus the effect offset in font sizes, rotates and
              // scales there, then shifts back so the cluster's left edge and baseline land at the
              // origin given to Line.
              var state = canvas.Save(); canvas.Translate(x + run.Advance / 2 + (float)render.X * layout.FontSize, baseline - layout.FontSize / 2 + (float)render.Y * layout.FontSize); canvas.RotateDegrees((float)render.Rotation); canvas.Scale((float)render.Scale); canvas.Translate(-run.Advance / 2, layout.FontSize / 2);
              using var alpha = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(render.Alpha * 255)) };
              // Blur radius is in font sizes and skipped below 0.01; the layer applies the
              // effect's alpha and blur to the whole cluster.
              var blur = (float)(render.Blur * layout.FontSize); using var filter = blur > .01f ? SKImageFilter.CreateBlur(blur, blur) : null; alpha.ImageFilter = filter; canvas.SaveLayer(alpha);
              Line(run.Text, 0, 0, SKTextAlign.Left, 0, render.Channels, canvas, font, paint, text, layout.FontSize);
              // The first Restore closes the alpha layer, the second the transform saved above.
              canvas.Restore(); canvas.Restore();
            }
            x += run.Advance + spacing;
          }
        } else Line(layout.Lines[index], anchor, baseline, align, spacing, 0, canvas, font, paint, text, layout.FontSize);
      }
    canvas.RestoreToCount(restore);
  }
  /// <summary>
  /// Later layers cover earlier ones: cyan and magenta copies shifted by channels font sizes,
  /// shadow or glow, stroke, fill, underline. The whole-line path passes 0 channels.
  /// </summary>
  static void Line(string line, float x, float y, SKTextAlign alignment, float tracking, double channels, SKCanvas canvas, SKFont font, SKPaint paint, TextOverlay text, float fontSize) {
    if (channels > 0) { paint.Style = SKPaintStyle.Fill; paint.Color = SKColors.Cyan; Text(line, x - (float)channels * fontSize, y, alignment, tracking, canvas, font, paint); paint.Color = SKColors.Magenta; Text(line, x + (float)channels * fontSize, y, alignment, tracking, canvas, font, paint); }
      // Stroke width is in font sizes; without Stroke it is 0.08, or none when there is a
      // background.
      var strokeWidth = (float)(text.Stroke ?? (text.Background ? 0 : .08));
      // Glow blurs an unshifted copy in the text colour; shadow blurs a black copy moved
      // ShadowOffset font sizes right and down. The floor keeps the sigma positive.
      if (text.Shadow || text.Glow) using (var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(.001f, fontSize * (text.Glow ? .12f : (float)text.ShadowBlur)))) { paint.MaskFilter = blur; paint.Style = SKPaintStyle.Fill; paint.Color = (text.Glow ? SKColor.Parse(text.Color) : SKColors.Black).WithAlpha(190); var offset = text.Glow ? 0 : fontSize * (float)text.ShadowOffset; Text(line, x + offset, y + offset, alignment, tracking, canvas, font, paint); paint.MaskFilter = null; }
      if (strokeWidth > 0) { paint.Color = SKColor.Parse(text.StrokeColor); paint.Style = SKPaintStyle.Stroke; paint.StrokeWidth = fontSize * strokeWidth; Text(line, x, y, alignment, tracking, canvas, font, paint); }
    // Fill drops the colour's own alpha; transparency comes only from the layers.
    paint.Color = SKColor.Parse(text.Color).WithAlpha(255); paint.Style = SKPaintStyle.Fill;
    // Vertical gradient from Color one font size above the baseline to GradientColor at the
    // baseline, clamped beyond.
    using var shader = text.GradientColor == null ? null : SKShader.CreateLinearGradient(new SKPoint(0, y - fontSize), new SKPoint(0, y), [SKColor.Parse(text.Color), SKColor.Parse(text.GradientColor)], null, SKShaderTileMode.Clamp); paint.Shader = shader;
    Text(line, x, y, alignment, tracking, canvas, font, paint); paint.Shader = null;
    // The underline uses the fill colour, 0.1 font size below the baseline, across the tracked
    // width.
    if (text.Underline) { var width = MeasureLine(font, line, tracking); var left = AlignedPosition(alignment, x, width); paint.StrokeWidth = Math.Max(1, fontSize * .055f); var lineY = y + fontSize * .1f; canvas.DrawLine(left, lineY, left + width, lineY, paint); }
  }
  static float Aligned(float anchor, float width, SKTextAlign align) => AlignedPosition(align, anchor, width);
  /// <summary>
  /// Left edge of a run of the given width. Example: centred on 100 with width 40 gives 80.
  /// </summary>
  internal static float AlignedPosition(SKTextAlign alignment, float anchor, float width) =>
    alignment == SKTextAlign.Right ? anchor - width : alignment == SKTextAlign.Left ? anchor : anchor - width / 2;
  /// <summary>
  /// With tracking, each cluster is drawn left-aligned from the aligned start so widths match
  /// MeasureLine.
  /// </summary>
  static void Text(string line, float anchor, float baseline, SKTextAlign alignment, float tracking, SKCanvas canvas, SKFont font, SKPaint paint) {
    if (tracking == 0) { canvas.DrawText(line, anchor, baseline, alignment, font, paint); return; }
    var x = Aligned(anchor, MeasureLine(font, line, tracking), alignment);
    foreach (var cluster in Clusters(line)) { var text = cluster.ToString(); canvas.DrawText(text, x, baseline, SKTextAlign.Left, font, paint); x += font.MeasureText(text) + tracking; }
  }
}
