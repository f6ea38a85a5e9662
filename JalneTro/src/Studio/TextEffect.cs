/*
 * Turns a time, a character index and a character count into per-character draw adjustments for an
 * animated text effect. Validate checks the settings against fixed ranges. Evaluate handles typing
 * and split on their own; every other kind shares a staggered phase, a sine wave and hashed noise,
 * so the same inputs always give the same state.
 */
namespace JalneTro.Studio;

using System.Text.Json.Serialization;

// Text effects animate the finished rendering pipeline state. They change draw
// placement, opacity, color separation, or blur after text is laid out, and they
// never mutate the underlying project text.
public sealed record TextEffect(
    string Kind,
    double Speed = 1,
    double Intensity = 1,
    double Amplitude = 1,
    double Frequency = 1,
    double Stagger = 0.08,
    int Direction = 1,
    bool Loop = true,
    double Phase = 0)
{
    /// <summary>
    /// Validate rejects any kind not in this list; a listed kind with no case in Evaluate gets the
    /// neutral state.
    /// </summary>
    public static IReadOnlyList<string> Kinds { get; } = Array.AsReadOnly(["bounce", "wave", "wobble", "jitter", "pulse", "glitch", "float", "kinetic", "blur", "typing", "split", "dissolve", "flicker", "ripple"]);
    /// <summary>
    /// Evaluate never reads this flag.
    /// </summary>
    [JsonIgnore] public bool WholeText => Kind is "pulse" or "float";
    public void Validate()
    {
        // Direction must be exactly -1 or 1.
        if (!Kinds.Contains(Kind) || !Within(Speed, .25, 3) || !Within(Intensity, 0, 1) || !Within(Amplitude, 0, 2) || !Within(Frequency, .25, 3) || !Within(Stagger, 0, .25) || Direction is not -1 and not 1 || !Within(Phase, 0, 1)) throw new ArgumentException("Choose valid animated text effect settings.");
    }
    /// <summary>
    /// NaN and infinities fail this check.
    /// </summary>
    static bool Within(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
    public readonly record struct TextEffectRenderState(double X = 0, double Y = 0, double Scale = 1, double Rotation = 0, double Alpha = 1, double Channels = 0, double Blur = 0, bool Cursor = false);
    public TextEffectRenderState Evaluate(double localTime, int index, int count)
    {
        if (Kind == "typing")
        {
            // The reveal interval shrinks for long text: with 10 characters it stays at .14, with
            // 40 it becomes .06.
            var every = Math.Min(.14, 2.4 / Math.Max(1, count));
            var tick = Math.Max(0, localTime * Speed * Frequency + Phase); var shown = Math.Floor(tick / every);
            // The cursor sits on the first hidden character and toggles every 1/12 of a tick.
            return new(Alpha: index < shown ? 1 : 0, Cursor: index == shown && Math.Floor(tick * 12) % 2 == 0);
        }
        if (Kind == "split")
        {
            var tick = Math.Max(0, localTime * Speed * Frequency + Phase);
            var delta = .3 * Intensity * Amplitude * Math.Pow(Math.Sin(Math.PI * tick), 2);
            // The sign pushes the left half one way and the right half the other: with count 5,
            // index 0 gives -4 and index 2 gives 0, so the middle character stays put.
            return new(X: Direction * Math.Sign(index * 2 - (count - 1)) * delta, Alpha: 1);
        }
        // With Direction -1, the last character starts first.
        var ordinal = Direction == 1 ? index : count - 1 - index;
        var t = localTime - ordinal * Stagger; var tick2 = t * Speed * Frequency + Phase;
        // A character waiting on its stagger, or a finished non-looping one, is drawn unchanged.
        if (tick2 < 0 || !Loop && tick2 >= 1) return new(Alpha: 1);
        // Slot changes 18 times per tick, so noise-based effects jump rather than glide.
        var wave = Math.Sin(tick2 * Math.PI * 2); var range = Intensity * Amplitude; var slot = (int)Math.Floor(tick2 * 18);
        var n1 = Noise(slot, index); var n2 = Noise(slot + 79, index);
        return Kind switch
        {
            "bounce" => new(Y: -.29 * range * Math.Abs(wave) * Math.Exp(-.5 * (tick2 % 1)), Alpha: 1),
            "wave" => new(Y: .23 * range * wave),
            "wobble" => new(X: .08 * range * wave, Y: .07 * range * wave, Rotation: 11 * Intensity * wave),
            "jitter" => new(X: .18 * range * n1, Y: .15 * range * n2),
            "pulse" => new(Scale: 1 + .12 * range * wave),
            "glitch" when Noise(slot / 3, 0) > .45 => new(X: .22 * range * n1, Alpha: 1 - .38 * Intensity * Math.Abs(n1), Channels: .11 * range),
            "float" => new(Y: .28 * range * wave),
            "flicker" => new(Alpha: 1 - .8 * Intensity * Math.Max(0, n1)),
            "ripple" => new(Scale: 1 + .24 * range * Math.Pow(Math.Max(0, wave), 3)),
            "blur" => new(Blur: .12 * range * Math.Pow(Math.Sin(Math.PI * tick2), 2)),
            "dissolve" => new(Alpha: 1 - Intensity * Math.Clamp((wave - Noise(0, index)) * .8, 0, 1)),
            "kinetic" => new(Y: .19 * range * wave, Scale: 1 + .12 * range * wave, Rotation: 14 * Intensity * wave),
            _ => new(Alpha: 1)
        };
    }
    /// <summary>
    /// Integer hash whose multiplications wrap in unchecked arithmetic, scaled to the range -1 to
    /// 1.
    /// </summary>
    static double Noise(int tick, int index)
    {
        unchecked
        {
            var x = (uint)(tick * 374761393 + index * 668265263 + 1274126177);
            x = (x ^ (x >> 13)) * 1274126177; x ^= x >> 16;
            return x / 4294967295d * 2 - 1;
        }
    }
}
