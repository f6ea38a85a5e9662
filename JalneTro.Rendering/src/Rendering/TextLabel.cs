/*
 * Holds a title's editable style, checks it against fixed limits, and lays it out as background
 * and per-line text marks. It also converts to and from a string property map, where the text
 * color carries an opaque alpha byte.
 */
using System.Globalization;

namespace JalneTro.Rendering;

/// <summary>A styled, lossless title carried on a text graphic clip.</summary>
public sealed record TextLabel(
    string Text = "Your title",
    double FontSize = 0.3,
    int Weight = 600,
    string Color = "#FFFFFF",
    string Align = "center",
    bool Background = true,
    string BackgroundColor = "#000000",
    double BackgroundOpacity = 0.65)
{
    /// <summary>Client and export both accept exactly these editable title values.</summary>
    public void Validate()
    {
        // Limits the text to 300 characters and five lines, and allows no control characters other
        // than line breaks.
        if (string.IsNullOrWhiteSpace(Text) || Text.Length > 300
            || Text.Count(c => c == '\n') > 4
            || Text.Any(c => char.IsControl(c) && c is not ('\n' or '\r'))
            || !double.IsFinite(FontSize) || FontSize is < 0.05 or > 1
            || Weight is not (400 or 600 or 700)
            || Align is not ("left" or "center" or "right")
            || !ValidColor(Color) || !ValidColor(BackgroundColor)
            || !double.IsFinite(BackgroundOpacity) || BackgroundOpacity is < 0 or > 1)
            throw new ArgumentException("Use up to five lines of text, a valid size, alignment and colors.");
    }

    /// <summary>
    /// Accepts only '#' followed by exactly six hexadecimal digits.
    /// </summary>
    public static bool ValidColor(string? value) =>
        value?.Length == 7 && value[0] == '#' && int.TryParse(
            value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);

    /// <summary>The caller's existing ARGB editor chips and #RRGGBB export graphics use one model.</summary>
    public Dictionary<string, string> Properties() => new()
    {
        ["Text"] = Text,
        ["FontSize"] = FontSize.ToString(CultureInfo.InvariantCulture),
        ["FontWeight"] = Weight.ToString(CultureInfo.InvariantCulture),
        ["ForeColor"] = "#FF" + Color[1..],
        ["Align"] = Align,
        ["Background"] = Background.ToString(),
        ["BackgroundColor"] = BackgroundColor,
        ["BackgroundOpacity"] = BackgroundOpacity.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Missing keys fall back to the record defaults. A nine-character ARGB color loses its alpha
    /// byte. Malformed numbers or booleans make Parse throw, and nothing here validates the result.
    /// </summary>
    public static TextLabel FromProperties(IReadOnlyDictionary<string, string> properties)
    {
        string Get(string key, string fallback) =>
            properties.GetValueOrDefault(key, fallback);
        var color = Get("ForeColor", "#FFFFFFFF");
        return new(
            Get("Text", "Your title"),
            double.Parse(Get("FontSize", ".3"), CultureInfo.InvariantCulture),
            int.Parse(Get("FontWeight", "600"), CultureInfo.InvariantCulture),
            color.Length == 9 ? "#" + color[3..] : color,
            Get("Align", "center"),
            bool.Parse(Get("Background", bool.TrueString)),
            Get("BackgroundColor", "#000000"),
            double.Parse(Get("BackgroundOpacity", ".65"), CultureInfo.InvariantCulture));
    }

    /// <summary>Deterministic preview, thumbnail and export mark list for this title.</summary>
    public Scene Build(double width, double height)
    {
        Validate();
        var marks = new List<Mark>();
        var lines = Text.Replace("\r", "").Split('\n');
        var pad = Math.Min(width, height) * 0.08;
        // Estimates each line's width in font-size units, counting ASCII runes as 0.68 and every
        // other rune as 1.
        var longest = lines.Max(line => line.EnumerateRunes().Sum(r => r.IsAscii ? 0.68 : 1));
        // Takes the smallest of the requested size, a vertical fit at 1.25 line height, and a
        // horizontal fit. Example: 1000×500, FontSize 0.3, one 10-character ASCII line gives pad
        // 40 and candidates 150, 336 and 920/6.8≈135.3, so the size is about 135.3.
        var size = Math.Min(height * FontSize,
            Math.Min((height - pad * 2) / (lines.Length * 1.25),
                (width - pad * 2) / Math.Max(1, longest)));
        var top = (height - size * 1.25 * lines.Length) / 2;
        var x = Align == "left" ? pad : Align == "right" ? width - pad : width / 2;
        // Opacity becomes a two-digit hex alpha appended as #RRGGBBAA. For instance, 0.65×255
        // rounds to 166, which is A6.
        if (Background)
            marks.Add(new("round", [0, 0, width, height, Math.Min(width, height) * 0.1],
                BackgroundColor + ((int)Math.Round(BackgroundOpacity * 255)).ToString("X2", CultureInfo.InvariantCulture)));
        foreach (var line in lines)
        {
            marks.Add(new("text", [x, top, Weight], Color, line, size, Align + "Top"));
            top += size * 1.25;
        }
        return new(width, height, marks);
    }
}
