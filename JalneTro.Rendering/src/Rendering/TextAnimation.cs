/*
 * Describes a title's entrance, exit and looping motion and turns it into per-frame opacity and
 * offset. Valid preset keys per phase come from an embedded catalog loaded once on first use.
 * Validate checks the record against that catalog, and Pose hands its values to the static
 * Evaluate.
 */
using System.Text.Json;

namespace JalneTro.Rendering;

/// <summary>Per-title timed motion over the rendered caption's own lifetime.</summary>
public sealed record TextAnimation(
    string In = "none",
    string Out = "none",
    string Loop = "none",
    double Duration = 0.3)
{
    private static readonly Lazy<Dictionary<TextAnimationPhase, (string Key, string Label)[]>> Catalog =
        new(() =>
        {
            using var stream = typeof(TextAnimation).Assembly
                .GetManifestResourceStream("JalneTro.TextCatalog.js")!;
            using var reader = new StreamReader(stream);
            var source = reader.ReadToEnd();
            // Keeps only the text after the first '=' and drops surrounding whitespace and a
            // trailing ';', so an assignment statement parses as plain JSON.
            using var json = JsonDocument.Parse(source[(source.IndexOf('=') + 1)..].Trim().TrimEnd(';'));
            var animations = json.RootElement.GetProperty("animations");
            // Each phase's lowercase name must be a key under "animations" holding [key, label]
            // string pairs, or loading throws.
            return Enum.GetValues<TextAnimationPhase>().ToDictionary(phase => phase, phase =>
                animations.GetProperty(phase.ToString().ToLowerInvariant()).EnumerateArray()
                    .Select(preset => (preset[0].GetString()!, preset[1].GetString()!)).ToArray());
        });

    public static IReadOnlyList<(string Key, string Label)> Presets(TextAnimationPhase phase) =>
        Catalog.Value[phase];

    public string Get(TextAnimationPhase phase) => phase switch
    {
        TextAnimationPhase.In => In,
        TextAnimationPhase.Out => Out,
        _ => Loop,
    };

    public TextAnimation With(TextAnimationPhase phase, string key) => phase switch
    {
        TextAnimationPhase.In => this with { In = key },
        TextAnimationPhase.Out => this with { Out = key },
        _ => this with { Loop = key },
    };

    /// <summary>Client and export must both accept exactly these catalog values.</summary>
    public void Validate()
    {
        // Every phase's current key must appear among that phase's catalog presets.
        if (!double.IsFinite(Duration) || Duration is < 0.1 or > 2
            || Enum.GetValues<TextAnimationPhase>().Any(phase =>
                !Presets(phase).Any(preset => preset.Key == Get(phase))))
            throw new ArgumentException("Choose a valid text animation and duration.");
    }

    /// <summary>Opacity and normalized position for one export frame.</summary>
    public (double Alpha, double Offset) Pose(double elapsed, double remaining, double length) =>
        Evaluate(In, Out, Loop, Duration, elapsed, remaining, length);

    public static (double Alpha, double Offset) Evaluate(
        string animationIn,
        string animationOut,
        string loop,
        double seconds,
        double elapsed,
        double remaining,
        double length)
    {
        int Direction(string animation) => animation switch
        {
            "slide-up" => 1,
            "slide-down" => -1,
            _ => 0,
        };
        // The fade window is capped at half the caption's length so entrance and exit never
        // overlap, with a small floor to avoid dividing by zero. Example: seconds 0.3, length 4,
        // elapsed 0.15 gives window 0.3 and appear 0.5, so a fade-in has alpha 0.5.
        var window = Math.Max(1e-6, Math.Min(seconds, length / 2));
        var appear = Math.Clamp(elapsed / window, 0, 1);
        var disappear = Math.Clamp(remaining / window, 0, 1);
        var alpha = (animationIn == "fade" ? appear : 1) * (animationOut == "fade" ? disappear : 1);
        // A one-second cosine cycle scales alpha between 0.6 and 1.0.
        if (loop == "pulse") alpha *= 0.8 + 0.2 * Math.Cos(2 * Math.PI * elapsed);
        // Slide offsets peak at 0.06 and shrink to zero as the caption finishes appearing. For
        // example, slide-up at appear 0.5 gives 0.03.
        return (alpha, 0.06 * (Direction(animationIn) * (1 - appear) - Direction(animationOut) * (1 - disappear)));
    }
}
